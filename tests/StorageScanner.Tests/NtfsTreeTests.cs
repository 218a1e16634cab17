/*
 * Tests how FastNtfsScanner.Build turns an in-memory NTFS catalog into a node tree. The helpers
 * build file and folder records whose references pack a record index in the low bits and a
 * sequence number from bit 48. Sample mixes a hard link, a journal-changed file, an orphan, system
 * entries and a colon in a name. The tests check which entries become nodes, how bytes are summed
 * and which recovery and warning flags land where.
 */
using StorageScanner.Core;
using static StorageScanner.Core.NtfsCatalog;
using Record = StorageScanner.Core.NtfsCatalog.Record;

namespace StorageScanner.Tests;

/// <summary>The catalog-to-tree step of the fast scan, without the standard check that follows it.</summary>
public class NtfsTreeTests
{
    /// <summary>
    /// For example, Ref(41) is 41 | 1 &lt;&lt; 48, while Ref(77, 4) keeps index 77 under a
    /// different sequence number.
    /// </summary>
    static ulong Ref(ulong index, ulong sequence = 1) => index | sequence << 48;

    /// <summary>
    /// Modified is offset by the index so each file's timestamp is distinct, and Logical is set 100
    /// bytes below Allocated.
    /// </summary>
    static Record File(ulong index, long allocated, params Name[] names) =>
        new() { Reference = Ref(index), Attributes = 0x20, Modified = 133_000_000_000_000_000 + (long)index, Logical = allocated - 100, Allocated = allocated, Names = [.. names] };

    static Record Folder(ulong index, ulong parent, string name) =>
        new() { Reference = Ref(index), Folder = true, Attributes = 0x10, Names = [new(Ref(parent), name)] };

    /// <summary>
    /// Record 5 names itself as parent and becomes the root, the single change pairs record 41 with
    /// its folder 30, and record 42 points at parent 99, which has no record.
    /// </summary>
    static Catalog Sample() => new()
    {
        VolumeSerial = 0xAABBCCDD_11223344,
        Changes = [new(Ref(41), Ref(30))],
        Records =
        [
            Folder(5, 5, "."), Folder(30, 5, "A"), Folder(11, 5, "$Extend"), File(0, 1 << 20, new Name(Ref(5), "$MFT")),
            File(40, 4096, new(Ref(5), "a.bin"), new(Ref(30), "b.bin")),
            File(41, 8192, new Name(Ref(30), "g.log")),
            File(42, 512, new Name(Ref(99), "lost.txt")),
            File(43, 512, new Name(Ref(11), "$UsnJrnl")),
            File(44, 512, new Name(Ref(30), "bad:name")),
        ],
    };

    [Fact]
    public void CatalogBecomesATreeWithLinksCountedOnceAndUnvouchedEntriesMarked()
    {
        var scan = FastNtfsScanner.Build(@"C:\", Sample(), TimeSpan.Zero, default);
        var nodes = scan.Root.Descendants().ToDictionary(node => node.Path);

        // $MFT, the $Extend folder with its $UsnJrnl, the orphan lost.txt and bad:name are all
        // left out of the tree.
        Assert.Equal([@"C:\", @"C:\A", @"C:\A\b.bin", @"C:\A\g.log", @"C:\a.bin"], nodes.Keys.Order(StringComparer.Ordinal));
        Assert.Equal((3L, 1L), (scan.Files, scan.Folders));
        // One allocation for the hard-linked file, carried by the smaller path.
        Assert.Equal((4096L, false, 2u), (nodes[@"C:\a.bin"].AllocatedBytes, nodes[@"C:\a.bin"].IsLinkDuplicate, nodes[@"C:\a.bin"].LinkCount));
        Assert.Equal((0L, true), (nodes[@"C:\A\b.bin"].AllocatedBytes, nodes[@"C:\A\b.bin"].IsLinkDuplicate));
        // 4096 + 8192 = 12288: the second name of record 40 adds nothing, and g.log still counts
        // even though its allocation is marked unknown.
        Assert.Equal(4096 + 8192, scan.Root.AllocatedBytes);
        var changed = nodes[@"C:\A\g.log"];
        // The identity keeps only the lower 32 bits of the volume serial, 0x11223344, together
        // with the full reference of record 41.
        Assert.Equal(new FileIdentity(0x11223344, Ref(41)), changed.Identity);
        Assert.Equal(DateTime.FromFileTimeUtc(133_000_000_000_000_041), changed.ModifiedUtc);
        Assert.Equal((ScanRecoveryKind.Metadata, ScanWarningKind.ChangedDuringScan, false), (changed.RecoveryNeeded, changed.CoverageIssue, changed.AllocationKnown));
        // The changed entry's folder and the root (for the entry whose parent is missing) are listed again.
        Assert.Equal(ScanRecoveryKind.Metadata | ScanRecoveryKind.Children, nodes[@"C:\A"].RecoveryNeeded);
        Assert.Equal((ScanRecoveryKind.Children, ScanWarningKind.UnavailableCatalogParent, false), (scan.Root.RecoveryNeeded, scan.Root.CoverageIssue, scan.Root.AllocationKnown));
        var catalog = scan.Coverage!.Catalog!;
        Assert.Equal((1L, 0L, 1L, 1L, 1L, 0L), (catalog.ChangedFileEntries, catalog.ChangedFolderEntries, catalog.UnavailableParentEntries, catalog.UnsupportedNameEntries, catalog.UnlocatedBoundaryRequests, catalog.InvalidRecords));
        Assert.Equal(3, scan.Issues);
        Assert.Equal("Fast NTFS file table", scan.Method);
    }

    [Fact]
    public void UnreadJournalAndUnverifiedRecordsLeaveTheRootUnknown()
    {
        var catalog = Sample();
        // Removing the orphan drops the root's missing-parent warning, so the root shows the
        // journal-related warning instead.
        catalog.Records.RemoveAll(record => record.Reference == Ref(42));
        // With no change list at all, the root reports that change tracking was unavailable.
        catalog.Changes = null;
        var scan = FastNtfsScanner.Build(@"C:\", catalog, TimeSpan.Zero, default);
        Assert.Equal((ScanWarningKind.ChangeTrackingUnavailable, false), (scan.Root.CoverageIssue, scan.Root.AllocationKnown));

        // The change names index 77 under sequence 4, and it is expected to cover invalid record
        // 77 regardless of that sequence.
        catalog.Changes = [new(Ref(77, 4), Ref(30))];
        catalog.Invalid = [77];
        Assert.Equal(ScanWarningKind.None, FastNtfsScanner.Build(@"C:\", catalog, TimeSpan.Zero, default).Root.CoverageIssue);
        catalog.Invalid = [78];
        // Invalid index 78 matches no change, so the root reports unverified records.
        Assert.Equal(ScanWarningKind.UnverifiedCatalogRecords, FastNtfsScanner.Build(@"C:\", catalog, TimeSpan.Zero, default).Root.CoverageIssue);
    }
}
