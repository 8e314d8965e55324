namespace FENLAVIA.Data.Models.CloneMountAudit;

/// <summary>
/// What the audit did for one clone.
/// </summary>
public class CloneMountActionResult
{
    public Guid CloneId { get; set; }

    public string CloneName { get; set; } = string.Empty;

    public string? SqlInstance { get; set; }

    /// <summary>
    /// Null when nothing failed for this clone; the flags below record which steps ran.
    /// </summary>
    public string? Error { get; set; }

    /// <summary>
    /// Before and after states show whether the audit changed the mount.
    /// </summary>
    public bool WasMountedBefore { get; set; }

    public bool IsMountedAfter { get; set; }

    public bool DatabaseDetached { get; set; }

    public bool DatabaseAttached { get; set; }

    public bool VhdxMounted { get; set; }
}
