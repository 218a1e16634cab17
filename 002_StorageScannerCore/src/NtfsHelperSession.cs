using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Principal;

namespace StorageScanner.Core;

/// <summary>
/// Runs an elevated scan helper and owns its control pipe and process; a test launcher can replace
/// the elevated start.
/// </summary>
internal sealed class NtfsHelperSession(Func<string, string, Process>? fixtureLauncher = null) : IDisposable
{
    readonly Func<string, string, Process> launch = fixtureLauncher ?? Launch;

    static Process Launch(string path, string pipe)
    {
        // The "runas" verb only works with shell execution, which is why UseShellExecute is on; it
        // raises the elevation prompt.
        ProcessStartInfo start = new(path) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
        // The helper gets the pipe name and this process's id so it can identify and check the
        // process that started it.
        start.ArgumentList.Add("--session"); start.ArgumentList.Add(pipe); start.ArgumentList.Add("--parent"); start.ArgumentList.Add(Environment.ProcessId.ToString());
        return Process.Start(start) ?? throw new IOException("Windows could not start the scan helper.");
    }
    NamedPipeServerStream? control;
    Process? helper;
    string? executable;
    bool launchAttempted;
    bool permissionDeclined;
    readonly SemaphoreSlim serial = new(1, 1);
    readonly CancellationTokenSource lifetime = new();

    void Reset()
    { control?.Dispose(); control = null; helper?.Dispose(); helper = null; executable = null; }
    public void Dispose()
    {
        // Cancel before Reset so pending work sees cancellation before the pipe and process are
        // disposed under it.
        lifetime.Cancel();
        Reset();
    }
}
