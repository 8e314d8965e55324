/*
 * Finds PostgreSQL servers on the local machine and gathers them into one list from four sources
 * run in turn: Windows services (Windows only), running processes, a TCP probe of configured ports
 * on localhost, and a scan of standard install folders. The sources share the list, and every one
 * after the service scan checks it before adding, so the order decides which entry is kept for a
 * given server. Service names feed small static parsers that derive the instance name and version,
 * while service ports fall back to 5432. Errors are caught and logged per source, and the public
 * detail and test calls only open a TCP connection.
 */
using System.Runtime.Versioning;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Options;
using FENLAVIA.Data.Models;

namespace FENLAVIA.Agent.Services.Discovery;

/// <summary>
/// PostgreSQL database discovery service. Same steps as the Oracle discovery apart from the
/// registry, all writing into one shared list in a fixed order.
/// </summary>
public class PostgreSqlDiscoveryService : IDatabaseDiscoveryService
{
    private readonly ILogger<PostgreSqlDiscoveryService> _logger;
    private readonly PostgreSqlDiscoveryConfig _config;

    public DatabaseType DatabaseType => DatabaseType.PostgreSQL;

    public PostgreSqlDiscoveryService(
        ILogger<PostgreSqlDiscoveryService> logger,
        IOptions<DatabaseDiscoveryConfiguration> discoveryConfig)
    {
        _logger = logger;
        // Only the PostgreSQL section of the discovery configuration is kept; the port scan reads
        // its TestPorts and TimeoutSeconds.
        _config = discoveryConfig.Value.PostgreSQL;
    }

    public async Task<List<DiscoveredDatabaseInstance>> DiscoverInstancesAsync()
    {
        // Created once and passed to every source, so a later failure still returns what was
        // already found.
        var instances = new List<DiscoveredDatabaseInstance>();

        try
        {
            // Discover PostgreSQL services on Windows
            if (OperatingSystem.IsWindows())
            {
                await DiscoverPostgreSqlServicesAsync(instances);
            }

            // Scan for PostgreSQL processes
            await DiscoverPostgreSqlProcessesAsync(instances);

            // Scan common PostgreSQL ports
            await ScanCommonPortsAsync(instances);

            // Try common PostgreSQL installation directories
            await DiscoverFromInstallationDirectoriesAsync(instances);

            _logger.LogInformation("Discovered {Count} PostgreSQL instances", instances.Count);
            return instances;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to discover PostgreSQL instances");
            return instances;
        }
    }

    /// <summary>
    /// Only a successful TCP connect is checked, with no timeout of its own; the name defaults to
    /// PostgreSQL-{port}, e.g. PostgreSQL-5433.
    /// </summary>
    public async Task<DiscoveredDatabaseInstance?> GetInstanceDetailsAsync(string host, int port, string? instanceName = null)
    {
        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(host, port);

            return new DiscoveredDatabaseInstance
            {
                InstanceName = instanceName ?? $"PostgreSQL-{port}",
                Host = host,
                Port = port,
                Version = "Unknown",
                DatabaseType = DatabaseType.PostgreSQL,
                Status = "Responding",
                Properties = new Dictionary<string, object>
                {
                    ["DetectionMethod"] = "Port Scan"
                }
            };
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not get details for PostgreSQL instance {Host}:{Port}", host, port);
            return null;
        }
    }

    /// <summary>
    /// Credentials are ignored; true means the TCP connect finished within 5 seconds, while a
    /// refused connect or a timeout gives false.
    /// </summary>
    public async Task<bool> TestConnectionAsync(string host, int port, string? username = null, string? password = null)
    {
        try
        {
            using var client = new TcpClient();
            var connectTask = client.ConnectAsync(host, port);
            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(5));
            
            var completedTask = await Task.WhenAny(connectTask, timeoutTask);
            
            if (completedTask == connectTask && client.Connected)
            {
                return true;
            }
            
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Connection test failed for PostgreSQL {Host}:{Port}", host, port);
            return false;
        }
    }

    [SupportedOSPlatform("windows")]
    private async Task DiscoverPostgreSqlServicesAsync(List<DiscoveredDatabaseInstance> instances)
    {
        if (!OperatingSystem.IsWindows())
            return;

        try
        {
            await Task.Run(() =>
            {
                var services = ServiceController.GetServices();

                foreach (var service in services)
                {
                    // Matches postgres anywhere in the service name or postgresql in the display
                    // name, compared in lower case; each match is added without a duplicate check.
                    try
                    {
                        // Look for PostgreSQL services
                        if (service.ServiceName.ToLower().Contains("postgresql") ||
                            service.DisplayName.ToLower().Contains("postgresql") ||
                            service.ServiceName.ToLower().Contains("postgres"))
                        {
                            // Extract instance name from service name
                            var instanceName = ExtractInstanceNameFromService(service.ServiceName, service.DisplayName);

                            // GetPortFromPostgreSqlService returns null, so every service entry
                            // gets port 5432, and the host is the machine name that later
                            // duplicate checks compare against.
                            instances.Add(new DiscoveredDatabaseInstance
                            {
                                InstanceName = instanceName,
                                Host = Environment.MachineName,
                                Port = GetPortFromPostgreSqlService(service.ServiceName) ?? 5432,
                                Version = GetVersionFromServiceName(service.ServiceName, service.DisplayName),
                                DatabaseType = DatabaseType.PostgreSQL,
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
                        _logger.LogWarning(ex, "Error checking PostgreSQL service {ServiceName}", service.ServiceName);
                    }
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error discovering PostgreSQL services");
        }
    }

    private async Task DiscoverPostgreSqlProcessesAsync(List<DiscoveredDatabaseInstance> instances)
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
                        // Names containing postgres or pg_ count. The check is keyed on this host
                        // and 5432, so the first match adds one entry and later matches find it;
                        // any service entry already at 5432 blocks them all.
                        if (process.ProcessName.ToLower().Contains("postgres") ||
                            process.ProcessName.ToLower().Contains("pg_"))
                        {
                            var port = 5432; // Default PostgreSQL port
                            
                            // Check if we already have an instance on this port
                            var existing = instances.FirstOrDefault(i => 
                                i.Host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase) &&
                                i.Port == port);

                            if (existing == null)
                            {
                                instances.Add(new DiscoveredDatabaseInstance
                                {
                                    InstanceName = $"PostgreSQL-Process-{process.Id}",
                                    Host = Environment.MachineName,
                                    Port = port,
                                    Version = "Unknown",
                                    DatabaseType = DatabaseType.PostgreSQL,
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
                        _logger.LogDebug(ex, "Error checking PostgreSQL process");
                    }
                    finally
                    {
                        // Each Process returned by GetProcesses holds a handle, released here
                        // whether or not the name matched.
                        process.Dispose();
                    }
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error discovering PostgreSQL processes");
        }
    }

    /// <summary>
    /// Earlier entries use the machine name as host while this scan uses "localhost", so the
    /// duplicate check accepts either.
    /// </summary>
    private async Task ScanCommonPortsAsync(List<DiscoveredDatabaseInstance> instances)
    {
        var host = "localhost";
        // Ports are probed one after another in configured order, each waiting at most
        // TimeoutSeconds.
        foreach (var port in _config.TestPorts)
        {
            try
            {
                // Check if we already found this port
                var existing = instances.FirstOrDefault(i => 
                    (i.Host.Equals(host, StringComparison.OrdinalIgnoreCase) ||
                     i.Host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)) && 
                    i.Port == port);

                // A port already held by a service or process entry on this host, all of which use
                // 5432, is not probed again.
                if (existing != null)
                    continue;

                using var client = new TcpClient();
                var connectTask = client.ConnectAsync(host, port);
                var timeoutTask = Task.Delay(TimeSpan.FromSeconds(_config.TimeoutSeconds));
                
                var completedTask = await Task.WhenAny(connectTask, timeoutTask);
                
                // A refused connect finishes first but faulted; WhenAny does not rethrow,
                // Connected is false and nothing is added.
                if (completedTask == connectTask && client.Connected)
                {
                    instances.Add(new DiscoveredDatabaseInstance
                    {
                        InstanceName = $"PostgreSQL-{port}",
                        Host = host,
                        Port = port,
                        Version = "Unknown",
                        DatabaseType = DatabaseType.PostgreSQL,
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
                _logger.LogDebug(ex, "Port scan failed for PostgreSQL port {Port}", port);
            }
        }
    }

    private async Task DiscoverFromInstallationDirectoriesAsync(List<DiscoveredDatabaseInstance> instances)
    {
        try
        {
            await Task.Run(() =>
            {
                // Three fixed base folders; each direct subfolder of one that exists is treated as
                // one installation.
                var commonPaths = new[]
                {
                    @"C:\Program Files\PostgreSQL",
                    @"C:\Program Files (x86)\PostgreSQL",
                    @"C:\PostgreSQL"
                };

                foreach (var basePath in commonPaths)
                {
                    try
                    {
                        if (!Directory.Exists(basePath))
                            continue;

                        var subDirectories = Directory.GetDirectories(basePath);
                        foreach (var subDir in subDirectories)
                        {
                            // The folder name itself becomes the version, e.g. C:\Program
                            // Files\PostgreSQL\16 gives 16, with no check that it holds a digit.
                            var version = Path.GetFileName(subDir);
                            var binPath = Path.Combine(subDir, "bin");
                            
                            // A subfolder counts only when bin\postgres.exe exists inside it.
                            if (Directory.Exists(binPath) && File.Exists(Path.Combine(binPath, "postgres.exe")))
                            {
                                var instanceName = $"PostgreSQL {version}";
                                // Service entries are usually named by their display name, so they
                                // are also matched by the version read from the service name.
                                var existing = instances.FirstOrDefault(i => 
                                    i.InstanceName.Equals(instanceName, StringComparison.OrdinalIgnoreCase) ||
                                    i.Version.Equals(version, StringComparison.OrdinalIgnoreCase));

                                // With a service named postgresql-x64-16 its entry has Version 16,
                                // so the folder 16 matches on version and is not added again.
                                if (existing == null)
                                {
                                    instances.Add(new DiscoveredDatabaseInstance
                                    {
                                        InstanceName = instanceName,
                                        Host = Environment.MachineName,
                                        Port = 5432,
                                        Version = version,
                                        DatabaseType = DatabaseType.PostgreSQL,
                                        Status = "Installed",
                                        Properties = new Dictionary<string, object>
                                        {
                                            ["InstallationPath"] = subDir,
                                            ["BinPath"] = binPath,
                                            ["DetectionMethod"] = "Installation Directory"
                                        }
                                    });
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Error scanning PostgreSQL directory {Directory}", basePath);
                    }
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error discovering PostgreSQL from installation directories");
        }
    }

    /// <summary>
    /// Prefers the whole display name when it mentions postgresql in any case, e.g. PostgreSQL
    /// Server 16 is kept as is; otherwise postgresql-x64-16 becomes PostgreSQL 16, and anything
    /// else is returned unchanged.
    /// </summary>
    private static string ExtractInstanceNameFromService(string serviceName, string displayName)
    {
        // Try to extract meaningful instance name from service name or display name
        if (!string.IsNullOrEmpty(displayName) && displayName.ToLower().Contains("postgresql"))
        {
            return displayName;
        }

        // Extract version from service name like "postgresql-x64-16"
        var match = Regex.Match(serviceName, @"postgresql-x64-(\d+(?:\.\d+)*)", RegexOptions.IgnoreCase);
        if (match.Success)
        {
            return $"PostgreSQL {match.Groups[1].Value}";
        }

        return serviceName;
    }

    /// <summary>
    /// Service name is searched before the display name; the first digit run found wins, skipping
    /// the architecture, so "postgresql-x64-16" gives "16".
    /// </summary>
    internal static string GetVersionFromServiceName(string serviceName, string displayName)
    {
        // Try to extract version from service name or display name
        var sources = new[] { serviceName, displayName };
        
        foreach (var source in sources)
        {
            if (!string.IsNullOrEmpty(source))
            {
                // The lookbehind rejects a digit that follows x or another digit, so a match can
                // only begin at the start of a digit run that does not follow x; IgnoreCase
                // extends this to X. Dotted parts are kept, e.g. 9.6 stays 9.6.
                var match = Regex.Match(source, @"(?<![x\d])(\d+(?:\.\d+)*)", RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    return match.Groups[1].Value;
                }
            }
        }

        // Reached when neither string holds a qualifying digit, e.g. a service named postgres
        // whose display name has no digit.
        return "Unknown";
    }

    private static int? GetPortFromPostgreSqlService(string serviceName)
    {
        // The port is not determined from the service; callers fall back to the default
        return null;
    }
}
