using FENLAVIA.Data.Models;
using Microsoft.Extensions.Logging;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Options;

namespace FENLAVIA.Agent.Services.Discovery;

/// <summary>
/// MySQL discovery service for detecting actual MySQL instances
/// </summary>
public class MySqlDiscoveryService : IDatabaseDiscoveryService
{
    private readonly ILogger<MySqlDiscoveryService> _logger;
    private readonly MySqlDiscoveryConfig _config;

    public DatabaseType DatabaseType => DatabaseType.MySQL;

    public MySqlDiscoveryService(
        ILogger<MySqlDiscoveryService> logger,
        IOptions<DatabaseDiscoveryConfiguration> discoveryConfig)
    {
        _logger = logger;
        _config = discoveryConfig.Value.MySQL;
    }

    /// <summary>
    /// Order matters: services and processes are checked first, so the port scan can skip ports
    /// already claimed. Errors return the partial list gathered so far.
    /// </summary>
    public async Task<List<DiscoveredDatabaseInstance>> DiscoverInstancesAsync()
    {
        var instances = new List<DiscoveredDatabaseInstance>();

        try
        {
            // First try to discover via Windows services (if on Windows)
            if (OperatingSystem.IsWindows())
            {
                await DiscoverMySqlServicesAsync(instances);
            }

            // Also try to discover via processes
            await DiscoverMySqlProcessesAsync(instances);

            // Finally, do a port scan for TCP connections on common ports
            await ScanCommonPortsAsync(instances);

            _logger.LogInformation("Discovered {Count} MySQL instances", instances.Count);
            return instances;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to discover MySQL instances");
            return instances;
        }
    }

    public async Task<DiscoveredDatabaseInstance?> GetInstanceDetailsAsync(string host, int port, string? instanceName = null)
    {
        try
        {
            using var client = new TcpClient();
            // Has no timeout, unlike the other probes, so an unreachable host waits for the OS
            // connect timeout.
            await client.ConnectAsync(host, port);

            // Try to get more detailed information
            // Note: MySQL doesn't have a simple discovery protocol like TDS for SQL Server
            // We'll do basic TCP connection test and get version if possible

            return new DiscoveredDatabaseInstance
            {
                InstanceName = instanceName ?? $"MySQL-{port}",
                Host = host,
                Port = port,
                Version = "Unknown", // Would need to query MySQL to get actual version
                DatabaseType = DatabaseType.MySQL,
                Status = "Responding",
                Properties = new Dictionary<string, object>
                {
                    ["DetectionMethod"] = "Port Scan"
                }
            };
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not get details for MySQL instance {Host}:{Port}", host, port);
            return null;
        }
    }

    public async Task<bool> TestConnectionAsync(string host, int port, string? username = null, string? password = null)
    {
        try
        {
            using var client = new TcpClient();
            
            // The 5-second timeout here is fixed and does not use the configured TimeoutSeconds.
            var connectTask = client.ConnectAsync(host, port);
            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(5));
            
            var completedTask = await Task.WhenAny(connectTask, timeoutTask);
            
            // If the delay wins, the pending connect is abandoned and the client is disposed on
            // return.
            if (completedTask == connectTask && client.Connected)
            {
                return true;
            }
            
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Connection test failed for MySQL {Host}:{Port}", host, port);
            return false;
        }
    }

    [SupportedOSPlatform("windows")]
    private async Task DiscoverMySqlServicesAsync(List<DiscoveredDatabaseInstance> instances)
    {
        // Repeated at runtime so the platform analyzer accepts the ServiceController call.
        if (!OperatingSystem.IsWindows()) return;
        
        try
        {
            // Service enumeration is blocking, so it runs on a pool thread.
            await Task.Run(() =>
            {
                var services = ServiceController.GetServices();

                foreach (var service in services)
                {
                    // Per-service try keeps one unreadable service from stopping the loop.
                    try
                    {
                        if (service.ServiceName.ToLower().Contains("mysql") || 
                            service.DisplayName.ToLower().Contains("mysql"))
                        {
                            var instanceName = ExtractInstanceNameFromService(service.ServiceName, service.DisplayName);
                            // A trailing number of four or five digits in the service name becomes
                            // the port, otherwise 3306; "MySQL80" names the version and gives 3306.
                            var port = GetPortFromMySqlService(service.ServiceName) ?? 3306;

                            instances.Add(new DiscoveredDatabaseInstance
                            {
                                InstanceName = instanceName,
                                Host = Environment.MachineName,
                                Port = port,
                                Version = "Unknown",
                                DatabaseType = DatabaseType.MySQL,
                                Status = service.Status.ToString(),
                                ServiceName = service.ServiceName,
                                DisplayName = service.DisplayName,
                                Properties = new Dictionary<string, object>
                                {
                                    ["DetectionMethod"] = "Windows Service"
                                }
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Error checking MySQL service {ServiceName}", service.ServiceName);
                    }
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error discovering MySQL services");
        }
    }

    private async Task DiscoverMySqlProcessesAsync(List<DiscoveredDatabaseInstance> instances)
    {
        try
        {
            await Task.Run(() =>
            {
                var processes = Process.GetProcesses();

                foreach (var process in processes)
                {
                    try
                    {
                        // Only server processes ("mysqld") match, not clients such as "mysql".
                        if (process.ProcessName.ToLower().Contains("mysqld"))
                        {
                            // For MySQL, default port is 3306
                            var port = 3306;

                            // Check if we already have this instance
                            var existingInstance = instances.FirstOrDefault(i => 
                                i.Host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase) &&
                                i.Port == port);

                            // Skips a process when an entry for this machine on 3306 exists, so at
                            // most one process entry is added.
                            if (existingInstance == null)
                            {
                                instances.Add(new DiscoveredDatabaseInstance
                                {
                                    InstanceName = $"MySQL-Process-{process.Id}",
                                    Host = Environment.MachineName,
                                    Port = port,
                                    Version = "Unknown",
                                    DatabaseType = DatabaseType.MySQL,
                                    Status = "Running",
                                    Properties = new Dictionary<string, object>
                                    {
                                        ["ProcessId"] = process.Id,
                                        ["ProcessName"] = process.ProcessName,
                                        ["DetectionMethod"] = "Process Scan"
                                    }
                                });
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Error checking MySQL process");
                    }
                    finally
                    {
                        process.Dispose();
                    }
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error discovering MySQL processes");
        }
    }

    private async Task ScanCommonPortsAsync(List<DiscoveredDatabaseInstance> instances)
    {
        // The scan uses "localhost" while the other methods use the machine name, so the duplicate
        // check accepts either.
        var host = "localhost";
        foreach (var port in _config.TestPorts)
        {
            try
            {
                // Check if we already found an instance on this port
                var existingInstance = instances.FirstOrDefault(i => 
                    (i.Host.Equals(host, StringComparison.OrdinalIgnoreCase) ||
                     i.Host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)) && 
                    i.Port == port);

                // Skips ports already found by a service, process or earlier port-scan entry.
                if (existingInstance != null) continue;

                using var client = new TcpClient();
                var connectTask = client.ConnectAsync(host, port);
                // With the default 2 seconds and four ports, a scan with nothing listening takes
                // about 8 seconds, since ports are probed one by one.
                var timeoutTask = Task.Delay(TimeSpan.FromSeconds(_config.TimeoutSeconds));

                var completedTask = await Task.WhenAny(connectTask, timeoutTask);

                if (completedTask == connectTask && client.Connected)
                {
                    instances.Add(new DiscoveredDatabaseInstance
                    {
                        InstanceName = $"MySQL-{port}",
                        Host = host,
                        Port = port,
                        Version = "Unknown",
                        DatabaseType = DatabaseType.MySQL,
                        Status = "Port Open",
                        Properties = new Dictionary<string, object>
                        {
                            ["DetectionMethod"] = "Port Scan"
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Port scan failed for MySQL port {Port}", port);
            }
        }
    }

    private static string ExtractInstanceNameFromService(string serviceName, string? displayName)
    {
        // Try to extract instance name from service name
        // Common patterns: mysql, mysql80, mysql5.7
        
        if (serviceName.ToLower().StartsWith("mysql"))
        {
            // Only the first digit run after "mysql" is used; "mysql5.7" gives "MySQL 5".
            var match = Regex.Match(serviceName, @"mysql(\d+)", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                return $"MySQL {match.Groups[1].Value}";
            }
        }

        // Fall back to display name or service name
        if (!string.IsNullOrEmpty(displayName) && displayName.ToLower().Contains("mysql"))
        {
            return displayName;
        }

        return serviceName;
    }

    internal static int? GetPortFromMySqlService(string serviceName)
    {
        // Use a trailing number in the service name as the port; the installer's shorter
        // trailing number ("MySQL80", "MySQL57") is the version
        var match = Regex.Match(serviceName, @"(?<!\d)(\d{4,5})$");
        // Other digit runs do not match, and the caller then falls back to 3306.
        if (match.Success && int.TryParse(match.Groups[1].Value, out int port))
        {
            return port;
        }

        return null;
    }
}
