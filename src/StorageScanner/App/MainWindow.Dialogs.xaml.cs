/*
 * Drives the window's modal dialogs and its folder-picker flow through WinUI ContentDialog.
 * Message dialogs share the _activeDialog field, so a second message is dropped while one is still
 * tracked. A chosen folder's path is handed to ScanPath. The activation and deactivation dialogs
 * stay open while the license call runs, and on success they refresh _entitlement, the license
 * label and the busy-dependent controls.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using StorageScanner.Licensing;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace StorageScanner.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns None without showing anything while another dialog is tracked, because WinUI allows
    /// only one open ContentDialog at a time.
    /// </summary>
    private async Task<ContentDialogResult> ShowMessage(string title, string text)
    {
        if (_activeDialog != null) return ContentDialogResult.None;

        // The scroll height follows the window: Root.ActualHeight minus 220, clamped to 120..440.
        // For example, a 500-pixel root gives 280, and a 300-pixel root gives 120.
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            RequestedTheme = Root.ActualTheme,
            Title = title,
            Content = new ScrollViewer
            {
                Content = new TextBlock
                {
                    Text = text,
                    TextWrapping = TextWrapping.Wrap,
                    IsTextSelectionEnabled = true,
                    MaxWidth = 450
                },
                MaxHeight = Math.Max(120, Math.Min(440, Root.ActualHeight - 220)),
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                HorizontalScrollMode = ScrollMode.Disabled
            },
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Close
        };
        _activeDialog = dialog;
        // The finally clears the field only if it still refers to this dialog, so a dialog
        // registered in the meantime stays tracked.
        try { return await dialog.ShowAsync(); }
        finally { if (_activeDialog == dialog) _activeDialog = null; }
    }

    private async void Choose_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing while busy or when the entitlement does not allow scanning.
        if (_busy || !_entitlement.CanScan) return;
        try
        {
            var picker = new FolderPicker { FileTypeFilter = { "*" } };
            // In a desktop WinUI app the picker has to be bound to the window handle before it is
            // shown.
            InitializeWithWindow.Initialize(picker, _hwnd);
            var folder = await picker.PickSingleFolderAsync();
            // A cancelled pick returns null and starts no scan.
            if (folder != null) await ScanPath(folder.Path);
        }
        catch (Exception ex) { await Message("Cannot choose this folder", ex.Message); }
    }

    private async Task ActivateAsync()
    {
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot, RequestedTheme = Root.ActualTheme,
            Title = "Unlock StorageScanner Full",
            PrimaryButtonText = "Activate", CloseButtonText = "Later", DefaultButton = ContentDialogButton.Primary
        };
        var key = new TextBox { Header = "Product key", PlaceholderText = "StorageScanner-Full-001-..." };
        var feedback = new TextBlock { Foreground = new SolidColorBrush(Microsoft.UI.Colors.CornflowerBlue), TextWrapping = TextWrapping.Wrap };
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(new TextBlock {
            Text = "Paste the key from your GooPurchase, Microsoft, or activation email.",
            Foreground = new SolidColorBrush(Microsoft.UI.Colors.CornflowerBlue), TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(key); panel.Children.Add(feedback);
        dialog.Content = panel;
        // Activate stays disabled until the key box holds non-whitespace text.
        dialog.IsPrimaryButtonEnabled = false;
        key.TextChanged += (_, _) => dialog.IsPrimaryButtonEnabled = !string.IsNullOrWhiteSpace(key.Text);
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // The deferral makes the dialog wait for this async handler. Cancel is set first, so a
            // failed result or an exception leaves the dialog open. Only a successful activation
            // resets Cancel to false and lets it close. An empty CloseButtonText hides the close
            // button during the call.
            var deferral = args.GetDeferral();
            args.Cancel = true; key.IsEnabled = false; dialog.IsPrimaryButtonEnabled = false;
            dialog.CloseButtonText = ""; dialog.PrimaryButtonText = "Activating…";
            feedback.Text = "Verifying your purchase…"; feedback.Visibility = Visibility.Visible;
            // The finally restores the controls and completes the deferral on every path,
            // including when ActivateAsync throws.
            try {
                using var activator = new LicenseActivation();
                var result = await activator.ActivateAsync(key.Text, Entitlement.LocalLicense);
                feedback.Text = result.Message;
                if (result.Activated)
                {
                    // Re-reads the entitlement so the label matches the new license.
                    // SetBusy(_busy) reapplies the current busy state against that entitlement.
                    _entitlement = await Entitlement.CheckAsync(_hwnd);
                    LicenseLabel.Text = _entitlement.Label;
                    SetBusy(_busy);
                    // The coverage prompt is replaced only when no scan has been loaded yet.
                    if (_scan == null)
                        CoverageText.Text = "Your purchase is activated. Choose a drive or folder to scan.";
                    Status.Text = result.Message; args.Cancel = false;
                }
            } finally { key.IsEnabled = true; dialog.PrimaryButtonText = "Activate"; dialog.CloseButtonText = "Later"; dialog.IsPrimaryButtonEnabled = !string.IsNullOrWhiteSpace(key.Text); deferral.Complete(); }
        };
        await dialog.ShowAsync();
    }

    private async Task DeactivateAsync()
    {
        var feedback = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot, RequestedTheme = Root.ActualTheme,
            Title = "Remove this Full key?", PrimaryButtonText = "Deactivate", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Close,
            Content = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    new TextBlock { Text = "Full scanning will stop on this PC until you activate a key again.", TextWrapping = TextWrapping.Wrap },
                    feedback
                }
            }
        };
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // Uses the same deferral pattern as activation: the dialog stays open unless the
            // result's Activated flag is set.
            var deferral = args.GetDeferral();
            args.Cancel = true; dialog.IsPrimaryButtonEnabled = false; dialog.PrimaryButtonText = "Deactivating…"; dialog.CloseButtonText = "";
            try {
                using var activator = new LicenseActivation();
                var result = await activator.DeactivateAsync(Entitlement.LocalLicense);
                feedback.Text = result.Message;
                if (result.Activated)
                {
                    _entitlement = await Entitlement.CheckAsync(_hwnd);
                    LicenseLabel.Text = _entitlement.Label;
                    SetBusy(_busy);
                    Status.Text = result.Message;
                    args.Cancel = false;
                }
            } finally { dialog.IsPrimaryButtonEnabled = true; dialog.PrimaryButtonText = "Deactivate"; dialog.CloseButtonText = "Cancel"; deferral.Complete(); }
        };
        await dialog.ShowAsync();
    }
}
