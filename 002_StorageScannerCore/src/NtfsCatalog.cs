namespace StorageScanner.Core;

// STUB (skeleton): filled by the Fast NTFS scan issue.
internal sealed class NtfsCatalog
{
    internal static ushort U16(ReadOnlySpan<byte> data, int offset) => throw new NotImplementedException();
    internal static uint U32(ReadOnlySpan<byte> data, int offset) => throw new NotImplementedException();
    internal static ulong U64(ReadOnlySpan<byte> data, int offset) => throw new NotImplementedException();
    internal static long I64(ReadOnlySpan<byte> data, int offset) => throw new NotImplementedException();
    internal static List<Run> DecodeRuns(ReadOnlySpan<byte> attribute, long totalClusters) => throw new NotImplementedException();

    /// <summary>Reads the whole file table of the volume whose root is given.</summary>
    internal static Catalog Read(string root, CancellationToken cancellation) => throw new NotImplementedException();

    internal readonly record struct Run(long Vcn, long Clusters, long Lcn);

    internal sealed class Record
    {
        internal ulong Reference;
        internal ulong Base;
        internal uint ReparseTag;
        internal bool MetadataIncomplete;
        internal List<byte[]>? NonresidentMetadata;
        internal List<ulong>? RequiredExtensions;
    }

    internal sealed class Catalog
    {
    }
}

internal static class NtfsCatalogProtocol
{
    internal static void Write(Stream stream, NtfsCatalog.Catalog catalog, CancellationToken cancellation) => throw new NotImplementedException();
    internal static NtfsCatalog.Catalog Read(Stream stream, CancellationToken cancellation) => throw new NotImplementedException();

    /// <summary>
    /// The app's side of one scan request: opens a transfer pipe, sends the request for the drive
    /// on the control stream (NtfsSessionProtocol.Write), waits for the helper or service to connect
    /// to the transfer pipe and reads the catalog from it.
    /// </summary>
    internal static Task<NtfsCatalog.Catalog> ReceiveAsync(Stream control, char drive, CancellationToken cancellation) => throw new NotImplementedException();
}

internal static class HelperPipes
{
    /// <summary>Refuses a pipe whose server process is not the given parent.</summary>
    internal static void VerifyServer(System.IO.Pipes.NamedPipeClientStream pipe, int parentId) => throw new NotImplementedException();
}
