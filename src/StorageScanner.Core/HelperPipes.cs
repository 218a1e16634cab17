using System.IO.Pipes;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace StorageScanner.Core;

internal static class HelperPipes
{
    /// <summary>Refuses a pipe whose server process is not the given parent.</summary>
    internal static void VerifyServer(NamedPipeClientStream pipe, int parentId)
    {
        // Another process could have created a pipe of the same name; only the app that started
        // this helper (or called the service) may receive a catalog.
        if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var server) || server != (uint)parentId)
            throw new IOException("The pipe does not belong to the process that asked for the scan.");
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint processId);
}
