using System.Buffers.Binary;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace StorageScanner.Core;

/// <summary>
/// Reads a volume's NTFS file table straight from the volume (an elevated helper or the LocalSystem
/// service does this): every file record's names, parents, sizes, times and reparse tag, and the
/// change journal around the read so entries changed meanwhile are known.
/// </summary>
internal sealed class NtfsCatalog
{
    const uint FileMagic = 0x454C4946; // "FILE"
    internal const ulong IndexMask = 0x0000FFFFFFFFFFFF;
    const uint GetNtfsVolumeData = 0x00090064, QueryUsnJournal = 0x000900F4, ReadUsnJournal = 0x000900BB;

    internal static ushort U16(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt16LittleEndian(data[offset..]);
    internal static uint U32(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(data[offset..]);
    internal static ulong U64(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt64LittleEndian(data[offset..]);
    internal static long I64(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadInt64LittleEndian(data[offset..]);

    /// <summary>
    /// Decodes a nonresident attribute's mapping pairs. Each pair's header byte sizes the cluster
    /// count (low nibble) and the signed cluster delta from the previous run (high nibble); a pair
    /// without a delta is sparse, and a zero byte ends the list.
    /// </summary>
    internal static List<Run> DecodeRuns(ReadOnlySpan<byte> attribute, long totalClusters)
    {
        if (attribute.Length < 0x40 || attribute[8] != 1) throw new IOException("Not a nonresident NTFS attribute.");
        var end = (int)Math.Min(U32(attribute, 4), (uint)attribute.Length);
        int offset = U16(attribute, 32);
        if (offset < 0x40) throw new IOException("Invalid NTFS run list offset.");
        List<Run> runs = [];
        long vcn = I64(attribute, 16), lcn = 0;
        for (; offset < end && attribute[offset] != 0; )
        {
            int countSize = attribute[offset] & 15, deltaSize = attribute[offset] >> 4;
            if (countSize is 0 or > 8 || deltaSize > 8 || offset + 1 + countSize + deltaSize > end) throw new IOException("Invalid NTFS run.");
            var clusters = Signed(attribute.Slice(offset + 1, countSize));
            if (clusters <= 0) throw new IOException("Invalid NTFS run length.");
            long? mapped = null;
            if (deltaSize != 0)
            {
                lcn = checked(lcn + Signed(attribute.Slice(offset + 1 + countSize, deltaSize)));
                // A run outside the volume would read another volume's bytes or fail midway.
                if (lcn < 0 || clusters > totalClusters - lcn) throw new IOException("NTFS run lies outside the volume.");
                mapped = lcn;
            }
            runs.Add(new(vcn, clusters, mapped));
            vcn = checked(vcn + clusters);
            offset += 1 + countSize + deltaSize;
        }
        if (offset >= end) throw new IOException("Unterminated NTFS run list.");
        return runs;
    }

    static long Signed(ReadOnlySpan<byte> bytes)
    {
        long value = (sbyte)bytes[^1];
        for (var i = bytes.Length - 2; i >= 0; i--) value = value << 8 | bytes[i];
        return value;
    }

    /// <summary>
    /// Parses one FILE record of the given index: null for a free slot, an IOException for a record
    /// that is not whole (a torn sector fails its update-sequence check). Unnamed nonresident $DATA
    /// headers go to extents when given ($MFT's own record uses that to find its runs).
    /// </summary>
    internal static Record? Parse(Span<byte> data, ulong index, List<byte[]>? extents = null)
    {
        var magic = U32(data, 0);
        if (magic == 0 || (magic == FileMagic && (U16(data, 0x16) & 1) == 0)) return null;
        int usa = U16(data, 4), count = U16(data, 6), first = U16(data, 0x14);
        if (magic != FileMagic || count - 1 != data.Length / 512 || data.Length % 512 != 0 || usa < 0x28 || usa + count * 2 > first) throw new IOException("Invalid NTFS file record.");
        // The last two bytes of every 512-byte sector carry the update sequence number until they
        // are restored from the array; a sector that does not carry it was written separately.
        for (var sector = 1; sector < count; sector++)
        {
            var end = sector * 512 - 2;
            if (U16(data, end) != U16(data, usa)) throw new IOException("Torn NTFS file record.");
            data.Slice(usa + sector * 2, 2).CopyTo(data[end..]);
        }
        var used = (int)Math.Min(U32(data, 0x18), (uint)data.Length);
        Record record = new() { Reference = index | (ulong)U16(data, 0x10) << 48, Base = U64(data, 0x20), Folder = (U16(data, 0x16) & 2) != 0 };
        var standard = false;
        for (var offset = first; ; )
        {
            if (offset + 4 > used) throw new IOException("Unterminated NTFS attribute list.");
            var type = U32(data, offset);
            if (type == uint.MaxValue) break;
            var length = (int)U32(data, offset + 4);
            if (length < 0x18 || length > used - offset) throw new IOException("Invalid NTFS attribute.");
            var attribute = data.Slice(offset, length);
            offset += length;
            bool nonresident = attribute[8] != 0, named = attribute[9] != 0;
            ReadOnlySpan<byte> value = default;
            if (!nonresident)
            {
                var valueLength = U32(attribute, 16); int valueOffset = U16(attribute, 20);
                if (valueOffset > length || valueLength > length - valueOffset) throw new IOException("Invalid NTFS resident value.");
                value = attribute.Slice(valueOffset, (int)valueLength);
            }
            else if (length < 0x40) throw new IOException("Invalid NTFS nonresident attribute.");
            switch (type)
            {
                case 0x10 when !nonresident && value.Length >= 0x24:
                    record.Modified = I64(value, 8); record.Attributes = U32(value, 0x20); standard = true;
                    break;
                case 0x30 when !nonresident && value.Length >= 0x42:
                    var chars = value[0x40];
                    if (0x42 + chars * 2 > value.Length) throw new IOException("Invalid NTFS file name.");
                    // Namespace 2 is a DOS-only short name; it is another name for an entry that
                    // already has its Win32 name.
                    if (value[0x41] != 2) record.Names.Add(new(U64(value, 0), new string(MemoryMarshal.Cast<byte, char>(value.Slice(0x42, chars * 2)))));
                    break;
                case 0x80 when !named && !nonresident:
                    // Resident data lives inside the file record and takes no clusters.
                    record.Logical = value.Length; record.Allocated = 0; record.Sized = true;
                    break;
                case 0x80 when !named:
                    extents?.Add(attribute.ToArray());
                    // Only the extent starting at VCN 0 carries the sizes; sparse or compressed data
                    // keeps its real allocation in the compressed-size field.
                    if (I64(attribute, 16) != 0) break;
                    record.Logical = I64(attribute, 48);
                    record.Allocated = (U16(attribute, 12) & 0x8001) != 0 && length >= 0x48 ? I64(attribute, 64) : I64(attribute, 40);
                    record.Sized = true;
                    break;
                case 0x20 or 0xC0 when nonresident:
                    (record.NonresidentMetadata ??= []).Add(attribute.ToArray());
                    break;
                case 0x20 or 0xC0:
                    try { NtfsMetadata.Apply(record, type, value); }
                    catch (IOException) { record.MetadataIncomplete = true; }
                    break;
            }
        }
        if (record.Base == 0 && !standard) record.MetadataIncomplete = true;
        return record;
    }

    /// <summary>Reads the whole file table of the volume whose root is given.</summary>
    internal static Catalog Read(string root, CancellationToken cancellation)
    {
        using var volume = CreateFileW(@"\\.\" + root[..2], 0x80000000, NativeFiles.ShareAll, 0, 3, 0, 0);
        if (volume.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
        var data = new byte[96];
        Control(volume, GetNtfsVolumeData, null, data);
        var totalClusters = I64(data, 16);
        int clusterSize = (int)U32(data, 44), recordSize = (int)U32(data, 48);
        if (clusterSize is < 512 or > 0x200000 || (clusterSize & (clusterSize - 1)) != 0 || recordSize is < 512 or > 0x10000 || (recordSize & (recordSize - 1)) != 0)
            throw new IOException("Unsupported NTFS volume geometry.");
        // The journal position is taken before the read, so every change made while the table is
        // read lies after it.
        var journal = QueryJournal(volume);
        var mftRuns = ReadMftRuns(volume, I64(data, 64), clusterSize, recordSize, totalClusters, cancellation);
        var count = checked((int)(I64(data, 56) / recordSize));
        var records = new Record?[count];
        Catalog catalog = new() { VolumeSerial = U64(data, 0) };
        var chunk = Math.Max(1 << 20, Math.Max(clusterSize, recordSize));
        using (var buffer = new Aligned(chunk))
            for (long start = 0, total = (long)count * recordSize; start < total; start += chunk)
            {
                cancellation.ThrowIfCancellationRequested();
                var span = buffer.Span[..(int)Math.Min(chunk, RoundUp(total - start, clusterSize))];
                ReadMapped(volume, mftRuns, clusterSize, start, span);
                for (var at = 0; at + recordSize <= span.Length && (start + at) / recordSize < count; at += recordSize)
                {
                    var index = (ulong)((start + at) / recordSize);
                    try { records[index] = Parse(span.Slice(at, recordSize), index); }
                    catch (Exception exception) when (exception is IOException or ArgumentException) { catalog.Invalid.Add(index); }
                }
            }
        NtfsMetadata.Resolve(records, clusterSize, totalClusters, (plan, _) => ReadPlan(volume, plan, clusterSize), cancellation);
        NtfsMetadata.VerifyExtensions(records, cancellation);
        foreach (var record in records)
        {
            if (record is null) continue;
            if (record.Base == 0) { catalog.Records.Add(record); continue; }
            // An extension record carries more of its base record's attributes.
            var index = record.Base & IndexMask;
            if (index < (ulong)records.Length && records[index] is { Base: 0 } owner && owner.Reference == record.Base) Merge(owner, record);
            else catalog.OrphanExtensions++;
        }
        catalog.Changes = ReadJournal(volume, journal, cancellation);
        return catalog;
    }

    static void Merge(Record owner, Record extension)
    {
        owner.Names.AddRange(extension.Names);
        if (extension.Sized) { owner.Logical = extension.Logical; owner.Allocated = extension.Allocated; owner.Sized = true; }
        if (extension.ReparseTag != 0 && owner.ReparseTag != 0 && owner.ReparseTag != extension.ReparseTag) owner.MetadataIncomplete = true;
        else if (extension.ReparseTag != 0) owner.ReparseTag = extension.ReparseTag;
        owner.MetadataIncomplete |= extension.MetadataIncomplete;
    }

    /// <summary>
    /// $MFT's runs: its own record (at the start cluster the volume reports) and the extension
    /// records its attribute list names, each read through the runs known so far.
    /// </summary>
    static List<Run> ReadMftRuns(SafeFileHandle volume, long start, int clusterSize, int recordSize, long totalClusters, CancellationToken cancellation)
    {
        var size = (int)RoundUp(recordSize, clusterSize);
        using var buffer = new Aligned(size);
        List<byte[]> extents = [];
        ReadMapped(volume, [new(0, size / clusterSize, start)], clusterSize, 0, buffer.Span);
        var mft = Parse(buffer.Span[..recordSize], 0, extents) ?? throw new IOException("The $MFT record is not in use.");
        NtfsMetadata.Resolve([mft], clusterSize, totalClusters, (plan, _) => ReadPlan(volume, plan, clusterSize), cancellation);
        List<Run> Runs() => [.. extents.SelectMany(extent => DecodeRuns(extent, totalClusters)).OrderBy(run => run.Vcn)];
        var runs = Runs();
        foreach (var reference in mft.RequiredExtensions ?? [])
        {
            var offset = (long)(reference & IndexMask) * recordSize;
            var aligned = offset / clusterSize * clusterSize;
            ReadMapped(volume, runs, clusterSize, aligned, buffer.Span);
            if (Parse(buffer.Span.Slice((int)(offset - aligned), recordSize), reference & IndexMask, extents)?.Base != mft.Reference) throw new IOException("Invalid $MFT extension record.");
            runs = Runs();
        }
        return runs;
    }

    static ReadOnlyMemory<byte> ReadPlan(SafeFileHandle volume, NtfsMetadata.Plan plan, int clusterSize)
    {
        using var buffer = new Aligned(plan.ReadLength);
        ReadMapped(volume, plan.Runs, clusterSize, 0, buffer.Span);
        return buffer.Span[..plan.LogicalLength].ToArray();
    }

    /// <summary>Reads a cluster-aligned stretch of an attribute's value run by run; sparse runs read as zeros.</summary>
    static void ReadMapped(SafeFileHandle volume, List<Run> runs, int clusterSize, long offset, Span<byte> buffer)
    {
        while (buffer.Length > 0)
        {
            var vcn = offset / clusterSize;
            var run = runs.Find(candidate => vcn >= candidate.Vcn && vcn < candidate.Vcn + candidate.Clusters);
            if (run.Clusters == 0) throw new IOException("NTFS data is not mapped.");
            var within = offset - run.Vcn * clusterSize;
            var length = (int)Math.Min(buffer.Length, run.Clusters * clusterSize - within);
            if (run.Lcn is not { } lcn) buffer[..length].Clear();
            else if (RandomAccess.Read(volume, buffer[..length], lcn * clusterSize + within) != length) throw new IOException("Short NTFS volume read.");
            buffer = buffer[length..];
            offset += length;
        }
    }

    static long RoundUp(long value, int unit) => (value + unit - 1) / unit * unit;

    static void Control(SafeFileHandle volume, uint code, byte[]? input, byte[] output)
    {
        if (!DeviceIoControl(volume, code, input, input?.Length ?? 0, output, output.Length, out _, 0)) throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    /// <summary>The journal's id and next position, or null when the volume has no active journal.</summary>
    static (ulong Id, long Next)? QueryJournal(SafeFileHandle volume)
    {
        var data = new byte[80];
        return DeviceIoControl(volume, QueryUsnJournal, null, 0, data, data.Length, out _, 0) ? (U64(data, 0), I64(data, 16)) : null;
    }

    /// <summary>
    /// Every entry the journal recorded since the position taken before the read, with the folder
    /// it was in; null when the journal was replaced or its entries were purged meanwhile.
    /// </summary>
    static List<Change>? ReadJournal(SafeFileHandle volume, (ulong Id, long Next)? start, CancellationToken cancellation)
    {
        if (start is not { } journal || QueryJournal(volume) is not { } end || end.Id != journal.Id) return null;
        List<Change> changes = [];
        var output = new byte[1 << 16];
        var request = new byte[40];
        for (var usn = journal.Next; usn < end.Next; )
        {
            cancellation.ThrowIfCancellationRequested();
            // READ_USN_JOURNAL_DATA_V0: start, every reason, no waiting, this journal.
            BinaryPrimitives.WriteInt64LittleEndian(request, usn);
            BinaryPrimitives.WriteUInt32LittleEndian(request.AsSpan(8), uint.MaxValue);
            BinaryPrimitives.WriteUInt64LittleEndian(request.AsSpan(32), journal.Id);
            if (!DeviceIoControl(volume, ReadUsnJournal, request, request.Length, output, output.Length, out var returned, 0) || returned < 8) return null;
            for (var offset = 8; offset + 60 <= returned; )
            {
                var length = (int)U32(output, offset);
                if (length < 60 || length > returned - offset || U16(output, offset + 4) != 2) return null;
                changes.Add(new(U64(output, offset + 8), U64(output, offset + 16)));
                offset += length;
            }
            var next = I64(output, 0);
            if (next <= usn) break;
            usn = next;
        }
        return changes;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern SafeFileHandle CreateFileW(string name, uint access, uint share, nint security, uint creation, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool DeviceIoControl(SafeFileHandle device, uint code, byte[]? input, int inputLength, byte[] output, int outputLength, out int returned, nint overlapped);

    /// <summary>Volume reads are unbuffered, so their buffers are sector-aligned.</summary>
    sealed unsafe class Aligned(int length) : IDisposable
    {
        readonly byte* pointer = (byte*)NativeMemory.AlignedAlloc((nuint)length, 4096);
        internal Span<byte> Span => new(pointer, length);
        public void Dispose() => NativeMemory.AlignedFree(pointer);
    }

    /// <summary>A stretch of clusters of an attribute's value; a sparse run maps no cluster.</summary>
    internal readonly record struct Run(long Vcn, long Clusters, long? Lcn);

    internal readonly record struct Name(ulong Parent, string Value);

    /// <summary>An entry the change journal saw change during the read, and the folder it was in.</summary>
    internal readonly record struct Change(ulong Reference, ulong Parent);

    internal sealed class Record
    {
        /// <summary>Record index in the low 48 bits, sequence number in the high 16.</summary>
        internal ulong Reference;
        /// <summary>The base record's reference for an extension record, otherwise zero.</summary>
        internal ulong Base;
        internal uint ReparseTag;
        internal bool MetadataIncomplete;
        internal List<byte[]>? NonresidentMetadata;
        internal List<ulong>? RequiredExtensions;
        internal bool Folder;
        /// <summary>File attributes from $STANDARD_INFORMATION.</summary>
        internal uint Attributes;
        /// <summary>Last write time (FILETIME) from $STANDARD_INFORMATION.</summary>
        internal long Modified;
        internal long Logical;
        internal long Allocated;
        internal bool Sized;
        /// <summary>Win32 and POSIX names with their parent folders; several are hard links.</summary>
        internal List<Name> Names = [];
    }

    /// <summary>What the helper sends and the scanner turns into a tree.</summary>
    internal sealed class Catalog
    {
        internal ulong VolumeSerial;
        /// <summary>Base records in use, with their extension records merged in.</summary>
        internal List<Record> Records = [];
        /// <summary>Null when the change journal could not be read, so changes are unknown.</summary>
        internal List<Change>? Changes;
        /// <summary>Indexes of records that could not be verified.</summary>
        internal List<ulong> Invalid = [];
        internal long OrphanExtensions;
    }
}
