using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using StorageScanner.Core;

namespace StorageScanner.App;

/// <summary>
/// Represents one visible row in a searchable storage list. Its collected and busy
/// state raise change notifications for the action button.
/// </summary>
public sealed class FileRow : INotifyPropertyChanged
{
    /// <summary>
    /// Collected and Busy together decide whether the action button is enabled; BlockReason
    /// overrides both.
    /// </summary>
    private bool _collected;

    /// <summary>
    /// The underlying calculated node. Name, size and subtitle text are always
    /// presented from this node.
    /// </summary>
    public required StorageNode Node { get; init; }
    /// <summary>
    /// The visualizer colour. System High Contrast overrides tint with a
    /// neutral colour to preserve legibility across high-contrast themes.
    /// </summary>
    public Windows.UI.Color Tint { get; init; }
    public string? BlockReason { get; init; }
    /// <summary>
    /// Optional context appended to the row subtitle, such as the current search or cleanup scope.
    /// </summary>
    public string? Context { get; init; }

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool Collected
    {
        get => _collected;
        set
        {
            // Unchanged values raise nothing, so bindings are not refreshed for repeated sets.
            if (_collected == value)
            {
                return;
            }
            _collected = value;
            Notify(Notifications);
        }
    }

    private bool _busy;
    public bool Busy
    {
        get => _busy;
        set
        {
            if (_busy == value)
            {
                return;
            }
            _busy = value;
            Notify(Notifications);
        }
    }

    /// <summary>
    /// Shared by both setters because every action-button property depends on Collected or Busy; a
    /// new dependent property must be added here.
    /// </summary>
    private static readonly string[] Notifications =
    {
        nameof(Collected), nameof(ActionGlyph), nameof(ActionEnabled), nameof(ActionLabel)
    };

    /// <summary>
    /// Priority is blocked, then collected, then available, the same order ActionLabel uses.
    /// </summary>
    public string ActionGlyph => BlockReason is not null ? "\uE72E" : Collected ? "\uE73E" : "\uE710";
    public bool ActionEnabled => BlockReason is null && !Collected && !Busy;

    /// <summary>
    /// A block reason becomes the accessible label on its own, so screen readers hear why the item
    /// is protected.
    /// </summary>
    public string ActionLabel => BlockReason ?? (Collected ? "Already collected: " + Name
        : "Add to cleanup: " + Name);
    public Visibility FolderVisibility => Node.IsFolder ? Visibility.Visible : Visibility.Collapsed;

    private void Notify(IEnumerable<string> names)
    {
        foreach (var name in names)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// A root node has no Parent and its Path ends in a backslash; it is named as MainWindow names
    /// it: the last folder name, or "C:" for the drive root "C:\".
    /// </summary>
    public string Name => MainWindow.NodeName(Node);

    /// <summary>
    /// Only one status tag is shown, in this order of priority. A blocked row shows only
    /// "Protected", and an unknown allocation or a warning comes before the link and cloud tags.
    /// </summary>
    public string Subtitle =>
        Size +
        (BlockReason is null
            ? (!Node.AllocationKnown || Node.Warning is not null
                ? " · Needs a fresh check"
                : Node.IsCloudManaged
                ? " · Synced"
                : Node.IsFileSystemLink
                ? " · Link only"
                : Node.IsLinkDuplicate
                ? " · Shared link"
                : "")
            : " · Protected") +
        (Context is null ? "" : " · " + Context);
    /// <summary>
    /// When allocation is unknown the size counted so far is a lower bound, so it is prefixed with
    /// "≥".
    /// </summary>
    public string Size => Node.AllocationKnown
        ? Sizes.Format(Node.AllocatedBytes)
        : "≥ " + Sizes.Format(Node.AllocatedBytes);
    /// <summary>
    /// Spoken text for accessibility, built from the same name and subtitle the row shows.
    /// </summary>
    public override string ToString() =>
        $"{Name}, {(Node.IsFolder ? "folder" : "file")}, {Subtitle}" +
        (Collected ? ", collected for review" : "");

    /// <summary>
    /// Produces the solid brush displayed beside the item. High Contrast always wins so the
    /// row remains visible without relying solely on subtle graph hue differences.
    /// </summary>
    public Brush Color => new SolidColorBrush(
        SystemPalette.HighContrast ? SystemPalette.Color("InkBrush") : Tint);

    /// <summary>
    /// Color is computed on every read, so the binding must be told to re-read it after a contrast
    /// theme change.
    /// </summary>
    public void RefreshColor() => PropertyChanged?.Invoke(
        this, new PropertyChangedEventArgs(nameof(Color)));
}
