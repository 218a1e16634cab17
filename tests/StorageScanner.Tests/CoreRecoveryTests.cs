using StorageScanner.Core;
using Metadata = StorageScanner.Core.NtfsCoverageRecovery.Metadata;

namespace StorageScanner.Tests;

public class CoreRecoveryTests
{
    /// <summary>Answers metadata reads by path and lists each folder from a fixed set of entries.</summary>
    sealed class Reader : NtfsCoverageRecovery.IReader
    {
        public readonly Dictionary<string, Func<Metadata>> Items = [];
        public readonly Dictionary<string, NativeFiles.FindData[]> Listings = [];

        public NtfsCoverageRecovery.IDirectory Open(StorageNode folder, StorageNode root) => new Directory(this, folder);

        sealed class Directory(Reader reader, StorageNode folder) : NtfsCoverageRecovery.IDirectory
        {
            public Metadata ReadSelf() => reader.Items[folder.Path]();
            public Metadata ReadChild(StorageNode child) => reader.Items[child.Path]();
            public void Enumerate(Action<NativeFiles.FindData> visit, CancellationToken cancellation) => Array.ForEach(reader.Listings.GetValueOrDefault(folder.Path, []), visit);
            public void Dispose() { }
        }
    }

    static Metadata Meta(ulong file, bool folder = false, long allocation = 0, uint links = 1, long ticks = 1) =>
        new(new FileIdentity(1, file), links, new DateTime(ticks, DateTimeKind.Utc), folder ? FileAttributes.Directory : FileAttributes.Archive, 0, allocation, allocation / 2);

    static (StorageNode Root, Reader Reader) Tree()
    {
        var root = new StorageNode { Name = @"C:\data", IsFolder = true };
        var reader = new Reader();
        reader.Items[root.Path] = () => Meta(1, folder: true);
        return (root, reader);
    }

    /// <summary>A file the fast scan could not account for: its metadata must be read again.</summary>
    static StorageNode Unread(StorageNode parent, string name, bool folder = false)
    {
        var node = new StorageNode { Name = name, Parent = parent, IsFolder = folder, AllocationKnown = folder, LogicalBytes = 7, Warning = folder ? null : "unread",
            CoverageIssue = folder ? ScanWarningKind.None : ScanWarningKind.IncompleteNtfsMetadata, RecoveryNeeded = folder ? ScanRecoveryKind.Children : ScanRecoveryKind.Metadata };
        parent.Children.Add(node);
        return node;
    }

    static ScanResult Recover(StorageNode root, Reader reader)
    {
        var scan = new ScanResult(root, 0, 0, 1, false, DateTime.UtcNow, TimeSpan.Zero, []) { Coverage = ScanCoverage.Capture(root) };
        return NtfsCoverageRecovery.Recover(scan, reader, null, CancellationToken.None, 1);
    }

    [Fact]
    public void RecoveredMetadataMakesTheFileAndItsFolderKnown()
    {
        var (root, reader) = Tree();
        var file = Unread(root, "a.bin");
        reader.Items[file.Path] = () => Meta(2, allocation: 4096);

        var result = Recover(root, reader);

        Assert.True(result.Complete);
        Assert.Null(file.Warning);
        Assert.Equal((4096, 2048, true), (file.AllocatedBytes, file.LogicalBytes, root.AllocationKnown));
        Assert.Equal(4096, root.AllocatedBytes);
        Assert.Equal((1, 1, 4096), (result.Recovery!.MetadataReads, result.Recovery.FilesRecovered, result.Recovery.AddedAllocatedBytes));
        Assert.Empty(result.Coverage!.Unresolved);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void EnumeratedFolderGainsMissedFilesAndIsProvisionalWhenItChanged(bool changes)
    {
        var (root, reader) = Tree();
        var sub = Unread(root, "sub", folder: true);
        long reads = 0;
        reader.Items[sub.Path] = () => Meta(3, folder: true, ticks: changes ? ++reads : 1);
        reader.Items[sub.Path + @"\new.txt"] = () => Meta(4, allocation: 8192);
        reader.Listings[sub.Path] = [new() { Name = "new.txt", Attributes = 0x20, Size = 4096 }];

        var result = Recover(root, reader);

        var found = Assert.Single(sub.Children);
        Assert.Equal(("new.txt", 8192, true), (found.Name, found.AllocatedBytes, found.AllocationKnown));
        Assert.Equal((1, 1), (result.Recovery!.FoldersEnumerated, result.Recovery.FilesDiscovered));
        Assert.Equal(8192, root.AllocatedBytes);
        Assert.Equal(changes ? ScanWarningKind.StandardDirectoryChanged : ScanWarningKind.None, sub.CoverageIssue);
        Assert.Equal(!changes, root.AllocationKnown);
        Assert.Equal(!changes, result.Complete);
    }

    [Fact]
    public void FailedReadLeavesTheFileNotCoveredAndItsAncestorsUnknown()
    {
        var (root, reader) = Tree();
        var file = Unread(root, "locked.bin");
        reader.Items[file.Path] = () => throw new UnauthorizedAccessException("denied");

        var result = Recover(root, reader);

        Assert.False(file.AllocationKnown);
        Assert.Equal(ScanWarningKind.StandardAccessDenied, file.CoverageIssue);
        Assert.StartsWith("Standard metadata check could not read this item", file.Warning);
        Assert.False(root.AllocationKnown);
        Assert.Equal(1, result.Issues);
        Assert.Equal(new ScanCoverageIssue("Access denied", 1, 7), Assert.Single(result.Coverage!.Unresolved));
    }

    [Fact]
    public void HardLinkedFileAllocationIsCountedOnceOnTheSmallestPath()
    {
        var (root, reader) = Tree();
        var later = Unread(root, "b.bin");
        var first = Unread(root, "a.bin");
        reader.Items[later.Path] = reader.Items[first.Path] = () => Meta(5, allocation: 4096, links: 2);

        Recover(root, reader);

        Assert.Equal((4096, false), (first.AllocatedBytes, first.IsLinkDuplicate));
        Assert.Equal((0, true), (later.AllocatedBytes, later.IsLinkDuplicate));
        Assert.Equal(4096, root.AllocatedBytes);
    }
}
