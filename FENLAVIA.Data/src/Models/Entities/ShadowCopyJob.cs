using System.ComponentModel.DataAnnotations;

namespace FENLAVIA.Data.Models;

/// <summary>
/// One shadow copy run of a database, one-off or started by a schedule.
/// </summary>
public class ShadowCopyJob
{
    public int Id { get; set; }

    public int AgentId { get; set; }

    public Agent? Agent { get; set; }

    /// <summary>
    /// NULL for one-off jobs.
    /// </summary>
    public int? ShadowCopyScheduleId { get; set; }

    public ShadowCopySchedule? Schedule { get; set; }

    [MaxLength(50)]
    public string Status { get; set; } = string.Empty;

    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;

    public string SourceServer { get; set; } = string.Empty;

    public string DatabaseName { get; set; } = string.Empty;

    /// <summary>
    /// One of <see cref="ShadowCopyCredentialTypes"/>.
    /// </summary>
    public string CredentialType { get; set; } = string.Empty;

    public string? SqlUsername { get; set; }

    public string? SqlPasswordEncrypted { get; set; }

    public string? WindowsDomain { get; set; }

    public string? WindowsUsernameEncrypted { get; set; }

    public string? WindowsPasswordEncrypted { get; set; }

    public string? OutputImagePath { get; set; }

    public string? OutputImagePrefix { get; set; }

    public int RetentionDays { get; set; }

    public DateTime? StartedUtc { get; set; }

    public DateTime? CompletedUtc { get; set; }

    /// <summary>
    /// Full path of the image the run produced.
    /// </summary>
    public string? OutputImageFile { get; set; }

    public string? ErrorMessage { get; set; }
}
