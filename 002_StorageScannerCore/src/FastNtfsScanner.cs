namespace StorageScanner.Core;

// STUB (skeleton): filled by the Fast NTFS scan issue.
public sealed class FastNtfsScanner(bool serviceSupported) : IDisposable
{
    /// <summary>A whole, ready, local NTFS drive.</summary>
    public static bool Supports(string path) => throw new NotImplementedException();

    public Task<ScanResult> ScanAsync(string path, string hostExecutable, IProgress<string>? phase, CancellationToken cancellation, IProgress<ScanProgress>? progress = null) => throw new NotImplementedException();

    public void CleanupAfterFailure() => throw new NotImplementedException();

    public void Dispose() => throw new NotImplementedException();
}

public sealed class ScanHostException(string message, Exception? inner = null) : IOException(message, inner);
