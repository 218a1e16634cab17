/*
 * Builds a tree of a local folder's files and folders, adding up allocated and logical sizes, with
 * several worker threads sharing the walk. ScanAsync refreshes the sync-root list and then runs
 * Scan on the thread pool. Scan validates the path, reads the root's metadata and seeds a shared
 * stack. Each worker pops a folder, lists its entries either through directory handles or by path,
 * and AddChild pushes each subfolder back onto the stack. A shared counter of unfinished folders
 * ends the workers. Afterwards, unknown allocation is marked on every affected ancestor and the
 * result is built.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace StorageScanner.Core;

public sealed partial class DiskScanner
{
    /// <summary>
    /// Refreshes the shared sync-root list before the walk starts. Exceptions from Scan, such as an
    /// invalid path, surface through the returned task.
    /// </summary>
    public Task<ScanResult> ScanAsync(string path, IProgress<ScanProgress>? progress = null, CancellationToken cancellation = default, ScanDiagnostics? diagnostics = null, ScanOptions? options = null) =>
        Task.Run(() => { SyncRoots.Refresh(); return Scan(path, progress, cancellation, diagnostics, options ?? new(0, true)); });

    private static ScanResult Scan(string path, IProgress<ScanProgress>? progress, CancellationToken cancellation, ScanDiagnostics? diagnostics, ScanOptions options)
    {
        // Normalizes the path and throws for paths that are not local drives or folders, so
        // nothing below runs for them.
        path = LocalPaths.Validate(path);
        // Handle-based enumeration is used only when the option asks for it and the drive is NTFS;
        // otherwise every folder is listed by path with FindFirstFileExW.
        bool directoryHandles = options.DirectoryHandles && new DriveInfo(Path.GetPathRoot(path)!).DriveFormat.Equals("NTFS", StringComparison.OrdinalIgnoreCase);
        StorageNode root = new() { Name = path, IsFolder = true };
        var watch = Stopwatch.StartNew();
        // nextReport is the stopwatch tick at which the next progress report may be sent. The
        // counters are changed with Interlocked because all workers update them.
        long nextReport = 0, files = 0, folders = 0;
        int issues = 0;
        var errors = new List<string>();
        var links = new Dictionary<FileIdentity, StorageNode>();
        // Each entry is a folder waiting to be listed, optionally with a lease on its parent's
        // directory handle so it can be opened relative to that handle.
        var pending = new ConcurrentStack<(StorageNode Node, DirectoryLease? Lease)>();
        // Counts folders pushed but not yet finished. Workers keep looping while it is above zero,
        // even if the stack is momentarily empty.
        long outstanding = 0;

        void RecordTiming(ScanDiagnostics.Phase phase, long start) => diagnostics?.Record(phase, start);

        bool NextEntry(nint find, out NativeFiles.FindData data, out int error)
        {
            // A timestamp is only taken when diagnostics are being collected.
            long start = diagnostics is null ? 0 : Stopwatch.GetTimestamp();
            bool found = NativeFiles.FindNextFileW(find, out data);
            // The last error is captured right after the native call, before the timing call can
            // change it.
            error = Marshal.GetLastWin32Error();
            RecordTiming(ScanDiagnostics.Phase.DirectoryEnumeration, start);
            return found;
        }

        // Marks the node's allocation as unknown and counts the issue. At most 200 messages are
        // kept, however many failures occur.
        void Fail(StorageNode node, string reason, ScanWarningKind kind)
        {
            node.AllocationKnown = false;
            node.Warning = reason;
            node.CoverageIssue = kind;
            Interlocked.Increment(ref issues);
            lock (errors) if (errors.Count < 200) errors.Add($"{node.Path}: {reason}");
        }

        // Reads through the open handle when there is one, relative to the parent's handle when no
        // path is given, and by path otherwise. A file's sizes go up the tree here; a folder's own
        // size is never added.
        bool ScanMetadata(StorageNode node, string itemPath, Microsoft.Win32.SafeHandles.SafeFileHandle? parentHandle = null, Microsoft.Win32.SafeHandles.SafeFileHandle? handle = null)
        {
            try
            {
                NativeFiles.FileMetadata info;
                long allocated, logical;
                uint tag;
                if (handle is not null)
                {
                    (info, allocated, logical) = NativeFiles.ReadMetadata(handle, itemPath, node.IsFolder);
                    // With a handle, the reparse tag is read through that same handle, not by
                    // path.
                    tag = NativeFiles.ReadReparseTag(handle.DangerousGetHandle(), info.Attributes);
                }
                else if (itemPath.Length == 0 && parentHandle is not null)
                    (info, allocated, logical, tag) = NativeFiles.ReadRelativeMetadataWithTag(parentHandle, node.Name, node.IsFolder);
                else
                {
                    (info, allocated, logical) = NativeFiles.ReadMetadata(itemPath, node.IsFolder);
                    // By path, the reparse tag is only read when the attributes flag a reparse
                    // point; otherwise it is 0.
                    tag = (info.Attributes & (uint)FileAttributes.ReparsePoint) != 0 ? NativeFiles.ReadReparseTag(itemPath) : 0;
                }
                node.Identity = info.Identity;
                node.LinkCount = info.Links;
                node.ModifiedUtc = info.ModifiedUtc;
                node.Attributes = (FileAttributes)info.Attributes;
                node.ReparseTag = tag;
                if (NativeFiles.IsCloudTag(tag))
                {
                    node.CloudMetadata = true;
                    // Cleanup warns about synced content from any folder holding it.
                    for (var parent = node.Parent; parent is not null && !parent.ContainsCloudMetadata; parent = parent.Parent)
                        parent.ContainsCloudMetadata = true;
                }
                // Folders return before any size is added, so a folder's totals come only from the
                // files beneath it.
                if (node.IsFolder) return true;
                // Only the first link met of a hard-linked file carries its allocation; the others
                // keep their logical size.
                if (info.Links > 1)
                    lock (links)
                        if (!links.TryAdd(info.Identity, node)) { node.IsLinkDuplicate = true; allocated = 0; }
                // The enumerated size is replaced by the fresh one as Adjust adds it to this node too.
                node.LogicalBytes = 0;
                // Adjust adds both sizes to this node and to every ancestor up to the root.
                Adjust(node, allocated, logical);
                return true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or Win32Exception)
            {
                // Only IO, access and Win32 errors become warnings; any other exception escapes
                // the worker.
                Fail(node, e.Message, ScanCoverage.Classify(e));
                return false;
            }
        }

        // Creates the node from enumeration data and counts it. It then picks how its metadata is
        // read and whether it is queued, and may send a throttled progress report.
        void AddChild(StorageNode parent, NativeFiles.FindData data, DirectoryLease? lease = null)
        {
            var node = new StorageNode
            {
                Name = data.Name,
                Parent = parent,
                IsFolder = (data.Attributes & (uint)FileAttributes.Directory) != 0,
                LogicalBytes = data.Size,
                Attributes = (FileAttributes)data.Attributes
            };
            // Preview locks Children while taking its snapshot, so adding a node here takes the
            // same lock.
            lock (parent.Children) parent.Children.Add(node);
            if (node.IsFolder) Interlocked.Increment(ref folders);
            else Interlocked.Increment(ref files);
            // Reparse entries are always read by full path and queued without a lease, even in
            // handle mode. Filesystem links are recorded but never queued.
            if ((data.Attributes & (uint)FileAttributes.ReparsePoint) != 0)
            {
                if (ScanMetadata(node, node.Path) && node.IsFolder && !node.IsFileSystemLink)
                {
                    Interlocked.Increment(ref outstanding);
                    pending.Push((node, null));
                }
            }
            else if (node.IsFolder && lease is not null)
            {
                lease.Retain();
                Interlocked.Increment(ref outstanding);
                pending.Push((node, lease));
            }
            else if (ScanMetadata(node, lease is null ? node.Path : string.Empty, lease?.Handle) && node.IsFolder)
            {
                Interlocked.Increment(ref outstanding);
                pending.Push((node, null));
            }
            long now = watch.ElapsedTicks;
            long due = Volatile.Read(ref nextReport);
            // CompareExchange lets exactly one thread claim a due report. The next slot is a
            // quarter second later: with Frequency at 10,000,000, that is 2,500,000 ticks.
            if (progress is not null && now >= due && Interlocked.CompareExchange(ref nextReport, now + Stopwatch.Frequency / 4, due) == due)
                progress.Report(new(Volatile.Read(ref files), Volatile.Read(ref folders), root.AllocatedBytes, Volatile.Read(ref issues), watch.Elapsed, Preview(root, 2)));
        }

        void Worker()
        {
            while (!cancellation.IsCancellationRequested && Interlocked.Read(ref outstanding) > 0)
            {
                // An empty stack with work outstanding means another worker may still push
                // subfolders, so this one sleeps briefly and tries again.
                if (!pending.TryPop(out var work))
                {
                    Thread.Sleep(1);
                    continue;
                }
                StorageNode parent = work.Node;
                try
                {
                    string directory = parent.Path;
                    if (directoryHandles)
                    {
                        DirectoryLease? lease = null;
                        try
                        {
                            // Items without a lease, the root and reparse folders, are opened by
                            // path. The others are opened by name relative to the parent's handle.
                            var handle = work.Lease is null ? NativeDirectory.OpenRoot(directory) : NativeDirectory.OpenRelative(work.Lease.Handle, parent.Name, true);
                            // The lease owns the new handle. Each subfolder queued from it retains
                            // it, and the finally below drops this worker's own reference.
                            lease = new DirectoryLease(handle);
                            // A failed read has already been recorded by Fail. The continue still
                            // runs the outer finally.
                            if (!ScanMetadata(parent, directory, null, handle))
                                continue;
                            if (parent.IsFileSystemLink)
                                continue;
                            // Entries are fed to AddChild one by one while the handle is held.
                            NativeDirectory.Enumerate(handle, entry => AddChild(parent, entry, lease), cancellation, diagnostics);
                            // Skips the path-based listing below, which is used only when
                            // directory handles are off.
                            continue;
                        }
                        catch (Exception e) when (e is IOException or UnauthorizedAccessException or Win32Exception) { Fail(parent, e.Message, ScanCoverage.Classify(e)); continue; }
                        finally { lease?.Release(); }
                    }
                    long validateStart = diagnostics is null ? 0 : Stopwatch.GetTimestamp();
                    // In path mode, each folder is checked again before listing: it must still lie
                    // inside the scan root and not sit behind a non-cloud reparse point.
                    try { LocalPaths.ValidateTraversal(directory, path); }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { Fail(parent, e.Message, ScanCoverage.Classify(e)); continue; }
                    finally { RecordTiming(ScanDiagnostics.Phase.DirectoryValidation, validateStart); }
                    long enumStart = diagnostics is null ? 0 : Stopwatch.GetTimestamp();
                    nint find = NativeFiles.FindFirstFileExW(NativeFiles.Extended(Path.Combine(directory, "*")), 1, out var data, 0, 0, 6);
                    int error = Marshal.GetLastWin32Error();
                    RecordTiming(ScanDiagnostics.Phase.DirectoryEnumeration, enumStart);
                    // A failed open with error 2 is skipped without a warning. Error 5 counts as
                    // access denied and any other error as a metadata failure.
                    if (find == -1)
                    {
                        if (error != 2)
                            Fail(parent, new Win32Exception(error).Message, error == 5 ? ScanWarningKind.StandardAccessDenied : ScanWarningKind.StandardMetadataFailure);
                        continue;
                    }
                    try
                    {
                        // Starting at 18 means a loop that stops for cancellation before NextEntry
                        // runs reports nothing. Any other final error from NextEntry is recorded
                        // after the loop.
                        int enumerationError = 18;
                        do
                        {
                            if (cancellation.IsCancellationRequested) break;
                            // The "." and ".." entries are skipped so a folder is never added as
                            // its own child.
                            if (data.Name is not ("." or "..")) AddChild(parent, data);
                        } while (!cancellation.IsCancellationRequested && NextEntry(find, out data, out enumerationError));
                        if (!cancellation.IsCancellationRequested && enumerationError != 18)
                            Fail(parent, new Win32Exception(enumerationError).Message, enumerationError == 5 ? ScanWarningKind.StandardAccessDenied : ScanWarningKind.StandardMetadataFailure);
                    }
                    finally { NativeFiles.FindClose(find); }
                }
                finally
                {
                    // This finally runs for every popped work item, including the continue paths, so
                    // the count cannot stick above zero and stall the workers.
                    work.Lease?.Release();
                    Interlocked.Decrement(ref outstanding);
                }
            }
        }

        // If the root cannot be read, outstanding stays zero, the workers exit at once and the
        // result holds only the failed root.
        if (ScanMetadata(root, path))
        {
            pending.Push((root, null));
            // A plain write is enough here because no worker has started yet.
            outstanding = 1;
        }
        // Example: 8 processors and MaxWorkers 0 give 8 workers, 64 processors give 16, and
        // MaxWorkers 50 gives 32.
        int workerCount = options.MaxWorkers == 0 ? Math.Clamp(Environment.ProcessorCount, 1, 16) : Math.Clamp(options.MaxWorkers, 1, 32);
        // Workers get dedicated long-running threads. The token is not passed, so every task
        // starts and checks cancellation in its own loop.
        var workers = Enumerable.Range(0, workerCount).Select(_ => Task.Factory.StartNew(Worker, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default)).ToArray();
        try { Task.WaitAll(workers); }
        finally
        {
            while (pending.TryPop(out var work)) work.Lease?.Release();
        }
        if (cancellation.IsCancellationRequested)
        {
            // A cancelled scan only has metadata for folders it managed to enter.
            // Never classify those partial folders as complete zero-byte results.
            root.AllocationKnown = false;
            root.Warning = "Scan cancelled. Folder coverage is incomplete.";
            root.CoverageIssue = ScanWarningKind.Cancelled;
            foreach (var folder in root.Descendants().Where(n => n.IsFolder))
            {
                folder.AllocationKnown = false;
                // ??= keeps any more specific warning a folder already had.
                folder.Warning ??= "Folder coverage is incomplete after cancellation.";
                folder.CoverageIssue = ScanWarningKind.Cancelled;
            }
        }
        // Any ancestor that is already unknown stops the climb, because that ancestor is in this
        // snapshot too and marks its own ancestors. The ToArray takes the snapshot before any
        // flags change.
        foreach (var unknown in root.Descendants().Where(n => !n.AllocationKnown).ToArray())
            for (var parent = unknown.Parent; parent is not null && parent.AllocationKnown; parent = parent.Parent)
                parent.AllocationKnown = false;
        return new(root, files, folders, issues, cancellation.IsCancellationRequested, DateTime.UtcNow, watch.Elapsed, errors) { Coverage = ScanCoverage.Capture(root) };
    }

    /// <summary>
    /// Adds the sizes to the node and to each ancestor, root included.
    /// </summary>
    private static void Adjust(StorageNode node, long allocation, long logical)
    {
        for (; node is not null; node = node.Parent)
            node.Accumulate(allocation, logical);
    }

    /// <summary>
    /// Copies a detached subtree limited to depth levels and the 24 largest children per folder,
    /// for progress reports. Depth 0 returns a copy with no children.
    /// </summary>
    internal static StorageNode Preview(StorageNode source, int depth)
    {
        var node = new StorageNode { Name = source.Name, IsFolder = source.IsFolder, AllocatedBytes = source.AllocatedBytes, LogicalBytes = source.LogicalBytes, AllocationKnown = source.AllocationKnown };
        if (depth <= 0) return node;
        StorageNode[] children;
        // The lock holds only while the children are sorted and copied, so a folder's list can
        // grow between reports.
        lock (source.Children) children = source.Children.OrderByDescending(n => n.AllocatedBytes).Take(24).ToArray();
        foreach (var child in children) { var copy = Preview(child, depth - 1); copy.Parent = node; node.Children.Add(copy); }
        return node;
    }
}
