using System.IO.Pipes;
using System.Security.Principal;
using Microsoft.Win32;

namespace StorageScanner.Core;

/// <summary>The app's side of the optional local scan service (direct release).</summary>
public static class ScanServiceClient
{
    internal const string ServiceName = "StorageScannerService";
    internal const string PipeName = "StorageScanner.Service";
    /// <summary>
    /// Sent by the service once it has accepted the calling app, before it reads the request, so a
    /// probe can tell an accepting service from one that refuses this app.
    /// </summary>
    internal const byte Ready = 1;
    const string Guidance = "The scan service did not answer. Choose Repair service access in Settings, or continue with traditional scans.";

    public static bool IsInstalled
    {
        get
        {
            // The key stays until Windows has finished deleting the service.
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + ServiceName);
            return key is not null;
        }
    }

    /// <summary>Fails with an IOException that says what to do when the service does not answer.</summary>
    public static async Task ProbeAsync()
    {
        using var pipe = await ConnectAsync(CancellationToken.None);
    }

    /// <summary>The drive's catalog read by the installed service.</summary>
    internal static async Task<NtfsCatalog.Catalog> ReadCatalogAsync(char drive, CancellationToken cancellation)
    {
        using var pipe = await ConnectAsync(cancellation);
        try { return await NtfsCatalogProtocol.ReceiveAsync(pipe, drive, cancellation); }
        catch (TimeoutException exception) { throw new ScanServiceUnavailableException(Guidance, exception); }
    }

    static async Task<NamedPipeClientStream> ConnectAsync(CancellationToken cancellation)
    {
        NamedPipeClientStream pipe = new(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
        try
        {
            await pipe.ConnectAsync(5000, cancellation);
            await ExpectReadyAsync(pipe, cancellation);
            return pipe;
        }
        catch (Exception exception) when (exception is IOException and not ScanServiceUnavailableException or TimeoutException or UnauthorizedAccessException)
        {
            pipe.Dispose();
            throw new ScanServiceUnavailableException(Guidance, exception);
        }
        catch { pipe.Dispose(); throw; }
    }

    internal static async Task ExpectReadyAsync(Stream pipe, CancellationToken cancellation)
    {
        var answer = new byte[1];
        // A service that refuses this app closes the pipe without sending the byte.
        if (await pipe.ReadAsync(answer, cancellation) != 1 || answer[0] != Ready) throw new ScanServiceUnavailableException(Guidance);
    }
}

public sealed class ScanServiceUnavailableException(string message, Exception? inner = null) : IOException(message, inner);
