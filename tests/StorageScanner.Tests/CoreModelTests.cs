using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using StorageScanner.Core;

namespace StorageScanner.Tests;

public class CoreModelTests
{
    static StorageNode Add(StorageNode parent, string name, bool folder = false, long allocated = 0)
    {
        var node = new StorageNode { Name = name, Parent = parent, IsFolder = folder, AllocatedBytes = allocated };
        parent.Children.Add(node);
        return node;
    }

    [Theory]
    [InlineData(@"C:\", @"C:\a", @"C:\a\b")]
    [InlineData(@"C:\data", @"C:\data\a", @"C:\data\a\b")]
    public void ChildPathIsParentPathBackslashNameWithoutDoublingTheRootSeparator(string root, string child, string grandchild)
    {
        var a = Add(new StorageNode { Name = root, IsFolder = true }, "a", true);

        Assert.Equal(child, a.Path);
        Assert.Equal(grandchild, Add(a, "b").Path);
    }

    [Fact]
    public void DescendantsArePreOrderWithTheNodeFirstAndLargestFilesSkipFolders()
    {
        var root = new StorageNode { Name = @"C:\data", IsFolder = true };
        var a = Add(root, "a", true, 999);
        Add(a, "a1", allocated: 10);
        Add(a, "a2", allocated: 30);
        Add(root, "b", allocated: 20);

        Assert.Equal(["C:\\data", "a", "a1", "a2", "b"], root.Descendants().Select(n => n.Name));
        Assert.Equal(["a2", "b"], root.LargestDescendantFiles(2).Select(n => n.Name));
    }

    [Theory]
    [InlineData(0L, "0 B")]
    [InlineData(1023L, "1023 B")]
    [InlineData(1024L, "1 KB")]
    [InlineData(1536L, "1.5 KB")]
    [InlineData(5L << 30, "5 GB")]
    [InlineData(3L << 50, "3 PB")]
    public void FormatGivesANumberASpaceAndAUnitInStepsOf1024(long bytes, string expected)
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Assert.Equal(expected, bytes.Format());
    }

    [Theory]
    [InlineData(100L, 80L, 100L, 20L, 0L)]
    [InlineData(100L, 130L, 130L, 0L, 30L)]
    public void ChartSpansTheLargerFigureWithNotMappedOrExcessMakingUpTheDifference(long used, long measured, long chart, long notMapped, long excess)
    {
        var usage = new DriveUsage(used, measured);

        Assert.Equal((chart, notMapped, excess), (usage.ChartBytes, usage.NotMappedBytes, usage.ExcessBytes));
    }

    [Fact]
    public void CaptureGroupsIssuesByKindAndCountsOnlyUnverifiedFileBytes()
    {
        var root = new StorageNode { Name = @"C:\data", IsFolder = true, CoverageIssue = ScanWarningKind.Cancelled, LogicalBytes = 500 };
        foreach (var (name, known) in new[] { ("a", false), ("b", false), ("c", true) })
        {
            var file = Add(root, name);
            file.LogicalBytes = 10;
            file.AllocationKnown = known;
            file.CoverageIssue = ScanWarningKind.StandardAccessDenied;
        }
        Add(root, "fine");

        var coverage = ScanCoverage.Capture(root);

        Assert.Equal([new ScanCoverageIssue("Access denied", 3, 20), new ScanCoverageIssue("Cancelled before reading", 1, 0)], coverage.Unresolved);
    }

    [Fact]
    public void ClassifySeparatesDeniedMissingAndUnreadable()
    {
        Assert.Equal(ScanWarningKind.StandardAccessDenied, ScanCoverage.Classify(new UnauthorizedAccessException()));
        Assert.Equal(ScanWarningKind.StandardAccessDenied, ScanCoverage.Classify(new Win32Exception(5)));
        Assert.Equal(ScanWarningKind.StandardMissingOrChanged, ScanCoverage.Classify(new Win32Exception(3)));
        Assert.Equal(ScanWarningKind.StandardMissingOrChanged, ScanCoverage.Classify(new FileNotFoundException()));
        Assert.Equal(ScanWarningKind.StandardMetadataFailure, ScanCoverage.Classify(new Win32Exception(1392)));
        Assert.Equal(ScanWarningKind.StandardMetadataFailure, ScanCoverage.Classify(new IOException()));
    }

    [Theory]
    [InlineData(0x9000001Au, true)]
    [InlineData(0x9000F01Au, true)]
    [InlineData(0xA000000Cu, false)]
    [InlineData(0xA0000003u, false)]
    [InlineData(0x9000001Bu, false)]
    public void OnlyCloudTagsLeaveAReparsePointOutOfFilesystemLinks(uint tag, bool cloud)
    {
        var node = new StorageNode { Name = @"C:\data", Attributes = FileAttributes.ReparsePoint, ReparseTag = tag };

        Assert.Equal(cloud, NativeFiles.IsCloudTag(tag));
        Assert.Equal(!cloud, node.IsFileSystemLink);
    }

    [Fact]
    public void FindDataHasTheWin32FindDataLayout()
    {
        Assert.Equal(592, Marshal.SizeOf<NativeFiles.FindData>());
        Assert.Equal(44, (int)Marshal.OffsetOf<NativeFiles.FindData>("_name"));
        Assert.Equal(28, (int)Marshal.OffsetOf<NativeFiles.FindData>("_sizeHigh"));
    }
}
