/*
 * Mutable record of one found database instance, filled in by the discovery services. Its text
 * fields start as empty or "Unknown" rather than null, except ServiceName and DisplayName.
 */
using FENLAVIA.Data.Models;

namespace FENLAVIA.Agent.Services.Discovery;

/// <summary>
/// Represents a discovered database instance
/// </summary>
public class DiscoveredDatabaseInstance
{
    public string InstanceName { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    public string Version { get; set; } = "Unknown";
    public DatabaseType DatabaseType { get; set; }
    public string Edition { get; set; } = "Unknown";
    public string Status { get; set; } = "Unknown";
    public string? ServiceName { get; set; }
    public string? DisplayName { get; set; }
    /// <summary>
    /// Extra values keyed by name, such as DetectionMethod or ProcessId.
    /// </summary>
    public Dictionary<string, object> Properties { get; set; } = new();
}
