using System.Diagnostics;

namespace StorageScanner.Core;

public sealed record ScanResult(StorageNode Root, long Files, long Folders, int Issues, bool Cancelled, DateTime CompletedUtc, TimeSpan Elapsed, IReadOnlyList<string> Errors)
{
    private static long _generations;

    internal ScanCoverageDiagnostics? Coverage { get; init; }
    public ScanRecovery? Recovery { get; init; }
    public string Method { get; init; } = "Traditional folder scan";
    /// <summary>A new number for every scan result, so caches can tell scans apart.</summary>
    public long Generation { get; init; } = Interlocked.Increment(ref _generations);
    public bool Complete => !Cancelled && Issues == 0;
}

/// <summary>What the standard check after a fast scan did.</summary>
public sealed record ScanRecovery(long MetadataReads, long FilesRecovered, long FoldersEnumerated, long FilesDiscovered, long AddedAllocatedBytes, TimeSpan Elapsed);

public sealed record ScanProgress(long Files, long Folders, long AllocatedBytes, int Issues, TimeSpan Elapsed, StorageNode Preview);

/// <param name="MaxWorkers">Zero picks a count from the processor count.</param>
/// <param name="DirectoryHandles">Enumerate NTFS folders through handles opened relative to their parent.</param>
public sealed record ScanOptions(int MaxWorkers, bool DirectoryHandles);

/// <summary>Time spent per scan phase, added up across workers.</summary>
public sealed class ScanDiagnostics
{
    public enum Phase { DirectoryEnumeration, DirectoryValidation }

    private readonly long[] _ticks = new long[2];

    public void Record(Phase phase, long startTimestamp) =>
        Interlocked.Add(ref _ticks[(int)phase], Stopwatch.GetTimestamp() - startTimestamp);
}
