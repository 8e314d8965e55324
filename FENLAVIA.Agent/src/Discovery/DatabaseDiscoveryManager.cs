/*
 * Fans discovery out to every registered IDatabaseDiscoveryService and sends each per-type request
 * to the first service whose DatabaseType matches. Exceptions thrown by a service are logged and
 * turned into an empty list, null or false, so one broken service does not stop the others.
 */
using FENLAVIA.Data.Models;
using Microsoft.Extensions.Logging;

namespace FENLAVIA.Agent.Services.Discovery;

/// <summary>
/// Database discovery manager that coordinates discovery across all database types
/// </summary>
public class DatabaseDiscoveryManager
{
    private readonly IEnumerable<IDatabaseDiscoveryService> _discoveryServices;
    private readonly ILogger<DatabaseDiscoveryManager> _logger;

    public DatabaseDiscoveryManager(
        IEnumerable<IDatabaseDiscoveryService> discoveryServices,
        ILogger<DatabaseDiscoveryManager> logger)
    {
        _discoveryServices = discoveryServices;
        _logger = logger;
    }

    /// <summary>
    /// Discover all database instances across all supported database types
    /// </summary>
    public async Task<List<DiscoveredDatabaseInstance>> DiscoverAllInstancesAsync()
    {
        var allInstances = new List<DiscoveredDatabaseInstance>();
        
        // The async lambda starts every service's discovery at once, and ToList enumerates the
        // sequence a single time, so each service runs exactly once and the services run
        // concurrently.
        var discoveryTasks = _discoveryServices.Select(async service =>
        {
            // Catching inside each lambda keeps a failing service from faulting Task.WhenAll, so
            // the results from the other services are still merged.
            try
            {
                _logger.LogInformation("Discovering {DatabaseType} instances", service.DatabaseType);
                var instances = await service.DiscoverInstancesAsync();
                _logger.LogInformation("Found {Count} {DatabaseType} instances", instances.Count, service.DatabaseType);
                return instances;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to discover {DatabaseType} instances", service.DatabaseType);
                return new List<DiscoveredDatabaseInstance>();
            }
        }).ToList();

        // WhenAll returns results in the same order as the services. For example, if service A
        // finds 2 instances, B throws and C finds 1, the merged list holds 3 instances, with A's
        // first.
        var results = await Task.WhenAll(discoveryTasks);
        
        foreach (var instances in results)
        {
            allInstances.AddRange(instances);
        }

        _logger.LogInformation("Total discovered instances: {Count}", allInstances.Count);
        return allInstances;
    }

    /// <summary>
    /// Discover instances for a specific database type
    /// </summary>
    public async Task<List<DiscoveredDatabaseInstance>> DiscoverInstancesAsync(DatabaseType databaseType)
    {
        // If two services report the same DatabaseType, only the first is used here, while
        // DiscoverAllInstancesAsync runs both.
        var service = _discoveryServices.FirstOrDefault(s => s.DatabaseType == databaseType);
        if (service == null)
        {
            _logger.LogWarning("No discovery service found for database type {DatabaseType}", databaseType);
            return new List<DiscoveredDatabaseInstance>();
        }

        try
        {
            _logger.LogInformation("Discovering {DatabaseType} instances", databaseType);
            var instances = await service.DiscoverInstancesAsync();
            _logger.LogInformation("Found {Count} {DatabaseType} instances", instances.Count, databaseType);
            return instances;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to discover {DatabaseType} instances", databaseType);
            return new List<DiscoveredDatabaseInstance>();
        }
    }

    /// <summary>
    /// Get detailed information about a specific database instance
    /// </summary>
    public async Task<DiscoveredDatabaseInstance?> GetInstanceDetailsAsync(DatabaseType databaseType, string host, int port, string? instanceName = null)
    {
        // A null result means either that no service matches or that the service threw, and the
        // caller cannot tell which.
        var service = _discoveryServices.FirstOrDefault(s => s.DatabaseType == databaseType);
        if (service == null)
        {
            _logger.LogWarning("No discovery service found for database type {DatabaseType}", databaseType);
            return null;
        }

        try
        {
            return await service.GetInstanceDetailsAsync(host, port, instanceName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get details for {DatabaseType} instance {Host}:{Port}", databaseType, host, port);
            return null;
        }
    }

    /// <summary>
    /// Test connection to a specific database instance
    /// </summary>
    public async Task<bool> TestConnectionAsync(DatabaseType databaseType, string host, int port, string? username = null, string? password = null)
    {
        // A false result also covers both a missing service and a thrown exception, not just an
        // unreachable host.
        var service = _discoveryServices.FirstOrDefault(s => s.DatabaseType == databaseType);
        if (service == null)
        {
            _logger.LogWarning("No discovery service found for database type {DatabaseType}", databaseType);
            return false;
        }

        try
        {
            return await service.TestConnectionAsync(host, port, username, password);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to test connection to {DatabaseType} instance {Host}:{Port}", databaseType, host, port);
            return false;
        }
    }

    /// <summary>
    /// Get supported database types
    /// </summary>
    public IEnumerable<DatabaseType> GetSupportedDatabaseTypes()
    {
        // The sequence is lazy and lists a type once per service, so duplicates appear when
        // several services share a type.
        return _discoveryServices.Select(s => s.DatabaseType);
    }
}
