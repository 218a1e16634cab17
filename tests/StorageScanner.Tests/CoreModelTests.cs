using System.ComponentModel;
using System.Runtime.InteropServices;
using StorageScanner.Core;

namespace StorageScanner.Tests;

public class CoreModelTests
{
    static StorageNode Add(StorageNode parent, string name)
    {
        var node = new StorageNode { Name = name, Parent = parent };
        parent.Children.Add(node);
        return node;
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
        Assert.Equal(ScanWarningKind.StandardAccessDenied, ScanCoverage.Classify(new Win32Exception(5)));
        Assert.Equal(ScanWarningKind.StandardMissingOrChanged, ScanCoverage.Classify(new Win32Exception(3)));
        Assert.Equal(ScanWarningKind.StandardMetadataFailure, ScanCoverage.Classify(new Win32Exception(1392)));
    }

    [Fact]
    public void FindDataHasTheWin32FindDataLayout()
    {
        Assert.Equal(592, Marshal.SizeOf<NativeFiles.FindData>());
        Assert.Equal(44, (int)Marshal.OffsetOf<NativeFiles.FindData>("_name"));
        Assert.Equal(28, (int)Marshal.OffsetOf<NativeFiles.FindData>("_sizeHigh"));
    }
}
