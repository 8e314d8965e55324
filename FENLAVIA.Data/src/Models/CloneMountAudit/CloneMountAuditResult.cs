namespace FENLAVIA.Data.Models.CloneMountAudit;

/// <summary>
/// Result of a clone mount audit.
/// </summary>
public class CloneMountAuditResult
{
    public Guid TaskId { get; set; }

    public DateTime CompletedAtUtc { get; set; }

    public List<CloneMountActionResult> Results { get; set; } = new();

    public List<string> Errors { get; set; } = new();
}
