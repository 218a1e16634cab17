/*
 * Shows a review dialog for the entries collected in the cleanup tray, and after confirmation
 * sends the remaining entries to the recycle service. Each entry becomes a row showing its name,
 * size, kind and path, plus an optional policy advisory and any stored failure reason. Each row
 * also has a button that drops the entry from the tray while the dialog is open. The _activeDialog
 * field blocks a second dialog and lets those remove handlers turn the primary button on or off.
 * After a confirmed run the window stays busy while results are recorded, applied and reported in
 * the status line and a summary message.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using StorageScanner.Core;

namespace StorageScanner.App;

public sealed partial class MainWindow
{
    private async void ReviewCleanupClicked(object sender, RoutedEventArgs e)
    {
        // Nothing opens while a scan or cleanup is running, without entitlement, with an empty
        // tray or while another dialog is showing.
        if (_busy || !_entitlement.CanScan || _tray.Count == 0 || _activeDialog is not null) return;

        var content = new StackPanel { Spacing = 16, MaxWidth = 560, HorizontalAlignment = HorizontalAlignment.Stretch };
        var batchSummary = new TextBlock { Text = CleanupBatchSummary(), FontSize = 18, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        content.Children.Add(batchSummary);

        var entriesPanel = new StackPanel { Spacing = 10 };
        // Rows are built from a copy of the tray; each remove handler captures its own entry and
        // row, so one click removes exactly that pair.
        foreach (var entry in _tray.ToArray())
        {
            var row = new Grid { ColumnSpacing = 12, Padding = new Thickness(0, 0, 0, 10), BorderBrush = Brush("LineBrush"), BorderThickness = new Thickness(0, 0, 0, 1) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });

            var details = new StackPanel { Spacing = 4 };
            var header = new Grid { ColumnSpacing = 12 };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.Children.Add(new TextBlock { Text = NodeName(entry.Node), FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            var size = new TextBlock { Text = Sizes.Format(entry.EstimatedBytes), FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Top };
            Grid.SetColumn(size, 1);
            header.Children.Add(size);
            details.Children.Add(header);
            details.Children.Add(new TextBlock { Text = entry.Node.IsFolder ? "Entire folder" : "File", FontSize = 12, Foreground = Brush("MutedBrush") });
            details.Children.Add(new TextBlock { Text = entry.Path, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true, FontSize = 12, Foreground = Brush("MutedBrush") });
            var advisory = CleanupPolicy.Advisory(entry.Node);
            if (advisory is not null)
                details.Children.Add(new TextBlock { Text = advisory, TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = Brush("InkBrush") });
            // An entry found in _cleanupFailures shows its stored reason, so the user can see why
            // it is still in the tray.
            if (_cleanupFailures.TryGetValue(entry, out var failure))
                details.Children.Add(new TextBlock { Text = "Not moved: " + failure, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true, FontSize = 12, Foreground = Brush("InkBrush") });
            row.Children.Add(details);

            var remove = new Button
            {
                Content = new FontIcon { Glyph = "\uE711", FontSize = 12 },
                Width = 32,
                Height = 32,
                MinWidth = 32,
                MinHeight = 32,
                Padding = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Top
            };
            Grid.SetColumn(remove, 1);
            row.Children.Add(remove);
            entriesPanel.Children.Add(row);
            AutomationProperties.SetName(remove, "Remove " + entry.Path + " from cleanup");
            ToolTipService.SetToolTip(remove, "Remove from collection");
            // Removal updates the tray, the dialog rows and the batch summary together, and
            // disables the primary button once the tray is empty.
            remove.Click += (_, _) =>
            {
                _tray.Remove(entry);
                entriesPanel.Children.Remove(row);
                UpdateTray();
                batchSummary.Text = CleanupBatchSummary();
                if (_activeDialog is not null) _activeDialog.IsPrimaryButtonEnabled = _tray.Count > 0;
            };
        }

        // The list height follows the window but is clamped to 120–330: a root 800 high gives 420,
        // capped at 330; a root 450 high gives 70, raised to 120.
        content.Children.Add(new ScrollViewer
        {
            Content = entriesPanel,
            MaxHeight = Math.Max(120, Math.Min(330, Root.ActualHeight - 380)),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollMode = ScrollMode.Disabled
        });
        content.Children.Add(new TextBlock { Text = "Moving items to Recycle Bin won't free space on this drive yet.", TextWrapping = TextWrapping.Wrap });
        content.Children.Add(new TextBlock { Text = "Windows will recheck identity, size, local access and recycle eligibility. Changed or unsupported items stay in the tray.", TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = Brush("MutedBrush") });

        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            RequestedTheme = Root.ActualTheme,
            Title = "Review cleanup",
            Content = content,
            PrimaryButtonText = "Move to Recycle Bin",
            CloseButtonText = "Back to collection",
            DefaultButton = ContentDialogButton.Close
        };
        dialog.Resources["ContentDialogMaxWidth"] = 640d;
        // Set before showing so the guard above rejects re-entry and the remove handlers can reach
        // the open dialog.
        _activeDialog = dialog;
        dialog.PrimaryButtonClick += (_, args) =>
        {
            // This also keeps the dialog open if the primary button is pressed with nothing left
            // to recycle.
            if (_tray.Count == 0) args.Cancel = true;
        };

        ContentDialogResult result;
        try
        {
            result = await dialog.ShowAsync();
        }
        finally
        {
            // The field is cleared only if it still holds this dialog, so a different dialog
            // stored later is not lost.
            if (_activeDialog == dialog) _activeDialog = null;
        }

        // These conditions are checked again because entitlement and the tray may have changed
        // while the dialog was awaited.
        if (result != ContentDialogResult.Primary || !_entitlement.CanScan || _tray.Count == 0) return;

        SetBusy(true);
        Status.Text = "Verifying collected items…";
        ScanProgressBar.Visibility = Visibility.Visible;
        try
        {
            try
            {
                // A fresh copy of the tray is passed with the window handle;
                // CancellationToken.None means this run cannot be cancelled from here.
                var results = await new RecycleService().RecycleAsync(_tray.ToArray(), _hwnd, CancellationToken.None);
                RememberCleanupResults(results);
                var moved = results.Count(r => r.Succeeded);
                var refresh = CleanupRefreshMessage(await ApplyCleanupResultsAsync(results));
                // With 5 results of which 3 succeeded, this reads "3 moved to Recycle Bin · 2 not
                // moved." followed by the failure summary and refresh note.
                Status.Text = $"{moved} moved to Recycle Bin · {results.Count - moved} not moved. {CleanupFailureSummary(results)} {refresh}";
                AnnounceStatus();
                var summary = string.Join("\n\n", results.Select(r => r.Entry.Path + "\n" + r.Message));
                await Message("Cleanup results", summary + "\n\n" + refresh + "\n\nNothing was permanently deleted. Use Windows Recycle Bin to restore or permanently remove files.");
            }
            catch (Exception ex)
            {
                // Any exception from recycling, applying results or showing the summary ends up
                // here and is reported in both the status line and a message.
                Status.Text = "Cleanup could not finish: " + ex.Message;
                await Message("Cleanup could not finish", ex.Message + "\nItems remain in the tray for review.");
            }
        }
        finally
        {
            // Busy state and the progress bar are reset whether the run finished or threw.
            SetBusy(false);
            ScanProgressBar.Visibility = Visibility.Collapsed;
        }
    }
}
