using System.ComponentModel.DataAnnotations;

namespace FENLAVIA.Data.Models;

/// <summary>
/// A SQL Server instance found by an agent's discovery (runtime cache).
/// </summary>
public class DiscoveredSqlServerInstance
{
    public int Id { get; set; }

    public int AgentId { get; set; }

    public Agent? Agent { get; set; }

    [MaxLength(255)]
    public string Host { get; set; } = string.Empty;

    public int Port { get; set; }

    [MaxLength(128)]
    public string? InstanceName { get; set; }

    public byte[] RowVersion { get; set; } = Array.Empty<byte>();
}
