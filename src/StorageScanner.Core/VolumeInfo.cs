namespace StorageScanner.Core;

public sealed class VolumeInfo
{
    public required string Root { get; init; }
    public required string Label { get; init; }
    public DriveType Type { get; init; }
    public required string Format { get; init; }
    public long Capacity { get; init; }
    public long Free { get; init; }
    public long Used => Capacity - Free;
    public string DisplayName => $"{(string.IsNullOrWhiteSpace(Label) ? "Local Disk" : Label)} ({Root[..2]})";

    /// <summary>Ready fixed and removable drives; a drive that goes away while it is read is left out.</summary>
    public static IReadOnlyList<VolumeInfo> GetLocalVolumes()
    {
        var volumes = new List<VolumeInfo>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                if (!drive.IsReady || drive.DriveType is not (DriveType.Fixed or DriveType.Removable)) continue;
                volumes.Add(new() { Root = drive.RootDirectory.FullName, Label = drive.VolumeLabel, Type = drive.DriveType, Format = drive.DriveFormat, Capacity = drive.TotalSize, Free = drive.TotalFreeSpace });
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return volumes;
    }
}

/// <summary>
/// Windows' used figure for a drive against the bytes a scan measured in files. The chart spans
/// the larger of the two: the measured share plus the not-mapped share fill it.
/// </summary>
public sealed record DriveUsage(long UsedBytes, long MeasuredBytes)
{
    public long ChartBytes => Math.Max(UsedBytes, MeasuredBytes);
    public long NotMappedBytes => Math.Max(0, UsedBytes - MeasuredBytes);
    public long ExcessBytes => Math.Max(0, MeasuredBytes - UsedBytes);
}
