/*
 * Checks that scan paths are local drive folders not reached through a filesystem link. Validate
 * normalizes the user's choice before a scan. ValidateTraversal checks each folder again during
 * path-based listing. Contains tests containment case-insensitively, on backslash boundaries.
 */
namespace StorageScanner.Core;

public static class LocalPaths
{
    internal static void ValidateTraversal(string full, string scanRoot)
    {
        // Example: root C:\Data contains C:\Data\x but not C:\Database, because the prefix match
        // needs a trailing backslash.
        if (!Contains(scanRoot, full)) throw new ArgumentException("Folder escaped the selected scan root.");
        // Walks from the folder up to the drive root, where GetDirectoryName returns null. Cloud
        // reparse tags are allowed at any level.
        for (string? component = full; component is not null; component = Path.GetDirectoryName(component))
        {
            var attributes = File.GetAttributes(component);
            if ((attributes & FileAttributes.ReparsePoint) is not 0 && !NativeFiles.IsCloudTag(NativeFiles.ReadReparseTag(component)))
                throw new IOException("Folder is behind a filesystem link. Its target was not read.");
            // Only the folder itself must still be a directory; its ancestors are checked only for
            // reparse points.
            if (component == full && (attributes & FileAttributes.Directory) == 0) throw new DirectoryNotFoundException("The folder changed during scan.");
        }
    }

    public static string Validate(string path)
    {
        var value = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        // Trimming turns C:\ into C:, so the separator is added back to keep it the drive root.
        if (value.Length == 2 && value[1] == ':') value += Path.DirectorySeparatorChar;
        // Rejects UNC and device paths, and anything without a drive letter and a colon.
        if (value.StartsWith(@"\\", StringComparison.Ordinal) || value.Length < 3 || value[1] != ':')
            throw new ArgumentException("Choose a local drive or folder. Network and device paths are not supported.");
        var drive = new DriveInfo(Path.GetPathRoot(value)!);
        // Only ready fixed or removable drives pass.
        if (!drive.IsReady || drive.DriveType is not (DriveType.Fixed or DriveType.Removable)) throw new IOException("This local drive is not available.");
        for (string? component = value; component is not null; component = Path.GetDirectoryName(component))
            if ((File.GetAttributes(component) & FileAttributes.ReparsePoint) is not 0 && !NativeFiles.IsCloudTag(NativeFiles.ReadReparseTag(component)))
                throw new IOException("Choose a folder outside filesystem-link targets.");
        if (!Directory.Exists(value)) throw new DirectoryNotFoundException("The selected folder no longer exists.");
        return value;
    }

    public static bool Contains(string parent, string path) =>
        string.Equals(parent.TrimEnd('\\'), path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) || path.StartsWith(parent.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
}
