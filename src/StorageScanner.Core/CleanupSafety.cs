/*
 * Decides whether scanned items may enter the cleanup tray, and checks them again before
 * recycling. BlockReason is the hard gate. It runs when an item is added to the tray, after fresh
 * disk metadata is revalidated, and on every node of a fresh folder rescan. Advisory only returns
 * a warning and never blocks. Add keeps overlapping entries out of the tray. VerifyTreeAsync runs
 * the case-name check and the metadata revalidation, then, for real folders, a full rescan
 * compared node by node with the scanned tree. Each check returns a user-facing message, or null
 * when the item may proceed.
 */
namespace StorageScanner.Core;

/// <summary>
/// EstimatedBytes holds the Estimate taken when Add created the entry.
/// </summary>
public sealed record CleanupEntry(StorageNode Node, long EstimatedBytes)
{
    public string Path => Node.Path;
}

public sealed record RecycleResult(CleanupEntry Entry, bool Succeeded, string Message);

public static class CleanupPolicy
{
    /// <summary>
    /// These folders are resolved once, when the type is initialised, for the current user and
    /// machine. Special folders that resolve to an empty string are dropped before any comparison.
    /// </summary>
    private static readonly string[] ManagedRoots = new[]
    {
        Environment.GetFolderPath(Environment.SpecialFolder.Windows),
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
    }.Where(p => !string.IsNullOrEmpty(p)).ToArray();

    /// <summary>
    /// Checks run in order and the first match wins: managed roots, then the System attribute or a
    /// reserved root-level name, then a bare drive root. A folder is also blocked when it contains
    /// a managed root, so recycling a parent cannot take one of those roots with it.
    /// </summary>
    public static string? BlockReason(StorageNode node)
    {
        var path = node.Path;
        // Exact root and descendants. Parent scans that include
        // managed roots remain browsable but these roots are never recyclable.
        if (ManagedRoots.Any(root => LocalPaths.Contains(root, path) ||
            (node.IsFolder && LocalPaths.Contains(path, root))))
            return "Windows and application-managed folders cannot be collected. Use Windows Settings or the app's uninstaller.";

        if ((node.Attributes & FileAttributes.System) != 0 || IsReserved(path))
            return "System, recovery and Recycle Bin items cannot be collected.";

        // "D:\" trims to "D:" and equals its own trimmed root, so it is blocked. "D:\Data" has
        // root "D:\" and passes this check.
        if (Path.GetPathRoot(node.Path)!.TrimEnd('\\').Equals(node.Path.TrimEnd('\\'),
            StringComparison.OrdinalIgnoreCase))
            return "A whole drive cannot be collected.";

        return null;
    }

    /// <summary>
    /// Only the first path component after the drive root is compared, case-insensitively.
    /// C:\Windows\Temp yields "Windows" and is reserved. A bare root yields no component and is not
    /// reserved here.
    /// </summary>
    private static bool IsReserved(string path)
    {
        string[] reserved =
        [
            "$Recycle.Bin", "System Volume Information", "Recovery", "Windows",
            "Windows.old", "Program Files", "Program Files (x86)", "ProgramData",
            "MSOCache", "Config.Msi", "$WINDOWS.~BT", "$WINDOWS.~WS", "PerfLogs",
            "EFI", "Boot", "bootmgr", "pagefile.sys", "swapfile.sys",
            "hiberfil.sys"
        ];
        var root = Path.GetPathRoot(path);
        // A path with no root cannot be classified, so it is treated as reserved.
        if (root is null) return true;
        var first = path[root.Length..]
            .Split('\\', StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault();

        // Only a root-level system component is reserved. Arbitrary user folders
        // such as C:\work\Recovery are ordinary recyclable content.
        return first is not null && reserved.Contains(first, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks run in this order and only the first matching warning is returned. The item can still
    /// be added to the tray.
    /// </summary>
    public static string? Advisory(StorageNode node)
    {
        if (node.CloudMetadata || node.ContainsCloudMetadata || SyncRoots.Contains(node.Path, node.IsFolder))
            return "Synced item: recycling may also delete it online and on other devices.";
        if (node.IsFileSystemLink)
            return "Filesystem link: only the link is collected, not its target.";
        if (!node.AllocationKnown || node.Warning is not null)
            return "Needs a fresh metadata check before recycling. Unverifiable items stay in the tray.";

        return node.LinkCount > 1
            ? "Hard-linked file. Removing one link may reclaim no space."
            : null;
    }

    /// Estimated immediate reclaim.
    public static long Estimate(StorageNode node)
        => node.Descendants()
               .Where(n => !n.IsFolder && n.LinkCount <= 1)
               .Sum(n => n.AllocatedBytes);

    /// <summary>
    /// Throws instead of adding a blocked node. If an existing entry's path already Contains the
    /// node, the tray is left unchanged.
    /// </summary>
    public static void Add(List<CleanupEntry> tray, StorageNode node)
    {
        if (BlockReason(node) is { } reason) throw new InvalidOperationException(reason);
        if (tray.Any(e => LocalPaths.Contains(e.Path, node.Path))) return;

        // Entries within the new node are dropped first. Adding a folder after some of its files
        // therefore leaves one entry, whose estimate already covers those files.
        tray.RemoveAll(e => LocalPaths.Contains(node.Path, e.Path));
        tray.Add(new CleanupEntry(node, Estimate(node)));
    }

    /// <summary>
    /// Reads fresh metadata and compares it with the scan snapshot: first identity, modification
    /// time and link count, then the reparse tag, then sizes for plain files. Allocated size is
    /// compared only when the scan knew it and the node is not a link duplicate. Finally, the
    /// policy runs again on the fresh attributes and tag, so an item that has become System since
    /// the scan is now blocked.
    /// </summary>
    public static string? Revalidate(StorageNode node)
    {
        try
        {
            // Real folders validate their own path. Files and links validate their containing
            // folder.
            var target = node.IsFolder && !node.IsFileSystemLink ? node.Path : Path.GetDirectoryName(node.Path);
            LocalPaths.Validate(target);
            var (info, allocated, logical) = NativeFiles.ReadMetadata(node.Path, node.IsFolder);
            // The tag is read only when the reparse-point attribute is set, otherwise it counts
            // as 0.
            var reparseTag = (info.Attributes & (uint)FileAttributes.ReparsePoint) != 0
                ? NativeFiles.ReadReparseTag(node.Path) : 0;
            if (info.Identity != node.Identity || info.ModifiedUtc != node.ModifiedUtc || info.Links != node.LinkCount)
                return "This item changed since the scan. Scan again before collecting it.";
            if (reparseTag != node.ReparseTag)
                return "This item's link or cloud status changed. Scan again.";
            if (!node.IsFolder && !node.IsFileSystemLink && (logical != node.LogicalBytes ||
                (node.AllocationKnown && !node.IsLinkDuplicate && allocated != node.AllocatedBytes)))
                return "The file size changed. Scan again before collecting it.";
            // Synced or unverified metadata remains advisory for compatibility
            // with conservative scans; safety-critical changes always block.
            return BlockReason(new StorageNode
            {
                Name = node.Path,
                IsFolder = node.IsFolder,
                Attributes = (FileAttributes)info.Attributes,
                ReparseTag = reparseTag
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.ComponentModel.Win32Exception or ArgumentException)
        {
            // Only IO, access, Win32 and argument exceptions reach here. Any other exception
            // propagates to the caller.
            return "Cannot verify this item: " + ex.Message;
        }
    }

    /// Fresh complete-coverage verification for folders: every child must be
    /// returned by Windows with identical identity/timestamp/size and no new
    /// reparse point. Files still use the lighter metadata comparison.
    public static async Task<string?> VerifyTreeAsync(StorageNode node)
    {
        // The case-name check uses only the scanned tree and runs before any disk access.
        if (CaseAmbiguityReason(node) is { } caseReason) return caseReason;
        var changed = Revalidate(node);
        // Files, links and any revalidation failure stop here. Only real folders go on to a full
        // rescan.
        if (changed is not null || !node.IsFolder || node.IsFileSystemLink) return changed;

        var fresh = await new DiskScanner().ScanAsync(node.Path);
        if (!fresh.Complete) return "Folder coverage changed or an item is unreadable. Scan again.";
        var old = node.Descendants().ToDictionary(n => n.Path, StringComparer.Ordinal);
        var current = fresh.Root.Descendants().ToArray();
        // Counts are compared first. With equal counts, finding every fresh path in the old map
        // means nothing was added, removed or renamed.
        if (current.Length != old.Count) return "This folder's contents changed. Scan again before collecting it.";
        foreach (var n in current)
        {
            // Each fresh node also goes through the policy, so a descendant that has become System
            // or reserved blocks the whole folder.
            if (BlockReason(n) is { } policy) return policy;
            if (!old.TryGetValue(n.Path, out var before) || before.Identity != n.Identity ||
                before.ModifiedUtc != n.ModifiedUtc || before.LogicalBytes != n.LogicalBytes ||
                before.Attributes != n.Attributes || before.LinkCount != n.LinkCount ||
                before.ReparseTag != n.ReparseTag)
                return "This folder's contents changed. Scan again before collecting it.";
        }
        // The root is checked last, using its fresh scan data.
        return BlockReason(fresh.Root);
    }

    /// <summary>
    /// Only real folders are inspected. Sibling names are compared case-insensitively within each
    /// folder, and the set is cleared between folders. "Data" and "data" in one folder block the
    /// tree, while "Data" appearing in two different folders does not.
    /// </summary>
    internal static string? CaseAmbiguityReason(StorageNode node)
    {
        if (!node.IsFolder || node.IsFileSystemLink) return null;
        // Folder rename/delete callbacks expose the containing parent plus a
        // relative name, not a generally queryable directory handle. If a tree
        // contains case-different siblings anywhere, one Shell operation can
        // resolve the wrong one. Keep the verified copy in the tray until all
        // exact spellings have been inspected and recycled individually.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var folder in node.Descendants())
        {
            if (!folder.IsFolder || folder.IsFileSystemLink) continue;
            names.Clear();
            foreach (var child in folder.Children)
            {
                if (!names.Add(child.Name))
                    return "This folder contains names that differ only by letter case. Storage Scanner cannot safely recycle the entire folder. Review those items individually.";
            }
        }
        return null;
    }
}
