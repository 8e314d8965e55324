namespace FENLAVIA.Data.Models;

/// <summary>
/// A recurring shadow copy schedule of an agent.
/// </summary>
public class ShadowCopySchedule
{
    public int Id { get; set; }

    public int AgentId { get; set; }

    public Agent? Agent { get; set; }

    public bool IsActive { get; set; }

    public DateTime? NextRunUtc { get; set; }

    public ICollection<ShadowCopyJob> Jobs { get; set; } = new List<ShadowCopyJob>();
}
