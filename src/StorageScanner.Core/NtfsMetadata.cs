/*
 * Completes NTFS records whose attribute-list or reparse data is stored outside the record. For
 * each record's NonresidentMetadata, Resolve has Validate turn the attribute header into a Plan of
 * lengths and cluster runs, the caller's read delegate fetches the bytes, and Apply either stores
 * a reparse tag or collects the extension record references the attribute list names.
 * VerifyExtensions then uses those references and marks a record incomplete when a named child
 * record is missing or mismatched. Resolve must run first, because Apply fills the
 * RequiredExtensions that VerifyExtensions reads. Read or format failures mark a record
 * MetadataIncomplete instead of stopping the scan.
 */
using static StorageScanner.Core.NtfsCatalog;
using System.ComponentModel;

namespace StorageScanner.Core;

internal static class NtfsMetadata
{
    internal static Plan Validate(ReadOnlySpan<byte> attribute, int clusterSize, long totalClusters)
    {
        // The cluster size must be a power of two from 512 to 2 MiB; for example, 4096 & 4095 is
        // 0, while 3000 & 2999 is not.
        if (attribute.Length < 0x40 || attribute[8] != 1 || NtfsCatalog.U32(attribute, 4) != attribute.Length || clusterSize is < 512 or > 2097152 || (clusterSize & (clusterSize - 1)) != 0 || NtfsCatalog.I64(attribute, 16) != 0 || NtfsCatalog.U16(attribute, 12) != 0) throw new IOException("Unsupported NTFS metadata extent.");
        var type = NtfsCatalog.U32(attribute, 0);
        if (type is not (32u or 192u)) throw new IOException("Only NTFS attribute-list and reparse metadata can be read.");
        var logical = NtfsCatalog.I64(attribute, 48);
        // Reparse data is capped at 16 KiB and attribute lists at 16 MiB. The minimums match the
        // smallest values Apply accepts.
        var maximum = type == 192 ? 0x4000 : 0x1000000;
        var minimum = type == 192 ? 8 : 26;
        if (logical < minimum || logical > maximum || NtfsCatalog.I64(attribute,56) < logical) throw new IOException("Invalid NTFS metadata length.");
        // The logical length is rounded up to whole clusters: 5000 bytes with 4096-byte clusters
        // gives (5000+4095)/4096 = 2 clusters, which is 8192 bytes.
        var readLength = checked((int)(((logical + clusterSize - 1) / clusterSize) * clusterSize));
        if (NtfsCatalog.I64(attribute,40) < readLength) throw new IOException("NTFS metadata allocation is incomplete.");
        var runs = NtfsCatalog.DecodeRuns(attribute, totalClusters);
        // The runs must map at least readLength bytes, for example runs ending at VCN 2 with
        // 4096-byte clusters cover 8192 bytes. Overflow throws OverflowException, which Resolve
        // catches.
        if (runs.Count == 0 || checked((runs[^1].Vcn + runs[^1].Clusters) * clusterSize) < readLength) throw new IOException("NTFS metadata mapping is incomplete.");
        return new(type, checked((int)logical), readLength, runs);
    }
    internal static void Apply(Record record, uint type, ReadOnlySpan<byte> value)
    {
        if (type == 192) {
            if (value.Length is < 8 or > 0x4000) throw new IOException("Invalid NTFS reparse metadata length.");
            // The tag must be nonzero and the 16-bit length at offset 4 must fit after the 8-byte
            // header. A tag set earlier must be the same one, so a repeated identical tag is
            // accepted.
            var tag = NtfsCatalog.U32(value,0); if (tag == 0 || NtfsCatalog.U16(value,4) > value.Length-8 || (record.ReparseTag != 0 && record.ReparseTag != tag)) throw new IOException("Invalid or conflicting NTFS reparse metadata.");
            record.ReparseTag = tag; return;
        }
        if (type != 32 || value.Length is < 26 or > 0x1000000) throw new IOException("Invalid NTFS attribute-list metadata.");
        // A set is used so that several entries naming the same extension record count once toward
        // the 65536 limit.
        var required = new HashSet<ulong>();
        for (var offset = 0; offset < value.Length; ) {
            if (value.Length-offset < 26) throw new IOException("Truncated NTFS attribute list.");
            // Each entry is at least 26 bytes and must fit in the remaining bytes; the loop
            // advances by this length.
            var length = NtfsCatalog.U16(value,offset+4); if (length < 26 || length > value.Length-offset) throw new IOException("Invalid NTFS attribute-list entry.");
            // The name length byte counts UTF-16 characters, so it is doubled to get bytes.
            var nameLength = value[offset+6]*2; var nameOffset = value[offset+7]; if (nameLength != 0 && (nameOffset < 26 || nameOffset+nameLength > length)) throw new IOException("Invalid NTFS attribute-list name.");
            // Entries that point back at the record itself need no separate extension record.
            var target = NtfsCatalog.U64(value,offset+16); if (target != record.Reference) required.Add(target); if (required.Count > 65536) throw new IOException("NTFS attribute list exceeds its reference limit.");
            offset += length;
        }
        // The list is created on first use; otherwise new references are added after any already
        // present.
        if (required.Count > 0) (record.RequiredExtensions ??= []).AddRange(required);
    }
    internal static void Resolve(Record?[] records, int clusterSize, long totalClusters, Func<Plan, CancellationToken, ReadOnlyMemory<byte>> read, CancellationToken cancellation)
    {
        foreach (var record in records) {
            cancellation.ThrowIfCancellationRequested();
            if (record?.NonresidentMetadata is not { } attributes) continue;
            var incomplete = false;
            foreach (var attribute in attributes) {
                cancellation.ThrowIfCancellationRequested();
                try {
                    var plan = Validate(attribute, clusterSize, totalClusters);
                    // The read must return exactly LogicalLength bytes, not the cluster-rounded
                    // ReadLength.
                    var value = read(plan, cancellation); if (value.Length != plan.LogicalLength) throw new IOException("Short NTFS metadata read.");
                    Apply(record, plan.Type, value.Span);
                }
                catch (Exception exception) when (exception is IOException or Win32Exception or ArgumentException or OverflowException) { incomplete = true; }
            }
            // Clearing the pending metadata means a second Resolve pass skips this record.
            record.MetadataIncomplete = incomplete; record.NonresidentMetadata = null;
        }
    }
    internal static void VerifyExtensions(Record?[] records, CancellationToken cancellation)
    {
        foreach (var record in records) {
            cancellation.ThrowIfCancellationRequested(); if (record?.RequiredExtensions is not { } required) continue;
            foreach (var reference in required) {
                var index = reference & IndexMask;
                // The masked low bits index the array, but the full reference must also match, and
                // the child's Base must point back at this record; otherwise the record is
                // incomplete.
                if (index >= (ulong)records.Length || records[index] is not { } child || child.Reference != reference || child.Base != record.Reference) record.MetadataIncomplete = true;
            }
            record.RequiredExtensions = null;
        }
    }
    internal readonly record struct Plan(uint Type, int LogicalLength, int ReadLength, List<Run> Runs);
}
