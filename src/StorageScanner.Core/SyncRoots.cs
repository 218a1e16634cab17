/*
 * Caches the folders of cloud sync roots, taken from the Windows sync-root manager and OneDrive
 * environment variables. Refresh swaps in a new array with a volatile write. Contains checks a
 * path against that cached array.
 */
using Windows.Storage.Provider;

namespace StorageScanner.Core;

internal static class SyncRoots
{
    private static bool _available;
    private static string[] _paths = Array.Empty<string>();

    internal static bool Available => Volatile.Read(ref _available);

    internal static bool HasPaths => Volatile.Read(ref _paths).Length != 0;

    internal static void Refresh()
    {
        try
        {
            var roots = StorageProviderSyncRootManager.GetCurrentSyncRoots().Select(root => root.Path.Path);
            var environment = new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" }
                .Select(Environment.GetEnvironmentVariable);
            string[] paths = roots.Concat(environment).Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(path => path!.TrimEnd('\\')).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            Volatile.Write(ref _paths, paths);
            Volatile.Write(ref _available, true);
        }
        catch (Exception e) when (e is System.Runtime.InteropServices.COMException or UnauthorizedAccessException or IOException) { Volatile.Write(ref _available, false); }
    }

    internal static bool Contains(string path, bool includeParent = false) => Matches(Volatile.Read(ref _paths), path, includeParent);

    /// <summary>
    /// With includeParent, a path that contains a root also matches: for example, C:\Users\x
    /// matches the root C:\Users\x\OneDrive.
    /// </summary>
    internal static bool Matches(IEnumerable<string> roots, string path, bool includeParent) =>
        roots.Any(root => LocalPaths.Contains(root, path) || (includeParent && LocalPaths.Contains(path, root)));
}
