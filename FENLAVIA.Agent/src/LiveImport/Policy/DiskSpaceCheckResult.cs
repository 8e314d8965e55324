namespace FENLAVIA.Agent.Services.LiveImport.Policy;

/// <summary>
/// Result of the disk-space pre-flight check. It reports whether the
/// staging directory has enough room for an incoming <c>.bak</c>, given
/// the estimated size of the source database, the space required and the
/// space available at the destination path.
/// </summary>
public sealed record DiskSpaceCheckResult(
    bool Sufficient,
    long EstimatedSourceBytes,
    long RequiredBytes,
    long AvailableBytes,
    string DestinationPath);
