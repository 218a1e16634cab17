using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using StorageScanner.Core;

namespace StorageScanner.ScanService;

/// <summary>One command line: --install or --service with owner and client, or --remove.</summary>
internal sealed record ServiceCommand(string Action, string? Owner = null, string? Client = null);

internal static class Program
{
    static readonly TimeSpan StatusWait = TimeSpan.FromSeconds(30);

    static int Main(string[] args) => Run(args);

    internal static ServiceCommand? Parse(string[] args) => args switch
    {
        ["--remove"] => new("--remove"),
        // The owner and client go into the service's own command line, so quotes are refused.
        [var action and ("--install" or "--service"), "--owner", var owner, "--client", var client]
            when owner.Length > 0 && client.Length > 0 && !owner.Contains('"') && !client.Contains('"') => new(action, owner, client),
        _ => null,
    };

    internal static int Run(string[] args)
    {
        var command = Parse(args);
        if (command is null)
        {
            Console.Error.WriteLine("Usage: --install --owner <SID> --client <app path> | --remove");
            return 2;
        }
        try
        {
            switch (command.Action)
            {
                case "--install": Install(new SecurityIdentifier(command.Owner!).Value, Path.GetFullPath(command.Client!)); break;
                case "--remove": Remove(); break;
                default: ServiceBase.Run(new CatalogService(command.Owner!, command.Client!)); break;
            }
            return 0;
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or ArgumentException or IOException or System.ServiceProcess.TimeoutException)
        {
            Console.Error.WriteLine(exception.Message);
            return 1;
        }
    }

    /// <summary>
    /// Registers the service (or updates it, which is how the app repairs access) to start with
    /// Windows as LocalSystem, then restarts it so it serves the given owner and client.
    /// </summary>
    static void Install(string owner, string client)
    {
        string commandLine = $"\"{Environment.ProcessPath}\" --service --owner {owner} --client \"{client}\"";
        IntPtr manager = Check(OpenSCManagerW(null, null, ManagerCreateService));
        try
        {
            IntPtr service = CreateServiceW(manager, ScanServiceClient.ServiceName, DisplayName, ServiceAllAccess, OwnProcess, AutoStart, ErrorNormal, commandLine, null, IntPtr.Zero, null, null, null);
            if (service == IntPtr.Zero && Marshal.GetLastWin32Error() == ErrorServiceExists)
            {
                service = Check(OpenServiceW(manager, ScanServiceClient.ServiceName, ServiceAllAccess));
                if (!ChangeServiceConfigW(service, OwnProcess, AutoStart, ErrorNormal, commandLine, null, IntPtr.Zero, null, null, null, DisplayName))
                {
                    var error = new Win32Exception();
                    CloseServiceHandle(service);
                    throw error;
                }
            }
            CloseServiceHandle(Check(service));
        }
        finally { CloseServiceHandle(manager); }
        using ServiceController controller = new(ScanServiceClient.ServiceName);
        StopIfRunning(controller);
        controller.Start();
        controller.WaitForStatus(ServiceControllerStatus.Running, StatusWait);
    }

    /// <summary>Stops and deletes the service; nothing to remove counts as done.</summary>
    static void Remove()
    {
        IntPtr manager = Check(OpenSCManagerW(null, null, ManagerConnect));
        try
        {
            IntPtr service = OpenServiceW(manager, ScanServiceClient.ServiceName, Delete);
            if (service == IntPtr.Zero && Marshal.GetLastWin32Error() == ErrorServiceDoesNotExist) return;
            Check(service);
            try
            {
                using (ServiceController controller = new(ScanServiceClient.ServiceName)) StopIfRunning(controller);
                if (!DeleteService(service)) throw new Win32Exception();
            }
            finally { CloseServiceHandle(service); }
        }
        finally { CloseServiceHandle(manager); }
    }

    static void StopIfRunning(ServiceController controller)
    {
        if (controller.Status == ServiceControllerStatus.Stopped) return;
        if (controller.Status != ServiceControllerStatus.StopPending) controller.Stop();
        controller.WaitForStatus(ServiceControllerStatus.Stopped, StatusWait);
    }

    static IntPtr Check(IntPtr handle) => handle != IntPtr.Zero ? handle : throw new Win32Exception();

    const string DisplayName = "Storage Scanner scan service";
    const uint ManagerConnect = 0x0001, ManagerCreateService = 0x0002 | ManagerConnect;
    const uint ServiceAllAccess = 0xF01FF, Delete = 0x10000;
    const uint OwnProcess = 0x10, AutoStart = 2, ErrorNormal = 1;
    const int ErrorServiceDoesNotExist = 1060, ErrorServiceExists = 1073;

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr OpenSCManagerW(string? machine, string? database, uint access);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr OpenServiceW(IntPtr manager, string name, uint access);

    // A null account is LocalSystem.
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr CreateServiceW(IntPtr manager, string name, string displayName, uint access, uint type, uint start, uint errorControl,
        string binaryPath, string? loadOrderGroup, IntPtr tagId, string? dependencies, string? account, string? password);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool ChangeServiceConfigW(IntPtr service, uint type, uint start, uint errorControl, string binaryPath, string? loadOrderGroup,
        IntPtr tagId, string? dependencies, string? account, string? password, string displayName);

    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool DeleteService(IntPtr service);

    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool CloseServiceHandle(IntPtr handle);
}
