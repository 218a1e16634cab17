using StorageScanner.Core;

namespace StorageScanner.Tests;

public class CoreCleanupTests
{
    static StorageNode Add(StorageNode parent, string name, bool folder = false, long allocated = 0, uint links = 1)
    {
        var node = new StorageNode { Name = name, Parent = parent, IsFolder = folder, AllocatedBytes = allocated, LinkCount = links };
        parent.Children.Add(node);
        return node;
    }

    [Fact]
    public void CoveredPathIsANoOpAndAFolderAbsorbsEntriesBeneathIt()
    {
        var root = new StorageNode { Name = @"C:\data", IsFolder = true };
        var docs = Add(root, "docs", true);
        var file = Add(docs, "a.txt", allocated: 100);
        Add(docs, "linked.txt", allocated: 500, links: 2);
        var tray = new List<CleanupEntry>();

        CleanupPolicy.Add(tray, file);
        CleanupPolicy.Add(tray, docs);
        CleanupPolicy.Add(tray, file);
        CleanupPolicy.Add(tray, docs);

        var entry = Assert.Single(tray);
        Assert.Same(docs, entry.Node);
        // The hard-linked file frees nothing until its other links go, so only a.txt counts.
        Assert.Equal(100, entry.EstimatedBytes);
    }

    [Fact]
    public void SystemItemIsRefusedWithItsReason()
    {
        var root = new StorageNode { Name = @"C:\data", IsFolder = true };
        var system = Add(root, "boot.dat");
        system.Attributes = FileAttributes.System;
        var tray = new List<CleanupEntry>();

        var error = Assert.Throws<InvalidOperationException>(() => CleanupPolicy.Add(tray, system));

        Assert.Contains("System", error.Message);
        Assert.Empty(tray);
    }

    [Theory]
    [InlineData("Notes", "notes", true)]
    [InlineData("Notes", "Notes2", false)]
    public void FolderWithSiblingsDifferingOnlyByCaseCannotBeRecycledWhole(string first, string second, bool ambiguous)
    {
        var root = new StorageNode { Name = @"C:\data", IsFolder = true };
        var sub = Add(root, "sub", true);
        Add(sub, first);
        Add(sub, second);
        // The same name in another folder is never ambiguous.
        Add(root, first);

        Assert.Equal(ambiguous, CleanupPolicy.CaseAmbiguityReason(root) is not null);
    }

    [Theory]
    [InlineData(251, false)]
    [InlineData(252, true)]
    public void FolderWithADescendantPathOf260OrMoreIsNotRecycledWhole(int nameLength, bool blocked)
    {
        var root = new StorageNode { Name = @"C:\data", IsFolder = true };
        var child = Add(root, new string('x', nameLength));

        Assert.Equal(blocked, RecycleService.RecycleBoundaryReason(root) is not null);
        // Only descendants count: a long folder path alone does not block.
        Assert.Null(RecycleService.RecycleBoundaryReason(new StorageNode { Name = child.Path, IsFolder = true }));
    }

    [Theory]
    [InlineData(0x80070020u, "in use by another app")]
    [InlineData(0x80270037u, "too large for this drive's Recycle Bin")]
    [InlineData(0x8027001Du, "too long")]
    [InlineData(0x80070002u, "no longer available")]
    [InlineData(0x80001234u, "Windows could not recycle this item: detail")]
    public void FailureMessageExplainsTheShellResult(uint hr, string expected) =>
        Assert.Contains(expected, RecycleService.FailureMessage(unchecked((int)hr), "detail"));
}
