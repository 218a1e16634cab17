using System.Runtime.InteropServices;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using StorageScanner.Core;
using Windows.Graphics;

namespace StorageScanner.App;

// The window's state and the small members the other MainWindow partial files call.
public sealed partial class MainWindow : Window
{
    // Scanning stays unavailable until Loaded knows the license.
    private bool _busy = true;
    private readonly AppSettings _settings;
    private readonly nint _hwnd;
    private readonly EntitlementBroker _entitlementBroker;
    private ScanResult? _scan;
    private StorageNode? _scope;
    private VolumeInfo? _volume;
    private string? _scanPath;
    private StorageNode? _selected;
    private StorageNode? _previewNode;
    private DispatcherTimer? _searchTimer;
    private int _listRequest;
    private ContentDialog? _activeDialog;
    private CancellationTokenSource? _cancellation;
    private bool _sankey;
    private bool _expanded;
    private ScrollViewer? _fileScroll;
    private StorageNode? _dragged;
    private FileRow? _pressedDragItem;
    private int _flying;
    private long _hiddenScopeBytes;
    private bool _viewLocations;
    private StorageNode? _scopeLargestItem;
    private long _snapshotCacheGeneration;
    private int _searchLoaded;

    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetWheelLines(uint action, uint parameter, out uint lines, uint update);

    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(ref Guid id, uint flags, nint token, out nint path);

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint window);

    private double Scale => Math.Max(96u, GetDpiForWindow(_hwnd)) / 96d;

    private void ShowProgress(ScanProgress progress, string path)
    {
        // Progress callbacks are posted asynchronously and can arrive after the scan has ended
        // or been cancelled; once not busy they must not overwrite the final view. Reports of an
        // earlier scan path are dropped too.
        if (!_busy || path != _scanPath) return;
        // Each report replaces the displayed scope with a partial tree, so the map redraws
        // live without resetting the user's zoom or pan.
        _scope = progress.Preview;
        ShowMap(refreshPalette: false);
        MapReadout.Text = Sizes.Format(progress.AllocatedBytes) + " measured so far";
        Status.Text = $"{progress.Files:N0} files · {progress.Folders:N0} folders · {progress.Issues:N0} excluded or unreadable · {progress.Elapsed.TotalSeconds:0.#} s";
    }

    /// <summary>
    /// A cancellation that escaped RunScanAsync keeps the partial result when it belongs to this
    /// path, and restores the idle view.
    /// </summary>
    private ScanCompletion CommitCancellation(string path)
    {
        var kept = _scan is not null && _scanPath == path;
        RestoreIdleView();
        Welcome.Visibility = kept ? Visibility.Collapsed : Visibility.Visible;
        Status.Text = kept ? "Scan cancelled. Results show the portion read so far." : "Scan cancelled. Nothing was changed.";
        AnnounceStatus();
        return ScanCompletion.Cancelled;
    }

    /// <summary>A failure that escaped RunScanAsync drops what was read of this path.</summary>
    private void RollBackOnFailure(string path, string message)
    {
        ReleaseScanView(path);
        RestoreIdleView();
        Welcome.Visibility = Visibility.Visible;
        Status.Text = "Scan could not finish. " + message;
        AnnounceStatus();
    }

    /// <summary>Ends a scan's busy view; also for failures that escape RunScanAsync before its try.</summary>
    private void RestoreIdleView()
    {
        SetBusy(false);
        Map.IsHitTestVisible = true;
        Files.IsEnabled = true;
        CancelButton.Visibility = ScanProgressBar.Visibility = Visibility.Collapsed;
        // Disposing and nulling the source means a later cancel request finds nothing to
        // cancel once the scan has ended.
        _cancellation?.Dispose();
        _cancellation = null;
    }

    private void AnnounceStatus() => AnnounceText(Status.Text);

    /// <summary>Screen readers hear the text without focus moving.</summary>
    private void AnnounceText(string text) =>
        FrameworkElementAutomationPeer.CreatePeerForElement(Status)?.RaiseNotificationEvent(
            AutomationNotificationKind.ActionCompleted, AutomationNotificationProcessing.ImportantMostRecent, text, "StorageScannerStatus");

    /// <summary>
    /// Turns the scan controls, and the open dialog's content, off or back on without changing
    /// the busy state.
    /// </summary>
    private void SetControlsEnabled(bool enabled)
    {
        ScanButton.IsEnabled = WelcomeScanButton.IsEnabled = FolderButton.IsEnabled = WelcomeFolderButton.IsEnabled =
            MyFilesButton.IsEnabled = enabled && _entitlement.CanScan;
        foreach (var button in _driveButtons) button.IsEnabled = enabled;
        if (_activeDialog?.Content is Control content) content.IsEnabled = enabled;
    }

    /// <summary>The scope's largest visible item, named in the map title when there is room.</summary>
    private void UpdateScopeOverview()
    {
        _scopeLargestItem = _busy || _scope is null ? null
            : _scope.Children.Where(n => StorageVisibility.IsVisible(n, _scope, _settings.ShowHidden)).MaxBy(n => n.AllocatedBytes);
        AdaptScopeOverview();
    }

    private void AdaptScopeOverview()
    {
        // While busy the title names the scan phase.
        if (_busy) return;
        ScopeTitle.Text = _scopeLargestItem is { } largest && MapPanel.ActualWidth >= 560
            ? $"Storage map · Largest: {NodeName(largest)} {Sizes.Format(largest.AllocatedBytes)}"
            : "Storage map";
    }

    /// <summary>The list column takes about a third of the window, within readable bounds.</summary>
    private double BrowserWidth => Math.Clamp(Root.ActualWidth * 0.3, 280, 400);

    /// <summary>Earlier crumbs are trimmed shorter than the current folder's.</summary>
    private static TextBlock BreadcrumbName(StorageNode node, bool isCurrent) => new()
    {
        Text = NodeName(node),
        MaxWidth = isCurrent ? 200 : 110,
        TextTrimming = TextTrimming.CharacterEllipsis,
        FontWeight = isCurrent ? FontWeights.SemiBold : FontWeights.Normal
    };

    /// <summary>Sizes the window in effective pixels, within the display's work area.</summary>
    private void ResizeLogical(int width, int height)
    {
        var area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        AppWindow.Resize(new SizeInt32(Math.Min((int)(width * Scale), area.Width), Math.Min((int)(height * Scale), area.Height)));
    }

    /// <summary>The minimum follows the window's DPI, so it is set again when the window changes.</summary>
    private void UpdateWindowMinimum()
    {
        if (AppWindow.Presenter is not OverlappedPresenter presenter) return;
        int width = (int)(760 * Scale), height = (int)(540 * Scale);
        if (presenter.PreferredMinimumWidth == width && presenter.PreferredMinimumHeight == height) return;
        presenter.PreferredMinimumWidth = width;
        presenter.PreferredMinimumHeight = height;
    }

    /// <summary>Applies the ShowHiddenBox choice to the map, the accounting key and the list.</summary>
    private void HiddenVisibilityChanged(object sender, RoutedEventArgs e)
    {
        _settings.ShowHidden = ShowHiddenBox.IsChecked;
        _settings.Save();
        if (_busy || _scope is null) return;
        ShowMap();
        ShowRows(_viewNodes, _emptyListText, _viewLocations);
        UpdateScopeOverview();
    }

    /// <summary>Applies the saved theme, then repaints what code colours: the map, rows and drive cards.</summary>
    private async Task ApplyThemeUpdateAsync()
    {
        Root.RequestedTheme = _settings.Theme switch { "Light" => ElementTheme.Light, "Dark" => ElementTheme.Dark, _ => ElementTheme.Default };
        // One dispatcher turn lets the new theme reach the tree before the repaint reads it.
        await Task.Yield();
        if (_activeDialog is not null) _activeDialog.RequestedTheme = Root.ActualTheme;
        UpdateCaptionColors();
        RefreshRows();
        if (_scope is not null) ShowMap(true);
    }

    /// <summary>The rail label, the banner and the scan controls follow the current entitlement.</summary>
    private void UpdateTrialPresentation()
    {
        LicenseLabel.Text = TrialBanner.Title = _entitlement.Label;
        TrialBanner.Message = _entitlement.Details;
        TrialBanner.Severity = _entitlement.CanScan ? InfoBarSeverity.Success : InfoBarSeverity.Warning;
        TrialBanner.IsOpen = true;
        SetBusy(_busy);
        if (_scan is null)
            CoverageText.Text = _entitlement.CanScan ? "Your purchase is activated. Choose a drive or folder to scan." : _entitlement.Details;
    }

    /// <summary>Without the right to scan, the results, the cached drives and the tray are dropped.</summary>
    private void ResetAfterLicensingChange()
    {
        _tray.Clear();
        _driveScans.Clear();
        UpdateTray();
        if (_volume is not null) SelectVolume(_volume);
        CoverageText.Text = _entitlement.Details;
        Status.Text = "Activate your purchase to start scanning.";
    }

    /// <summary>Letters and digits only, upper case: "ss-abcde …" and "SSABCDE…" are the same key.</summary>
    private static string CompactLicenseKey(string text) =>
        string.Concat(text.Where(char.IsAsciiLetterOrDigit).Select(char.ToUpperInvariant));

    private async void ShowMyFiles(object sender, RoutedEventArgs e) => await ShowMyFilesAsync();

    private void ToggleDetails(object sender, RoutedEventArgs e) =>
        DetailExtras.Visibility = DetailsToggle.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
}
