using System.ComponentModel.DataAnnotations;

namespace FENLAVIA.Data.Models;

/// <summary>
/// A SQL login cached for one instance reached through an agent.
/// </summary>
public class AgentSqlCredential
{
    public int Id { get; set; }

    public int AgentId { get; set; }

    public Agent? Agent { get; set; }

    [MaxLength(255)]
    public string Host { get; set; } = string.Empty;

    public int? Port { get; set; }

    [MaxLength(128)]
    public string? InstanceName { get; set; }
}
