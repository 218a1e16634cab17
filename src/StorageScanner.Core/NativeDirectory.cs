using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace StorageScanner.Core;

/// <summary>Folder handles that are listed through the handle itself rather than by path.</summary>
internal static unsafe class NativeDirectory
{
    private const int BufferSize = 64 * 1024;

    /// <summary>FILE_FULL_DIR_INFO up to the first character of its name.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FullDirectoryInfo
    {
        public uint NextEntryOffset, FileIndex;
        public long CreationTime, LastAccessTime, LastWriteTime, ChangeTime, EndOfFile, AllocationSize;
        public uint FileAttributes, FileNameLength, EaSize;
        public char FileName;
    }

    internal static SafeFileHandle OpenRoot(string path) =>
        NativeFiles.OpenPath(path, NativeFiles.ListDirectory | NativeFiles.ReadAttributes, true);

    internal static SafeFileHandle OpenRelative(SafeFileHandle parent, string name, bool folder) =>
        folder ? NativeFiles.OpenRelative(parent, name, NativeFiles.ListDirectory | NativeFiles.ReadAttributes, NativeFiles.DirectoryFile | NativeFiles.BackupIntent)
            : NativeFiles.OpenRelative(parent, name, NativeFiles.ReadAttributes, 0);

    /// <summary>
    /// Lists the folder in batches; a cancelled listing just stops, and the caller checks the token.
    /// Only the native calls are timed, not the work each visit does.
    /// </summary>
    internal static void Enumerate(SafeFileHandle directory, Action<NativeFiles.FindData> visit, CancellationToken cancellation, ScanDiagnostics? diagnostics = null)
    {
        var buffer = (byte*)NativeMemory.Alloc(BufferSize);
        try
        {
            // The first batch restarts the listing (FileFullDirectoryRestartInfo), so a handle that
            // was listed before is read from its start; later batches continue (FileFullDirectoryInfo).
            for (int infoClass = 15; !cancellation.IsCancellationRequested; infoClass = 14)
            {
                long start = diagnostics is null ? 0 : Stopwatch.GetTimestamp();
                bool read = NativeFiles.GetFileInformationByHandleEx(directory, infoClass, buffer, BufferSize);
                int error = Marshal.GetLastWin32Error();
                diagnostics?.Record(ScanDiagnostics.Phase.DirectoryEnumeration, start);
                if (!read)
                {
                    // No-more-files ends every listing; not-found is what a folder with no entries at all gives.
                    if (error is 18 or 2) return;
                    throw new Win32Exception(error);
                }
                for (var entry = (FullDirectoryInfo*)buffer; ; entry = (FullDirectoryInfo*)((byte*)entry + entry->NextEntryOffset))
                {
                    if (cancellation.IsCancellationRequested) return;
                    var name = new string(&entry->FileName, 0, (int)entry->FileNameLength / 2);
                    if (name is not ("." or ".."))
                        visit(new NativeFiles.FindData { Name = name, Attributes = entry->FileAttributes, Size = entry->EndOfFile });
                    if (entry->NextEntryOffset == 0) break;
                }
            }
        }
        finally { NativeMemory.Free(buffer); }
    }
}

/// <summary>
/// A folder handle shared by the worker listing the folder and by every child folder waiting to be
/// opened relative to it. It starts with the opener's reference and closes when the last one is released.
/// </summary>
internal sealed class DirectoryLease(SafeFileHandle handle)
{
    private int _references = 1;

    internal SafeFileHandle Handle => handle;

    internal void Retain() => Interlocked.Increment(ref _references);

    internal void Release()
    {
        if (Interlocked.Decrement(ref _references) == 0) handle.Dispose();
    }
}
