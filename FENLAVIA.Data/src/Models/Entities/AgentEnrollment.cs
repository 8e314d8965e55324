using System.ComponentModel.DataAnnotations;

namespace FENLAVIA.Data.Models;

/// <summary>
/// A bootstrap token issued for an agent, stored as a hash; UsedAtUtc is NULL until used.
/// </summary>
public class AgentEnrollment
{
    public int Id { get; set; }

    public int AgentId { get; set; }

    public Agent? Agent { get; set; }

    [MaxLength(128)]
    public string TokenHash { get; set; } = string.Empty;

    public DateTime? UsedAtUtc { get; set; }
}
