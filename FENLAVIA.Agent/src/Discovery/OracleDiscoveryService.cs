/*
 * Finds Oracle installations and listeners on the local machine and gathers them into one list
 * from five sources run one after another: Windows services and the registry (Windows only),
 * running processes, a TCP probe of configured ports on localhost, and a scan of fixed
 * installation folders. Every source appends to the same list, and all but the service scan check
 * it for an earlier entry before adding, so the run order decides which source's entry is kept.
 * The sources that enumerate the system run inside Task.Run but are awaited in turn, so only one
 * writes to the list at a time. Each source catches and logs its own errors, so one failing source
 * leaves the rest running. The two public probe calls only open a TCP connection to a given host
 * and port.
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
/// Oracle database discovery service. Runs the discovery sources in a fixed order over one shared
/// list, so later sources skip what earlier ones already reported.
/// </summary>
public class OracleDiscoveryService : IDatabaseDiscoveryService
{
    private readonly ILogger<OracleDiscoveryService> _logger;
    private readonly OracleDiscoveryConfig _config;

    public DatabaseType DatabaseType => DatabaseType.Oracle;

    public OracleDiscoveryService(
        ILogger<OracleDiscoveryService> logger,
        IOptions<DatabaseDiscoveryConfiguration> discoveryConfig)
    {
        _logger = logger;
        // Only the Oracle section of the shared discovery configuration is kept; the port scan
        // reads its TestPorts and TimeoutSeconds.
        _config = discoveryConfig.Value.Oracle;
    }

    public async Task<List<DiscoveredDatabaseInstance>> DiscoverInstancesAsync()
    {
        // Created once and passed to every source, so entries found before a failure are still
        // returned.
        var instances = new List<DiscoveredDatabaseInstance>();

        try
        {
            // Discover Oracle services on Windows
            if (OperatingSystem.IsWindows())
            {
                // Services run before the registry scan; service entries are added without any
                // duplicate check, while the registry scan skips names already present for this
                // host.
                await DiscoverOracleServicesAsync(instances);
                await DiscoverFromRegistryAsync(instances);
            }

            // Scan for Oracle processes
            await DiscoverOracleProcessesAsync(instances);

            // Scan common Oracle ports
            await ScanCommonPortsAsync(instances);

            // Try common Oracle installation directories
            await DiscoverFromInstallationDirectoriesAsync(instances);

            _logger.LogInformation("Discovered {Count} Oracle instances", instances.Count);
            return instances;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to discover Oracle instances");
            // A failure that escapes a source still yields the partial list rather than an
            // exception.
            return instances;
        }
    }

    /// <summary>
    /// Only proves that a TCP connection to host:port succeeds; no Oracle protocol is spoken, so
    /// Version is fixed at Unknown and the name falls back to Oracle-{port}, e.g. port 1522 gives
    /// Oracle-1522. The connect has no timeout of its own, unlike TestConnectionAsync.
    /// </summary>
    public async Task<DiscoveredDatabaseInstance?> GetInstanceDetailsAsync(string host, int port, string? instanceName = null)
    {
        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(host, port);

            return new DiscoveredDatabaseInstance
            {
                InstanceName = instanceName ?? $"Oracle-{port}",
                Host = host,
                Port = port,
                Version = "Unknown",
                DatabaseType = DatabaseType.Oracle,
                Status = "Responding",
                Properties = new Dictionary<string, object>
                {
                    ["DetectionMethod"] = "Port Scan"
                }
            };
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not get details for Oracle instance {Host}:{Port}", host, port);
            // Any connect failure, such as a refused port or an unknown host, is logged at debug
            // level and becomes null.
            return null;
        }
    }

    /// <summary>
    /// Username and password are not used; true means only that a TCP connect finished within 5
    /// seconds.
    /// </summary>
    public async Task<bool> TestConnectionAsync(string host, int port, string? username = null, string? password = null)
    {
        try
        {
            using var client = new TcpClient();
            var connectTask = client.ConnectAsync(host, port);
            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(5));
            
            // WhenAny does not throw when the connect faults; a refused connect completes first
            // but leaves Connected false, so the method falls through to false.
            var completedTask = await Task.WhenAny(connectTask, timeoutTask);
            
            if (completedTask == connectTask && client.Connected)
            {
                return true;
            }
            
            // On timeout the pending connect is abandoned and the client is disposed as the method
            // returns.
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Connection test failed for Oracle {Host}:{Port}", host, port);
            return false;
        }
    }

    /// <summary>
    /// The attribute marks the method as Windows-only for the platform analyzer, and the runtime
    /// guard below returns early anywhere else.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private async Task DiscoverOracleServicesAsync(List<DiscoveredDatabaseInstance> instances)
    {
        if (!OperatingSystem.IsWindows())
            return;

        try
        {
            // Service enumeration blocks, so it runs on a pool thread; the caller awaits it before
            // starting the next source, so the shared list is never written from two threads at
            // once.
            await Task.Run(() =>
            {
                var services = ServiceController.GetServices();

                foreach (var service in services)
                {
                    // A service matches when its name starts with oracleservice or
                    // oracletnslistener, or its display name contains oracle, all compared in
                    // lower case; every match is added, so a database service and its listener
                    // give two entries.
                    try
                    {
                        // Look for Oracle services
                        if (service.ServiceName.ToLower().StartsWith("oracleservice") ||
                            service.ServiceName.ToLower().StartsWith("oracletnslistener") ||
                            service.DisplayName.ToLower().Contains("oracle"))
                        {
                            // Extract instance name and port
                            var (instanceName, port, version, serviceType) = ExtractOracleInstanceInfo(service.ServiceName, service.DisplayName);

                            // Port falls back to 1521 whenever parsing gave none, which covers
                            // every database service since only the listener case sets a port; the
                            // machine name is used as host, which is what the later duplicate
                            // checks compare against.
                            instances.Add(new DiscoveredDatabaseInstance
                            {
                                InstanceName = instanceName,
                                Host = Environment.MachineName,
                                Port = port ?? 1521, // Default Oracle port
                                Version = version ?? "Unknown",
                                DatabaseType = DatabaseType.Oracle,
                                Status = service.Status.ToString(),
                                ServiceName = service.ServiceName,
                                DisplayName = service.DisplayName,
                                Properties = new Dictionary<string, object>
                                {
                                    ["ServiceType"] = serviceType,
                                    ["DetectionMethod"] = "Windows Service"
                                }
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // An error on one service is logged and the loop moves on to the next
                        // service.
                        _logger.LogWarning(ex, "Error checking Oracle service {ServiceName}", service.ServiceName);
                    }
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error discovering Oracle services");
        }
    }

    [SupportedOSPlatform("windows")]
    private async Task DiscoverFromRegistryAsync(List<DiscoveredDatabaseInstance> instances)
    {
        if (!OperatingSystem.IsWindows())
            return;

        try
        {
            await Task.Run(() =>
            {
                // Both the native and the 32-bit registry view of the Oracle key are searched; a
                // home listed in both collapses to one entry through the name check below.
                var registryPaths = new[]
                {
                    @"SOFTWARE\ORACLE",
                    @"SOFTWARE\WOW6432Node\ORACLE"
                };

                foreach (var registryPath in registryPaths)
                {
                    try
                    {
                        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(registryPath);
                        // OpenSubKey returns null for a missing key rather than throwing, so a
                        // machine without that view simply skips it.
                        if (key == null)
                            continue;

                        foreach (var subKeyName in key.GetSubKeyNames())
                        {
                            try
                            {
                                using var instanceKey = key.OpenSubKey(subKeyName);
                                if (instanceKey == null)
                                    continue;

                                // Only subkeys holding an ORACLE_HOME value count as homes, and
                                // the value must name an existing folder that has a bin subfolder.
                                var oracleHome = instanceKey.GetValue("ORACLE_HOME")?.ToString();
                                if (string.IsNullOrEmpty(oracleHome))
                                    continue;

                                // Validate this is actually an Oracle installation
                                if (!Directory.Exists(oracleHome))
                                    continue;

                                var oracleBinPath = Path.Combine(oracleHome, "bin");
                                if (!Directory.Exists(oracleBinPath))
                                    continue;
                                // Version is the first digit group in the home path, e.g.
                                // D:\app\oracle\product\19.0.0\dbhome_1 gives 19.0.0; a path with
                                // no digit gives Unknown.
                                var version = ExtractVersionFromPath(oracleHome) ?? "Unknown";

                                // The name depends only on the version, so two homes of the same
                                // version, or two without one, end up as a single entry such as
                                // Oracle 19.0.0 or Oracle Unknown.
                                var instanceName = $"Oracle {version}";
                                
                                // Check for duplicates
                                var existing = instances.FirstOrDefault(i => 
                                    i.InstanceName.Equals(instanceName, StringComparison.OrdinalIgnoreCase) &&
                                    i.Host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase));

                                if (existing == null)
                                {
                                    // Port is assumed to be 1521; no listener configuration is
                                    // read here.
                                    instances.Add(new DiscoveredDatabaseInstance
                                    {
                                        InstanceName = instanceName,
                                        Host = Environment.MachineName,
                                        Port = 1521, // Default Oracle port
                                        Version = version,
                                        DatabaseType = DatabaseType.Oracle,
                                        Status = "Installed",
                                        Properties = new Dictionary<string, object>
                                        {
                                            ["OracleHome"] = oracleHome,
                                            ["BinPath"] = oracleBinPath,
                                            ["RegistryKey"] = $@"{registryPath}\{subKeyName}",
                                            ["DetectionMethod"] = "Registry"
                                        }
                                    });
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.LogDebug(ex, "Error reading Oracle registry key {Key}", subKeyName);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Error accessing Oracle registry key {Key}", registryPath);
                    }
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error discovering Oracle from registry");
        }
    }

    /// <summary>
    /// Runs on every platform, since Process.GetProcesses is not limited to Windows.
    /// </summary>
    private async Task DiscoverOracleProcessesAsync(List<DiscoveredDatabaseInstance> instances)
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
                        // A process counts when its name contains oracle or equals tnslsnr.
                        // Because the check is keyed on this host and port 1521, the first match
                        // adds one entry and every later match finds it; if a service or registry
                        // entry already uses 1521 here, no process entry is added at all.
                        if (process.ProcessName.ToLower().Contains("oracle") ||
                            process.ProcessName.ToLower() == "tnslsnr")
                        {
                            // Default Oracle port if we find Oracle processes
                            var port = 1521;
                            
                            // Check if we already have an instance on this port
                            var existing = instances.FirstOrDefault(i => 
                                i.Host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase) &&
                                i.Port == port);

                            if (existing == null)
                            {
                                // Named by process id, e.g. Oracle-Process-4120, with the id and
                                // process name kept in Properties.
                                instances.Add(new DiscoveredDatabaseInstance
                                {
                                    InstanceName = $"Oracle-Process-{process.Id}",
                                    Host = Environment.MachineName,
                                    Port = port,
                                    Version = "Unknown",
                                    DatabaseType = DatabaseType.Oracle,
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
                        _logger.LogDebug(ex, "Error checking Oracle process");
                    }
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error discovering Oracle processes");
        }
    }

    /// <summary>
    /// Earlier entries use the machine name as host while this scan uses "localhost", so the
    /// duplicate check accepts either.
    /// </summary>
    private async Task ScanCommonPortsAsync(List<DiscoveredDatabaseInstance> instances)
    {
        var host = "localhost";
        // Ports are probed one at a time, in configured order.
        foreach (var port in _config.TestPorts)
        {
            try
            {
                // Check if we already found this port
                var existing = instances.FirstOrDefault(i => 
                    (i.Host.Equals(host, StringComparison.OrdinalIgnoreCase) ||
                     i.Host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)) && 
                    i.Port == port);

                // A port already claimed by an earlier source is not probed; since service,
                // registry and process entries all use 1521, that port is skipped whenever any of
                // them exists.
                if (existing != null)
                    continue;

                using var client = new TcpClient();
                var connectTask = client.ConnectAsync(host, port);
                // TimeoutSeconds bounds each port separately; with the default 4 ports at 2 seconds, a
                // run with no open ports takes up to 8 seconds.
                var timeoutTask = Task.Delay(TimeSpan.FromSeconds(_config.TimeoutSeconds));
                
                // A refused connect completes first with a fault that WhenAny does not rethrow;
                // Connected stays false, so nothing is added and nothing is logged.
                var completedTask = await Task.WhenAny(connectTask, timeoutTask);
                
                if (completedTask == connectTask && client.Connected)
                {
                    // Entries from this scan use localhost as host, unlike every other source.
                    instances.Add(new DiscoveredDatabaseInstance
                    {
                        InstanceName = $"Oracle-{port}",
                        Host = host,
                        Port = port,
                        Version = "Unknown",
                        DatabaseType = DatabaseType.Oracle,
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
                _logger.LogDebug(ex, "Port scan failed for Oracle port {Port}", port);
            }
        }
    }

    /// <summary>
    /// Only the four fixed drive paths are tried; each one that exists is handed to
    /// ScanOracleDirectory, which logs its own errors.
    /// </summary>
    private async Task DiscoverFromInstallationDirectoriesAsync(List<DiscoveredDatabaseInstance> instances)
    {
        try
        {
            await Task.Run(() =>
            {
                var commonPaths = new[]
                {
                    @"C:\oracle",
                    @"C:\app\oracle",
                    @"D:\oracle",
                    @"D:\app\oracle"
                };

                foreach (var basePath in commonPaths)
                {
                    try
                    {
                        if (!Directory.Exists(basePath))
                            continue;

                        ScanOracleDirectory(basePath, instances);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Error scanning Oracle directory {Directory}", basePath);
                    }
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error discovering Oracle from installation directories");
        }
    }

    /// <summary>
    /// Looks one level below the base folder: a subfolder counts when its bin folder holds
    /// sqlplus.exe or oracle.exe.
    /// </summary>
    private void ScanOracleDirectory(string directory, List<DiscoveredDatabaseInstance> instances)
    {
        try
        {
            var subDirectories = Directory.GetDirectories(directory);
            
            foreach (var subDir in subDirectories)
            {
                var oracleBinPath = Path.Combine(subDir, "bin");
                if (!Directory.Exists(oracleBinPath))
                    continue;

                // Look for Oracle executables
                if (File.Exists(Path.Combine(oracleBinPath, "sqlplus.exe")) || 
                    File.Exists(Path.Combine(oracleBinPath, "oracle.exe")))
                {
                    // Version comes from the whole subfolder path, e.g. C:\oracle\product has no
                    // digit and gives Unknown, while C:\oracle\12.1.0 gives 12.1.0.
                    var version = ExtractVersionFromPath(subDir) ?? "Unknown";
                    var instanceName = $"Oracle {version}";

                    // Unlike the registry check this matches on name alone, across any host, so a
                    // registry entry for the same version suppresses this one.
                    var existing = instances.FirstOrDefault(i => 
                        i.InstanceName.Equals(instanceName, StringComparison.OrdinalIgnoreCase));

                    if (existing == null)
                    {
                        instances.Add(new DiscoveredDatabaseInstance
                        {
                            InstanceName = instanceName,
                            Host = Environment.MachineName,
                            Port = 1521,
                            Version = version,
                            DatabaseType = DatabaseType.Oracle,
                            Status = "Installed",
                            Properties = new Dictionary<string, object>
                            {
                                ["InstallationPath"] = subDir,
                                ["BinPath"] = oracleBinPath,
                                ["DetectionMethod"] = "Installation Directory"
                            }
                        });
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // A failure listing the subfolders abandons this base folder only; the caller
            // continues with the next one.
            _logger.LogDebug(ex, "Error scanning Oracle subdirectory {Directory}", directory);
        }
    }

    /// <summary>
    /// Reads the service name first, then the display name for a version. OracleServiceXE gives
    /// name XE, type Database Service and no port; a name starting OracleTNSListener gives name and
    /// type TNS Listener with port 1521; any other match keeps name Oracle and type Unknown.
    /// </summary>
    private static (string? InstanceName, int? Port, string? Version, string? ServiceType) ExtractOracleInstanceInfo(string serviceName, string displayName)
    {
        var instanceName = "Oracle";
        int? port = null;
        string? version = null;
        var serviceType = "Unknown";

        // Extract information from service names
        // Oracle typically has services like: OracleServiceXE, OracleTNSListener11g
        if (serviceName.ToLower().StartsWith("oracleservice"))
        {
            serviceType = "Database Service";
            // The prefix test above is done in lower case, so the regex ignores case; a name equal
            // to the bare prefix fails to match because .+ needs at least one character, and keeps
            // Oracle.
            var match = Regex.Match(serviceName, @"oracleservice(.+)", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                instanceName = match.Groups[1].Value.Trim();
            }
        }
        else if (serviceName.ToLower().StartsWith("oracletnslistener"))
        {
            serviceType = "TNS Listener";
            instanceName = "TNS Listener";
            port = 1521; // Default listener port
        }

        // Extract version from display name
        if (!string.IsNullOrEmpty(displayName))
        {
            var versionMatch = Regex.Match(displayName, @"(\d+\.?\d*\.?\d*\.?\d*)", RegexOptions.IgnoreCase);
            if (versionMatch.Success)
            {
                version = versionMatch.Groups[1].Value;
            }
        }

        return (instanceName, port, version, serviceType);
    }

    /// <summary>
    /// Uses the same version pattern as the display-name parse and returns null when the path has
    /// no digit.
    /// </summary>
    private static string? ExtractVersionFromPath(string path)
    {
        // Extract version from paths like C:\oracle\product\11.2.0\dbhome_1
        var versionMatch = Regex.Match(path, @"(\d+\.?\d*\.?\d*\.?\d*)", RegexOptions.IgnoreCase);
        if (versionMatch.Success)
        {
            return versionMatch.Groups[1].Value;
        }

        return null;
    }
}
