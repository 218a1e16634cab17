namespace StorageScanner.Core;

// STUB (skeleton): filled by the Scan service issue.
public static class ScanServiceClient
{
    public static bool IsInstalled => throw new NotImplementedException();

    /// <summary>Fails with an IOException that says what to do when the service does not answer.</summary>
    public static Task ProbeAsync() => throw new NotImplementedException();

    /// <summary>The drive's catalog read by the installed service.</summary>
    internal static Task<NtfsCatalog.Catalog> ReadCatalogAsync(char drive, CancellationToken cancellation) => throw new NotImplementedException();
}

public sealed class ScanServiceUnavailableException(string message, Exception? inner = null) : IOException(message, inner);
