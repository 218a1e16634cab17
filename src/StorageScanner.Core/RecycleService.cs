/*
 * Moves tray entries to the Windows Recycle Bin through the Shell file-operation interface, one
 * entry at a time. RecycleAsync refreshes sync-root data and reverifies each entry with
 * CleanupPolicy.VerifyTreeAsync. It then refuses folders with long descendant paths and runs
 * RecycleOne on a dedicated STA thread. RecycleOne attaches a RecycleSink that checks each item
 * the Shell is about to delete against the verified tree and aborts anything that cannot be
 * recycled or no longer matches. The sink also records whether the tray item itself reached the
 * Recycle Bin. Shell failures come back as RecycleResult messages, with HRESULTs translated by
 * FailureMessage.
 */
using System.Runtime.InteropServices;

namespace StorageScanner.Core;

public sealed class RecycleService
{
    /// <summary>
    /// Passed to SetOperationFlags on every operation. The combination asks for recycling while
    /// keeping Windows from showing its own dialogs, so failures reach the sink and FailureMessage
    /// instead.
    /// </summary>
    internal const uint OperationFlags =
        0x00000004 |  // FOF_SILENT
        0x00000040 |  // FOF_ALLOWUNDO
        0x00000400 |  // FOF_NOERRORUI
        0x00080000 |  // FOFX_RECYCLEONDELETE
        0x00100000 |  // FOFX_EARLYFAILURE
        0x20000000;   // FOFX_ADDUNDORECORD

    /// <summary>
    /// Returns an HRESULT instead of throwing; RecycleOne passes it to Marshal.ThrowExceptionForHR.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(
        string path, IntPtr bindContext, ref Guid iid,
        [MarshalAs(UnmanagedType.Interface)] out IShellItem item);

    /// <summary>
    /// Listed codes map to fixed guidance. Any other code uses the caller's detail, then the
    /// runtime's message for the code, then the code in hex. The sink calls this without detail, so
    /// for unlisted codes it gets the runtime's text.
    /// </summary>
    internal static string FailureMessage(int hr, string? detail = null)
        => hr switch
        {
            unchecked((int)0x80070020) or unchecked((int)0x80070021) or unchecked((int)0x80270027)
                => "This item is in use by another app. Close the app and try again.",
            unchecked((int)0x80070005) or unchecked((int)0x80270021)
                => "Windows denied access to this item. Review its permissions in File Explorer.",
            unchecked((int)0x80270022) => "Windows denied access to the recycle destination. Review this drive's Recycle Bin settings.",
            unchecked((int)0x80270028) => "The recycle destination is in use by another app. Close apps using that location and try again.",
            unchecked((int)0x80270002) => "Windows requires administrator access to recycle this item. Review it in File Explorer; cleanup in Storage Scanner stays unelevated.",
            unchecked((int)0x80070002) or unchecked((int)0x80070003) or unchecked((int)0x80270023)
                => "The source item is no longer available. Scan again before retrying cleanup.",
            unchecked((int)0x80270024) or unchecked((int)0x8027003A)
                => "This drive's Recycle Bin is unavailable. No permanent deletion was allowed.",
            unchecked((int)0x80004004) or unchecked((int)0x800704C7) or unchecked((int)0x80270000) or unchecked((int)0x80270001)
                => "Windows cancelled the recycle operation. Review the results before retrying.",
            unchecked((int)0x80070070) or unchecked((int)0x8027000E) or unchecked((int)0x80270032) or unchecked((int)0x80270033)
                => "Windows reports insufficient space for this recycle operation. Review the drive and its Recycle Bin settings.",
            unchecked((int)0x80270036) => "Recycling is disabled or unavailable for this item. No permanent deletion was allowed.",
            unchecked((int)0x80270037) => "This item is too large for this drive's Recycle Bin. No permanent deletion was allowed.",
            unchecked((int)0x8027001D) or unchecked((int)0x8027001E) or unchecked((int)0x80270038)
                => "Windows cannot recycle this path because it is too long. No permanent deletion was allowed.",
            _ => "Windows could not recycle this item: " + (detail
                ?? Marshal.GetExceptionForHR(hr)?.Message ?? $"error 0x{hr:X8}")
        };

    /// Windows Shell can fail on recycling a folder when a descendant path
    /// reaches MAX_PATH (260 characters). Detect that boundary case before the
    /// STA operation so the user gets an actionable error instead of a generic
    /// Shell failure.
    internal static string? RecycleBoundaryReason(StorageNode node)
    {
        const int ShellPathBoundary = 260;
        // Skip(1) leaves out the folder itself, so only descendants count. A 250-character folder
        // path with a child named "abcdefghi" gives 250 + 1 + 9 = 260 and is refused. Files and
        // links are never refused here.
        if (node.IsFolder && !node.IsFileSystemLink &&
            node.Descendants().Skip(1).Any(child => child.Path.Length >= ShellPathBoundary))
            return "Windows cannot safely recycle this entire folder because it contains paths of 260 or more characters. Nothing was moved. Review the long-path items individually.";
        return null;
    }

    /// Uses Windows Shell's Recycle Bin. Never pass a permanent-deletion flag.
    public async Task<IReadOnlyList<RecycleResult>> RecycleAsync(
        IReadOnlyList<CleanupEntry> entries, IntPtr ownerWindow, CancellationToken cancellation = default)
    {
        // Sync-root data is refreshed once per call, off the calling thread, before any entry is
        // verified. Entries are then handled strictly one after another.
        await Task.Run(SyncRoots.Refresh);
        var results = new List<RecycleResult>();
        foreach (var entry in entries)
        {
            // After cancellation, each remaining entry is reported as cancelled without touching
            // the disk. An operation already handed to the Shell is not interrupted.
            if (cancellation.IsCancellationRequested)
            {
                results.Add(new RecycleResult(entry, false, "Cancelled; item remains in the tray."));
                continue;
            }

            if (await CleanupPolicy.VerifyTreeAsync(entry.Node) is { } changed)
            {
                results.Add(new RecycleResult(entry, false, changed));
                continue;
            }
            // Checked again because verification may include a full folder rescan, which can take
            // a long time.
            if (cancellation.IsCancellationRequested)
            {
                results.Add(new RecycleResult(entry, false, "Cancelled; item remains in the tray."));
                continue;
            }
            if (RecycleBoundaryReason(entry.Node) is { } boundary)
            {
                results.Add(new RecycleResult(entry, false, boundary));
                continue;
            }

            // RunContinuationsAsynchronously stops the awaiting code from resuming inline on the
            // STA thread inside SetResult.
            var source = new TaskCompletionSource<RecycleResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // A new background STA thread runs each entry. The catch ensures the task always
            // completes even if RecycleOne throws, so the await cannot hang.
            var thread = new Thread(() =>
            {
                try { source.SetResult(RecycleOne(entry, ownerWindow)); }
                catch (Exception ex)
                {
                    source.SetResult(new RecycleResult(
                        entry, false, "Windows could not recycle this item: " + ex.Message));
                }
            }) { IsBackground = true, Name = "Storage Scanner recycle" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            results.Add(await source.Task);
        }
        return results;
    }

    /// <summary>
    /// Success needs both of these: the Shell reports no aborted operations, and the sink saw the
    /// tray item itself recycled. The first error recorded by the sink takes precedence over the
    /// generic or exception message.
    /// </summary>
    private static RecycleResult RecycleOne(CleanupEntry entry, IntPtr ownerWindow)
    {
        IFileOperation? operation = null;
        IShellItem? item = null;
        RecycleSink? sink = null;
        try
        {
            operation = (IFileOperation)Activator.CreateInstance(
                Type.GetTypeFromCLSID(new Guid("3ad05575-8857-4850-9277-11b85bdb8e09"), true))!;
            operation.SetOwnerWindow(ownerWindow);
            operation.SetOperationFlags(OperationFlags);
            var iid = typeof(IShellItem).GUID;
            // A parse failure throws into the catch before any sink exists, so FailureMessage
            // builds the message from the exception.
            Marshal.ThrowExceptionForHR(SHCreateItemFromParsingName(entry.Path, IntPtr.Zero, ref iid, out item));
            sink = new RecycleSink(entry);
            operation.DeleteItem(item, sink);
            operation.PerformOperations();
            operation.GetAnyOperationsAborted(out bool aborted);
            GC.KeepAlive(sink);
            return new RecycleResult(entry,
                sink.Succeeded && !aborted,
                sink.Succeeded && !aborted
                ? "Moved to Windows Recycle Bin."
                : sink.Error ?? "Windows cancelled the move. Item remains in the tray.");
        }
        catch (Exception ex)
        {
            return new RecycleResult(entry, false,
                sink?.Error ?? FailureMessage(ex.HResult, ex.Message));
        }
        finally
        {
            // Only the COM objects are released here; the sink is a managed object.
            if (item is not null) Marshal.FinalReleaseComObject(item);
            if (operation is not null) Marshal.FinalReleaseComObject(operation);
        }
    }
}

/// <summary>
/// Serves one tray entry. Error is set only through ??=, so the earliest recorded cause is the one
/// reported.
/// </summary>
[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
internal sealed class RecycleSink(CleanupEntry entry) : IFileOperationProgressSink
{
    private const int Abort = unchecked((int)0x80004004); // E_ABORT
    public bool Succeeded { get; private set; }
    public string? Error { get; private set; }
    /// <summary>
    /// Maps every node of the verified tree by path. Only the root prefix is replaced with its
    /// expanded long form, and the rest of each path keeps its scanned spelling.
    /// </summary>
    private readonly Dictionary<string, StorageNode> _verified = VerifiedEntries(entry.Node);
    /// <summary>
    /// Set by PreDeleteItem when Windows reports the tray item itself. PostDeleteItem matches
    /// against this path to find the root's result.
    /// </summary>
    private string? _rootCallbackPath;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetLongPathNameW(
        string shortPath, System.Text.StringBuilder longPath, uint capacity);

    /// <summary>
    /// Uppercases only the drive letter, so "c:\x" becomes "C:\x". Paths without a drive letter are
    /// unchanged.
    /// </summary>
    private static string NormalizeDrive(string path)
        => path.Length > 1 && path[1] == ':'
            ? char.ToUpperInvariant(path[0]) + path[1..] : path;

    private static Dictionary<string, StorageNode> VerifiedEntries(StorageNode root)
    {
        var rootPath = root.Path;
        var canonicalRoot = ExpandPath(rootPath) ?? NormalizeDrive(rootPath);
        return root.Descendants().ToDictionary(
            node => canonicalRoot + node.Path[rootPath.Length..],
            StringComparer.Ordinal);
    }

    /// <summary>
    /// When the buffer is too small, GetLongPathNameW returns the size it needs. A result at or
    /// above capacity, and below 32768, triggers one retry at that size. Zero or a still-too-large
    /// result gives null, and the \\?\ prefix is stripped so results compare with scanned paths.
    /// </summary>
    private static string? ExpandPath(string path)
    {
        var buffer = new System.Text.StringBuilder(512);
        var length = GetLongPathNameW(NativeFiles.Extended(path), buffer, (uint)buffer.Capacity);
        if (length >= (uint)buffer.Capacity && length < 32768)
        {
            buffer = new System.Text.StringBuilder((int)length + 1);
            length = GetLongPathNameW(NativeFiles.Extended(path), buffer, (uint)buffer.Capacity);
        }
        if (length == 0 || length >= buffer.Capacity) return null;
        var value = buffer.ToString();
        if (value.StartsWith(@"\\?\", StringComparison.Ordinal)) value = value[4..];
        return NormalizeDrive(value);
    }

    /// <summary>
    /// The callback path is looked up first as reported. Only if that fails is its parent validated
    /// and the path expanded. A path outside the verified tree resolves to null.
    /// </summary>
    internal StorageNode? ResolveVerifiedNode(string callbackPath)
    {
        if (_verified.TryGetValue(NormalizeDrive(callbackPath), out var exact)) return exact;
        // Validate the containing folder before asking Windows for a canonical path.
        LocalPaths.Validate(Path.GetDirectoryName(callbackPath));
        var canonical = ExpandPath(callbackPath);
        return canonical is null ? null : _verified.GetValueOrDefault(canonical);
    }

    /// <summary>
    /// Only identity is compared, so a different item now sitting at the same path is caught even
    /// though the name matches.
    /// </summary>
    internal static bool CallbackIdentityMatches(string callbackPath, StorageNode node)
    {
        var (info, _, _) = NativeFiles.ReadMetadata(callbackPath, node.IsFolder);
        return info.Identity == node.Identity;
    }

    /// <summary>
    /// The display-name buffer is COM-allocated and is freed here whatever the conversion returns.
    /// </summary>
    private static string GetPath(IShellItem item)
    {
        item.GetDisplayName(0x80058000, out var value); // SIGDN_FILESYSPATH
        try { return Marshal.PtrToStringUni(value) ?? ""; }
        finally { Marshal.FreeCoTaskMem(value); }
    }

    /// <summary>
    /// Runs before each item the Shell deletes. The item passes only if Windows will recycle it, it
    /// resolves to a verified node, its fresh metadata still matches and its identity agrees.
    /// Otherwise the reason is recorded and E_ABORT is returned.
    /// </summary>
    public int PreDeleteItem(uint flags, IShellItem item)
    {
        try
        {
            if ((flags & 0x80) == 0) // TSF_DELETE_RECYCLE_IF_POSSIBLE
            {
                Error ??= "Windows cannot recycle this item. No permanent deletion was allowed.";
                return Abort;
            }

            var callbackPath = GetPath(item);
            StorageNode? node;
            try { node = ResolveVerifiedNode(callbackPath); }
            catch (Exception ex) { Error ??= ex.Message; return Abort; }
            if (node is null)
            {
                Error ??= "The folder contents changed. Scan again.";
                return Abort;
            }
            if (CleanupPolicy.Revalidate(node) is { } changed)
            {
                Error ??= changed;
                return Abort;
            }
            if (!CallbackIdentityMatches(callbackPath, node))
            {
                Error ??= "Windows identified a different item for this operation. Scan again before collecting it.";
                return Abort;
            }

            // Windows' own spelling of the tray item's path is kept, because it may differ from
            // the scanned path.
            if (ReferenceEquals(node, entry.Node)) _rootCallbackPath = callbackPath;
            return 0;
        }
        catch (Exception ex)
        {
            Error ??= ex.Message;
            return Abort;
        }
    }

    // Treat only a successful result for the tray item as a Recycle Bin move;
    // every other success confirms the path was removed rather than that it was recycled.
    public int PostDeleteItem(uint flags, IShellItem item, int hr, IShellItem? result)
    {
        try
        {
            if (hr < 0) Error ??= RecycleService.FailureMessage(hr);
            // Results for descendants only add errors. The tray item's own callback decides
            // Succeeded, and only with a non-null result item and the recycle flag set.
            if (GetPath(item).Equals(_rootCallbackPath ?? entry.Path, StringComparison.Ordinal))
            {
                Succeeded = hr >= 0 && result is not null && (flags & 0x80) != 0;
                if (!Succeeded) Error ??= $"Windows did not confirm a recycle destination (result 0x{hr:X8}, flags 0x{flags:X8}).";
            }
        }
        catch (Exception ex) { Error ??= ex.Message; }
        // Always returns S_OK, so the sink records results without steering the Shell after a
        // deletion.
        return 0;
    }

    public int StartOperations() => 0;
    /// <summary>
    /// A failing overall result is recorded unless an earlier error already exists.
    /// </summary>
    public int FinishOperations(int hr) { if (hr < 0) Error ??= RecycleService.FailureMessage(hr); return 0; }
    /// <summary>
    /// Rename, move, copy and new-item requests are all refused, because only deletions are
    /// expected. Their post callbacks and the timer and progress notifications simply return S_OK.
    /// </summary>
    public int PreRenameItem(uint flags, IShellItem item, string? name) => Abort;
    public int PostRenameItem(uint flags, IShellItem item, string? name, int hr, IShellItem? result) => 0;
    public int PreMoveItem(uint flags, IShellItem item, IShellItem destination, string? name) => Abort;
    public int PostMoveItem(uint flags, IShellItem item, IShellItem destination, string? name, int hr, IShellItem? result) => 0;
    public int PreCopyItem(uint flags, IShellItem item, IShellItem destination, string? name) => Abort;
    public int PostCopyItem(uint flags, IShellItem item, IShellItem destination, string? name, int hr, IShellItem? result) => 0;
    public int PreNewItem(uint flags, IShellItem destination, string? name) => Abort;
    public int PostNewItem(
        uint flags, IShellItem destination, string? name, string? template, uint attributes, int hr, IShellItem? result) => 0;
    public int UpdateProgress(uint total, uint complete) => 0;
    public int ResetTimer() => 0;
    public int PauseTimer() => 0;
    public int ResumeTimer() => 0;
}
