using System.IO.Pipes;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using StorageScanner.Core;

namespace StorageScanner.ScanService;

/// <summary>
/// Reads volume catalogs for one owner's copy of the app: only the owner's account can open the
/// control pipe, and only a process running the client executable is served. Reads metadata only.
/// </summary>
internal sealed class CatalogService : ServiceBase
{
    readonly SecurityIdentifier owner;
    readonly string client;
    readonly CancellationTokenSource stopping = new();
    Task? serving;

    public CatalogService(string owner, string client)
    {
        ServiceName = ScanServiceClient.ServiceName;
        this.owner = new(owner);
        this.client = Path.GetFullPath(client);
    }

    protected override void OnStart(string[] args)
    {
        // The first pipe instance exists before Windows reports the service running, so the app's
        // probe right after setup finds it.
        var first = CreatePipe();
        serving = ServeAsync(first);
    }

    protected override void OnStop()
    {
        stopping.Cancel();
        serving?.Wait(TimeSpan.FromSeconds(10));
    }

    NamedPipeServerStream CreatePipe()
    {
        PipeSecurity security = new();
        security.AddAccessRule(new PipeAccessRule(owner, PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(ScanServiceClient.PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
    }

    async Task ServeAsync(NamedPipeServerStream pipe)
    {
        while (true)
        {
            try { await pipe.WaitForConnectionAsync(stopping.Token); }
            catch (OperationCanceledException) { pipe.Dispose(); return; }
            var connected = pipe;
            _ = Task.Run(() => ServeOneAsync(connected));
            pipe = CreatePipe();
        }
    }

    /// <summary>One connection, one request, answered like the session helper's.</summary>
    async Task ServeOneAsync(NamedPipeServerStream pipe)
    {
        using (pipe)
        using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(stopping.Token))
        {
            try
            {
                if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle, out uint caller) || !RunsClient(caller)) return;
                await pipe.WriteAsync(new[] { ScanServiceClient.Ready }, deadline.Token);
                await pipe.FlushAsync(deadline.Token);
                var request = new byte[21];
                await pipe.ReadExactlyAsync(request, deadline.Token);
                if (!NtfsSessionProtocol.Parse(request, out char drive, out Guid transfer)) return;
                await NtfsSessionProtocol.ScanOneAsync(drive + @":\", transfer, (int)caller, NtfsCatalog.Read, deadline, null);
            }
            // A failed request ends only its own connection; the app then falls back to another
            // scan method.
            catch (Exception) { }
        }
    }

    /// <summary>The process's full image path is the client's (compared case-insensitively).</summary>
    bool RunsClient(uint processId)
    {
        IntPtr process = OpenProcess(QueryLimitedInformation, false, processId);
        if (process == IntPtr.Zero) return false;
        try
        {
            var name = new char[32768];
            int length = name.Length;
            return QueryFullProcessImageNameW(process, 0, name, ref length)
                && string.Equals(new string(name, 0, length), client, StringComparison.OrdinalIgnoreCase);
        }
        finally { CloseHandle(process); }
    }

    const uint QueryLimitedInformation = 0x1000;

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern IntPtr OpenProcess(uint access, bool inherit, uint processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool QueryFullProcessImageNameW(IntPtr process, uint flags, [Out] char[] name, ref int length);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CloseHandle(IntPtr handle);
}
