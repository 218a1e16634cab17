/*
 * Handles the main window's quick jumps to the user folder and the Downloads folder, the cleanup
 * tray and what happens after cleanup results come back, dragging file rows into the tray, and the
 * highlighting of hovered and selected rows. Most actions first check the shared _busy flag and
 * _entitlement.CanScan. Work that runs in the background is dropped if _scan or _listRequest has
 * changed by the time it finishes. Cleanup results remove entries from _tray, clear the cached
 * drive scans for their drives, and then start a rescan of the nearest scanned path that still
 * exists.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using StorageScanner.Core;
using Microsoft.UI;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Input;
using Windows.ApplicationModel.DataTransfer;

namespace StorageScanner.App;

public sealed partial class MainWindow : Window
{
    private async Task ShowMyFilesAsync(string? profilePath = null)
    {
        if (_busy || !_entitlement.CanScan)
            return;
        profilePath ??= Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (string.IsNullOrEmpty(profilePath))
        {
            Status.Text = "Windows could not locate your user folder.";
            return;
        }
        ClearSearch();
        SetExpanded(false);
        // Looks in the current scan first. It only scans when the profile folder is not in the
        // loaded tree.
        StorageNode? result = FindSelectionNode(profilePath);
        if (_busy) return;
        if (result is null)
        {
            var root = Path.GetPathRoot(profilePath)!;
            var volume = _volumes.FirstOrDefault(v => DriveKey(v.Root) == DriveKey(root));
            // If the profile's drive already has a cached scan, it switches to that volume.
            // Otherwise it scans the whole drive root (for example "C:\") when fast NTFS scanning
            // is on and supported, and the profile folder alone when it is not.
            if (_driveScans.ContainsKey(DriveKey(root)) && volume is not null)
            {
                SelectVolume(volume);
                result = FindSelectionNode(profilePath);
            }
            else
            {
                await ScanPath(_settings.FastNtfs && FastNtfsScanner.Supports(root)
                    ? root : profilePath, afterCleanup: false);
                result = FindSelectionNode(profilePath);
            }
        }
        // _busy is checked again because another operation may have started while the scan was
        // awaited.
        if (result is null || _busy)
        {
            Status.Text = "Your user folder was not readable in this scan.";
            return;
        }
        OpenScope(result);
        Status.Text = $"Your files · {profilePath}";
    }

    /// <summary>
    /// A success clears an entry's earlier failure. A failure records or overwrites its message.
    /// Failures for entries that are no longer in the tray are then pruned.
    /// </summary>
    private void RememberCleanupResults(IReadOnlyList<RecycleResult> results)
    {
        foreach (var result in results)
        {
            if (result.Succeeded) _cleanupFailures.Remove(result.Entry);
            else _cleanupFailures[result.Entry] = result.Message;
        }
        // ToArray takes a snapshot of the keys, because removing from the dictionary while
        // enumerating its keys would throw.
        foreach (var entry in _cleanupFailures.Keys.Where(entry => !_tray.Contains(entry)).ToArray())
            _cleanupFailures.Remove(entry);
    }

    /// <summary>
    /// Returns "name: message" for one failure, a general hint for several failures, and an empty
    /// string when none failed.
    /// </summary>
    private static string CleanupFailureSummary(IReadOnlyList<RecycleResult> results)
    {
        var failed = results.Where(result => !result.Succeeded).ToArray();
        return failed.Length == 1
            ? $"{NodeName(failed[0].Entry.Node)}: {failed[0].Message}"
            : failed.Length > 1 ? "Review cleanup to see why each item was kept." : "";
    }

    /// <summary>
    /// Walks from root down the relative path one folder name at a time, ignoring case, and stops
    /// at the first name that was not scanned. Example: root C:\Data with path C:\Data\a\b\c, where
    /// only a\b was scanned, returns the node for b. A null path or a path outside root returns
    /// root.
    /// </summary>
    private static StorageNode NearestScannedFolder(StorageNode root, string? path)
    {
        if (path is null || !LocalPaths.Contains(root.Path, path)) return root;
        var relative = Path.GetRelativePath(root.Path, path);
        if (relative == ".") return root;
        var current = root;
        foreach (var component in relative.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            var next = current.Children.FirstOrDefault(child => child.IsFolder
                && child.Name.Equals(component, StringComparison.OrdinalIgnoreCase));
            if (next is null) break;
            current = next;
        }
        return current;
    }

    /// <summary>
    /// With no successes it only refreshes the volume snapshot and returns NotStarted, which leads
    /// to the "no rescan was needed" message.
    /// </summary>
    private async Task<ScanCompletion> ApplyCleanupResultsAsync(IReadOnlyList<RecycleResult> results)
    {
        var removed = results.Where(result => result.Succeeded).ToArray();
        if (removed.Length == 0)
        {
            RefreshVolumeSnapshot();
            return ScanCompletion.NotStarted;
        }

        // The scan path and open scope are captured before the tray and cache change. The scope is
        // passed on so the rescan can reopen the same folder.
        var rescanPath = _scanPath;
        var rescanScope = _scope?.Path;
        foreach (var result in removed)
        {
            _tray.Remove(result.Entry);
            var root = Path.GetPathRoot(result.Entry.Path);
            // Removes the cached scan for each affected drive, so that drive is scanned again the
            // next time it is selected rather than served from the cache.
            if (root is not null) _driveScans.Remove(DriveKey(root));
        }
        UpdateTray();
        OpenBinButton.Visibility = Visibility.Visible;

        if (rescanPath is null) return ScanCompletion.Failed;
        // If a removed item was the scanned path or one of its ancestors, the rescan moves up a
        // level until it reaches a folder that survived. Example: scanned C:\Data\Old with C:\Data
        // removed climbs to C:\Data and then to C:\. Running out of parents returns Failed.
        while (removed.Any(result =>
            LocalPaths.Contains(result.Entry.Path, rescanPath)))
        {
            var parent = Path.GetDirectoryName(rescanPath.TrimEnd('\\'));
            if (string.IsNullOrEmpty(parent)) return ScanCompletion.Failed;
            rescanPath = parent;
        }

        SetBusy(false);
        var completion = await ScanPath(rescanPath, afterCleanup: true, restoreFolderPath: rescanScope);
        // Items were already removed, so a rescan that never started is reported as Failed rather
        // than as "nothing moved".
        return completion == ScanCompletion.NotStarted ? ScanCompletion.Failed : completion;
    }

    /// <summary>
    /// The default arm covers NotStarted.
    /// </summary>
    private static string CleanupRefreshMessage(ScanCompletion completion) => completion switch
    {
        ScanCompletion.Completed => "Storage map refreshed automatically.",
        ScanCompletion.Partial => "Automatic rescan finished with partial coverage.",
        ScanCompletion.Cancelled => "Automatic rescan cancelled. Rescan to refresh the map; cleanup changes remain.",
        ScanCompletion.Failed => "Automatic rescan could not finish. Rescan to refresh the map.",
        _ => "No items were moved; no rescan was needed.",
    };

    private void ClearSearch()
    {
        _searchTimer?.Stop();
        // Bumping _listRequest makes any pending list work that saved the old number discard its
        // result.
        _listRequest++;
        Search.Text = "";
    }

    /// <summary>
    /// Asks the shell for a known-folder path. A negative HRESULT yields null. path starts at 0, so
    /// the finally block frees the COM buffer only when one was returned.
    /// </summary>
    private static string? KnownDownloadsPath()
    {
        var id = new Guid("374DE290-123F-4565-9164-39C4925E467B");
        IntPtr path = 0;
        try { return SHGetKnownFolderPath(ref id, 0x00004000, 0, out path) >= 0
            ? System.Runtime.InteropServices.Marshal.PtrToStringUni(path) : null; }
        finally { if (path != 0) System.Runtime.InteropServices.Marshal.FreeCoTaskMem(path); }
    }

    /// <summary>
    /// An exact match on the known path, ignoring case and a trailing backslash, wins as the only
    /// result. Otherwise every scanned folder named Downloads is returned, so there may be none or
    /// several.
    /// </summary>
    private static StorageNode[] ResolveDownloads(IEnumerable<StorageNode> nodes, string? knownPath)
    {
        var folders = nodes.Where(node => node.IsFolder).ToArray();
        var known = knownPath is null ? null : folders.FirstOrDefault(node =>
            node.Path.TrimEnd('\\').Equals(knownPath.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));
        return known is not null ? [known] : folders.Where(node =>
            Path.GetFileName(node.Path.TrimEnd('\\')).Equals("Downloads", StringComparison.OrdinalIgnoreCase)).ToArray();
    }

    private async Task ShowDownloadsAsync(string? knownPath = null)
    {
        if (_scan is null || _busy) { Status.Text = "Scan a drive or folder first."; return; }
        ClearSearch();
        // The scan, its node list and a new request number are captured before the off-thread
        // search. The result is ignored if any of them has changed or a busy operation has begun
        // in the meantime.
        var version = _scan;
        var nodes = _allNodes;
        var request = ++_listRequest;
        knownPath ??= KnownDownloadsPath();
        var rows = await Task.Run(() => ResolveDownloads(nodes, knownPath));
        if (version != _scan || _busy || request != _listRequest) return;
        SetExpanded(false);
        // A single match opens directly. Zero or several matches are shown as a list for the user
        // to choose from.
        if (rows.Length == 1) { OpenScope(rows[0]); Status.Text = "Downloads folder in this scan."; }
        else
        {
            ShowRows(rows, "No Downloads folders were found in this scan.", true);
            ListHeading.Text = rows.Length == 0 ? "Downloads" : "Choose a Downloads folder";
            Status.Text = rows.Length == 0
                ? "Your Downloads folder may be outside this scan."
                : "Several Downloads folders found. Open the one you want from the list.";
        }
    }

    private void RowPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        _pressedDragItem = null;
        if (sender is Border row && e.GetCurrentPoint(row).Properties.IsLeftButtonPressed)
            PrepareRowDrag(row, e.OriginalSource as DependencyObject);
    }

    /// <summary>
    /// Arms a drag only for rows currently in the list. A press that lands inside a button within
    /// the row, found by walking visual parents up to the row, does not arm a drag, so the row's
    /// own buttons still work as clicks.
    /// </summary>
    private bool PrepareRowDrag(Border row, DependencyObject? source)
    {
        _pressedDragItem = null;
        if (_busy || !_entitlement.CanScan || source is null || row.DataContext is not FileRow item
            || !Files.Items.Contains(item)) return false;
        for (DependencyObject? current = source; current is not null && current != row;
            current = VisualTreeHelper.GetParent(current))
            if (current is ButtonBase) return false;
        _pressedDragItem = item;
        Files.SelectedItem = item;
        SelectNode(item.Node);
        return true;
    }

    /// <summary>
    /// Only the first dragged item counts. Nodes that are already collected (including items inside
    /// a collected folder) or that CleanupPolicy blocks are refused. The package carries a marker
    /// text with a Copy operation.
    /// </summary>
    private bool BeginItemDrag(IEnumerable<object> items, DataPackage data)
    {
        _dragged = null;
        var node = (items.FirstOrDefault() as FileRow)?.Node;
        if (_busy || !_entitlement.CanScan || node is null || IsCollected(node)
            || CleanupPolicy.BlockReason(node) is not null) return false;
        _dragged = node;
        data.SetText("StorageScanner:collected-item");
        data.RequestedOperation = DataPackageOperation.Copy;
        return true;
    }

    /// <summary>
    /// The drag must start from the same row that received the armed press. Otherwise it is
    /// cancelled.
    /// </summary>
    private bool BeginRowDrag(Border row, DataPackage data)
    {
        _dragged = null;
        return row.DataContext is FileRow item && item == _pressedDragItem
            && Files.Items.Contains(item) && BeginItemDrag([item], data);
    }

    private void StartRowDrag(UIElement sender, DragStartingEventArgs e)
    {
        e.Cancel = sender is not Border row || !BeginRowDrag(row, e.Data);
    }

    /// <summary>
    /// Clears the drag state whether the drop was accepted or not.
    /// </summary>
    private void RowDropCompleted(UIElement sender, DropCompletedEventArgs e)
    {
        _pressedDragItem = null;
        _dragged = null;
    }

    /// <summary>
    /// The tray accepts a drop only while a node drag that this window started is still pending.
    /// </summary>
    private DataPackageOperation TrayDragOperation =>
        _busy || !_entitlement.CanScan || _dragged is null
            ? DataPackageOperation.None : DataPackageOperation.Copy;

    private void TrayDragOver(object sender, DragEventArgs e)
    {
        e.AcceptedOperation = TrayDragOperation;
        e.Handled = true;
    }

    private void TrayDrop(object sender, DragEventArgs e)
    {
        e.AcceptedOperation = TrayDragOperation;
        CompleteTrayDrop();
        e.Handled = true;
    }

    /// <summary>
    /// The drag state is cleared before Collect, so a repeated drop event cannot collect the same
    /// node twice.
    /// </summary>
    private void CompleteTrayDrop()
    {
        var node = _dragged;
        _dragged = null;
        _pressedDragItem = null;
        if (!_busy && node is not null) Collect(node);
    }

    private void PagePointerPressed(object sender, PointerRoutedEventArgs e)
        => DismissSelectionFrom(e.OriginalSource as DependencyObject);

    /// <summary>
    /// Walks up from the clicked element. Clicks inside the detail panel, on interactive controls,
    /// or on elements tagged with a node keep the current selection. The walk stops at Root. Any
    /// other click clears the selection. Nothing is cleared while busy or while a dialog is open.
    /// </summary>
    private bool DismissSelectionFrom(DependencyObject? source)
    {
        if (_busy || _activeDialog is not null || source is null) return false;
        for (DependencyObject? current = source; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (current == DetailPanel || current is ButtonBase or SelectorItem or ScrollBar or Thumb or TextBox
                or AutoSuggestBox or ContentDialog || current is FrameworkElement { Tag: StorageNode }) return false;
            if (current == Root) break;
        }
        Files.SelectedItem = null;
        SelectNode(null);
        return true;
    }

    /// <summary>
    /// Root nodes take their name from the path. For example "D:\Media\" gives "Media", while "C:\"
    /// trims to "C:", whose file name is empty, so "C:" itself is shown.
    /// </summary>
    internal static string NodeName(StorageNode node) => node.Parent is null
        ? Path.GetFileName(node.Path.TrimEnd('\\')) is { Length: > 0 } name ? name : node.Path.TrimEnd('\\')
        : node.Name;
    /// <summary>
    /// Because the check uses containment, a folder in the tray also covers everything beneath it.
    /// </summary>
    private bool IsCollected(StorageNode node) => _tray.Any(entry => LocalPaths.Contains(entry.Path, node.Path));
    private void UpdateCollectionActions()
    {
        var collected = _selected is not null && IsCollected(_selected);
        AddButton.IsEnabled = ExpandedAdd.IsEnabled =
            !_busy && _entitlement.CanScan && _selected is not null && !collected
                && CleanupPolicy.BlockReason(_selected) is null;
        AddButton.Content = collected ? "Already collected" : _selected?.IsFolder == true ? "Add this folder" : "Add to cleanup";
        ExpandedAdd.Content = collected ? "Already collected" : "Add selection";
    }
    /// <summary>
    /// Pushes the collected and busy state into every visible row and recolours it.
    /// </summary>
    private void RefreshRows()
    {
        foreach (var row in Files.Items.OfType<FileRow>())
        {
            row.Collected = IsCollected(row.Node);
            row.Busy = _busy || !_entitlement.CanScan;
            row.RefreshColor();
        }
    }
    private void CollectRow(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: StorageNode node })
        {
            SelectNode(node);
            Collect(node);
        }
    }
    private void OpenRow(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: StorageNode node })
            OpenNode(node);
    }

    private void RowLoaded(object sender, RoutedEventArgs e)
    {
        // Subscribing with handledEventsToo set to true means presses already handled by child
        // controls still reach RowPointerPressed. The set prevents a duplicate subscription when a
        // row is loaded again.
        if (sender is Border row && _rowSurfaces.Add(row))
            row.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(RowPointerPressed), true);
        UpdateRowHighlights();
    }
    private void RowUnloaded(object sender, RoutedEventArgs e)
    {
        if (sender is Border row)
        {
            row.RemoveHandler(UIElement.PointerPressedEvent, new PointerEventHandler(RowPointerPressed));
            _rowSurfaces.Remove(row);
        }
    }
    private void RowPointerEntered(object sender, PointerRoutedEventArgs e)
        => PreviewNode((sender as Border)?.Tag as StorageNode);
    private void RowPointerExited(object sender, PointerRoutedEventArgs e)
        => PreviewNode(null);
    private void RowFocused(object sender, RoutedEventArgs e)
        => PreviewNode((sender as Border)?.Tag as StorageNode);
    private void RowFocusLost(object sender, RoutedEventArgs e)
        => PreviewNode(null);
    /// <summary>
    /// The readout falls back to the selected node. For the root of a whole-drive scan it shows the
    /// scope summary instead of a name and size.
    /// </summary>
    private void PreviewNode(StorageNode? node)
    {
        _previewNode = node;
        Map.Preview(node);
        UpdateRowHighlights();
        var shown = node ?? _selected;
        MapReadout.Text = shown is null || (IsWholeDriveScan && ReferenceEquals(shown, _scan!.Root))
            ? ScopeReadout() : $"{NodeName(shown)}   {Sizes.Format(shown.AllocatedBytes)}";
    }
    /// <summary>
    /// The background follows the hovered node or, if there is none, the selected node. The accent
    /// border always marks the selected node, even while another row is hovered.
    /// </summary>
    private void UpdateRowHighlights()
    {
        var active = _previewNode ?? _selected;
        foreach (var row in _rowSurfaces)
        {
            var ownerActive = active is not null && row.Tag is StorageNode node && node == active;
            row.Background = ownerActive
                ? Brush("ActiveBrush")
                : new SolidColorBrush(Colors.Transparent);
            row.BorderBrush = _selected is not null && row.Tag == _selected
                ? Brush("AccentBrush")
                : new SolidColorBrush(Colors.Transparent);
        }
    }

    /// <summary>
    /// Rebuilds the chips from scratch and shows only the first two tray entries. The rest are
    /// counted, so 5 entries show two chips and "+3 more".
    /// </summary>
    private void PopulateTrayChips()
    {
        TrayChips.Children.Clear();
        foreach (var entry in _tray.Take(2))
        {
            var chip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            chip.Children.Add(new TextBlock { Text = NodeName(entry.Node), FontSize = 12, MaxWidth = 80, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = Brush("MutedBrush") });
            chip.Children.Add(new FontIcon { Glyph = "\uE711", FontSize = 9, Foreground = Brush("MutedBrush") });
            var button = new Button { Content = chip, Padding = new Thickness(5, 2, 5, 2), MinHeight = 24, BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(4), Background = Brush("PanelBrush"), Tag = entry };
            AutomationProperties.SetName(button, $"Remove {NodeName(entry.Node)} from cleanup");
            ToolTipService.SetToolTip(button, entry.Path);
            // Clicking a chip only takes the entry out of the tray and leaves the files untouched.
            // Clicks are ignored while busy.
            button.Click += (_, _) => {
                if (_busy) return;
                _tray.Remove(entry); UpdateTray();
                Status.Text = "Item removed from the tray. Nothing was deleted.";
            };
            TrayChips.Children.Add(button);
        }
        if (_tray.Count > 2) TrayChips.Children.Add(new TextBlock { Text = $"+{_tray.Count - 2} more", FontSize = 12, Foreground = Brush("TrayMutedBrush"), VerticalAlignment = VerticalAlignment.Center });
    }
}
