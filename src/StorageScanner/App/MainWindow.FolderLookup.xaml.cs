/*
 * Finds the folder node in the current scan tree that matches a profile path, keeps a dialog open
 * while the tray is empty, and declares the per-drive scan record.
 */
using StorageScanner.Core;
using Microsoft.UI.Xaml.Controls;

namespace StorageScanner.App;

public sealed partial class MainWindow
{
    StorageNode? FindSelectionNode(string profilePath)
    {
        StorageNode? node = _scan?.Root;
        if (node is null || !LocalPaths.Contains(node.Path, profilePath)) return null;
        var relative = Path.GetRelativePath(node.Path, profilePath);
        if (relative == ".") return node;
        // Descends one path component at a time, matching only folder children case-insensitively;
        // for example, root C:\Users and path C:\Users\a\b step through a, then b.
        foreach (var component in relative.Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            node = node.Children.FirstOrDefault(child =>
                child.IsFolder && child.Name.Equals(component, StringComparison.OrdinalIgnoreCase));
            if (node is null) return null;
        }

        return node;
    }

    void HideTray(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // Setting Cancel keeps the dialog open when the tray holds nothing.
        if (_tray.Count == 0)
            args.Cancel = true;
    }

    sealed record DriveScan(
        string Path,
        ScanResult Result,
        StorageNode[] Nodes,
        StorageNode[] Largest,
        string Coverage,
        string Details = "");
}
