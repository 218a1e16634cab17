/*
 * Runs storage scans from the main window and handles license activation and deactivation dialogs.
 * RunScanAsync checks the busy flag and the entitlement, may ask before clearing the tray, and
 * puts the UI in a busy state. It then runs either the fast NTFS scanner, which can fall back to
 * directory traversal, or traversal directly. It flattens the resulting tree off the UI thread and
 * reports a ScanCompletion. The two license dialogs track the open dialog in _activeDialog and
 * replace _entitlement, which later scans check through CanScan.
 */
using System.Buffers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using StorageScanner.Core;
using StorageScanner.Licensing;

namespace StorageScanner.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// afterCleanup skips the tray prompt and changes the status wording. restoreFolderPath is
    /// passed to NearestScannedFolder to pick the scope opened after a successful scan.
    /// </summary>
    private async Task<ScanCompletion> RunScanAsync(string path, bool afterCleanup = false, string? restoreFolderPath = null)
    {
        // No UI state has changed yet, so returning NotStarted here needs no cleanup.
        if (_busy || !_entitlement.CanScan) return ScanCompletion.NotStarted;

        // Stays Failed unless a branch below assigns another value. The general exception path
        // never assigns it, so it returns Failed.
        var completion = ScanCompletion.Failed;

        // The fast path needs both the setting and FastNtfsScanner support for this path.
        // Otherwise directory traversal is used.
        var fastScan = _settings.FastNtfs && FastNtfsScanner.Supports(path);
        // Set only when the fast scan hands off to the traditional scanner, then passed to
        // SetScanSummary.
        string? fallbackReason = null;
        // Automatic rescans after cleanup keep the tray without asking.
        if (_tray.Count > 0 && !afterCleanup)
        {
            var replace = new ContentDialog
            {
                XamlRoot = Root.XamlRoot,
                RequestedTheme = Root.ActualTheme,
                Title = "Start a new scan?",
                Content = "Collected items will be removed from the tray. Nothing will be deleted.",
                PrimaryButtonText = "Scan and clear tray",
                CloseButtonText = "Keep current scan",
                DefaultButton = ContentDialogButton.Close
            };
            // Any result other than Primary, including the default Close button, aborts before
            // busy state is entered.
            if (await replace.ShowAsync() != ContentDialogResult.Primary) return ScanCompletion.NotStarted;
            _tray.Clear();
            UpdateTray();
        }

        // From here on, the outer finally runs RestoreIdleView on every exit, including the early
        // return in the catch below.
        SetBusy(true);
        // A new token source per scan is shared by the fast scanner, the fallback and the
        // traditional scanner.
        _cancellation = new CancellationTokenSource();
        Search.Text = "";
        _searchTimer?.Stop();
        _listRequest++;
        ReleaseScanView(path);
        UpdateCapacity();
        UpdateAccounting();
        Welcome.Visibility = Visibility.Collapsed;
        CancelButton.Visibility = Visibility.Visible;
        ScanProgressBar.Visibility = Visibility.Visible;
        // The map and file list stay unusable until the scan ends.
        Map.IsHitTestVisible = false;
        Files.IsEnabled = false;
        SelectNode(null);
        RefreshVolumeSnapshot();
        ScopeTitle.Text = fastScan ? "Reading file table" : "Reading folders";
        CoverageText.Text = fastScan
            ? "Fast NTFS · experimental · Reading local metadata. Partial results are provisional."
            : _settings.FastNtfs
                ? "Traditional scan · Folder and non-NTFS scans use directory traversal."
                : "Reading local metadata. Partial results are provisional.";
        Status.Text = afterCleanup ? "Cleanup finished. Refreshing the storage map…" : fastScan ? "Preparing NTFS file table scan…" : "Reading folders…";
        // Progress<T> posts callbacks to the synchronization context captured here, so
        // ShowProgress runs on the UI thread.
        var progress = new Progress<ScanProgress>(update => ShowProgress(update, path));

        try
        {
            try
            {
                if (fastScan)
                {
                    // Phase texts from the fast scanner replace the scope title as each stage
                    // starts.
                    var phase = new Progress<string>(text => ScopeTitle.Text = text);
                    // The fast scan is passed as a factory together with a fallback that receives
                    // a reason. The fallback records that reason and runs the traditional scan
                    // with the same progress and token.
                    _scan = await ScanNtfsWithFallbackAsync(
                        () => _fastScanner.ScanAsync(path, Path.Combine(AppContext.BaseDirectory, "ScanHost", "StorageScanner.ScanHost.exe"), phase, _cancellation.Token, progress),
                        reason =>
                        {
                            fallbackReason = reason;
                            return _scanner.ScanAsync(path, progress, _cancellation.Token);
                        },
                        _cancellation.Token);
                }
                else
                {
                    _scan = await _scanner.ScanAsync(path, progress, _cancellation.Token);
                }
                // A local copy lets the background lambda work on this scan object regardless of
                // later writes to _scan.
                var scan = _scan;
                // Flattening the tree and collecting up to 4,096 largest files runs on the thread
                // pool. The results are stored into fields after the await, back on the UI thread.
                var (nodes, largestFiles) = await Task.Run(() =>
                {
                    // Interlocked is used because these writes happen on a thread-pool thread.
                    Interlocked.Exchange(ref _snapshotCacheGeneration, scan.Generation);
                    Interlocked.Exchange(ref _searchLoaded, 0);
                    return (scan.Root.Descendants().ToArray(), scan.Root.LargestDescendantFiles(4_096));
                });
                _allNodes = nodes;
                _largestFiles = largestFiles;
                RefreshVolumeSnapshot();
                UpdateCaptionColors();
                OpenScope(NearestScannedFolder(_scan.Root, restoreFolderPath));
                ScanButtonText.Text = "Rescan";
                SetScanSummary(fallbackReason);
                RememberDriveScan();
                // A cancelled scan that still returned a tree keeps its partial results on screen.
                Status.Text = _scan.Cancelled
                    ? "Scan cancelled. Results show the portion read so far."
                    : "Nothing is deleted when you add it to the tray.";
                AnnounceStatus();
                MapHint.Text = _sankey
                    ? "Band width shows space on disk · Click a folder to explore"
                    : "Rings show nested folders · Click a folder to explore";
                // A cancelled scan that still produced a tree counts as Cancelled; an incomplete
                // but uncancelled one counts as Partial.
                completion = _scan.Cancelled ? ScanCompletion.Cancelled : _scan.Complete ? ScanCompletion.Completed : ScanCompletion.Partial;
            }
            catch (OperationCanceledException)
            {
                // A thrown cancellation leaves nothing to show, so the map is cleared and the
                // welcome view returns. Unlike the general failure path, the scan fields are not
                // reset here.
                Map.Show(null, _sankey, false);
                Welcome.Visibility = Visibility.Visible;
                CoverageText.Text = fastScan ? "Fast NTFS scan cancelled." : "Scan cancelled.";
                Status.Text = afterCleanup ? "Automatic rescan cancelled. Cleanup changes remain." : "Scan cancelled. Nothing was changed.";
                completion = ScanCompletion.Cancelled;
            }
            catch (Exception ex)
            {
                // Every other failure discards the whole scan state, so no earlier tree or scope
                // remains selected.
                _scan = null;
                _allNodes = [];
                _largestFiles = [];
                _scope = null;
                Map.Show(null, _sankey, false);
                Welcome.Visibility = Visibility.Visible;
                Status.Text = "Scan could not finish.";

                // After cleanup, the error is reported only in the status text. The return still
                // passes through the finally.
                if (afterCleanup)
                {
                    Status.Text = "Cleanup finished, but the automatic rescan could not finish. Rescan to refresh.";
                    return completion;
                }

                // The modal error is awaited before the finally restores the idle view.
                await Message("Cannot scan this location", ex.Message);
            }
        }
        finally
        {
            RestoreIdleView();
        }
        return completion;
    }

    /// <summary>
    /// Shows the key entry dialog for direct entitlements. Activation runs inside the dialog, and
    /// failures are shown in place without closing it.
    /// </summary>
    private async Task LicenseDialog()
    {
        if (!Entitlement.IsDirect) return;
        var feedback = new TextBlock { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        // A polite live region lets screen readers announce activation errors when the feedback
        // text becomes visible.
        AutomationProperties.SetLiveSetting(feedback, Microsoft.UI.Xaml.Automation.Peers.AutomationLiveSetting.Polite);
        var key = new TextBox
        {
            Header = "License key",
            PlaceholderText = "SS-XXXXX-XXXXX-XXXXX-XXXXX-XXXXX",
            MaxLength = 128,
            MinWidth = 320,
            IsSpellCheckEnabled = false,
            IsTextPredictionEnabled = false
        };
        var content = new StackPanel { Spacing = 18, MaxWidth = 420 };
        content.Children.Add(new TextBlock
        {
            Text = "Paste the license key from your purchase email. Your license covers you on up to three active PCs. Connect to activate; scanning works offline afterwards.",
            TextWrapping = TextWrapping.Wrap
        });
        content.Children.Add(key);
        content.Children.Add(feedback);
        content.Children.Add(new HyperlinkButton
        {
            Content = "Resend license key",
            NavigateUri = new Uri("https://licensing.example/recover.html"),
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Left
        });
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            RequestedTheme = Root.ActualTheme,
            Title = "Activate Storage Scanner",
            Content = content,
            PrimaryButtonText = "Activate",
            CloseButtonText = "Later",
            DefaultButton = ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = false
        };
        _activeDialog = dialog;
        // The check uses the length after CompactLicenseKey rather than the raw text, and the same
        // rule is repeated after each activation attempt.
        key.TextChanged += (_, _) => dialog.IsPrimaryButtonEnabled = CompactLicenseKey(key.Text).Length >= License.CompactKeyLength;
        dialog.Opened += async (_, _) =>
        {
            // After the delay, focus is applied only if this dialog is still the active one and
            // still attached to a XamlRoot.
            await Task.Delay(250);
            if (_activeDialog == dialog && dialog.XamlRoot is not null) key.Focus(FocusState.Programmatic);
        };
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // Cancel is set before the first await, so the dialog stays open while activation runs
            // and feedback can appear inside it.
            args.Cancel = true;
            feedback.Visibility = Visibility.Collapsed;
            // Input and the button are disabled during the broker call, so the same key cannot be
            // submitted twice concurrently.
            key.IsEnabled = false;
            dialog.IsPrimaryButtonEnabled = false;
            var result = await _entitlementBroker.ActivateWithKeyAsync(key.Text);
            key.IsEnabled = true;
            dialog.IsPrimaryButtonEnabled = CompactLicenseKey(key.Text).Length >= License.CompactKeyLength;
            // A null result means activation failed, and the broker's LastMessage supplies the
            // text shown and announced.
            if (result is not null)
            {
                _entitlement = result;
                UpdateTrialPresentation();
                TrialBanner.Focus(FocusState.Programmatic);
                return;
            }

            feedback.Text = _entitlementBroker.LastMessage;
            feedback.Visibility = Visibility.Visible;
            AnnounceText(_entitlementBroker.LastMessage);
            await Task.Delay(250);
            if (key.XamlRoot is not null) key.Focus(FocusState.Programmatic);
        };
        try
        {
            await dialog.ShowAsync();
        }
        finally
        {
            // Cleared only when it still refers to this dialog, so a newer dialog's registration
            // is not wiped.
            if (_activeDialog == dialog) _activeDialog = null;
        }
    }

    private async Task DeactivateDialog()
    {
        // Refuses while another dialog is registered or a scan is running.
        if (!Entitlement.IsDirect || _activeDialog is not null || _busy) return;
        var feedback = new TextBlock
        {
            Text = "Free one of your three activation slots. This PC will need your license key and an internet connection to activate again. Your files and settings stay in place.",
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 420
        };
        AutomationProperties.SetLiveSetting(feedback, Microsoft.UI.Xaml.Automation.Peers.AutomationLiveSetting.Polite);
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            RequestedTheme = Root.ActualTheme,
            Title = "Deactivate this PC?",
            Content = feedback,
            PrimaryButtonText = "Deactivate",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close
        };
        _activeDialog = dialog;
        dialog.PrimaryButtonClick += async (sender, args) =>
        {
            // The deferral holds the close decision until deactivation finishes. Cancel goes from
            // true back to false just before Complete, so the dialog closes once the broker
            // returns.
            var deferral = args.GetDeferral();
            args.Cancel = true;
            var result = await _entitlementBroker.DeactivateAsync();
            // The broker result replaces the entitlement without a null check, unlike activation.
            _entitlement = result;
            UpdateTrialPresentation();
            // Losing the right to scan clears the current results and reopens activation; the call
            // waits for this dialog to close, since only one dialog can be open at a time.
            if (!_entitlement.CanScan)
            {
                ResetAfterLicensingChange();
                sender.Closed += (_, _) => _ = LicenseDialog();
            }
            args.Cancel = false;
            deferral.Complete();
        };
        try
        {
            await dialog.ShowAsync();
        }
        finally
        {
            if (_activeDialog == dialog) _activeDialog = null;
        }
    }
}
