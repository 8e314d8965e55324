using System.IO;


namespace FENLAVIA.Agent.Services.LiveImport.Policy;

/// <summary>
/// Checks whether the destination drive has enough free space for a backup +
/// restore of a database of the given estimated size. We apply a 25 % safety
/// multiplier plus a fixed headroom.
/// </summary>
public sealed class DiskSpaceCheck
{
    private readonly double _safetyMultiplier;
    private readonly long _safetyHeadroomBytes;

    /// <summary>
    /// Prefer explicit constructor for testability. Defaults are a 25 %
    /// multiplier plus 1 GB headroom.
    /// </summary>
    public DiskSpaceCheck(double safetyMultiplier = 1.25, long safetyHeadroomBytes = 1024L * 1024 * 1024)
    {
        // A multiplier below 1.0 would require less space than the estimate itself.
        if (safetyMultiplier < 1.0) throw new ArgumentOutOfRangeException(nameof(safetyMultiplier));
        if (safetyHeadroomBytes < 0) throw new ArgumentOutOfRangeException(nameof(safetyHeadroomBytes));
        _safetyMultiplier = safetyMultiplier;
        _safetyHeadroomBytes = safetyHeadroomBytes;
    }

    /// <summary>
    /// Evaluate whether the destination drive has adequate free space.
    /// </summary>
    /// <param name="estimatedSourceBytes">Estimated source DB size in bytes.</param>
    /// <param name="destinationPath">
    /// Path whose drive we're going to write into (stagingRoot or the full
    /// backup-target directory — does not need to exist yet).
    /// </param>
    public DiskSpaceCheckResult Check(long estimatedSourceBytes, string destinationPath)
    {
        // Example with defaults: a 10 GB estimate needs 12.5 GB plus 1 GB, so 13.5 GB. The double
        // product is truncated, and a near-long.MaxValue estimate can overflow the cast.
        var requiredBytes = (long)(estimatedSourceBytes * _safetyMultiplier) + _safetyHeadroomBytes;
        // Only the root is used, so the destination directory need not exist. DriveInfo throws if
        // the root is not a valid drive, such as a UNC share.
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(destinationPath)) ?? destinationPath);
        // AvailableFreeSpace honours per-user quotas, so it can be less than the drive's total
        // free space.
        var availableBytes = drive.AvailableFreeSpace;
        return new DiskSpaceCheckResult(
            Sufficient: availableBytes >= requiredBytes,
            EstimatedSourceBytes: estimatedSourceBytes,
            RequiredBytes: requiredBytes,
            AvailableBytes: availableBytes,
            DestinationPath: destinationPath);
    }
}
