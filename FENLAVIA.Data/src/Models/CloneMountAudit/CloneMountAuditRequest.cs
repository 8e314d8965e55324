namespace FENLAVIA.Data.Models.CloneMountAudit;

/// <summary>
/// Request to audit the mount state of a set of clones.
/// </summary>
public class CloneMountAuditRequest
{
    public Guid TaskId { get; set; }

    public List<CloneDescriptor> Clones { get; set; } = new();

    public bool ForceRemount { get; set; }
}
