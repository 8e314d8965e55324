namespace FENLAVIA.Data.Models.CloneMountAudit;

/// <summary>
/// Request to reset a clone onto a new differencing VHDX.
/// </summary>
public class CloneResetRequest
{
    public Guid TaskId { get; set; }

    public CloneDescriptor Clone { get; set; } = new();

    public string? NewVhdxPath { get; set; }

    public string SourceVhdxPath { get; set; } = string.Empty;
}
