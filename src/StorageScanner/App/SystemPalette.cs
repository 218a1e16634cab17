/*
 * Exposes the Windows high-contrast flag and maps named brush keys to system UI element colours,
 * creating new settings objects on every call.
 */
using Windows.UI;
using Windows.UI.ViewManagement;

namespace StorageScanner.App;

/// <summary>
/// Read-through to the system UI settings.
/// </summary>
internal static class SystemPalette
{
    internal static bool HighContrast => new AccessibilitySettings().HighContrast;

    internal static Color Color(string key)
    {
        var settings = new UISettings();
        // Any unlisted key falls back to the window text colour.
        UIElementType element = key switch
        {
            "AccentBrush" => UIElementType.Highlight,
            "OnAccentBrush" => UIElementType.HighlightText,
            "PanelBrush" or "ActiveBrush" or "MapHoverBrush" => UIElementType.Window,
            _ => UIElementType.WindowText,
        };
        return settings.UIElementColor(element);
    }
}
