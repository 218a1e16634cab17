using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using static StorageScanner.Core.NtfsCatalog;

namespace StorageScanner.Core;

/// <summary>
/// The catalog on the transfer pipe: a magic with the format version, the counts, the records and
/// the same magic again at the end, so a stream cut short is refused instead of read as a smaller
/// drive.
/// </summary>
internal static class NtfsCatalogProtocol
{
    const uint Magic = 0x3143544E; // "NTC1": version 1
    // NTFS allows 1024 names per file and 255 characters per name.
    const int MaxNames = 1024;

    internal static void Write(Stream stream, Catalog catalog, CancellationToken cancellation)
    {
        // The buffer is flushed, not disposed, because disposing it would close the pipe.
        var buffered = new BufferedStream(stream, 1 << 16);
        using var writer = new BinaryWriter(buffered, Encoding.Unicode, leaveOpen: true);
        writer.Write(Magic); writer.Write(catalog.VolumeSerial); writer.Write(catalog.OrphanExtensions);
        writer.Write(catalog.Records.Count);
        for (var i = 0; i < catalog.Records.Count; i++)
        {
            if (i % 4096 == 0) cancellation.ThrowIfCancellationRequested();
            var record = catalog.Records[i];
            writer.Write(record.Reference); writer.Write((byte)((record.Folder ? 1 : 0) | (record.MetadataIncomplete ? 2 : 0)));
            writer.Write(record.Attributes); writer.Write(record.Modified); writer.Write(record.Logical); writer.Write(record.Allocated); writer.Write(record.ReparseTag);
            writer.Write((ushort)record.Names.Count);
            foreach (var name in record.Names)
            {
                // Names go as raw UTF-16 so unpaired surrogates survive.
                writer.Write(name.Parent); writer.Write((byte)name.Value.Length); writer.Write(MemoryMarshal.AsBytes(name.Value.AsSpan()));
            }
        }
        writer.Write(catalog.Changes?.Count ?? -1);
        foreach (var change in catalog.Changes ?? []) { writer.Write(change.Reference); writer.Write(change.Parent); }
        writer.Write(catalog.Invalid.Count);
        foreach (var index in catalog.Invalid) writer.Write(index);
        writer.Write(Magic);
        writer.Flush();
    }

    internal static Catalog Read(Stream stream, CancellationToken cancellation)
    {
        using var reader = new BinaryReader(new BufferedStream(stream, 1 << 16), Encoding.Unicode, leaveOpen: true);
        if (reader.ReadUInt32() != Magic) throw new IOException("Unrecognised catalog format.");
        Catalog catalog = new() { VolumeSerial = reader.ReadUInt64(), OrphanExtensions = reader.ReadInt64() };
        var count = Count(reader);
        for (var i = 0; i < count; i++)
        {
            if (i % 4096 == 0) cancellation.ThrowIfCancellationRequested();
            var reference = reader.ReadUInt64(); var flags = reader.ReadByte();
            Record record = new() { Reference = reference, Folder = (flags & 1) != 0, MetadataIncomplete = (flags & 2) != 0, Attributes = reader.ReadUInt32(), Modified = reader.ReadInt64(), Logical = reader.ReadInt64(), Allocated = reader.ReadInt64(), ReparseTag = reader.ReadUInt32() };
            var nameCount = reader.ReadUInt16();
            if (nameCount > MaxNames) throw new IOException("Invalid catalog record.");
            for (var n = 0; n < nameCount; n++)
            {
                var parent = reader.ReadUInt64();
                var length = reader.ReadByte() * 2;
                var bytes = reader.ReadBytes(length);
                if (bytes.Length != length) throw new EndOfStreamException();
                record.Names.Add(new(parent, new string(MemoryMarshal.Cast<byte, char>(bytes))));
            }
            catalog.Records.Add(record);
        }
        var changeCount = reader.ReadInt32();
        if (changeCount < -1) throw new IOException("Invalid catalog change count.");
        if (changeCount >= 0) catalog.Changes = [];
        for (var i = 0; i < changeCount; i++) catalog.Changes!.Add(new(reader.ReadUInt64(), reader.ReadUInt64()));
        var invalidCount = Count(reader);
        for (var i = 0; i < invalidCount; i++) catalog.Invalid.Add(reader.ReadUInt64());
        if (reader.ReadUInt32() != Magic) throw new IOException("The catalog ended unexpectedly.");
        return catalog;
    }

    static int Count(BinaryReader reader)
    {
        var count = reader.ReadInt32();
        return count >= 0 ? count : throw new IOException("Invalid catalog count.");
    }

    /// <summary>
    /// The app's side of one scan request: opens a transfer pipe, sends the request for the drive
    /// on the control stream (NtfsSessionProtocol.Write), waits for the helper or service to connect
    /// to the transfer pipe and reads the catalog from it.
    /// </summary>
    internal static async Task<Catalog> ReceiveAsync(Stream control, char drive, CancellationToken cancellation)
    {
        var transfer = Guid.NewGuid();
        // Default pipe security lets the elevated helper (administrators) and the service
        // (LocalSystem) connect; FirstPipeInstance refuses a name another process created first.
        using NamedPipeServerStream data = new(NtfsSessionProtocol.DataPipe(transfer), PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance);
        NtfsSessionProtocol.Write(control, drive, transfer);
        using (var connect = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
        {
            connect.CancelAfter(TimeSpan.FromSeconds(30));
            try { await data.WaitForConnectionAsync(connect.Token); }
            catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { throw new TimeoutException("The scan helper did not connect to the transfer pipe."); }
        }
        // Cancelling closes the pipe under the read; the helper sees its reader go and stops.
        using var close = cancellation.Register(data.Dispose);
        try { return await Task.Run(() => Read(data, cancellation), CancellationToken.None); }
        catch (Exception exception) when ((exception is IOException or ObjectDisposedException) && cancellation.IsCancellationRequested) { throw new OperationCanceledException(cancellation); }
    }
}
