/*
 * Sets up the WinUI application and its version string. On construction it excludes the executable
 * from Windows Error Reporting, loads the XAML and logs the type and HRESULT of any unhandled
 * exception to a file. On launch it creates and shows the main window. BuildInfo prefers the
 * package identity's version.
 */
using System.Reflection;
using System.Runtime.InteropServices;

using Microsoft.UI.Xaml;

namespace StorageScanner.App;

public partial class App : Application
{
    private Window? _window;

    [DllImport("wer.dll", CharSet = CharSet.Unicode)]
    private static extern int WerAddExcludedApplication(string executable, [MarshalAs(UnmanagedType.Bool)] bool allUsers);

    public App()
    {
        // ThrowExceptionForHR throws only for a failing HRESULT, so a failure here stops
        // construction before InitializeComponent runs. Passing false limits the exclusion to the
        // current user.
        Marshal.ThrowExceptionForHR(WerAddExcludedApplication("StorageScanner.exe", false));
        InitializeComponent();
        UnhandledException += (_, e) =>
        {
            // Each unhandled exception overwrites the file, so only the latest survives. Only the
            // type name and HResult as eight hex digits are written, e.g. -2147024891 becomes
            // 0x80070005.
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StorageScanner");
            // Only I/O and permission failures are swallowed, so the logging cannot replace the
            // original error with its own. e.Handled is left unset.
            try
            {
                Directory.CreateDirectory(directory);
                File.WriteAllText(Path.Combine(directory, "last-error.txt"),
                    $"{e.Exception.GetType().Name}\n0x{e.Exception.HResult:X8}");
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        };
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // The field keeps the window referenced after OnLaunched returns.
        _window = new MainWindow();
        _window.Activate();
    }
}

internal static class BuildInfo
{
    // Distribution identity: the installed version when present, else the build's.
    internal static string InstalledVersion
    {
        get
        {
            try
            {
                // Only InvalidOperationException is caught, which Package.Current raises without
                // package identity. That case falls back to the assembly file version, then to
                // Unknown if the attribute is absent.
                Windows.ApplicationModel.PackageVersion version = Windows.ApplicationModel.Package.Current.Id.Version;
                // The four parts are joined by dots, e.g. 1.2.0.0.
                return $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
            }
            catch (InvalidOperationException) { }
            return typeof(BuildInfo).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version ?? "Unknown";
        }
    }
}
