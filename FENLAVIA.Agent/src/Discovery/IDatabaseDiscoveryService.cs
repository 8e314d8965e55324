using FENLAVIA.Data.Models;

namespace FENLAVIA.Agent.Services.Discovery;

/// <summary>
/// Service for discovering database instances on the network
/// </summary>
public interface IDatabaseDiscoveryService
{
    /// <summary>
    /// Type of databases this service can discover
    /// </summary>
    DatabaseType DatabaseType { get; }

    /// <summary>
    /// Discovers all database instances of this type that are reachable on the network
    /// </summary>
    /// <returns>List of discovered database instances</returns>
    Task<List<DiscoveredDatabaseInstance>> DiscoverInstancesAsync();

    /// <summary>
    /// Attempts to connect to a specific database instance to verify it's reachable
    /// </summary>
    /// <param name="host">Host address (hostname or IP)</param>
    /// <param name="port">Port number</param>
    /// <param name="username">Optional username for authentication</param>
    /// <param name="password">Optional password for authentication</param>
    /// <returns>True if connection succeeds, false otherwise</returns>
    Task<bool> TestConnectionAsync(string host, int port, string? username = null, string? password = null);

    /// <summary>
    /// Gets detailed information about a specific database instance
    /// </summary>
    /// <param name="host">Host address (hostname or IP)</param>
    /// <param name="port">Port number</param>
    /// <param name="instanceName">Instance name (optional, for SQL Server named instances)</param>
    /// <returns>Discovered database instance with detailed information, or null if not reachable</returns>
    Task<DiscoveredDatabaseInstance?> GetInstanceDetailsAsync(string host, int port, string? instanceName = null);
}
