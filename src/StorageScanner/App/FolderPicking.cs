using Microsoft.UI;
using Microsoft.Windows.Storage.Pickers;

namespace StorageScanner.App;

/// <summary>
/// The Windows App SDK folder picker, which needs only the owner window's id in an unpackaged app.
/// </summary>
internal static class FolderPicking
{
    /// <summary>The chosen folder's path, or null when the user closes the picker.</summary>
    internal static async Task<string?> PickAsync(nint window, string? initialPath)
    {
        var picker = new FolderPicker(Win32Interop.GetWindowIdFromWindow(window));
        // A start folder that no longer exists falls back to the picker's default location.
        if (initialPath is not null) picker.SuggestedStartFolder = initialPath;
        return (await picker.PickSingleFolderAsync())?.Path;
    }
}
