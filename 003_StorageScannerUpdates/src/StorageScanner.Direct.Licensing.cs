using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace StorageScanner.Licensing;

// STUB (skeleton): filled by the Licensing issue.
public static class License
{
    /// <summary>Length of a full key once compacted.</summary>
    public const int CompactKeyLength = 27;
}

public sealed class LocalLicense(string path, string keyId, string publicKey)
{
    public string Path => path;
    public bool IsActive() => throw new NotImplementedException();
}

public sealed record LicenseResult(bool Activated, string Message);

public sealed class LicenseActivation : IDisposable
{
    public LicenseActivation(HttpMessageHandler? handler = null) => throw new NotImplementedException();
    public Task<LicenseResult> ActivateAsync(string key, LocalLicense license, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<LicenseResult> DeactivateAsync(LocalLicense license, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
