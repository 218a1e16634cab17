using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using StorageScanner.Core;
using System.Diagnostics;
using System.Numerics;
using Windows.UI.Core;
using VirtualKey = global::Windows.System.VirtualKey;

namespace StorageScanner.App;

public sealed partial class MainWindow : Window
{
    void AdaptLayout()
    {
        // Window and size events can fire before the XAML tree is wired up.
        // Bail here so those early events are harmless.
        if (Root is null) return;
        AdaptScopeOverview();
        // 1100 px of width and 700 px of height are the breakpoints used throughout this method.
        ExpandLabel.Visibility = Root.ActualWidth < 1100 ? Visibility.Collapsed : Visibility.Visible;
        DriveSubtitle.Visibility = Root.ActualHeight < 700 ? Visibility.Collapsed : Visibility.Visible;
        // Chips need tray items plus room for them, either from the expanded map or from a window
        // at least 1100 wide.
        TrayChips.Visibility = _tray.Count > 0 && (_expanded || Root.ActualWidth >= 1100) ? Visibility.Visible : Visibility.Collapsed;
        MapHint.Visibility = _scan is not null || Root.ActualHeight < 700 ? Visibility.Collapsed : Visibility.Visible;
        // Below 420 px of map width the labels shorten, unless the map is expanded.
        ReviewLabel.Text = !_expanded && MapPanel.ActualWidth < 420 ? "Review" : "Review cleanup";
        TrayTitle.Text = _tray.Count == 0 ? "Cleanup tray" : (_expanded || MapPanel.ActualWidth >= 420) ? $"Cleanup tray · {_tray.Count:N0} {(_tray.Count == 1 ? "item" : "items")}" : "Cleanup tray";
        // Expanded mode keeps its own column and padding layout; only the visibility and label
        // updates above apply to it.
        if (_expanded) return;
        var narrow = Root.ActualWidth < 1100;
        RailColumn.Width = new GridLength(narrow ? 174 : 194);
        ListColumn.Width = new GridLength(BrowserWidth);
        var compactHeight = Root.ActualHeight < 700;
        MapToolbar.Margin = new Thickness(0, 0, 0, compactHeight ? 6 : 12);
        Workspace.Padding = new Thickness(narrow ? 16 : 24, compactHeight ? 8 : 16, narrow ? 16 : 24, 12);
        FileHeader.Spacing = compactHeight ? 8 : 12;
        LicenseLabel.Visibility = compactHeight ? Visibility.Collapsed : Visibility.Visible;
        LargeCapacitySummary.Visibility = CapacityBar.Visibility = compactHeight ? Visibility.Collapsed : Visibility.Visible;
        CompactCapacity.Visibility = compactHeight ? Visibility.Visible : Visibility.Collapsed;
        // The drive letter comes from the first two characters of the volume root. "on disk" is
        // appended only once a scan has finished and nothing is busy.
        CompactCapacity.Text = DriveTitle.Text + " · " + CapacityFree.Text + (_scan is not null && !_busy ? " on disk" : "")
            + (_volume is null ? "" : $" · {_volume.Root[..2]} · {Sizes.Format(_volume.Free)} free");
        ScanDetailsButton.Visibility = !_busy && _scan is not null ? Visibility.Visible : Visibility.Collapsed;
        AccountingAmounts.Spacing = MapPanel.ActualWidth < 420 ? 10 : 20;
        AccountingActions.Spacing = MapPanel.ActualWidth < 420 ? 8 : 16;
        // The width needed for a single-row accounting key grows with the optional groups shown:
        // 780 with both, 560 with hidden only, 480 with unmapped only, 380 with neither.
        var accountingWidth = HiddenAccounting.Visibility == Visibility.Visible
            ? UnmappedAccounting.Visibility == Visibility.Visible ? 780 : 560
            : UnmappedAccounting.Visibility == Visibility.Visible ? 480 : 380;
        var inlineAccounting = MapPanel.ActualWidth >= accountingWidth;
        AccountingKey.Orientation = inlineAccounting ? Orientation.Horizontal : Orientation.Vertical;
        AccountingKey.Spacing = inlineAccounting ? 20 : 8;
        AccountingKey.HorizontalAlignment = inlineAccounting ? HorizontalAlignment.Center : HorizontalAlignment.Stretch;
        // Very short windows trade spacing and padding for rows; normal sizes keep the usual
        // spacing.
        CapacityPanel.Spacing = compactHeight ? 4 : 8;
        CapacityPanel.Margin = compactHeight ? new Thickness(0, 8, 0, 8) : new Thickness(0, 16, 0, 14);
        MapReadoutGroup.Margin = _scan is not null ? new Thickness(0) : compactHeight ? new Thickness(0, 4, 0, 4) : new Thickness(0, 8, 0, 10);
        MapReadoutGroup.MinHeight = _scan is not null ? 24 : 0;
        MapReadoutGroup.Spacing = compactHeight ? 3 : 5;
        Tray.Margin = TrayGround.Margin = compactHeight ? new Thickness(0, 8, 0, 0) : new Thickness(0, 12, 0, 0);
    }

    void HandleKey(object sender, KeyRoutedEventArgs e)
    {
        // Modifier state is read from the current thread's keyboard state, not from the event.
        var control = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control).HasFlag(CoreVirtualKeyStates.Down);
        var alt = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Menu).HasFlag(CoreVirtualKeyStates.Down);
        // While a dialog is open, no shortcut applies.
        if (_activeDialog is not null) return;
        if (e.Key == VirtualKey.Escape && _expanded) { SetExpanded(false); e.Handled = true; return; }
        if (control && e.Key == VirtualKey.F) { SetExpanded(false); Search.Focus(FocusState.Keyboard); e.Handled = true; return; }
        // Alt+Up consumes the key only when NavigateUp reports that it moved; otherwise the key
        // keeps routing.
        if (alt && e.Key == VirtualKey.Up && NavigateUp()) { e.Handled = true; return; }
        // Enter from a TextBox is left to that box. Ctrl+Enter collects, and plain Enter opens a
        // folder only from the file list; any other Enter stays unhandled.
        if (e.Key == VirtualKey.Enter && e.OriginalSource is not TextBox && _selected is not null)
        {
            if (control) Collect(_selected);
            else if (FocusIsInsideFiles() && _selected.IsFolder) OpenNode(_selected);
            else return;
            e.Handled = true;
        }
    }

    // Walk the focus target's ancestors to see if the Files ListView is among them.
    // A row's Enter should drill into a folder, but Enter inside a search box or a
    // toolbar button belongs to those controls; this keeps the two interactions
    // from stealing each other's keystrokes.
    bool FocusIsInsideFiles()
    {
        // When nothing has focus, the walk starts at null and reports false.
        var current = FocusManager.GetFocusedElement(Root.XamlRoot) as DependencyObject;
        while (current is not null)
        {
            if (current == Files) return true;
            current = VisualTreeHelper.GetParent(current);
        }
        return false;
    }

    void CollectSelected(object sender, RoutedEventArgs e) { if (_selected is not null) Collect(_selected); }

    void Collect(StorageNode node)
    {
        // Collecting is ignored while busy or without the scanning entitlement.
        if (_busy || !_entitlement.CanScan) return;
        // Once an ancestor is collected every descendant reports the same cleanup target.
        if (IsCollected(node)) { Status.Text = "Already collected for review."; AnnounceStatus(); return; }
        // The status and animation follow only a successful Add; an InvalidOperationException from
        // Add shows its message instead.
        try { CleanupPolicy.Add(_tray, node); UpdateTray(); Status.Text = "Collected for review. Nothing has been deleted."; Toss(); }
        catch (InvalidOperationException exception) { Status.Text = exception.Message; }
        AnnounceStatus();
    }

    void UpdateTray()
    {
        // Failure notes for entries no longer in the tray are dropped. The ToArray snapshot is
        // needed because removing from the dictionary while enumerating its keys would throw.
        foreach (var entry in _cleanupFailures.Keys.Where(entry => !_tray.Contains(entry)).ToArray()) _cleanupFailures.Remove(entry);
        TraySize.Text = Sizes.Format(_tray.Sum(e => e.EstimatedBytes));
        TrayTitle.Text = _tray.Count == 0 ? "Cleanup tray" : (_expanded || MapPanel.ActualWidth >= 420) ? $"Cleanup tray · {_tray.Count:N0} {(_tray.Count == 1 ? "item" : "items")}" : "Cleanup tray";
        TrayText.Text = _tray.Count == 0 ? "Review before recycling." : $"{_tray.Count:N0} {(_tray.Count == 1 ? "item" : "items")} collected, not deleted.";
        // The badge caps at "99+" for 100 or more items.
        BinCount.Text = _tray.Count >= 100 ? "99+" : _tray.Count.ToString();
        // This shows chips whenever the tray has items; AdaptLayout below then hides them again on
        // narrow, unexpanded windows.
        BinBadge.Visibility = TrayChips.Visibility = _tray.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        PopulateTrayChips(); RefreshRows(); UpdateCollectionActions(); AdaptLayout();
        ReviewButton.IsEnabled = !_busy && _entitlement.CanScan && _tray.Count > 0;
    }

    void Toss()
    {
        // Cap overlapping flights so rapid repeated collects never stack a pile of
        // tiles in the corner, and respect OS animation preferences.
        if (!_animations || !_uiSettings.AnimationsEnabled || _flying >= 3) return;
        _flying++;
        var tile = new Border { Width = 36, Height = 44, CornerRadius = new CornerRadius(6), Background = Brush("PanelBrush"), BorderBrush = Brush("AccentBrush"), BorderThickness = new Thickness(1), Child = new FontIcon { Glyph = "\uE8A5", FontSize = 20, Foreground = Brush("AccentBrush") }, RenderTransform = new CompositeTransform() };
        // Aim at the tray origin; once the tray has been expanded the launch
        // point shifts toward the map, where the actual collect happened.
        var source = AddButton.TransformToVisual(Root).TransformPoint(new Windows.Foundation.Point(AddButton.ActualWidth / 2, 0));
        if (_expanded) source = new Windows.Foundation.Point(Root.ActualWidth * 0.7, Root.ActualHeight * 0.45);
        // The 18 px offset is half the 36 px tile width, so the tile lands centred over the bin,
        // 15 px below its top.
        var target = Bin.TransformToVisual(Root).TransformPoint(new Windows.Foundation.Point(Bin.ActualWidth / 2 - 18, 15));
        AnimationLayer.Children.Add(tile);
        var watch = Stopwatch.StartNew();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        timer.Tick += (_, _) =>
        {
            // Progress p runs linearly over 480 ms and is clamped to 1, so the last tick lands
            // exactly on the target; at 240 ms p is 0.5.
            var p = Math.Min(1, watch.Elapsed.TotalMilliseconds / 480);
            // Ease-out on the horizontal axis: at p = 0.5, x = 0.75, so the tile covers three
            // quarters of the sideways distance by the halfway point.
            var x = 1 - Math.Pow(1 - p, 2);
            Canvas.SetLeft(tile, source.X + (target.X - source.X) * x);
            // The vertical path is a straight line plus a sine hump. The hump peaks 130 px above
            // the line at p = 0.5 and is zero at both ends, which gives the arc.
            Canvas.SetTop(tile, source.Y + (target.Y - source.Y) * p - Math.Sin(Math.PI * p) * 130);
            ((CompositeTransform)tile.RenderTransform).Rotation = p * 22;
            // The tile stays fully opaque for the first 80% of the flight, then fades linearly; at
            // p = 0.9 the opacity is 0.1 / 0.2 = 0.5, and it reaches 0 at p = 1.
            tile.Opacity = p < 0.8 ? 1 : (1 - p) / .2;
            // The counter drops only when a flight finishes, so the cap of three counts tiles
            // still in the air.
            if (p >= 1) { timer.Stop(); AnimationLayer.Children.Remove(tile); _flying--; BounceBin(); }
        };
        timer.Start();
    }

    void BounceBin()
    {
        var visual = ElementCompositionPreview.GetElementVisual(Bin);
        // The scale pivots around the bottom centre so the squash keeps the bin's base in place.
        visual.CenterPoint = new Vector3((float)Bin.ActualWidth / 2, (float)Bin.ActualHeight, 0);
        var animation = visual.Compositor.CreateVector3KeyFrameAnimation();
        animation.Duration = TimeSpan.FromMilliseconds(280);
        // Squash then stretch: at 25% the bin is 5% wider and 11% shorter, at 60% it overshoots
        // slightly the other way, and it ends back at 1.
        animation.InsertKeyFrame(0, Vector3.One); animation.InsertKeyFrame(.25f, new Vector3(1.05f, .89f, 1)); animation.InsertKeyFrame(.6f, new Vector3(.98f, 1.04f, 1)); animation.InsertKeyFrame(1, Vector3.One);
        visual.StartAnimation("Scale", animation);
    }

    void RevealSelected(object sender, RoutedEventArgs e)
    {
        if (_selected is null) return;
        // explorer.exe /select is fire-and-forget and does not report failure; if it
        // cannot launch (disk locked, path gone, Explorer unavailable) the user would
        // see nothing happen at all. Surface that through the existing status line.
        try
        {
            // The path is quoted so that spaces in it do not split the argument.
            Process.Start(new ProcessStartInfo("explorer.exe") { Arguments = $"/select,\"{_selected.Path}\"", UseShellExecute = true });
        }
        catch (Exception exception) { Status.Text = exception.Message; }
    }

    void OpenRecycleBin(object sender, RoutedEventArgs e) => Process.Start(new ProcessStartInfo("explorer.exe") { Arguments = "shell:RecycleBinFolder", UseShellExecute = true });

    async Task<ContentDialogResult> Message(string title, string text)
    {
        // ContentDialog fails when another modal is already showing; wait until the open dialog
        // has closed and, after our own dialogs, allow WASDK's asynchronous close path to finish.
        while (_activeDialog is not null)
        {
            await Task.Delay(50);
            if (_activeDialog is null) await Task.Yield();
        }
        return await ShowMessage(title, text);
    }
}
