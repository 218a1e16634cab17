/*
 * Sets up the main window and keeps its drive list, file list and storage map in step with the
 * selected volume. The constructor loads settings, styles the title bar and backdrop, wires
 * window, map and list events, and builds one card per local volume, selecting the first if none
 * is chosen. Loaded then replaces the placeholder entitlement, which blocks scanning until the
 * check finishes. SelectVolume clears all per-scan state and restores a cached scan from
 * _driveScans when that drive was scanned before. Scans started from the scan button or the folder
 * picker run through ScanPath, which maps cancellation and failure to their own completion paths.
 */
using System.Numerics;
using StorageScanner.Core;
using StorageScanner.Updates;
using WinRT.Interop;
using Windows.System;
using Windows.UI.Core;
using Windows.UI.ViewManagement;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace StorageScanner.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Depth-first search of the visual tree, testing the element itself before its children;
    /// returns null when no ScrollViewer exists yet, for example before the list's template is
    /// applied.
    /// </summary>
    private static ScrollViewer? FindFileScroller(DependencyObject parent)
    {
        if (parent is ScrollViewer scroller) return scroller;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            if (FindFileScroller(VisualTreeHelper.GetChild(parent, i)) is { } found) return found;
        return null;
    }

    private void ScrollFiles(object sender, PointerRoutedEventArgs e)
    {
        // Wheel input is ignored when another handler already took it, while busy or expanded, or
        // when the list is disabled.
        if (e.Handled || _busy || _expanded || !Files.IsEnabled) return;
        var point = e.GetCurrentPoint(FilePanel);
        // Horizontal wheels and zero deltas are left to default handling.
        if (point.Properties.IsHorizontalMouseWheel || point.Properties.MouseWheelDelta == 0) return;
        var ctrl = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control);
        // Ctrl plus wheel is left unhandled so other handlers still receive it.
        if (ctrl.HasFlag(CoreVirtualKeyStates.Down)) return;
        // Handled is true only when the list actually moved, so at the top or bottom the event
        // keeps bubbling.
        e.Handled = ScrollFileList(point.Properties.MouseWheelDelta);
    }

    private bool ScrollFileList(int delta)
    {
        // The scroller is cached after the first successful lookup; while the lookup returns null,
        // it is retried on each call.
        var scroller = _fileScroll ??= FindFileScroller(Files);
        if (scroller == null || scroller.ScrollableHeight <= 0) return false;
        // Falls back to three lines per notch when the call fails.
        if (!GetWheelLines(104, 0, out var lines, 0)) lines = 3;
        // A line count of uint.MaxValue scrolls one full viewport per notch; otherwise each line
        // is 16 pixels.
        var unit = lines == uint.MaxValue ? scroller.ViewportHeight : lines * 16d;
        // One notch is a delta of 120. With 3 lines the unit is 48, so delta 120 moves up 48 and
        // delta -240 moves down 96, clamped to 0..ScrollableHeight.
        var target = Math.Clamp(scroller.VerticalOffset - delta / 120d * unit, 0, scroller.ScrollableHeight);
        // Returns false when the clamped target equals the current offset, so no scroll is
        // requested and the event is not marked handled.
        return target != scroller.VerticalOffset && scroller.ChangeView(null, target, null, true);
    }

    /// <summary>
    /// Adds an update check button, a status line announced politely to screen readers, and a
    /// download link that stays hidden until a check finds an update.
    /// </summary>
    private void AddDirectUpdateSettings(StackPanel panel)
    {
        var check = new Button { Content = "Check for updates", HorizontalAlignment = HorizontalAlignment.Left };
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = Brush("MutedBrush") };
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        var download = new HyperlinkButton { Content = "Download update", NavigateUri = new Uri("https://downloads.example/download.html"), Visibility = Visibility.Collapsed, Padding = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Left };
        check.Click += async (_, _) =>
        {
            // Disabling the button keeps checks from overlapping; the finally block re-enables it
            // whether the check returns or throws.
            check.IsEnabled = false;
            status.Text = "Checking for updates…";
            download.Visibility = Visibility.Collapsed;
            try
            {
                // The DirectUpdates instance is disposed when the try block ends.
                using var updates = new DirectUpdates();
                var result = await updates.CheckAsync(Version.Parse(BuildInfo.InstalledVersion));
                status.Text = result.Message;
                download.Visibility = result.Available ? Visibility.Visible : Visibility.Collapsed;
            }
            finally { check.IsEnabled = true; }
        };
        panel.Children.Add(check);
        panel.Children.Add(status);
        panel.Children.Add(download);
    }

    private readonly HashSet<Border> _rowSurfaces = [];
    /// <summary>
    /// Per-drive cache of finished scans, keyed case-insensitively, which lets SelectVolume restore
    /// results when the user switches back to a drive.
    /// </summary>
    private readonly Dictionary<string, DriveScan> _driveScans = new(StringComparer.OrdinalIgnoreCase);
    private string _scanDetails = "";

    private readonly DiskScanner _scanner = new();
    private readonly FastNtfsScanner _fastScanner = new(ScanServiceSetup.IsSupported);
    private readonly List<CleanupEntry> _tray = [];
    private readonly Dictionary<CleanupEntry, string> _cleanupFailures = [];
    private readonly UISettings _uiSettings = new();

    private IReadOnlyList<VolumeInfo> _volumes = Array.Empty<VolumeInfo>();
    private readonly List<Button> _driveButtons = [];
    private StorageNode[] _allNodes = Array.Empty<StorageNode>();
    private StorageNode[] _largestFiles = Array.Empty<StorageNode>();
    private bool _animations = true;
    private readonly string[] _args = Environment.GetCommandLineArgs();
    /// <summary>
    /// Placeholder entitlement that cannot scan, so scan actions stay blocked until Loaded stores
    /// the real result.
    /// </summary>
    private Entitlement _entitlement = new(false, "Checking license", "Checking the local app license.");

    /// <summary>
    /// True when a path is set and it is not the volume root. Trailing backslashes and case are
    /// ignored, so "C:\" and "c:" count as the same root.
    /// </summary>
    private bool IsFolderScan => _scanPath != null && (_volume == null || !_scanPath.TrimEnd('\\').Equals(_volume.Root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Unlike IsFolderScan, this also requires a completed or cancelled scan result.
    /// </summary>
    private bool IsWholeDriveScan => _scan != null && _volume != null && _scanPath != null && _scanPath.TrimEnd('\\').Equals(_volume.Root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Drive usage is supplied only while the map shows the root of a whole-drive scan; used space
    /// reported below zero is clamped to 0.
    /// </summary>
    private DriveUsage? CurrentDriveUsage => IsWholeDriveScan && ReferenceEquals(_scope, _scan!.Root)
        ? new DriveUsage(Math.Max(0L, _volume!.Used), _scan.Root.AllocatedBytes)
        : null;
    private void ShowMap(bool refreshPalette = false)
    {
        Map.Show(_scope, _sankey, refreshPalette, CurrentDriveUsage, _settings.ShowHidden);
        UpdateAccounting();
    }

    /// <summary>
    /// Re-reads the volumes and updates the existing drive cards in place instead of rebuilding
    /// them, so selection and handlers survive.
    /// </summary>
    private void RefreshVolumeSnapshot()
    {
        _volumes = VolumeInfo.GetLocalVolumes();
        var path = _scanPath ?? _volume?.Root;
        // _volume becomes null when no current volume contains the scan path, for example after
        // the drive is removed.
        _volume = path == null ? null : _volumes.FirstOrDefault(v => LocalPaths.Contains(v.Root, path));
        foreach (var button in _driveButtons)
        {
            if (button.Tag is not VolumeInfo previous) continue;
            var current = _volumes.FirstOrDefault(v => v.Root.Equals(previous.Root, StringComparison.OrdinalIgnoreCase));
            // Cards whose volume no longer appears keep their last figures.
            if (current == null) continue;
            button.Tag = current;
            if (button.Content is Grid card)
            {
                foreach (var stack in card.Children.OfType<StackPanel>())
                {
                    // Only text blocks tagged "available" hold the free-space line.
                    foreach (var text in stack.Children.OfType<TextBlock>().Where(t => t.Tag as string == "available"))
                        text.Text = Sizes.Format(current.Free) + " available";
                    foreach (var bar in stack.Children.OfType<ProgressBar>())
                        bar.Value = current.Capacity > 0 ? current.Used * 100d / current.Capacity : 0;
                }
            }
            AutomationProperties.SetName(button, $"{current.DisplayName}, {(current.Type == DriveType.Removable ? "removable drive" : "fixed drive")}, {Sizes.Format(current.Free)} available");
            RefreshDriveCard(button);
        }
        UpdateCapacity();
    }

    /// <summary>
    /// Runs on activation, but not on deactivation or during a scan, so the free and used figures
    /// stay current when the user returns.
    /// </summary>
    private void RefreshUsageOnActivation(object sender, Microsoft.UI.Xaml.WindowActivatedEventArgs args)
    {
        if (args.WindowActivationState == WindowActivationState.Deactivated || _busy) return;
        RefreshVolumeSnapshot();
        if (_scope == null) return;
        ShowMap();
        // The readout is reset only when nothing is selected or previewed, so it does not
        // overwrite a detail the user is looking at.
        if (_selected == null && _previewNode == null) MapReadout.Text = ScopeReadout();
    }

    /// <summary>
    /// Takes the second merged dictionary, and throws when fewer than two are merged.
    /// </summary>
    private ResourceDictionary ThemeResources => Application.Current.Resources.MergedDictionaries[1];

    private StorageNode[] _viewNodes = Array.Empty<StorageNode>();
    private string _emptyListText = "No items in this view.";
    public MainWindow()
    {
        InitializeComponent();
        Title = "Storage Scanner";
        // Settings load before the theme, the animation flag and the hidden-items box read them.
        _settings = AppSettings.Load();
        _animations = _settings.Animations;
        ShowHiddenBox.IsChecked = _settings.ShowHidden;
        // Changing the menu item's checked state, from code or from the user, routes through
        // HiddenVisibilityChanged.
        ShowHiddenBox.RegisterPropertyChangedCallback(ToggleMenuFlyoutItem.IsCheckedProperty, (_, _) => HiddenVisibilityChanged(ShowHiddenBox, new()));
        Root.RequestedTheme = _settings.Theme switch { "Light" => ElementTheme.Light, "Dark" => ElementTheme.Dark, _ => ElementTheme.Default };
        _hwnd = WindowNative.GetWindowHandle(this);
        // The window handle has to exist before the broker, which is built from it.
        _entitlementBroker = new(_hwnd);

        ExtendsContentIntoTitleBar = true;
        SetTitleBar(TitleBar);
        AppWindow.TitleBar.PreferredHeightOption = TitleBarHeightOption.Tall;
        AppWindow.SetIcon(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "StorageScanner.ico"));
        SystemBackdrop = new MicaBackdrop();
        ResizeLogical(1280, 850);
        UpdateWindowMinimum();
        AppWindow.Changed += (_, _) => { UpdateWindowMinimum(); AdaptLayout(); };
        Root.ActualThemeChanged += (_, _) => { UpdateCaptionColors(); UpdateRowHighlights(); UpdateTray(); };
        // System color changes are queued onto the window's dispatcher before any UI is touched.
        _uiSettings.ColorValuesChanged += (_, _) => DispatcherQueue.TryEnqueue(() => { UpdateCaptionColors(); UpdateRowHighlights(); RefreshRows(); UpdateTray(); ShowMap(); });

        var trayShadow = new ThemeShadow();
        trayShadow.Receivers.Add(TrayGround);
        Tray.Shadow = trayShadow;
        Tray.Translation = new Vector3(0, 0, 12);
        Root.KeyDown += HandleKey;
        // Registered with handledEventsToo set to true, so presses already handled by child
        // controls still reach PagePointerPressed.
        Root.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(PagePointerPressed), true);
        Root.SizeChanged += (_, _) => AdaptLayout();
        MapPanel.SizeChanged += (_, _) => { MapReadout.MaxWidth = Math.Max(100, MapPanel.ActualWidth - 16); AdaptLayout(); };
        Files.DoubleTapped += (_, _) => { if (_selected?.IsFolder == true) OpenNode(_selected); };
        Map.NodeInvoked += OpenNode;
        Map.NodeHovered += PreviewNode;
        // A grouped map segment replaces the list with its nodes; it is ignored while a scan is
        // running.
        Map.GroupInvoked += nodes =>
        {
            if (_busy) return;
            SetExpanded(false);
            ShowRows(nodes, "No items in this view.", false);
            ListHeading.Text = "Other items";
        };
        Root.Loaded += Loaded;
        Activated += RefreshUsageOnActivation;
        Activated += (_, e) => { if (e.WindowActivationState == WindowActivationState.Deactivated) Map.DismissHoverCard(); };
        // Closing the window cancels any scan in progress and disposes the fast scanner.
        Closed += (_, _) => { _cancellation?.Cancel(); _fastScanner.Dispose(); };
        // Builds the drive cards and may select the first volume before Loaded runs.
        UpdateDrives();
        UpdateCaptionColors();
    }
    /// <summary>
    /// Returns the argument that follows key, or null when key is missing or is the last argument.
    /// </summary>
    private string? Arg(string key) { var i = Array.IndexOf(_args, key); return i >= 0 && i + 1 < _args.Length ? _args[i + 1] : null; }

    private static string? PackageIdentity()
    {
        // Package.Current throws InvalidOperationException when the app runs without package
        // identity, which is reported as null.
        try { return Windows.ApplicationModel.Package.Current.Id.FullName; }
        catch (InvalidOperationException) { return null; }
    }

    private async void Loaded(object sender, RoutedEventArgs e)
    {
        // The license check runs after the UI loads; SetBusy(false) follows it, whatever the
        // result.
        _entitlement = await Entitlement.CheckAsync(_hwnd);
        LicenseLabel.Text = _entitlement.Label;
        SetBusy(false);
        if (!_entitlement.CanScan)
        {
            CoverageText.Text = _entitlement.Details;
            Status.Text = Entitlement.IsDirect ? "Activate your purchase to start scanning." : "License unavailable. Open Settings for details.";
            // Direct installs open the license dialog immediately; other installs only show the
            // message.
            if (Entitlement.IsDirect) await LicenseDialog();
            return;
        }
    }

    private void UpdateCaptionColors()
    {
        var dark = Root.ActualTheme == ElementTheme.Dark;
        AppWindow.TitleBar.ButtonBackgroundColor = Colors.Transparent;
        AppWindow.TitleBar.ButtonInactiveBackgroundColor = Colors.Transparent;
        // High contrast takes the caption foreground from the system palette instead of plain
        // white or black.
        AppWindow.TitleBar.ButtonForegroundColor = SystemPalette.HighContrast ? SystemPalette.Color("InkBrush") : (dark ? Colors.White : Colors.Black);
        AppWindow.TitleBar.ButtonInactiveForegroundColor = dark ? Colors.LightGray : Colors.DimGray;
        foreach (var button in _driveButtons)
        {
            var volume = button.Tag as VolumeInfo;
            // Only the card for the selected drive gets the active background.
            button.Background = volume != null && SameDrive(volume, _volume) ? Brush("ActiveBrush") : new SolidColorBrush(Colors.Transparent);
            RefreshDriveCard(button);
        }
    }

    private void UpdateDrives()
    {
        _volumes = VolumeInfo.GetLocalVolumes();
        DriveButtons.Children.Clear();
        _driveButtons.Clear();
        foreach (var volume in _volumes)
        {
            var button = CreateDriveCard(volume);
            // The volume is read from Tag at click time, so Tag updates from RefreshVolumeSnapshot
            // take effect; clicks are ignored while busy.
            button.Click += (_, _) => { if (!_busy && button.Tag is VolumeInfo selected) SelectVolume(selected); };
            DriveButtons.Children.Add(button);
            _driveButtons.Add(button);
        }
        // The first volume is auto-selected only when none is chosen yet.
        if (_volume == null && _volumes.Count > 0) SelectVolume(_volumes[0]);
    }

    private Brush Brush(string key)
    {
        var dark = Root.ActualTheme == ElementTheme.Dark;
        // High contrast takes every key's color from the system palette and skips the fixed
        // colors.
        if (SystemPalette.HighContrast) return new SolidColorBrush(SystemPalette.Color(key));
        // Unknown keys fall back to the default text color in both themes.
        var light = key switch
        {
            "MutedBrush" => 0x5C6B75,
            "TrayMutedBrush" => 0x5C6B75,
            "ActiveBrush" => 0xDCE9EC,
            "LineBrush" => 0xDCE3E7,
            "AccentBrush" => 0x116B69,
            "PanelBrush" => 0xF8FAFB,
            _ => 0x18252C
        };
        var color = dark ? key == "MutedBrush" ? 0xADBDC8 : key == "TrayMutedBrush" ? 0xF2F7FA : key == "ActiveBrush" ? 0x30444B : key == "LineBrush" ? 0x3B4650 : key == "AccentBrush" ? 0x74D9C6 : key == "PanelBrush" ? 0x222A32 : 0xF0F4F7 : light;
        // Shifts split 0xRRGGBB into bytes; for 0x116B69, R = 0x11, G = 0x6B and B = 0x69, and
        // each byte cast drops the higher bits.
        return new SolidColorBrush(ColorHelper.FromArgb(255, (byte)(color >> 16), (byte)(color >> 8), (byte)color));
    }

    /// <summary>
    /// Clears every trace of the previous scope (nodes, search, selection, drag state, expansion
    /// and map) before the new drive's cached scan is restored or its welcome state is shown.
    /// </summary>
    private void SelectVolume(VolumeInfo volume)
    {
        _volume = volume;
        _scanPath = volume.Root;
        _scan = null;
        _scanDetails = "";
        _scope = null;
        _allNodes = Array.Empty<StorageNode>();
        _largestFiles = Array.Empty<StorageNode>();
        _viewNodes = Array.Empty<StorageNode>();
        _searchTimer?.Stop();
        _listRequest++;
        SetExpanded(false);
        Map.Show(null, _sankey, false, null, false);
        SelectNode(null);
        Search.Text = "";
        _rowSurfaces.Clear();
        _dragged = null;
        _pressedDragItem = null;
        // A cached scan restores its own path, which may be a subfolder, along with its nodes,
        // coverage and details, and opens its root.
        if (_driveScans.TryGetValue(DriveKey(volume.Root), out var scan))
        {
            _scan = scan.Result;
            _scanPath = scan.Path;
            _allNodes = scan.Nodes;
            _largestFiles = scan.Largest;
            Welcome.Visibility = Visibility.Collapsed;
            UpdateCapacity();
            OpenScope(_scan.Root);
            ScanButtonText.Text = "Rescan";
            CoverageText.Text = scan.Coverage;
            _scanDetails = scan.Details;
            // A cancelled cached scan keeps the warning that it holds partial results.
            Status.Text = _scan.Cancelled ? "Scan cancelled. Results show the portion read so far." : "Showing the existing scan. Rescan to refresh it.";
            UpdateCaptionColors();
            return;
        }
        Files.ItemsSource = null;
        Welcome.Visibility = Visibility.Visible;
        DriveTitle.Text = volume.DisplayName;
        ScopeTitle.Text = "Storage map";
        ScanButtonText.Text = "Scan drive";
        CoverageText.Text = "Ready to scan. File data stays on this PC.";
        UpdateCapacity();
        // A capacity of 0 shows an empty bar.
        CapacityBar.Value = volume.Capacity == 0 ? 0 : 100.0 * volume.Used / volume.Capacity;
        Breadcrumbs.Children.Clear();
        Breadcrumbs.Children.Add(new TextBlock { Text = volume.Root, VerticalAlignment = VerticalAlignment.Center, FontSize = 12 });
        UpdateFolderNavigation();
        UpdateScopeOverview();
        UpdateCaptionColors();
    }

    /// <summary>
    /// Scanning needs an entitlement that can scan, no scan in progress and a chosen path.
    /// </summary>
    private async void ScanSelected(object sender, RoutedEventArgs e) { if (_entitlement.CanScan && !_busy && _scanPath != null) await ScanPath(_scanPath); }

    private async void PickFolder(object sender, RoutedEventArgs e)
    {
        if (!_entitlement.CanScan || _busy) return;
        var initialPath = _scanPath ?? _volume?.Root;
        // The picker starts at the current scan path or the volume root; a cancelled pick returns
        // null and nothing is scanned.
        var folder = await FolderPicking.PickAsync(_hwnd, initialPath);
        if (folder != null)
            await ScanPath(folder);
    }

    /// <summary>
    /// The result comes from RunScanAsync, or from CommitCancellation or Failed when the scan
    /// throws; afterCleanup and restoreFolderPath are passed through unchanged.
    /// </summary>
    private async Task<ScanCompletion> ScanPath(string path, bool afterCleanup = false, string? restoreFolderPath = null)
    {
        // Cancellation keeps the partial result through CommitCancellation; any other exception
        // rolls back and reports Failed with the error message.
        try { return await RunScanAsync(path, afterCleanup, restoreFolderPath); }
        catch (OperationCanceledException) { return CommitCancellation(path); }
        catch (Exception error) { RollBackOnFailure(path, error.Message); return ScanCompletion.Failed; }
    }
}
