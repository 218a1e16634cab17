/*
 * Defines the helper side of one scan and the fixed 21-byte request the parent sends: a 4-byte
 * marker, an uppercase drive letter and a transfer id that names a separate data pipe.
 * ScanOneAsync connects to that data pipe, checks the server, reads the catalog if the drive is
 * supported and writes it back, while MonitorAsync watches for the other end closing. Cancelling
 * the shared deadline source disposes the pipe and ends the monitor.
 */
using static StorageScanner.Core.NtfsCatalog;
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Security.Principal;

namespace StorageScanner.Core;

internal static class NtfsSessionProtocol
{
    const int Magic = unchecked((int)0x3153484E);
    internal static string DataPipe(Guid id) => "StorageScanner.Transfer." + id.ToString("N");
    /// <summary>
    /// The 23-character prefix is skipped, and the rest must be a 32-digit GUID without separators.
    /// </summary>
    internal static bool IsSessionPipe(string value) => value.StartsWith("StorageScanner.Session.", StringComparison.Ordinal) && Guid.TryParseExact(value[23..], "N", out _);
    internal static void Write(Stream stream, char drive, Guid transfer)
    {
        Span<byte> request = stackalloc byte[21]; BinaryPrimitives.WriteInt32LittleEndian(request, Magic); request[4] = (byte)drive; transfer.TryWriteBytes(request[5..]);
        stream.Write(request); stream.Flush();
    }
    internal static bool Parse(ReadOnlySpan<byte> bytes, out char drive, out Guid transfer)
    {
        drive = default; transfer = default;
        // Only the drive letters A to Z (bytes 65 to 90) are accepted.
        if (bytes.Length != 21 || BinaryPrimitives.ReadInt32LittleEndian(bytes) != Magic || bytes[4] is < 65 or > 90) return false;
        // An all-zero transfer id is rejected even when the rest is well formed.
        drive = (char)bytes[4]; transfer = new(bytes[5..]); return transfer != Guid.Empty;
    }
    internal static async Task ScanOneAsync(string root, Guid transfer, int parentId, Func<string, CancellationToken, Catalog> read, CancellationTokenSource deadline, Func<string, bool>? fixtureSupports)
    {
        using NamedPipeClientStream data = new(".", DataPipe(transfer), PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
        await data.ConnectAsync(15000, deadline.Token); HelperPipes.VerifyServer(data, parentId);
        using var closeData = deadline.Token.Register(data.Dispose);
        // For an unsupported drive nothing is written; disposing the pipe closes it.
        if (!(fixtureSupports ?? FastNtfsScanner.Supports)(root)) return;
        var disconnected = MonitorAsync(data, deadline);
        try {
            var catalog = read(root, deadline.Token);
            NtfsCatalogProtocol.Write(data, catalog, deadline.Token);
            // After writing, the helper waits until the parent closes the pipe or the deadline
            // fires.
            await disconnected;
        }
        finally { deadline.Cancel(); await disconnected; }
    }
    static async Task MonitorAsync(Stream data, CancellationTokenSource deadline)
    {
        // The one-byte read ends when a byte arrives, the pipe closes, or the deadline disposes
        // it; any of these cancels the deadline.
        try { await data.ReadExactlyAsync(new byte[1], deadline.Token); }
        catch (Exception exception) when (exception is IOException or OperationCanceledException or ObjectDisposedException) { }
        finally { deadline.Cancel(); }
    }
}
