using System.ComponentModel.DataAnnotations;

namespace FENLAVIA.Data.Models;

/// <summary>
/// A job queued for an agent.
/// </summary>
public class AgentJob
{
    public int Id { get; set; }

    public int AgentId { get; set; }

    public Agent? Agent { get; set; }

    [MaxLength(50)]
    public string Status { get; set; } = string.Empty;
}
