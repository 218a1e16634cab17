using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace StorageScanner.Core;

/// <summary>
/// Windows file access over kernel32 and ntdll. Every open takes the reparse point itself, never its
/// target, asks only for the access the read needs and shares everything.
/// </summary>
internal static unsafe class NativeFiles
{
    internal const uint ReadAttributes = 0x80, ListDirectory = 0x1;
    // FILE_OPEN_FOR_BACKUP_INTENT and FILE_DIRECTORY_FILE for handle-relative opens.
    internal const uint BackupIntent = 0x4000, DirectoryFile = 0x1;
    internal const uint ReparsePointAttribute = 0x400, ShareAll = 7, Synchronize = 0x100000;
    // NTFS can hold write times past what DateTime holds; both readers clamp them alike.
    internal static readonly long MaxFileTime = DateTime.MaxValue.ToFileTimeUtc();

    /// <summary>WIN32_FIND_DATAW (4-byte packed, as its FILETIMEs are); handle enumeration fills the same three members.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
    internal struct FindData
    {
        private uint _attributes;
        private long _created, _accessed, _written;
        private uint _sizeHigh, _sizeLow, _reserved0, _reserved1;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] private string _name;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)] private string _alternateName;

        public string Name { get => _name; set => _name = value; }
        public uint Attributes { get => _attributes; set => _attributes = value; }
        public long Size { get => (long)((ulong)_sizeHigh << 32 | _sizeLow); set { _sizeHigh = (uint)((ulong)value >> 32); _sizeLow = (uint)value; } }
    }

    internal readonly record struct FileMetadata(FileIdentity Identity, uint Links, DateTime ModifiedUtc, uint Attributes);

    [StructLayout(LayoutKind.Sequential)]
    private struct ByHandleFileInformation
    {
        public uint Attributes, CreationLow, CreationHigh, AccessLow, AccessHigh, WriteLow, WriteHigh;
        public uint VolumeSerialNumber, SizeHigh, SizeLow, NumberOfLinks, FileIndexHigh, FileIndexLow;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct FileStandardInfo { public long AllocationSize, EndOfFile; public uint NumberOfLinks; public byte DeletePending, Directory; }

    [StructLayout(LayoutKind.Sequential)]
    private struct FileAttributeTagInfo { public uint Attributes, ReparseTag; }

    [StructLayout(LayoutKind.Sequential)]
    private struct UnicodeString { public ushort Length, MaximumLength; public char* Buffer; }

    [StructLayout(LayoutKind.Sequential)]
    private struct ObjectAttributes { public int Length; public nint RootDirectory; public UnicodeString* ObjectName; public uint Attributes; public nint SecurityDescriptor, SecurityQualityOfService; }

    [StructLayout(LayoutKind.Sequential)]
    private struct IoStatusBlock { public nint Status, Information; }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern nint FindFirstFileExW(string path, int infoLevel, out FindData data, nint searchOp, nint filter, int flags);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern bool FindNextFileW(nint find, out FindData data);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool FindClose(nint find);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string path, uint access, uint share, nint security, uint disposition, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle file, out ByHandleFileInformation information);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool GetFileInformationByHandleEx(SafeFileHandle file, int infoClass, void* information, uint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandleEx(nint file, int infoClass, void* information, uint size);

    [DllImport("ntdll.dll")]
    private static extern int NtCreateFile(out SafeFileHandle handle, uint access, ObjectAttributes* attributes, IoStatusBlock* status, long* allocationSize, uint fileAttributes, uint share, uint disposition, uint options, void* extendedAttributes, uint extendedAttributesLength);

    [DllImport("ntdll.dll")]
    private static extern int RtlNtStatusToDosError(int status);

    /// <summary>The \\?\ form, so paths past 260 characters and names ending in a dot or space open as written.</summary>
    internal static string Extended(string path) => path.StartsWith(@"\\?\", StringComparison.Ordinal) ? path : @"\\?\" + path;

    /// <summary>IO_REPARSE_TAG_CLOUD and its sixteen sub-tags 0x9000001A through 0x9000F01A.</summary>
    internal static bool IsCloudTag(uint tag) => (tag & 0xFFFF0FFF) == 0x9000001A;

    internal static uint ReadReparseTag(string path)
    {
        // The tag record carries its own attributes, so the reparse bit is checked on the same read.
        using var handle = OpenPath(path, ReadAttributes, true);
        return ReadReparseTag(handle.DangerousGetHandle(), ReparsePointAttribute);
    }

    /// <summary>Zero when the attributes carry no reparse bit, since the tag is then undefined.</summary>
    internal static uint ReadReparseTag(nint handle, uint attributes)
    {
        if ((attributes & ReparsePointAttribute) == 0) return 0;
        FileAttributeTagInfo info;
        if (!GetFileInformationByHandleEx(handle, 9, &info, (uint)sizeof(FileAttributeTagInfo))) throw LastError(); // FileAttributeTagInfo
        return (info.Attributes & ReparsePointAttribute) != 0 ? info.ReparseTag : 0;
    }

    internal static (FileMetadata Info, long Allocated, long Logical) ReadMetadata(string path, bool folder)
    {
        using var handle = OpenPath(path, ReadAttributes, folder);
        return ReadMetadata(handle, path, folder);
    }

    /// <summary>
    /// Reads through the open handle alone; path, parent and name only say where it was opened. The
    /// identity is the volume serial number and file index, the same pair the file-table scan
    /// builds, and a folder's own size counts zero.
    /// </summary>
    internal static (FileMetadata Info, long Allocated, long Logical) ReadMetadata(SafeFileHandle handle, string path, bool folder, SafeFileHandle? parent = null, string? name = null)
    {
        if (!GetFileInformationByHandle(handle, out var info)) throw LastError();
        var metadata = new FileMetadata(new(info.VolumeSerialNumber, (ulong)info.FileIndexHigh << 32 | info.FileIndexLow), info.NumberOfLinks,
            DateTime.FromFileTimeUtc(Math.Clamp((long)((ulong)info.WriteHigh << 32 | info.WriteLow), 0, MaxFileTime)), info.Attributes);
        if (folder) return (metadata, 0, 0);
        FileStandardInfo standard;
        if (!GetFileInformationByHandleEx(handle, 1, &standard, (uint)sizeof(FileStandardInfo))) throw LastError(); // FileStandardInfo
        return (metadata, standard.AllocationSize, standard.EndOfFile);
    }

    internal static (FileMetadata Info, long Allocated, long Logical, uint Tag) ReadRelativeMetadataWithTag(SafeFileHandle directory, string name, bool folder)
    {
        using var handle = OpenRelative(directory, name, ReadAttributes, folder ? BackupIntent : 0);
        var (info, allocated, logical) = ReadMetadata(handle, name, folder, directory, name);
        return (info, allocated, logical, ReadReparseTag(handle.DangerousGetHandle(), info.Attributes));
    }

    /// <summary>Folders need backup semantics to open at all; the reparse point is opened, not its target.</summary>
    internal static SafeFileHandle OpenPath(string path, uint access, bool folder)
    {
        var handle = CreateFileW(Extended(path), access, ShareAll, 0, 3, 0x00200000 | (folder ? 0x02000000u : 0), 0); // OPEN_EXISTING, FILE_FLAG_OPEN_REPARSE_POINT, FILE_FLAG_BACKUP_SEMANTICS
        if (!handle.IsInvalid) return handle;
        var error = LastError();
        handle.Dispose();
        throw error;
    }

    /// <summary>
    /// Opens a child by its exact name relative to an open folder handle, so a folder renamed or
    /// swapped for a link above it cannot redirect the open; FILE_OPEN_REPARSE_POINT keeps a link
    /// from being followed.
    /// </summary>
    internal static SafeFileHandle OpenRelative(SafeFileHandle parent, string name, uint access, uint options)
    {
        bool added = false;
        try
        {
            parent.DangerousAddRef(ref added);
            fixed (char* buffer = name)
            {
                var objectName = new UnicodeString { Length = (ushort)(name.Length * 2), MaximumLength = (ushort)(name.Length * 2), Buffer = buffer };
                var attributes = new ObjectAttributes { Length = sizeof(ObjectAttributes), RootDirectory = parent.DangerousGetHandle(), ObjectName = &objectName };
                IoStatusBlock status;
                // FILE_OPEN, FILE_SYNCHRONOUS_IO_NONALERT and FILE_OPEN_REPARSE_POINT.
                int result = NtCreateFile(out var handle, access | Synchronize, &attributes, &status, null, 0, ShareAll, 1, options | 0x20 | 0x00200000, null, 0);
                if (result >= 0) return handle;
                handle.Dispose();
                throw new Win32Exception(RtlNtStatusToDosError(result));
            }
        }
        finally { if (added) parent.DangerousRelease(); }
    }

    private static Win32Exception LastError() => new(Marshal.GetLastWin32Error());
}
