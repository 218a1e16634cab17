namespace StorageScanner.Core;

/// <summary>
/// One file or folder of a scan. The root's Name is the full scan path; every other node's path is
/// its parent's path, a backslash and its name.
/// </summary>
public sealed class StorageNode
{
    private long _allocatedBytes;
    private long _logicalBytes;

    public required string Name { get; set; }
    public StorageNode? Parent { get; set; }
    /// <summary>Shared between scan workers, which lock the list itself.</summary>
    public List<StorageNode> Children { get; } = [];
    public bool IsFolder { get; set; }
    public FileAttributes Attributes { get; set; }
    public long AllocatedBytes { get => Interlocked.Read(ref _allocatedBytes); set => Interlocked.Exchange(ref _allocatedBytes, value); }
    public long LogicalBytes { get => Interlocked.Read(ref _logicalBytes); set => Interlocked.Exchange(ref _logicalBytes, value); }
    public bool AllocationKnown { get; set; } = true;
    public string? Warning { get; set; }
    internal ScanWarningKind CoverageIssue { get; set; }
    internal ScanRecoveryKind RecoveryNeeded { get; set; }
    public FileIdentity Identity { get; set; }
    public DateTime ModifiedUtc { get; set; }
    public uint LinkCount { get; set; }
    public uint ReparseTag { get; set; }
    /// <summary>Another link of the same file carries the allocation; this one counts zero.</summary>
    public bool IsLinkDuplicate { get; set; }
    /// <summary>The item itself is a cloud placeholder or carries cloud metadata.</summary>
    public bool CloudMetadata { get; set; }
    /// <summary>Some descendant is a cloud placeholder or carries cloud metadata.</summary>
    public bool ContainsCloudMetadata { get; set; }
    public bool IsCloudManaged => CloudMetadata || ContainsCloudMetadata;
    /// <summary>A reparse point that is not a cloud placeholder: a link, junction or mount point.</summary>
    public bool IsFileSystemLink => (Attributes & FileAttributes.ReparsePoint) != 0 && !NativeFiles.IsCloudTag(ReparseTag);

    public string Path => Parent is null ? Name
        : Parent.Path.EndsWith('\\') ? Parent.Path + Name : Parent.Path + "\\" + Name;

    /// <summary>Adds to both totals; safe from several workers at once.</summary>
    public void Accumulate(long allocation, long logical)
    {
        Interlocked.Add(ref _allocatedBytes, allocation);
        Interlocked.Add(ref _logicalBytes, logical);
    }

    /// <summary>The node itself first, then every descendant in pre-order, without recursion.</summary>
    public IEnumerable<StorageNode> Descendants()
    {
        var stack = new Stack<StorageNode>();
        stack.Push(this);
        while (stack.TryPop(out var node))
        {
            yield return node;
            for (var i = node.Children.Count - 1; i >= 0; i--) stack.Push(node.Children[i]);
        }
    }

    /// <summary>The largest files below this node, largest first.</summary>
    public StorageNode[] LargestDescendantFiles(int count) =>
        Descendants().Where(n => !n.IsFolder).OrderByDescending(n => n.AllocatedBytes).Take(count).ToArray();
}

/// <summary>A file's volume serial number and file id; default means it was not read.</summary>
public readonly record struct FileIdentity(ulong Volume, ulong File);
