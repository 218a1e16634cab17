/*
 * When hidden items are off, a node is hidden if it or an ancestor below the root has the Hidden
 * attribute; the root's own attribute is ignored.
 */
namespace StorageScanner.Core;

/// <summary>Hidden folders are an opt-in view choice.</summary>
public static class StorageVisibility
{
    public static bool IsVisible(StorageNode node, StorageNode root, bool showHidden)
    {
        if (showHidden) return true;
        for (var current = node; current is not null && current != root; current = current.Parent)
            if ((current.Attributes & FileAttributes.Hidden) != 0) return false;
        return true;
    }
}
