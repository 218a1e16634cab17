using System.IO.Pipes;
using System.Security.Principal;
using StorageScanner.Core;

// The elevated scan helper: started by the app as --session <pipe> --parent <pid>, it serves the
// app's scan requests on that pipe until the app goes away.
if (args is not ["--session", var session, "--parent", var parentText] || !NtfsSessionProtocol.IsSessionPipe(session) || !int.TryParse(parentText, out var parentId))
    return 2;
using NamedPipeClientStream control = new(".", session, PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
try
{
    await control.ConnectAsync(15000);
    HelperPipes.VerifyServer(control, parentId);
}
catch (Exception exception) when (exception is IOException or TimeoutException) { return 1; }
var request = new byte[21];
while (true)
{
    try { await control.ReadExactlyAsync(request); }
    catch (IOException) { return 0; }
    if (!NtfsSessionProtocol.Parse(request, out var drive, out var transfer)) return 3;
    using var deadline = new CancellationTokenSource(TimeSpan.FromMinutes(30));
    // A failed request ends only itself; the app sees its transfer pipe close and falls back.
    try { await NtfsSessionProtocol.ScanOneAsync(drive + @":\", transfer, parentId, NtfsCatalog.Read, deadline, null); }
    catch (Exception) { }
}
