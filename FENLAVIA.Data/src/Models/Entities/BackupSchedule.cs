namespace FENLAVIA.Data.Models;

/// <summary>
/// A recurring backup schedule of an agent.
/// </summary>
public class BackupSchedule
{
    public int Id { get; set; }

    public int AgentId { get; set; }

    public bool IsEnabled { get; set; }

    public DateTime? NextRunAtUtc { get; set; }
}
