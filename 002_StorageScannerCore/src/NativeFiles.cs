using Microsoft.Win32.SafeHandles;

namespace StorageScanner.Core;

// STUB (skeleton): filled by the Core issue.
internal static class NativeFiles
{
    internal struct FindData
    {
        public string Name { get; set; }
        public uint Attributes { get; set; }
        public long Size { get; set; }
    }

    internal readonly record struct FileMetadata(FileIdentity Identity, uint Links, DateTime ModifiedUtc, uint Attributes);

    internal static nint FindFirstFileExW(string path, int infoLevel, out FindData data, nint searchOp, nint filter, int flags) => throw new NotImplementedException();
    internal static bool FindNextFileW(nint find, out FindData data) => throw new NotImplementedException();
    internal static bool FindClose(nint find) => throw new NotImplementedException();
    internal static string Extended(string path) => throw new NotImplementedException();
    internal static bool IsCloudTag(uint tag) => throw new NotImplementedException();
    internal static uint ReadReparseTag(string path) => throw new NotImplementedException();
    internal static uint ReadReparseTag(nint handle, uint attributes) => throw new NotImplementedException();
    internal static (FileMetadata Info, long Allocated, long Logical) ReadMetadata(string path, bool folder) => throw new NotImplementedException();
    internal static (FileMetadata Info, long Allocated, long Logical) ReadMetadata(SafeFileHandle handle, string path, bool folder, SafeFileHandle? parent = null, string? name = null) => throw new NotImplementedException();
    internal static (FileMetadata Info, long Allocated, long Logical, uint Tag) ReadRelativeMetadataWithTag(SafeFileHandle directory, string name, bool folder) => throw new NotImplementedException();
}

internal static class NativeDirectory
{
    internal static SafeFileHandle OpenRoot(string path) => throw new NotImplementedException();
    internal static SafeFileHandle OpenRelative(SafeFileHandle parent, string name, bool folder) => throw new NotImplementedException();
    internal static void Enumerate(SafeFileHandle directory, Action<NativeFiles.FindData> visit, CancellationToken cancellation, ScanDiagnostics? diagnostics = null) => throw new NotImplementedException();
}

internal sealed class DirectoryLease(SafeFileHandle handle)
{
    internal SafeFileHandle Handle => handle;
    internal void Retain() => throw new NotImplementedException();
    internal void Release() => throw new NotImplementedException();
}
