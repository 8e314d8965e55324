namespace FENLAVIA.Data.Models;

/// <summary>
/// An audit entry for a shadow copy action.
/// </summary>
public class ShadowCopyAuditLog
{
    public int Id { get; set; }

    public int? ShadowCopyJobId { get; set; }

    public string Action { get; set; } = string.Empty;

    public DateTime TimestampUtc { get; set; }
}
