/*
 * Handles moving around a finished scan: entering and leaving folders, filling the file list,
 * showing details for the selected node, and the search, largest-files and older-files views.
 * OpenScope sets the current folder and rebuilds the breadcrumbs, then calls ShowRows and
 * SelectNode(null), so the detail pane is reset after every list change. A shared counter,
 * _listRequest, is read together with a captured _scan reference, so background queries throw away
 * their results when a newer request, a new scan or a busy state arrives first. SetBusy and
 * SetExpanded switch controls and layout for scanning and for the enlarged graph.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using StorageScanner.Core;

namespace StorageScanner.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Tries the fast NTFS scan first. Only access, missing-drive, missing-file and IO errors lead
    /// to the traditional scan, and the fast scanner is cleaned up first. Any other exception
    /// propagates unchanged.
    /// </summary>
    private async Task<ScanResult> ScanNtfsWithFallbackAsync(
        Func<Task<ScanResult>> scanNtfs,
        Func<string, Task<ScanResult>> scanTraditional,
        CancellationToken cancellation)
    {
        try
        {
            return await scanNtfs();
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException
            or DriveNotFoundException or FileNotFoundException or IOException)
        {
            _fastScanner.CleanupAfterFailure();
        }

        // A cancel that arrived during the failed fast attempt stops here, so the slower scan
        // never starts.
        cancellation.ThrowIfCancellationRequested();
        return await scanTraditional("the slower compatible scan");
    }
    /// <summary>
    /// _busy is assigned before the Update calls because they read it. Controls that start scans
    /// require both an idle state and _entitlement.CanScan, while navigation-only controls require
    /// only an idle state.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        ScanButton.IsEnabled = !busy && _entitlement.CanScan;
        UpdateFolderNavigation();
        UpdateScopeOverview();
        UpdateCapacity();
        UpdateAccounting();
        // The details button appears only when idle and after a scan exists.
        ScanDetailsButton.Visibility = !_busy && _scan is not null
            ? Visibility.Visible
            : Visibility.Collapsed;
        WelcomeScanButton.IsEnabled = FolderButton.IsEnabled = WelcomeFolderButton.IsEnabled = !busy && _entitlement.CanScan;
        foreach (var button in _driveButtons) button.IsEnabled = !busy;
        LargestButton.IsEnabled = DownloadsButton.IsEnabled = OlderButton.IsEnabled =
        ShowHiddenBox.IsEnabled = FileViewButton.IsEnabled = !busy;
        MyFilesButton.IsEnabled = !busy && _entitlement.CanScan;
        // Review also requires at least one item in the tray.
        ReviewButton.IsEnabled = !busy && _entitlement.CanScan && _tray.Count > 0;
        UpdateCollectionActions();
        RefreshRows();
    }

    /// <summary>
    /// The null-conditional makes a click with no scan running do nothing.
    /// </summary>
    private void CancelScan(object sender, RoutedEventArgs e) => _cancellation?.Cancel();

    private void UpdateFolderNavigation()
    {
        // Up is enabled only when idle and the scope has a parent, and the tooltip then shows that
        // parent's path.
        UpButton.IsEnabled = !_busy && _scope?.Parent is not null;
        ToolTipService.SetToolTip(UpButton, _scope?.Parent is { } parent
            ? "Up one level (Alt+Up)\n" + parent.Path
            : "At the top of this scan");
    }

    private void GoUp(object sender, RoutedEventArgs e) => NavigateUp();

    /// <summary>
    /// Returns false when busy or already at the top, so the caller can tell whether navigation
    /// happened.
    /// </summary>
    private bool NavigateUp()
    {
        if (_busy || _scope?.Parent is not { } parent) return false;
        OpenScope(parent);
        return true;
    }

    private void OpenNode(StorageNode node)
    {
        if (_busy) return;
        // Folders become the new scope. Files are only selected.
        if (node.IsFolder) OpenScope(node); else SelectNode(node);
    }

    private void OpenScope(StorageNode scope)
    {
        _scope = scope;
        // Search text is cleared because the list now shows this folder's children instead of
        // search results.
        Search.Text = "";
        ScopeTitle.Text = "Storage map";
        UpdateCapacity();
        ShowMap(true);
        MapReadout.Text = ScopeReadout();
        // The empty-list message depends on how the folder was read. A folder with a warning or
        // unknown allocation shows "No items could be read" instead of "This folder is empty".
        ShowRows(scope.Children, scope.Warning is not null || !scope.AllocationKnown
            ? "No items could be read in this folder." : "This folder is empty.");
        ListHeading.Text = NodeName(scope);
        Breadcrumbs.Children.Clear();
        // Walking Parent links starts at the scope, and the stack reverses that order, so
        // breadcrumbs run from root to scope. For root\a\b the pushes are b, a, root, and the loop
        // visits root, a, b.
        var ancestors = new Stack<StorageNode>();
        for (StorageNode? node = scope; node is not null; node = node.Parent) ancestors.Push(node);
        foreach (var node in ancestors)
        {
            // A separator goes only between crumbs, never before the first.
            if (Breadcrumbs.Children.Count > 0)
                Breadcrumbs.Children.Add(new TextBlock { Text = "\\", FontSize = 12, Foreground = Brush("MutedBrush"), VerticalAlignment = VerticalAlignment.Center });
            var crumb = new Button
            {
                Content = BreadcrumbName(node, node == scope),
                Tag = node,
                Background = new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(2, 0, 2, 0),
                MinWidth = 0, Height = 32, MinHeight = 32,
                CornerRadius = new CornerRadius(4), FontSize = 12
            };
            // Each handler captures its own loop node and ignores clicks while a scan is running.
            crumb.Click += (_, _) => { if (!_busy) { OpenScope(node); SelectNode(null); } };
            ToolTipService.SetToolTip(crumb, node.Path);
            Breadcrumbs.Children.Add(crumb);
        }
        SelectNode(null);
        UpdateFolderNavigation();
        UpdateScopeOverview();
    }

    private string ScopeReadout()
    {
        // Returns empty text unless the current drive usage reports a positive ExcessBytes. In
        // that case it shows measured bytes against used bytes with a rescan hint.
        if (CurrentDriveUsage is not { ExcessBytes: > 0 } usage) return "";
        return $"{Sizes.Format(usage.MeasuredBytes)} files measured · {Sizes.Format(usage.UsedBytes)} currently used · Rescan to compare";
    }
    private bool IsVisibleInView(StorageNode node)
        => StorageVisibility.IsVisible(node, _scan?.Root, _settings.ShowHidden);

    /// <summary>
    /// Stopping the search timer and bumping _listRequest invalidates any pending search or
    /// background list query before the list is replaced.
    /// </summary>
    private void ShowRows(IEnumerable<StorageNode> nodes, string emptyText = "No items in this view.", bool showLocation = false)
    {
        _searchTimer?.Stop();
        _listRequest++;
        _viewNodes = nodes.ToArray();
        _viewLocations = showLocation;
        // Direct children of the scope are judged for visibility against the scope, and all other
        // nodes against the scan root. Rows are sorted by allocated bytes, largest first, with
        // ties broken by case-insensitive name.
        var rows = _viewNodes.Where(n => StorageVisibility.IsVisible(n, n.Parent == _scope ? _scope : _scan?.Root, _settings.ShowHidden))
            .OrderByDescending(n => n.AllocatedBytes).ThenBy(n => n.Name, StringComparer.OrdinalIgnoreCase)
            .Select(n => new FileRow
            {
                Node = n, Tint = Map.ColorFor(n), BlockReason = CleanupPolicy.BlockReason(n),
                Context = showLocation && _scan is not null ? Path.GetRelativePath(_scan.Root.Path, n.Path) : null
            }).ToArray();
        // When nodes existed but all were filtered out as hidden, this hint replaces the caller's
        // empty text.
        _emptyListText = rows.Length == 0 && _viewNodes.Length != 0 && !_settings.ShowHidden
            ? "Only hidden items here. Use View → Hidden items to view them."
            : emptyText;
        // ItemsSource is set before SelectNode(null) runs, because SelectNode reads
        // Files.Items.Count to choose the empty-list text.
        Files.ItemsSource = rows;
        ListCount.Text = "Size";
        RefreshRows();
        SelectNode(null);
    }

    private void FileSelected(object sender, SelectionChangedEventArgs e)
        => SelectNode((Files.SelectedItem as FileRow)?.Node);

    /// <summary>
    /// ItemClick also fires on a row that is already selected, which SelectionChanged does not
    /// report.
    /// </summary>
    private void FileClicked(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is FileRow row) SelectNode(row.Node);
    }

    private void SelectNode(StorageNode? node)
    {
        _selected = node;
        Map.Highlight(node);
        _previewNode = null;
        Map.Preview(null);
        UpdateRowHighlights();
        // With nothing selected, a scan present and an empty list, the name field shows the list's
        // empty text instead of the usual prompt.
        DetailName.Text = node?.Name ?? ((_scan is not null && Files.Items.Count == 0) ? _emptyListText : "Select an item to inspect it.");
        DetailPath.Text = node?.Path ?? "";
        DetailsToggle.IsEnabled = node is not null;
        DetailActions.Visibility = DetailSummary.Visibility = DetailsToggle.Visibility = node is null ? Visibility.Collapsed : Visibility.Visible;
        if (node is null)
        {
            DetailsToggle.IsChecked = false;
            DetailExtras.Visibility = Visibility.Collapsed;
        }
        // Only the first matching tag is appended, in this order: Protected, Needs a fresh check,
        // Synced, Link only.
        DetailSummary.Text = node is null ? "" :
            Sizes.Format(node.AllocatedBytes) + " on disk" +
            (CleanupPolicy.BlockReason(node) is not null ? " · Protected" :
            !node.AllocationKnown || node.Warning is not null ? " · Needs a fresh check" :
            node.IsCloudManaged ? " · Synced" : node.IsFileSystemLink ? " · Link only" : "");
        ToolTipService.SetToolTip(DetailSummary, node is not null ? CleanupPolicy.BlockReason(node) ?? CleanupPolicy.Advisory(node) : null);
        DetailPath.Visibility = DetailSize.Visibility = node is null ? Visibility.Collapsed : Visibility.Visible;
        // The root of a whole-drive scan compares drive usage with measured bytes. Other nodes
        // show allocation, or "Allocation incomplete", plus logical size. The modified date
        // appears only when Identity is not the default value.
        DetailSize.Text = node is null ? "" :
            IsWholeDriveScan && node == _scan?.Root
                ? $"{Sizes.Format(_volume!.Used)} used on drive · {Sizes.Format(node.AllocatedBytes)} measured in files"
                : $"{(node.AllocationKnown ? Sizes.Format(node.AllocatedBytes) + " on disk" : "Allocation incomplete")} · {Sizes.Format(node.LogicalBytes)} logical\n{(node.Identity != default(FileIdentity) ? "Modified " + node.ModifiedUtc.ToLocalTime().ToString("g") : "Modified date unavailable")}";
        // The warning text takes the first non-null value in this order: block reason, advisory,
        // node warning, hard-link note. An empty result hides the warning.
        DetailWarning.Text = node is null ? "" : CleanupPolicy.BlockReason(node) ?? CleanupPolicy.Advisory(node) ?? node.Warning ?? (node.LinkCount > 1 ? "Hard-linked file. Removing one link may reclaim no space." : "");
        DetailWarning.Visibility = string.IsNullOrEmpty(DetailWarning.Text) ? Visibility.Collapsed : Visibility.Visible;
        UpdateCollectionActions();
        RevealButton.IsEnabled = node is not null;
        // With nothing selected or the drive root selected, the readout falls back to the scope
        // summary.
        MapReadout.Text = node is null || (IsWholeDriveScan && node == _scan!.Root) ? ScopeReadout()
            : node.Name + "   " + Sizes.Format(node.AllocatedBytes);
    }

    private void SearchChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        // Only user typing triggers a search. Each keystroke replaces the timer, so the query runs
        // 220 ms after the last keystroke.
        if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput || _scan is null || _busy) return;
        _listRequest++;
        _searchTimer?.Stop();
        _searchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(220) };
        _searchTimer.Tick += async (_, _) =>
        {
            _searchTimer!.Stop();
            var term = Search.Text.Trim();
            // The scan, request number and term are captured here. After the await, results are
            // dropped if any of them no longer match current state.
            var version = _scan;
            var request = ++_listRequest;
            // An emptied search box restores the current folder's listing instead of searching.
            if (term.Length == 0) { if (_scope is not null) { ShowRows(_scope.Children, "This folder is empty."); ListHeading.Text = NodeName(_scope); } return; }
            // Copying _allNodes into a local gives the background query a fixed array reference.
            var nodes = _allNodes;
            // At most 1,000 matches, largest first, are taken. ShowRows re-sorts them anyway.
            var matches = await Task.Run(() => nodes.Where(IsVisibleInView)
                .Where(n => n.Name.Contains(term, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(n => n.AllocatedBytes).Take(1_000).ToArray());
            if (version != _scan || _busy || request != _listRequest || Search.Text.Trim() != term) return;
            ShowRows(matches, "No files or folders match this search.");
            ListHeading.Text = "Search results (up to 1,000)";
        };
        _searchTimer.Start();
    }

    private async void ShowLargest(object sender, RoutedEventArgs e) => await ShowLargestAsync();

    private async Task ShowLargestAsync()
    {
        if (_scan is null || _busy) { Status.Text = "Scan a drive or folder first."; return; }
        ClearSearch();
        SetExpanded(false);
        ListHeading.Text = "Largest files (up to 1,000)";
        // The precomputed list is used directly when hidden items are shown, when it holds fewer
        // than 1,000 entries, or when none of its entries is hidden. Otherwise filtering it could
        // leave fewer than 1,000 rows, so all nodes are searched in the background.
        if (_settings.ShowHidden || _largestFiles.Length < 1_000
            || _largestFiles.All(IsVisibleInView))
        {
            ShowRows(_largestFiles.Where(IsVisibleInView), "No files were found in this scan.");
            return;
        }
        // The list is emptied with a progress message while the background query runs.
        ShowRows(Array.Empty<StorageNode>(), "Finding the largest visible files…");
        var version = _scan;
        var nodes = _allNodes;
        var request = ++_listRequest;
        var matches = await Task.Run(() => nodes.Where(n => !n.IsFolder && IsVisibleInView(n))
            .OrderByDescending(n => n.AllocatedBytes).Take(1_000).ToArray());
        if (version != _scan || request != _listRequest || _busy) return;
        // Layout and heading are set again after the await, because other actions may have changed
        // them while the query ran.
        SetExpanded(false);
        ShowRows(matches, "No files were found in this scan.");
        ListHeading.Text = "Largest files (up to 1,000)";
    }

    private async void ShowDownloads(object sender, RoutedEventArgs e)
        => await ShowDownloadsAsync(null);

    private async void ShowOlder(object sender, RoutedEventArgs e) => await ShowOlderAsync();

    private async Task ShowOlderAsync()
    {
        if (_scan is null || _busy) { Status.Text = "Scan a drive or folder first."; return; }
        ClearSearch();
        var version = _scan;
        var nodes = _allNodes;
        // The cutoff is six calendar months before the current UTC time, compared against each
        // file's ModifiedUtc.
        var cutoff = DateTime.UtcNow.AddMonths(-6);
        var request = ++_listRequest;
        var matches = await Task.Run(() => nodes.Where(n => !n.IsFolder && IsVisibleInView(n) && n.ModifiedUtc < cutoff)
            .OrderByDescending(n => n.AllocatedBytes).Take(1_000).ToArray());
        if (version != _scan || _busy || request != _listRequest) return;
        SetExpanded(false);
        ShowRows(matches, "No files older than six months were found.");
        ListHeading.Text = "Older than 6 months";
        Status.Text = "Age is a review cue. Older files may still be important.";
    }

    private void ChooseSunburst(object sender, RoutedEventArgs e)
    {
        _sankey = false;
        SunburstToggle.IsChecked = true; SankeyToggle.IsChecked = false;
        ShowMap(false);
        MapHint.Text = "Rings show nested folders · Click a folder to explore";
    }

    private void ChooseSankey(object sender, RoutedEventArgs e)
    {
        _sankey = true;
        SunburstToggle.IsChecked = false; SankeyToggle.IsChecked = true;
        // Windows narrower than 1,100 pixels switch to the expanded layout for the band view.
        if (Root.ActualWidth < 1_100) SetExpanded(true);
        ShowMap(false);
        MapHint.Text = "Band width shows space on disk · Click a folder to explore";
    }

    private void ToggleExpanded(object sender, RoutedEventArgs e)
        => SetExpanded(!_expanded);

    /// <summary>
    /// Expanding hides the side panels, sets the rail and list columns to zero width, and removes
    /// the map margin. Restoring brings back 194 and BrowserWidth. AdaptLayout then reflows the
    /// result.
    /// </summary>
    private void SetExpanded(bool expanded)
    {
        _expanded = expanded;
        FilePanel.Visibility = Rail.Visibility = CapacityPanel.Visibility =
            expanded ? Visibility.Collapsed : Visibility.Visible;
        RailColumn.Width = new GridLength(expanded ? 0 : 194);
        ListColumn.Width = new GridLength(expanded ? 0 : BrowserWidth);
        MapPanel.Margin = new Thickness(0, 0, expanded ? 0 : 16, 0);
        ExpandedAdd.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        ExpandIcon.Glyph = expanded ? "\uE73F" : "\uE740";
        ToolTipService.SetToolTip(ExpandButton, expanded ? "Restore layout (Esc)" : "Expand graph");
        ExpandLabel.Text = expanded ? "Restore layout" : "Expand graph";
        // The accessible name follows the visible label so both always say the same thing.
        AutomationProperties.SetName(ExpandButton, ExpandLabel.Text);
        AdaptLayout();
    }
}
