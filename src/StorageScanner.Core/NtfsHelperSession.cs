/*
 * Starts an elevated helper process when it is first needed and reads drive catalogs from it over
 * a named pipe. ReadAsync admits one caller at a time, calls StartAsync when the pipe is
 * disconnected, the process has exited or a different executable path is requested, then passes
 * the connected pipe to NtfsCatalogProtocol.ReceiveAsync. StartAsync creates a server pipe with a
 * random name, launches the helper with that name and this process's id, and waits up to 30
 * seconds for it to connect. Reset drops the pipe and process handles, and Dispose cancels pending
 * reads through the lifetime token.
 */
using System.Diagnostics;
using System.IO.Pipes;

namespace StorageScanner.Core;

internal sealed class NtfsHelperSession(Func<string, string, Process>? fixtureLauncher = null) : IDisposable
{
    /// <summary>
    /// When no launcher is supplied, Launch is used; either way the delegate receives the
    /// executable path and the pipe name.
    /// </summary>
    readonly Func<string, string, Process> launch = fixtureLauncher ?? Launch;

    static Process Launch(string path, string pipe)
    {
        // The runas verb needs UseShellExecute, and together they raise the elevation prompt for
        // the helper.
        ProcessStartInfo start = new(path) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
        // The helper is told which pipe to connect to and this process's id.
        start.ArgumentList.Add("--session"); start.ArgumentList.Add(pipe); start.ArgumentList.Add("--parent"); start.ArgumentList.Add(Environment.ProcessId.ToString());
        return Process.Start(start) ?? throw new IOException("Windows could not start the scan helper.");
    }
    NamedPipeServerStream? control;
    Process? helper;
    string? executable;
    bool launchAttempted;
    bool permissionDeclined;
    /// <summary>
    /// Only one request may use the single control pipe at a time.
    /// </summary>
    readonly SemaphoreSlim serial = new(1, 1);
    readonly CancellationTokenSource lifetime = new();

    internal bool PermissionDeclined => permissionDeclined;

    /// <summary>
    /// Reads the drive's catalog through the helper, starting it on first use; requests go one at
    /// a time over the control pipe.
    /// </summary>
    internal async Task<NtfsCatalog.Catalog> ReadAsync(string path, char drive, CancellationToken cancellation)
    {
        // Either the caller's token or Dispose can end the semaphore wait and the read.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, lifetime.Token);
        await serial.WaitAsync(linked.Token);
        try
        {
            // StartAsync refuses a second launch, so once a helper has been started, any need to
            // restart ends in a ScanHostException.
            if (control is not { IsConnected: true } || helper is not { HasExited: false } || executable != path) await StartAsync(path, linked.Token);
            return await NtfsCatalogProtocol.ReceiveAsync(control!, drive, linked.Token);
        }
        catch (Exception exception) when (exception is not (ScanHostException or OperationCanceledException))
        {
            // A helper that failed once is not trusted with the next request.
            Reset();
            // If the caller cancelled, cancellation is raised rather than a wrapped failure.
            cancellation.ThrowIfCancellationRequested();
            throw new ScanHostException("The scan helper did not answer: " + exception.Message, exception);
        }
        finally { serial.Release(); }
    }

    async Task StartAsync(string path, CancellationToken cancellation)
    {
        // The helper is launched once per session, so the elevation prompt is not raised again for
        // a declined prompt or a helper that went away.
        if (permissionDeclined) throw new ScanHostException("Administrator permission for fast scanning was declined.");
        if (launchAttempted) throw new ScanHostException("The scan helper is no longer running.");
        // The flag is set before launching, so a declined or failed launch also uses up the single
        // attempt.
        launchAttempted = true;
        Reset();
        // FirstPipeInstance makes creation fail if a pipe with this name already exists.
        var pipe = "StorageScanner.Session." + Guid.NewGuid().ToString("N");
        control = new(pipe, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance);
        try { helper = launch(path, pipe); }
        catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            // Error 1223 is taken to mean the prompt was declined; the flag makes later reads fail
            // at once without prompting again.
            permissionDeclined = true;
            Reset();
            throw new ScanHostException("Administrator permission for fast scanning was declined.", exception);
        }
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        wait.CancelAfter(TimeSpan.FromSeconds(30));
        try { await control.WaitForConnectionAsync(wait.Token); }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { throw new TimeoutException("The scan helper did not connect."); }
        // Recorded only after the helper connects, so a failed start leaves it null.
        executable = path;
    }

    void Reset()
    { control?.Dispose(); control = null; helper?.Dispose(); helper = null; executable = null; }
    public void Dispose()
    {
        // Cancelling wakes reads waiting on the semaphore or the pipe before Reset disposes the
        // handles.
        lifetime.Cancel();
        Reset();
    }
}
