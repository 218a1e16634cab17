using System.Diagnostics;
using static StorageScanner.Core.NtfsCatalog;

namespace StorageScanner.Core;

/// <summary>
/// Scans a whole NTFS drive from its file table, read by the optional scan service or the elevated
/// helper, then lets the standard reader check what the file table could not vouch for.
/// </summary>
public sealed class FastNtfsScanner(bool serviceSupported) : IDisposable
{
    // Record 5 is the root folder and record 11 is $Extend, the folder of the file system's own
    // metadata files; records below 16 are those files themselves.
    const ulong RootIndex = 5, ExtendIndex = 11, FirstUserIndex = 16;
    readonly object gate = new();
    NtfsHelperSession? session;

    /// <summary>A whole, ready, local NTFS drive.</summary>
    public static bool Supports(string path)
    {
        if (path.Length != 3 || !char.IsAsciiLetter(path[0]) || path[1] != ':' || path[2] != '\\') return false;
        try
        {
            var drive = new DriveInfo(path);
            return drive.IsReady && drive.DriveType == DriveType.Fixed && drive.DriveFormat.Equals("NTFS", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException) { return false; }
    }

    public async Task<ScanResult> ScanAsync(string path, string hostExecutable, IProgress<string>? phase, CancellationToken cancellation, IProgress<ScanProgress>? progress = null)
    {
        if (!Supports(path)) throw new DriveNotFoundException("Fast scanning needs a whole, ready, local NTFS drive.");
        var watch = Stopwatch.StartNew();
        var drive = char.ToUpperInvariant(path[0]);
        phase?.Report("Reading the file table…");
        Catalog catalog;
        if (serviceSupported && ScanServiceClient.IsInstalled) catalog = await ScanServiceClient.ReadCatalogAsync(drive, cancellation);
        else
        {
            NtfsHelperSession helper;
            lock (gate) helper = session ??= new();
            catalog = await helper.ReadAsync(hostExecutable, drive, cancellation);
        }
        phase?.Report("Building the folder tree…");
        // Sync roots are refreshed as for the traditional scan, so later cloud checks see the current set.
        var scan = await Task.Run(() => { SyncRoots.Refresh(); return Build(path, catalog, watch.Elapsed, cancellation); }, cancellation);
        progress?.Report(new(scan.Files, scan.Folders, scan.Root.AllocatedBytes, scan.Issues, scan.Elapsed, DiskScanner.Preview(scan.Root, 2)));
        return await NtfsCoverageRecovery.RecoverAsync(scan, phase, cancellation);
    }

    /// <summary>
    /// Turns a catalog into the scan tree. Nodes the catalog cannot vouch for are marked for the
    /// standard check (RecoveryNeeded) with the reason; folders are marked so that they are listed
    /// again, which finds entries the catalog missed.
    /// </summary>
    internal static ScanResult Build(string path, Catalog catalog, TimeSpan elapsed, CancellationToken cancellation)
    {
        // Identities follow the standard reader: the volume serial's low 32 bits and the full file
        // reference.
        var volume = catalog.VolumeSerial & 0xFFFFFFFF;
        ScanCatalogObservations observations = new() { InvalidRecords = catalog.Invalid.Count, OrphanExtensions = catalog.OrphanExtensions };
        var rootRecord = catalog.Records.Find(record => (record.Reference & IndexMask) == RootIndex && record.Folder) ?? throw new IOException("The file table has no root folder.");
        StorageNode root = new() { Name = path, IsFolder = true };
        Describe(root, rootRecord, volume);
        var entries = new Dictionary<ulong, List<(Record Record, string Name)>>();
        foreach (var record in catalog.Records)
            if ((record.Reference & IndexMask) >= FirstUserIndex)
                foreach (var name in record.Names)
                    (entries.TryGetValue(name.Parent, out var list) ? list : entries[name.Parent] = []).Add((record, name.Value));

        void Mark(StorageNode node, ScanRecoveryKind recovery, ScanWarningKind kind)
        {
            // Folders are listed again so the standard check reaches them; the root keeps its
            // warning through that check, since what it warns about lies outside any one listing.
            if (node.IsFolder) recovery |= ScanRecoveryKind.Children;
            node.RecoveryNeeded |= node == root ? recovery & ScanRecoveryKind.Children : recovery;
            node.AllocationKnown = false;
            if (node.CoverageIssue != ScanWarningKind.None) return;
            node.CoverageIssue = kind;
            node.Warning = Warning(kind);
        }

        // Breadth first from the root, so each folder's entries are taken once even if the
        // catalog's parents form a loop; entries behind links and in $Extend are left out.
        var folders = new Dictionary<ulong, StorageNode>();
        var placed = new Dictionary<ulong, (Record Record, List<StorageNode> Nodes)> { [rootRecord.Reference] = (rootRecord, [root]) };
        var excluded = new HashSet<ulong>();
        var queue = new Queue<(ulong Folder, StorageNode? Node, bool Link)>();
        folders[rootRecord.Reference] = root;
        queue.Enqueue((rootRecord.Reference, root, false));
        foreach (var record in catalog.Records)
            if ((record.Reference & IndexMask) == ExtendIndex && excluded.Add(record.Reference)) queue.Enqueue((record.Reference, null, false));
        while (queue.TryDequeue(out var item))
        {
            cancellation.ThrowIfCancellationRequested();
            if (!entries.Remove(item.Folder, out var list)) continue;
            foreach (var (record, name) in list)
            {
                if (item.Node is not { } parent)
                {
                    if (item.Link) observations.ExcludedLinkEntries++;
                    if (record.Folder && excluded.Add(record.Reference)) queue.Enqueue((record.Reference, null, item.Link));
                    continue;
                }
                if (name.Length == 0 || name is "." or ".." || name.AsSpan().IndexOfAny(NtfsCoverageRecovery.InvalidNameCharacters) >= 0)
                {
                    observations.UnsupportedNameEntries++;
                    Mark(parent, ScanRecoveryKind.Metadata, ScanWarningKind.UnsupportedCatalogName);
                    continue;
                }
                // A folder has one name; another would place its entries twice.
                if (record.Folder && folders.ContainsKey(record.Reference)) continue;
                var node = new StorageNode { Name = name, Parent = parent, IsFolder = record.Folder };
                Describe(node, record, volume);
                parent.Children.Add(node);
                (placed.TryGetValue(record.Reference, out var links) ? links.Nodes : (placed[record.Reference] = (record, [])).Nodes).Add(node);
                if (!record.Folder) continue;
                folders[record.Reference] = node;
                var link = node.IsFileSystemLink;
                if (link) excluded.Add(record.Reference);
                queue.Enqueue((record.Reference, link ? null : node, link));
            }
        }

        foreach (var (record, nodes) in placed.Values)
            foreach (var node in nodes)
            {
                if (record.MetadataIncomplete || record.Logical < 0 || record.Allocated < 0)
                {
                    observations.IncompleteMetadataEntries++;
                    Mark(node, ScanRecoveryKind.Metadata, ScanWarningKind.IncompleteNtfsMetadata);
                }
                else if ((node.Attributes & FileAttributes.ReparsePoint) != 0 && record.ReparseTag == 0)
                {
                    observations.UnsupportedReparseEntries++;
                    Mark(node, ScanRecoveryKind.Metadata, ScanWarningKind.UnsupportedReparse);
                }
            }

        // The journal names the folder each changed entry was in; a folder missing from the tree is
        // looked for through the journal's own parent for it.
        var moved = new Dictionary<ulong, ulong>();
        foreach (var change in catalog.Changes ?? []) moved[change.Reference] = change.Parent;
        void Boundary(ulong reference, ScanWarningKind kind, bool orphan)
        {
            for (var hop = 0; hop < 64; hop++)
            {
                if (excluded.Contains(reference)) return;
                if (folders.TryGetValue(reference, out var folder))
                {
                    if (folder == root) root.RecoveryNeeded |= ScanRecoveryKind.Children;
                    else Mark(folder, ScanRecoveryKind.Metadata, kind);
                    return;
                }
                if (!moved.TryGetValue(reference, out reference)) break;
            }
            observations.UnlocatedBoundaryRequests++;
            // Entries without a place in the tree are not counted anywhere else.
            if (orphan) Mark(root, ScanRecoveryKind.Children, kind);
        }
        if (catalog.Changes is { } changes)
        {
            foreach (var reference in changes.Select(change => change.Reference).Distinct())
            {
                if (!placed.TryGetValue(reference, out var entry)) continue;
                if (entry.Record.Folder) observations.ChangedFolderEntries++; else observations.ChangedFileEntries++;
                foreach (var node in entry.Nodes) Mark(node, ScanRecoveryKind.Metadata, ScanWarningKind.ChangedDuringScan);
            }
            foreach (var parent in changes.Select(change => change.Parent).Distinct()) Boundary(parent, ScanWarningKind.ChangedDuringScan, false);
        }
        else Mark(root, ScanRecoveryKind.None, ScanWarningKind.ChangeTrackingUnavailable);
        // What is left hangs below a parent the catalog does not have; the top of each such branch
        // asks for its folder.
        var unplaced = entries.Values.SelectMany(list => list).Where(entry => entry.Record.Folder).Select(entry => entry.Record.Reference).ToHashSet();
        foreach (var (parent, list) in entries)
        {
            observations.UnavailableParentEntries += list.Count;
            if (!unplaced.Contains(parent)) Boundary(parent, ScanWarningKind.UnavailableCatalogParent, true);
        }
        // An unreadable record that the journal saw change is covered by its folder's new listing.
        var changed = catalog.Changes?.Select(change => change.Reference & IndexMask).ToHashSet() ?? [];
        if (catalog.Invalid.Any(index => !changed.Contains(index))) Mark(root, ScanRecoveryKind.None, ScanWarningKind.UnverifiedCatalogRecords);

        // Hard links: the link with the ordinally smallest path carries the allocation, as in the
        // standard check.
        foreach (var (record, nodes) in placed.Values)
        {
            if (record.Folder || nodes.Count < 2) continue;
            var keeper = nodes.MinBy(node => node.Path, StringComparer.OrdinalIgnoreCase);
            foreach (var node in nodes)
                if (node != keeper) { node.AllocatedBytes = 0; node.IsLinkDuplicate = true; }
        }

        // Post-order with an explicit stack, so deep trees cannot overflow the call stack.
        long files = 0, folderCount = 0; var issues = 0; List<string> errors = [];
        var collector = new ScanCoverage.Collector();
        var stack = new Stack<(StorageNode Node, bool Done)>();
        stack.Push((root, false));
        while (stack.TryPop(out var state))
        {
            var node = state.Node;
            if (!state.Done)
            {
                collector.Add(node);
                if (node.Warning != null || node.RecoveryNeeded != ScanRecoveryKind.None)
                {
                    issues++;
                    if (errors.Count < 200) errors.Add($"{node.Path}: {node.Warning ?? "Listed again by the standard check."}");
                }
                if (!node.IsFolder) { files++; continue; }
                if (node != root) folderCount++;
                stack.Push((node, true));
                foreach (var child in node.Children) stack.Push((child, false));
                continue;
            }
            long allocation = 0, logical = 0; var known = node.AllocationKnown && node.RecoveryNeeded == ScanRecoveryKind.None;
            foreach (var child in node.Children)
            {
                allocation = checked(allocation + child.AllocatedBytes); logical = checked(logical + child.LogicalBytes);
                known &= child.AllocationKnown;
                node.ContainsCloudMetadata |= child.CloudMetadata || child.ContainsCloudMetadata;
            }
            node.AllocatedBytes = allocation; node.LogicalBytes = logical; node.AllocationKnown = known;
        }
        return new(root, files, folderCount, issues, false, DateTime.UtcNow, elapsed, errors) { Method = "Fast NTFS file table", Coverage = collector.Finish(observations) };
    }

    static void Describe(StorageNode node, Record record, ulong volume)
    {
        node.Identity = new(volume, record.Reference);
        // Windows reports a file without attributes as Normal, and the standard reader compares them.
        node.Attributes = record.Folder ? (FileAttributes)record.Attributes | FileAttributes.Directory : record.Attributes == 0 ? FileAttributes.Normal : (FileAttributes)record.Attributes;
        node.ModifiedUtc = DateTime.FromFileTimeUtc(Math.Clamp(record.Modified, 0, NativeFiles.MaxFileTime));
        node.LinkCount = (uint)record.Names.Count;
        node.ReparseTag = record.ReparseTag;
        node.CloudMetadata = record.ReparseTag != 0 && NativeFiles.IsCloudTag(record.ReparseTag);
        if (!record.Folder) { node.AllocatedBytes = Math.Max(0, record.Allocated); node.LogicalBytes = Math.Max(0, record.Logical); }
    }

    static string Warning(ScanWarningKind kind) => kind switch
    {
        ScanWarningKind.IncompleteNtfsMetadata => "The file table's entry for this item could not be read completely.",
        ScanWarningKind.ChangedDuringScan => "This item changed while the file table was read.",
        ScanWarningKind.UnavailableCatalogParent => "Some file-table entries name a parent folder that was not found.",
        ScanWarningKind.UnsupportedCatalogName => "This folder holds a name that cannot be used in a path.",
        ScanWarningKind.UnsupportedReparse => "This reparse point's tag could not be read.",
        ScanWarningKind.UnverifiedCatalogRecords => "Some file-table records could not be verified; their items may be missing.",
        _ => "The change journal was unavailable, so changes made during the read are unknown."
    };

    /// <summary>Drops the helper session so the next scan starts a fresh one; a declined elevation prompt is remembered instead.</summary>
    public void CleanupAfterFailure()
    {
        lock (gate)
        {
            if (session is { PermissionDeclined: true }) return;
            session?.Dispose();
            session = null;
        }
    }

    public void Dispose()
    {
        lock (gate) { session?.Dispose(); session = null; }
    }
}

public sealed class ScanHostException(string message, Exception? inner = null) : IOException(message, inner);
