/*
 * Builds the drive picker cards, the capacity header and the accounting key, and keeps a per-drive
 * cache of finished whole-drive scans. It also writes the scan summary and details text, the help
 * and details dialogs, the cleanup tray summary and the scan service settings panel. Most methods
 * read the same window state: `_busy`, `_scan`, `_scope`, `_volume`, `CurrentDriveUsage` and
 * `_scanDetails`. Scan-derived text appears only when no scan is running and both `_scan` and
 * `_scope` are set. `SetScanSummary` fills `CoverageText` and `_scanDetails`, which
 * `RememberDriveScan` copies into the cache and `ShowScanDetails` later shows, so the summary
 * should be written before the scan is remembered.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Shapes;
using StorageScanner.Core;
using Path = Microsoft.UI.Xaml.Shapes.Path;
using WinUIVisibility = Microsoft.UI.Xaml.Visibility;

namespace StorageScanner.App
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Lays out a button as a two-column grid: an 18-pixel drive icon, then a star-sized text
        /// stack. The stack holds the label, the drive letter with its type, a usage bar and the
        /// free space. The button's `Tag` holds the `VolumeInfo`. Text blocks are tagged "title"
        /// and "available" so later code can find them. No colors are set here; the closing
        /// `RefreshDriveCard` call assigns every brush, so a later refresh paints the card the same
        /// way.
        /// </summary>
        Button CreateDriveCard(VolumeInfo volume)
        {
            var grid = new Grid { ColumnSpacing = 10 };
            grid.ColumnDefinitions.Add(new() { Width = new GridLength(18) });
            grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            var canvas = new Canvas { Width = 24, Height = 24 };
            // The icon geometry comes from a XAML string, so the presentation namespace must be
            // declared for `XamlReader` to resolve `Path`. The path is drawn in 24-unit
            // coordinates and is scaled down by the `Viewbox` below.
            var path = (Path)XamlReader.Load("<Path xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' StrokeThickness='1.6' StrokeLineJoin='Round' Data='M4,8 L6,3 H18 L20,8 M4,8 H20 Q22,8 22,10 V18 Q22,20 20,20 H4 Q2,20 2,18 V10 Q2,8 4,8 Z'/>");
            path.Stroke = Brush("InkBrush"); canvas.Children.Add(path);
            // A 2×2 dot at (17,13) inside the 24×24 canvas marks the drive's indicator light.
            var dot = new Ellipse { Width = 2, Height = 2 }; dot.Fill = Brush("InkBrush"); Canvas.SetLeft(dot, 17); Canvas.SetTop(dot, 13); canvas.Children.Add(dot);
            grid.Children.Add(new Viewbox { Width = 18, Height = 18, Child = canvas, VerticalAlignment = VerticalAlignment.Top, Margin = new(0, 2, 0, 0) });
            var stack = new StackPanel { Spacing = 3 };
            // A blank or whitespace label falls back to "Local Disk". The "title" tag makes
            // `RefreshDriveCard` paint this block with the ink brush instead of the muted one.
            stack.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(volume.Label) ? "Local Disk" : volume.Label, FontSize = 14, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, Tag = "title" });
            // `Root[..2]` keeps the first two characters, so "C:\" shows as "C:". It needs a root
            // of at least two characters. Any drive type other than Removable is described as
            // fixed.
            stack.Children.Add(new TextBlock { Text = volume.Root[..2] + " · " + (volume.Type == DriveType.Removable ? "Removable" : "Fixed drive"), FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis });
            // Usage is a percentage computed in double arithmetic: 250 GB used of 1000 GB gives
            // 25. A zero capacity yields 0 instead of dividing by zero.
            var bar = new ProgressBar { Value = volume.Capacity > 0 ? 100d * volume.Used / volume.Capacity : 0, Maximum = 100, Height = 3, Margin = new(0, 5, 0, 3) }; stack.Children.Add(bar);
            stack.Children.Add(new TextBlock { Text = volume.Free.Format() + " available", FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, Tag = "available" });
            Grid.SetColumn(stack, 1); grid.Children.Add(stack);
            // Cards created while a scan is running start disabled.
            var button = new Button { Style = (Style)ThemeResources["Nav"], Content = grid, Tag = volume, IsEnabled = !_busy, Padding = new(10, 11, 10, 11) };
            AutomationProperties.SetName(button, $"{volume.DisplayName}, {(volume.Type == DriveType.Removable ? "removable drive" : "fixed drive")}, {volume.Free.Format()} available");
            AutomationProperties.SetName(bar, "Used space on " + volume.DisplayName);
            ToolTipService.SetToolTip(button, $"{volume.DisplayName} · {volume.Format}\n{volume.Used.Format()} used of {volume.Capacity.Format()}");
            RefreshDriveCard(button);
            return button;
        }

        /// <summary>
        /// Walks the card tree built by `CreateDriveCard` and re-resolves each brush by key, so the
        /// card can be repainted after the brushes change. It does nothing if the button's content
        /// is not a `Grid`. A `FontIcon` child, if present, is painted with ink like the path icon.
        /// </summary>
        void RefreshDriveCard(Button button)
        {
            if (button.Content is not Grid grid) return;
            foreach (UIElement child in grid.Children)
            {
                if (child is FontIcon icon) icon.Foreground = Brush("InkBrush");
                if (child is Viewbox { Child: Canvas canvas })
                    foreach (UIElement item in canvas.Children)
                    {
                        if (item is Path path) path.Stroke = Brush("InkBrush");
                        if (item is Ellipse dot) dot.Fill = Brush("InkBrush");
                    }
                if (child is StackPanel stack)
                    foreach (UIElement item in stack.Children)
                    {
                        // Only the block tagged "title" gets ink; every other text block,
                        // including the "available" line, gets the muted brush.
                        if (item is TextBlock text) text.Foreground = Brush(text.Tag as string == "title" ? "InkBrush" : "MutedBrush");
                        if (item is ProgressBar bar) bar.Foreground = Brush("AccentBrush");
                    }
            }
        }

    /// <summary>
    /// Works in two modes. With a finished scan shown (not busy, `_scan` and `_scope` set), the
    /// header describes the scan. Otherwise it describes only `_volume`, or shows a prompt when no
    /// volume is chosen.
    /// </summary>
    void UpdateCapacity()
        {
            bool hasScan = !_busy && _scan is not null && _scope is not null;
            // When drive usage is known, the title is the volume name; otherwise it is the current
            // scope node's name.
            DriveTitle.Text = hasScan ? CurrentDriveUsage is not null ? _volume!.DisplayName : NodeName(_scope!) : _volume?.DisplayName ?? "Choose a local drive";
            // "≥ " marks a lower bound when the scope's allocation isn't fully known. `ChartBytes`
            // from drive usage takes priority over the scope's own allocated bytes.
            CapacityFree.Text = hasScan ? (_scope!.AllocationKnown ? "" : "≥ ") + (CurrentDriveUsage?.ChartBytes ?? _scope.AllocatedBytes).Format()
                : _volume is null ? "" : _volume.Used.Format() + " used";
            // "used on drive" appears only when usage exists with zero excess; excess bytes or no
            // usage at all give "on disk".
            CapacityText.Text = hasScan ? CurrentDriveUsage is { ExcessBytes: 0 } ? "used on drive" : "on disk"
                : _volume is null ? "" : _volume.Free.Format() + " free of " + _volume.Capacity.Format();
            // The bar always reflects the volume's used share, even when a scan is shown, and is 0
            // with no volume or zero capacity.
            CapacityBar.Value = _volume is not null && _volume.Capacity > 0 ? 100.0 * _volume.Used / _volume.Capacity : 0;
            DriveSubtitle.Text = _volume is null ? "Local storage · Scan data stays on this PC." : $"Drive: {_volume.DisplayName} · {_volume.Used.Format()} used · {_volume.Free.Format()} free of {_volume.Capacity.Format()}";
            // The subtitle shows only when the root is at least 700 pixels tall.
            DriveSubtitle.Visibility = Root.ActualHeight >= 700 ? WinUIVisibility.Visible : WinUIVisibility.Collapsed;
            // Reuses `DriveTitle` and `CapacityFree` as set above, so it must run after them.
            CompactCapacity.Text = DriveTitle.Text + " · " + CapacityFree.Text + (_volume is null ? "" : $" · {_volume.Root[..2]} · {_volume.Free.Format()} free");
        }

        /// <summary>
        /// Expands to a full path and strips trailing backslashes, so "C:\" becomes "C:". Roots
        /// written with or without a trailing separator then map to the same cache key.
        /// </summary>
        static string DriveKey(string path) => System.IO.Path.GetFullPath(path).TrimEnd('\\');
        /// <summary>
        /// False when no drive is current; otherwise the keys are compared ignoring case.
        /// </summary>
        static bool SameDrive(VolumeInfo drive, VolumeInfo? current) => current is not null && DriveKey(drive.Root).Equals(DriveKey(current.Root), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Evicts the cached scan for the replacement path's drive and resets every scan-derived
        /// view collection and drag state. Clearing the data first lets the map and selection be
        /// emptied against no data.
        /// </summary>
        void ReleaseScanView(string replacementPath)
        {
            // Uses `DriveKey`, so the entry removed matches the key `RememberDriveScan` stored.
            _driveScans.Remove(DriveKey(replacementPath));
            _scan = null;
            _scanPath = replacementPath;
            _scope = null;
            _allNodes = [];
            _largestFiles = [];
            _viewNodes = [];
            _scopeLargestItem = null;
            _viewLocations = false;
            Files.ItemsSource = null;
            _rowSurfaces.Clear();
            Breadcrumbs.Children.Clear();
            _dragged = null;
            _pressedDragItem = null;
            Map.Show(null, _sankey, false);
            SelectNode(null);
            _scanDetails = "";
        }

        /// <summary>
        /// Caches only whole-drive scans, keyed by the volume root and overwriting any earlier
        /// entry. When `IsWholeDriveScan` is true, `_volume` and `_scan` must be set.
        /// </summary>
        void RememberDriveScan()
        {
            if (!IsWholeDriveScan) return;
            // `CoverageText.Text` and `_scanDetails` are captured as they stand now, so they
            // should already hold this scan's summary.
            _driveScans[DriveKey(_volume!.Root)] = new DriveScan(_scanPath, _scan!, _allNodes, _largestFiles, CoverageText.Text, _scanDetails);
        }

        /// <summary>
        /// Fills the accounting key for the current scope; the key is hidden while busy or when
        /// there is no scan or scope.
        /// </summary>
        void UpdateAccounting()
        {
            AccountingKey.Visibility = !_busy && _scan is not null && _scope is not null ? WinUIVisibility.Visible : WinUIVisibility.Collapsed;
            if (_busy || _scan is null || _scope is null) return;
            // Hidden bytes are the allocated bytes of the scope's direct children with the Hidden
            // attribute, or 0 when hidden items are shown. Example: a 10 GB scope with 2 GB of
            // hidden children shows 8 GB visible and 2 GB hidden.
            _hiddenScopeBytes = _settings.ShowHidden ? 0 : _scope.Children.Where(n => (n.Attributes & System.IO.FileAttributes.Hidden) != 0).Sum(n => n.AllocatedBytes);
            string prefix = _scope.AllocationKnown ? "" : "≥ ";
            // `Math.Max` keeps the visible figure from going below zero.
            VisibleAllocation.Text = prefix + Math.Max(0, _scope.AllocatedBytes - _hiddenScopeBytes).Format();
            HiddenAllocation.Text = prefix + _hiddenScopeBytes.Format();
            HiddenAccounting.Visibility = _hiddenScopeBytes > 0 ? WinUIVisibility.Visible : WinUIVisibility.Collapsed;
            ShowHiddenAction.Visibility = HiddenAccounting.Visibility;
            // Unmapped storage comes only from drive usage; without it the row stays hidden.
            long unmapped = CurrentDriveUsage?.NotMappedBytes ?? 0;
            UnmappedAllocation.Text = unmapped.Format();
            UnmappedAccounting.Visibility = unmapped > 0 ? WinUIVisibility.Visible : WinUIVisibility.Collapsed;
            UnmappedDetailsAction.Visibility = UnmappedAccounting.Visibility;
            ScanDetailsButton.Visibility = WinUIVisibility.Visible;
        }

        /// <summary>
        /// Coverage wording takes the first match: cancelled, then any issues, then complete. The
        /// details text is rebuilt from scratch on each call, then optional notes are appended in a
        /// fixed order.
        /// </summary>
        void SetScanSummary(string? fallbackReason = null)
        {
            if (_scan is null) return;
            CoverageText.Text = _scan.Cancelled ? "Partial scan · Cancelled before all items were read." : _scan.Issues > 0 ? "Partial scan · Some locations were skipped or couldn't be read." : "Scan complete";
            _scanDetails = $"Method: {_scan.Method}\n{_scan.Files:N0} files · {_scan.Folders:N0} folders\n" +
                $"Scan time: {_scan.Elapsed.TotalSeconds:0.#} seconds\nFinished: {_scan.CompletedUtc.ToLocalTime():g}\n{_scan.Issues:N0} excluded or unreadable items.";
            // The fallback reason is followed by its own period, so callers pass it without one.
            if (fallbackReason is not null) _scanDetails += "\n\n" + fallbackReason + ". A traditional scan was used instead.";
            if (_scan.Cancelled) _scanDetails += "\n\nResults cover only the portion read before cancellation.";
            if (_scan.Recovery is { } recovery)
            {
                // The sign picks the wording: +1 GB reads "1 GB additional storage attributed",
                // while −500 MB reads "Measured storage decreased by 500 MB…".
                string adjustment = recovery.AddedAllocatedBytes >= 0
                    ? recovery.AddedAllocatedBytes.Format() + " additional storage attributed"
                    : "Measured storage decreased by " + (-recovery.AddedAllocatedBytes).Format() + " after checking changed items";
                _scanDetails += $"\n\nTargeted standard check: {recovery.MetadataReads:N0} metadata checks · {recovery.FoldersEnumerated:N0} folders checked." +
                    $"\n{recovery.FilesRecovered:N0} files verified · {recovery.FilesDiscovered:N0} missing files discovered." +
                    $"\n{adjustment} · {recovery.Elapsed.TotalSeconds:0.#} seconds. Already measured branches were retained.";
            }
            _scanDetails += CoverageDetails(_scan.Coverage);
        }

        /// <summary>
        /// Returns an empty string for null coverage. Each section gets its own header and appears
        /// only when it has something to list.
        /// </summary>
        static string CoverageDetails(ScanCoverageDiagnostics? coverage)
        {
            if (coverage is null) return "";
            string result = "";
            if (coverage.Unresolved.Count > 0)
            {
                result += "\n\nRemaining coverage checks";
                foreach (ScanCoverageIssue issue in coverage.Unresolved)
                    result += $"\n{issue.Category}: {issue.Items:N0} {(issue.Items == 1 ? "item" : "items")}." + (issue.LogicalBytes > 0 ? " " + issue.LogicalBytes.Format() + " logical size with unverified allocation." : "");
                result += "\nThese counts describe coverage, not a breakdown of Not mapped storage. Logical size is not space on disk.";
            }
            if (coverage.Catalog is { } catalog)
            {
                var observations = new (string Label, long Count)[]
                {
                    ("Incomplete metadata", catalog.IncompleteMetadataEntries), ("Files changed", catalog.ChangedFileEntries),
                    ("Folders changed", catalog.ChangedFolderEntries), ("Unavailable parents", catalog.UnavailableParentEntries),
                    ("Unsupported names", catalog.UnsupportedNameEntries), ("Entries behind filesystem links", catalog.ExcludedLinkEntries),
                    ("Unsupported reparse entries", catalog.UnsupportedReparseEntries), ("Invalid records", catalog.InvalidRecords),
                    ("Missing extension records", catalog.OrphanExtensions), ("Unlocated folder boundaries", catalog.UnlocatedBoundaryRequests)
                }.Where(item => item.Count > 0).ToArray();
                if (observations.Length > 0)
                    result += "\n\nInitial file-table observations (before the standard check)\n" +
                        string.Join("\n", observations.Select(item => $"{item.Label}: {item.Count:N0}."));
            }
            return result;
        }

        /// <summary>
        /// Does nothing while busy, without a scan, or while another dialog is open.
        /// </summary>
        async void ShowScanDetails(object sender, RoutedEventArgs e)
        {
            if (_busy || _scan is null || _activeDialog is not null) return;
            // Falls back to a short method-and-counts text when no summary has been written.
            string details = _scanDetails.Length > 0 ? _scanDetails : $"Method: {_scan.Method}\n{_scan.Files:N0} files · {_scan.Folders:N0} folders\n{_scan.Issues:N0} excluded or unreadable items.";
            if (CurrentDriveUsage is { } usage)
            {
                details += $"\n\nWindows reports {usage.UsedBytes.Format()} used. Files measured: {usage.MeasuredBytes.Format()}.";
                // The not-mapped and excess notes are each added only when their byte count is
                // positive.
                if (usage.NotMappedBytes > 0) details += "\n" + usage.NotMappedBytes.Format() + " not mapped: used storage that couldn't be assigned to files, including inaccessible locations and filesystem storage. It is not free space or a cleanup target.";
                if (usage.ExcessBytes > 0) details += "\nFile measurements exceed current used space by " + usage.ExcessBytes.Format() + ". Rescan to compare a fresh snapshot.";
            }
            details += "\n\nScan results stay on this PC. Partial results can still help you explore, but don't account for every location.";
            await Message("Scan details", details);
        }

        void RevealHiddenItems(object sender, RoutedEventArgs e)
        {
            // Ignored while a scan is running.
            if (!_busy) ShowHiddenBox.IsChecked = true;
        }

        async void ShowMapHelp(object sender, RoutedEventArgs e)
        {
            // Refuses to stack a second dialog.
            if (_activeDialog is not null) return;
            await Message("How to read this map", """
Sunburst rings show nested folders; each segment's angle shows its share of space on disk. Sankey bands show the same breakdown as flows. Colors connect folders to the list; they don't mean an item is safe to delete.

The accounting key describes items directly inside the current folder. Visible items includes everything inside each visible folder. Gray Hidden items regions are included in totals, with names concealed. Use View → Hidden items to explore them. Open a folder to see its own breakdown.

Not mapped appears only at the drive root: storage Windows reports as used that this scan couldn't assign to files. It is different from hidden items and free space. Details explains the scan coverage. Unknown allocations are marked ≥.

Click a folder to explore. Select a row to inspect it, or drag it into the cleanup tray. Review cleanup before requesting recycling. Moving items to Recycle Bin doesn't immediately free space on that drive.

Keyboard shortcuts
Alt+Up — Open the parent folder
Ctrl+F — Find in this scan
Enter — Open the selected folder while the file list has focus
Ctrl+Enter — Collect the selected item
Esc — Close a dialog or restore the expanded graph
"""); }
        /// <summary>
        /// Items whose node is a folder count as folders and the rest as files. Two folders and one
        /// file give "2 folders · 1 file · … estimated". An empty tray gives "No items" followed by
        /// the formatted zero total.
        /// </summary>
        string CleanupBatchSummary()
        {
            int folders = _tray.Count(e => e.Node.IsFolder);
            int files = _tray.Count - folders;
            var parts = new List<string>();
            if (folders > 0) parts.Add($"{folders:N0} {(folders == 1 ? "folder" : "folders")}");
            if (files > 0) parts.Add($"{files:N0} {(files == 1 ? "file" : "files")}");
            if (parts.Count == 0) parts.Add("No items");
            return string.Join(" · ", parts) + " · " + _tray.Sum(e => e.EstimatedBytes).Format() + " estimated";
        }

        void AddScanServiceSettings(StackPanel panel)
        {
            // Adds nothing on systems where the setup isn't supported.
            if (!ScanServiceSetup.IsSupported) return;
            // Titles and button captions reflect install state when the panel is built; the
            // handlers below update them afterward.
            var title = new TextBlock { Text = ScanServiceClient.IsInstalled ? "Local scan service installed" : "Approve MFT scanning once", FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
            panel.Children.Add(title);
            panel.Children.Add(new TextBlock
            {
                Text = "One administrator approval installs a read-only service for your Windows account. Later whole-drive scans need no permission prompt. The service never cleans up files or sends data online. Updating the app may require repairing access. Remove the service here whenever you want.",
                TextWrapping = TextWrapping.Wrap, Foreground = Brush("MutedBrush"), FontSize = 12
            });
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            var enable = new Button { Content = ScanServiceClient.IsInstalled ? "Repair service access" : "Enable scan service", IsEnabled = !_busy };
            var remove = new Button { Content = "Remove service", Visibility = ScanServiceClient.IsInstalled ? WinUIVisibility.Visible : WinUIVisibility.Collapsed, IsEnabled = !_busy };
            var feedback = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = Brush("MutedBrush") };
            // A polite live region lets screen readers announce feedback changes without
            // interrupting.
            AutomationProperties.SetLiveSetting(feedback, AutomationLiveSetting.Polite);
            enable.Click += async (_, _) =>
            {
                // All controls stay disabled during the elevation prompt, then are re-enabled
                // unless a scan is running.
                SetControlsEnabled(false);
                feedback.Text = "Waiting for administrator approval…";
                // Labels switch to the installed state only after ChangeAsync succeeds. A failure
                // shows the cleaned error message and leaves the labels unchanged.
                try { await ScanServiceSetup.ChangeAsync(false); title.Text = "Local scan service installed"; enable.Content = "Repair service access"; feedback.Text = "Scan service access is ready."; }
                catch (Exception ex) { feedback.Text = ScanServiceSetup.CleanDetail(ex.Message); }
                finally { SetControlsEnabled(!_busy); remove.Visibility = ScanServiceClient.IsInstalled ? WinUIVisibility.Visible : WinUIVisibility.Collapsed; }
            };
            remove.Click += async (_, _) =>
            {
                SetControlsEnabled(false);
                feedback.Text = "Waiting for administrator approval…";
                // On failure only the feedback text changes; the title, captions and Remove button
                // keep their previous state.
                try { await ScanServiceSetup.ChangeAsync(true); title.Text = "Approve MFT scanning once"; enable.Content = "Enable scan service"; remove.Visibility = WinUIVisibility.Collapsed; feedback.Text = "Scan service was removed."; }
                catch (Exception ex) { feedback.Text = ScanServiceSetup.CleanDetail(ex.Message); }
                finally { SetControlsEnabled(!_busy); }
            };
            actions.Children.Add(enable); actions.Children.Add(remove);
            panel.Children.Add(actions); panel.Children.Add(feedback);
        }

        /// <summary>
        /// Caches the file list's scroller once the list has loaded, when its template parts exist.
        /// </summary>
        void FileListLoaded(object sender, RoutedEventArgs e) => _fileScroll = FindFileScroller(Files);
    }
}
