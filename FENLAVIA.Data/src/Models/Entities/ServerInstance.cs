/*
 * A database server instance tied to its agent only through AgentId, with no navigation property,
 * plus server name, optional port, database type, edition, connection string template and
 * properties.
 */
using System.ComponentModel.DataAnnotations;

namespace FENLAVIA.Data.Models;

/// <summary>
/// A database server instance reached through an agent.
/// </summary>
public class ServerInstance
{
    public int Id { get; set; }

    [MaxLength(255)]
    public string ServerName { get; set; } = string.Empty;

    public int AgentId { get; set; }

    /// <summary>
    /// Nullable, so an instance can be stored without an explicit port.
    /// </summary>
    public int? Port { get; set; }

    public DatabaseType DatabaseType { get; set; }

    public string? Edition { get; set; }

    public string? ConnectionStringTemplate { get; set; }

    public string? InstanceProperties { get; set; }
}
