namespace FENLAVIA.Agent.Hosting;

/// <summary>
/// Body of POST /api/disk-space/check.
/// </summary>
public class DiskSpaceCheckRequest
{
    public string VhdxPath { get; set; } = string.Empty;
    public long RequiredSizeBytes { get; set; }
}
