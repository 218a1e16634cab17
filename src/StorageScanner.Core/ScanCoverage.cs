/*
 * Sums the coverage warnings found on a scanned tree into one line per warning kind, each with an
 * item count and the logical bytes whose allocation is unverified. Capture feeds each descendant
 * of a root to a Collector, whose Add keeps a running total per kind and whose Finish turns those
 * totals into labelled issues ordered by kind.
 */
namespace StorageScanner.Core;

/// <summary>Coverage left unresolved by a scan, one line per kind of warning met.</summary>
public sealed record ScanCoverageDiagnostics(IReadOnlyList<ScanCoverageIssue> Unresolved, ScanCatalogObservations? Catalog);

/// <param name="LogicalBytes">Logical size of the files whose allocation is not verified.</param>
public sealed record ScanCoverageIssue(string Category, long Items, long LogicalBytes);

/// <summary>What the fast scan noticed while it read the file table.</summary>
public sealed class ScanCatalogObservations
{
    public long IncompleteMetadataEntries { get; set; }
    public long ChangedFileEntries { get; set; }
    public long ChangedFolderEntries { get; set; }
    public long UnavailableParentEntries { get; set; }
    public long UnsupportedNameEntries { get; set; }
    public long ExcludedLinkEntries { get; set; }
    public long UnsupportedReparseEntries { get; set; }
    public long InvalidRecords { get; set; }
    public long OrphanExtensions { get; set; }
    public long UnlocatedBoundaryRequests { get; set; }
}

internal static class ScanCoverage
{
    internal static ScanWarningKind Classify(Exception exception) => NtfsCoverageRecovery.ClassifyFailure(exception);

    internal static ScanCoverageDiagnostics Capture(StorageNode root)
    {
        var collector = new Collector();
        foreach (var node in root.Descendants()) collector.Add(node);
        // Capture passes no catalog observations, so the result's Catalog is null.
        return collector.Finish(null);
    }

    /// <summary>
    /// Any kind without its own arm falls through to the last label.
    /// </summary>
    static string Category(ScanWarningKind kind) => kind switch
    {
        ScanWarningKind.IncompleteNtfsMetadata => "Incomplete file-table metadata",
        ScanWarningKind.ChangedDuringScan => "Changed during the scan",
        ScanWarningKind.UnavailableCatalogParent => "Unavailable parent folders",
        ScanWarningKind.UnsupportedCatalogName => "Unsupported names",
        ScanWarningKind.UnsupportedReparse => "Filesystem links and unsupported reparse points",
        ScanWarningKind.UnverifiedCatalogRecords => "Unverified file-table records",
        ScanWarningKind.ChangeTrackingUnavailable => "Change tracking unavailable",
        ScanWarningKind.StandardAccessDenied => "Access denied",
        ScanWarningKind.StandardMissingOrChanged => "Missing or changed items",
        ScanWarningKind.StandardMetadataFailure => "Unreadable metadata",
        ScanWarningKind.StandardDirectoryChanged => "Folders changed during the check",
        _ => "Cancelled before reading"
    };

    internal sealed class Collector
    {
        /// <summary>
        /// A kind gets an entry only once a node carrying that kind has been added.
        /// </summary>
        private readonly Dictionary<ScanWarningKind, (long Items, long LogicalBytes)> _issues = [];

        internal void Add(StorageNode node)
        {
            // Nodes without a warning are skipped, so None never gets an entry.
            if (node.CoverageIssue == ScanWarningKind.None) return;
            var (items, bytes) = _issues.GetValueOrDefault(node.CoverageIssue);
            // Example: a file of 4,096 logical bytes with unknown allocation adds (1, 4096), while
            // a folder or a file with known allocation adds (1, 0). Counts therefore cover every
            // flagged node, but bytes cover only files whose allocation is unverified.
            _issues[node.CoverageIssue] = (items + 1, bytes + (node.IsFolder || node.AllocationKnown ? 0 : node.LogicalBytes));
        }

        /// <summary>
        /// Issues are sorted by the kind's enum value, not by their label text.
        /// </summary>
        internal ScanCoverageDiagnostics Finish(ScanCatalogObservations? catalog) =>
            new(_issues.OrderBy(issue => issue.Key).Select(issue => new ScanCoverageIssue(Category(issue.Key), issue.Value.Items, issue.Value.LogicalBytes)).ToArray(), catalog);
    }
}
