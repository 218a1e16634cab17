/*
 * Handles the scan side of the main window: it builds the file-list row template, runs a folder
 * scan, builds search indexes from the result and shows the settings and license dialogs.
 * ScanFolderAsync tries the fast NTFS scanner when enabled and supported, and falls back to the
 * traditional scanner if that fails. Both scanners share one progress reporter and the window's
 * cancellation token. PrepareFolderIndexAsync and FindNodesAsync do their sorting on the thread
 * pool. ShowSettingsAsync keeps its dialog in _activeDialog so the license button can close it and
 * return flags to the caller.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using StorageScanner.Core;

namespace StorageScanner.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The template is parsed from XAML at runtime. Node identity, name and subtitle bind OneTime;
    /// color and action state bind OneWay, so they follow change notifications from the row item.
    /// Both buttons carry the row's Node in Tag.
    /// </summary>
    private static DataTemplate CreateFileRowTemplate() => (DataTemplate)XamlReader.Load("""
        <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
            <Border Tag="{Binding Node, Mode=OneTime}"
                    ToolTipService.ToolTip="{Binding Node.Path, Mode=OneTime}"
                    CanDrag="{Binding ActionEnabled, Mode=OneWay}">
                <Grid ColumnSpacing="8">
                    <Grid.ColumnDefinitions>
                        <ColumnDefinition Width="Auto" />
                        <ColumnDefinition Width="*" />
                        <ColumnDefinition Width="Auto" />
                        <ColumnDefinition Width="Auto" />
                    </Grid.ColumnDefinitions>
                    <Border Width="4" Background="{Binding Color, Mode=OneWay}" />
                    <StackPanel Grid.Column="1">
                        <TextBlock Text="{Binding Name, Mode=OneTime}" />
                        <TextBlock Text="{Binding Subtitle, Mode=OneTime}" />
                    </StackPanel>
                    <Button Grid.Column="2"
                            Tag="{Binding Node, Mode=OneTime}"
                            Visibility="{Binding FolderVisibility, Mode=OneTime}" />
                    <Button Grid.Column="3"
                            Tag="{Binding Node, Mode=OneTime}"
                            IsEnabled="{Binding ActionEnabled, Mode=OneWay}"
                            AutomationProperties.Name="{Binding ActionLabel, Mode=OneWay}"
                            ToolTipService.ToolTip="{Binding ActionLabel, Mode=OneWay}">
                        <FontIcon Glyph="{Binding ActionGlyph, Mode=OneWay}" />
                    </Button>
                </Grid>
            </Border>
        </DataTemplate>
        """);

    private async Task<ScanResult> ScanFolderAsync(string path)
    {
        // Fast scanning needs all three: the setting on, a supported path and a supported scan
        // service.
        var fastScan = _settings.FastNtfs &&
            FastNtfsScanner.Supports(path) &&
            ScanServiceSetup.IsSupported;
        var fallbackReason = _settings.FastNtfs && FastNtfsScanner.Supports(path) && !ScanServiceSetup.IsSupported
            ? "The local scan service requires Windows 10 1607 or later"
            : "Fast NTFS reading did not finish on this PC";
        var progress = new Progress<ScanProgress>(p => ShowProgress(p, path));

        // Clearing fastScan stops the phase reporter below from writing Status once the
        // traditional scan owns it. That scan reuses the same progress reporter and token.
        async Task<ScanResult> ContinueWithTraditionalScan(string reason)
        {
            fallbackReason = reason;
            fastScan = false;
            ScopeTitle.Text = "Reading folders";
            CoverageText.Text = fallbackReason + " · Continuing with a traditional scan.";
            Status.Text = "Reading folders…";
            return await _scanner.ScanAsync(path, progress, _cancellation.Token);
        }

        if (fastScan)
        {
            // Phase text is shown only while busy and still in fast mode, so late messages cannot
            // overwrite the fallback status.
            var phase = new Progress<string>(text => { if (_busy && fastScan) Status.Text = text; });
            try
            {
                // Task.Run keeps even the synchronous start of the fast scan off the UI thread.
                // The host executable is looked up under the app's base directory.
                return await Task.Run(() => _fastScanner.ScanAsync(path,
                       Path.Combine(AppContext.BaseDirectory, "ScanHost", "StorageScanner.ScanHost.exe"),
                       phase,
                       _cancellation.Token, progress));
            }
            catch (OperationCanceledException) { throw; }
            catch (ScanServiceUnavailableException)
            {
                fallbackReason = "The query-only scan service is not running";
            }
            catch
            {
            }
            // A cancelled scan rethrows above and never falls back. An unavailable service gets
            // its own reason, and any other failure keeps the reason chosen earlier.
            return await ContinueWithTraditionalScan(fallbackReason);
        }
        return await _scanner.ScanAsync(path, progress, _cancellation.Token);
    }

    private async Task<(StorageNode[] All, StorageNode[] Largest)> PrepareFolderIndexAsync(ScanResult result)
    {
        // Derived indexes stay off the UI thread.
        return await Task.Run(() =>
        {
            // The tree is flattened once so search and the largest-files list do not walk it
            // again.
            var nodes = result.Root.Descendants().ToArray();
            // Only files count, ordered by allocated bytes, so folder totals cannot crowd them
            // out. The list is capped at 1000.
            var largest = nodes.Where(n => !n.IsFolder).OrderByDescending(n => n.AllocatedBytes).Take(1000).ToArray();
            return (nodes, largest);
        });
    }

    private async Task<(bool DeactivateRequested, bool ImportRequested)> ShowSettingsAsync()
    {
        // If the saved theme is not one of the three entries, nothing is preselected.
        var theme = new ComboBox { Header = "Theme", ItemsSource = new List<string> { "System", "Light", "Dark" }, SelectedItem = _settings.Theme };
        var animation = new ToggleSwitch { Header = "Animations", IsOn = _settings.Animations };
        var fast = new ToggleSwitch { Header = "Fast NTFS scan", IsOn = _settings.FastNtfs };
        var deactivateRequested = false;
        var importRequested = false;

        theme.SelectionChanged += (_, _) =>
        {
            var selected = (string)theme.SelectedItem;
            _settings.Theme = selected;
            // Any value other than Dark or Light maps to following the system theme.
            Root.RequestedTheme = selected switch
            {
                "Dark" => ElementTheme.Dark,
                "Light" => ElementTheme.Light,
                _ => ElementTheme.Default
            };
            _settings.Save();
            ShowMap(false);
        };
        animation.Toggled += (_, _) =>
        {
            // Updates the window's live flag and the saved setting together.
            _animations = _settings.Animations = animation.IsOn;
            _settings.Save();
        };
        fast.Toggled += (_, _) =>
        {
            _settings.FastNtfs = fast.IsOn;
            _settings.Save();
            // The hint changes only while no scan is loaded or running, so scan results keep their
            // coverage text.
            if (_scan is null && !_busy)
            {
                CoverageText.Text = fast.IsOn && _scanPath != null && FastNtfsScanner.Supports(_scanPath)
                    ? ScanServiceSetup.IsSupported && ScanServiceClient.IsInstalled
                        ? "Fast NTFS scan selected · Local scan service enabled."
                        : "Fast NTFS scan selected · Administrator approval is requested once per app session."
                    : "Ready to scan. File data stays on this PC.";
            }
        };

        var import = new Button { Content = _entitlement.CanScan ? "Deactivate license" : "Import license" };
        import.Click += (_, _) =>
        {
            // Entitlement is read at click time, so the same button means deactivate or import. It
            // disables itself so it cannot fire twice.
            if (_entitlement.CanScan)
                deactivateRequested = true;
            else
                importRequested = true;
            import.IsEnabled = false;
            // Hiding the dialog makes ShowAsync return, and the caller then acts on the flags.
            _activeDialog?.Hide();
        };

        var dialog = new ContentDialog
        {
            Title = "Settings",
            Content = new StackPanel { Spacing = 12, Children = { theme, animation, fast, import } },
            CloseButtonText = "Close",
            XamlRoot = Root.XamlRoot
        };
        // Stored so the import handler can hide the dialog, and cleared once it closes.
        _activeDialog = dialog;
        await dialog.ShowAsync();
        _activeDialog = null;
        return (deactivateRequested, importRequested);
    }

    private async Task<StorageNode[]> FindNodesAsync(string term)
    {
        // _allNodes is captured on the UI thread before the background query. Null gives an empty
        // result.
        var nodes = _allNodes ?? [];
        // The match ignores case and the results are ordered largest first, up to 1000. An empty
        // term matches every node visible in the view.
        return await Task.Run(() => nodes
            .Where(IsVisibleInView)
            .Where(n => n.Name.Contains(term, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(n => n.AllocatedBytes)
            .Take(1000)
            .ToArray());
    }

    private async Task ShowLicenseDialogAsync()
    {
        var key = new TextBox { PlaceholderText = "License key" };
        var feedback = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var dialog = new ContentDialog
        {
            Title = "Activate license",
            Content = new StackPanel { Spacing = 8, Children = { key, feedback } },
            PrimaryButtonText = "Activate",
            CloseButtonText = "Cancel",
            IsPrimaryButtonEnabled = false,
            XamlRoot = Root.XamlRoot
        };
        // Activate stays disabled until the key holds a non-whitespace character.
        key.TextChanged += (_, _) => dialog.IsPrimaryButtonEnabled = !string.IsNullOrWhiteSpace(key.Text);
        // Focus is set on Opened because the text box can only take focus once the dialog is
        // shown.
        dialog.Opened += (_, _) => key.Focus(FocusState.Programmatic);
        await dialog.ShowAsync();
    }
}
