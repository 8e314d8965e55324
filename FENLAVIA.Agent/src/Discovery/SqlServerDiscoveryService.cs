/*
 * Finds SQL Server instances. On Windows it first lists the MSSQLSERVER and MSSQL$ services, then
 * adds any SQL Browser answers not already listed. On every platform it then probes the configured
 * localhost ports that no earlier instance holds. All three steps append to one shared list, so
 * their order decides which detection method claims an instance. Newly added instances get their
 * version and edition from ReadVersionAsync, except stopped services. Failures are logged per
 * service, per port or per step and skipped, so the result may be partial.
 */
using FENLAVIA.Data.Models;
using FENLAVIA.Utilities;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.ServiceProcess;

namespace FENLAVIA.Agent.Services.Discovery;

/// <summary>
/// SQL Server discovery service: Windows services and SQL Browser answers on Windows, then a port
/// scan of this host. Version and edition are read where a connection with integrated security
/// succeeds; otherwise they stay "Unknown".
/// </summary>
public class SqlServerDiscoveryService : IDatabaseDiscoveryService
{
    private readonly ILogger<SqlServerDiscoveryService> _logger;
    /// <summary>
    /// Only the SqlServer section of the discovery configuration is kept; it supplies TestPorts and
    /// both timeouts.
    /// </summary>
    private readonly SqlServerDiscoveryConfig _config;

    public DatabaseType DatabaseType => DatabaseType.SqlServer;

    public SqlServerDiscoveryService(
        ILogger<SqlServerDiscoveryService> logger,
        IOptions<DatabaseDiscoveryConfiguration> discoveryConfig)
    {
        _logger = logger;
        _config = discoveryConfig.Value.SqlServer;
    }

    /// <summary>
    /// Services and the browser go first, so the port scan skips ports already claimed. Errors
    /// return the partial list gathered so far.
    /// </summary>
    public async Task<List<DiscoveredDatabaseInstance>> DiscoverInstancesAsync()
    {
        var instances = new List<DiscoveredDatabaseInstance>();

        try
        {
            // Service and browser lookups run only on Windows; on other systems the port scan is
            // the only source.
            if (OperatingSystem.IsWindows())
            {
                await DiscoverSqlServerServicesAsync(instances);
                await DiscoverBrowserInstancesAsync(instances);
            }

            await ScanCommonPortsAsync(instances);

            _logger.LogInformation("Discovered {Count} SQL Server instances", instances.Count);
            return instances;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to discover SQL Server instances");
            // No error reaches the caller; it gets whatever instances were collected before the
            // failure.
            return instances;
        }
    }

    public async Task<DiscoveredDatabaseInstance?> GetInstanceDetailsAsync(string host, int port, string? instanceName = null)
    {
        try
        {
            // A refused port, or one that does not connect within TcpTimeoutSeconds, gives null
            // rather than an instance.
            if (!await IsPortOpenAsync(host, port))
            {
                return null;
            }

            // Without an instance name the port is used, so port 1433 gives "SQLServer-1433".
            var instance = new DiscoveredDatabaseInstance
            {
                InstanceName = instanceName ?? $"SQLServer-{port}",
                Host = host,
                Port = port,
                DatabaseType = DatabaseType.SqlServer,
                Status = "Responding",
                Properties = new Dictionary<string, object>
                {
                    ["DetectionMethod"] = "Port Scan"
                }
            };
            // The "host,port" data source makes SqlClient connect over TCP to that port directly.
            await ReadVersionAsync(instance, $"{host},{port}");
            return instance;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not get details for SQL Server instance {Host}:{Port}", host, port);
            return null;
        }
    }

    /// <summary>
    /// SQL authentication when both username and password are given, integrated security otherwise.
    /// </summary>
    public async Task<bool> TestConnectionAsync(string host, int port, string? username = null, string? password = null)
    {
        try
        {
            // Bad credentials, an unreachable host and a timeout all land in the catch and give
            // false; the reason is logged only at debug level.
            using var connection = new SqlConnection(BuildConnectionString($"{host},{port}", username, password));
            await connection.OpenAsync();
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Connection test failed for SQL Server {Host}:{Port}", host, port);
            return false;
        }
    }

    /// <summary>
    /// MSSQLSERVER is the default instance (port 1433); MSSQL$NAME is the named instance NAME,
    /// whose port is dynamic and recorded as 0.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private async Task DiscoverSqlServerServicesAsync(List<DiscoveredDatabaseInstance> instances)
    {
        // The attribute only informs the platform analyzer; this runtime check makes the method do
        // nothing off Windows.
        if (!OperatingSystem.IsWindows()) return;

        try
        {
            // GetServices is synchronous, so it is moved to a pool thread.
            var services = await Task.Run(ServiceController.GetServices);

            foreach (var service in services)
            {
                try
                {
                    var isDefault = service.ServiceName.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase);
                    if (!isDefault && !service.ServiceName.StartsWith("MSSQL$", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // For a named service the prefix is cut off, so "MSSQL$SALES" gives instance
                    // "SALES".
                    var instanceName = isDefault ? "MSSQLSERVER" : service.ServiceName["MSSQL$".Length..];
                    var instance = new DiscoveredDatabaseInstance
                    {
                        InstanceName = instanceName,
                        Host = Environment.MachineName,
                        Port = isDefault ? 1433 : 0,
                        DatabaseType = DatabaseType.SqlServer,
                        Status = service.Status.ToString(),
                        ServiceName = service.ServiceName,
                        DisplayName = service.DisplayName,
                        Properties = new Dictionary<string, object>
                        {
                            ["DetectionMethod"] = "Windows Service"
                        }
                    };

                    // A stopped service cannot answer, so only running ones are asked for their version.
                    if (service.Status == ServiceControllerStatus.Running)
                    {
                        // The default instance is reached by machine name alone, and a named one
                        // as MACHINE\NAME.
                        await ReadVersionAsync(instance, isDefault ? Environment.MachineName : $"{Environment.MachineName}\\{instanceName}");
                    }
                    // Stopped services are still listed, but without a version read, so they also
                    // get no FriendlyVersion property.
                    instances.Add(instance);
                }
                catch (Exception ex)
                {
                    // A failure on one service skips only that service; the loop moves on to the
                    // next.
                    _logger.LogWarning(ex, "Error checking SQL Server service {ServiceName}", service.ServiceName);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error discovering SQL Server services");
        }
    }

    /// <summary>
    /// Adds the instances that answer the SQL Browser enumeration ("server" or "server\instance"),
    /// except those already found as local services.
    /// </summary>
    private async Task DiscoverBrowserInstancesAsync(List<DiscoveredDatabaseInstance> instances)
    {
        try
        {
            // The enumeration waits for answers from the network, so it runs on a pool thread.
            var names = await Task.Run(SqlServerDiscovery.DiscoverSqlServerInstances);

            // Answers that differ only in letter case are collapsed before parsing.
            foreach (var name in names.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Split at the first backslash only: "HOST\SALES" gives host HOST and instance
                // SALES, while a plain "HOST" means the default instance MSSQLSERVER.
                var parts = name.Split('\\', 2);
                var instanceName = parts.Length > 1 ? parts[1] : "MSSQLSERVER";
                // Host and instance name are compared ignoring case. Services found above carry
                // Environment.MachineName as Host, so a browser answer for this machine is dropped
                // only when it reports the host with that same text.
                if (instances.Any(i => i.Host.Equals(parts[0], StringComparison.OrdinalIgnoreCase) &&
                                       i.InstanceName.Equals(instanceName, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                // As with services, a named instance gets Port 0 and the default one 1433.
                var instance = new DiscoveredDatabaseInstance
                {
                    InstanceName = instanceName,
                    Host = parts[0],
                    Port = parts.Length > 1 ? 0 : 1433,
                    DatabaseType = DatabaseType.SqlServer,
                    Status = "Responding",
                    Properties = new Dictionary<string, object>
                    {
                        ["DetectionMethod"] = "SQL Browser"
                    }
                };
                // The full browser name is used as the data source, so a named instance is reached
                // as HOST\NAME.
                await ReadVersionAsync(instance, name);
                instances.Add(instance);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error discovering SQL Server instances through SQL Browser");
        }
    }

    /// <summary>
    /// Probes each configured port on localhost one by one; a port already held by an instance
    /// found earlier is skipped.
    /// </summary>
    private async Task ScanCommonPortsAsync(List<DiscoveredDatabaseInstance> instances)
    {
        // Only this host is scanned, under the name "localhost". An instance found earlier under
        // the machine name is therefore recognised here by its port, not its host.
        var host = "localhost";

        foreach (var port in _config.TestPorts)
        {
            try
            {
                // A port held by any earlier instance, whatever its host, is skipped before any
                // connect attempt. For example, a default service recorded at 1433 keeps 1433 out
                // of the scan.
                if (instances.Any(i => i.Port == port) || !await IsPortOpenAsync(host, port))
                {
                    continue;
                }

                var instance = new DiscoveredDatabaseInstance
                {
                    InstanceName = $"SQLServer-{port}",
                    Host = host,
                    Port = port,
                    DatabaseType = DatabaseType.SqlServer,
                    Status = "Port Open",
                    Properties = new Dictionary<string, object>
                    {
                        ["DetectionMethod"] = "Port Scan"
                    }
                };
                // Port-scan instances still get a version read, so an open port that refuses the
                // agent's integrated login keeps its version unset.
                await ReadVersionAsync(instance, $"{host},{port}");
                instances.Add(instance);
            }
            catch (Exception ex)
            {
                // A failure on one port skips only that port; the scan goes on with the next.
                _logger.LogDebug(ex, "Port scan failed for SQL Server port {Port}", port);
            }
        }
    }

    private async Task<bool> IsPortOpenAsync(string host, int port)
    {
        using var client = new TcpClient();
        var connectTask = client.ConnectAsync(host, port);
        var timeoutTask = Task.Delay(TimeSpan.FromSeconds(_config.TcpTimeoutSeconds));

        // The connect is raced against TcpTimeoutSeconds. A refused connect completes connectTask
        // as faulted; WhenAny returns it without throwing, and Connected is false, so the result
        // is false. On a timeout the connect is abandoned and the client is disposed when the
        // method returns.
        var completedTask = await Task.WhenAny(connectTask, timeoutTask);
        return completedTask == connectTask && client.Connected;
    }

    /// <summary>
    /// Reads version and edition through SqlClient; a failed connection leaves both "Unknown".
    /// FriendlyVersion is set either way ("Unknown" when the version is).
    /// </summary>
    private async Task ReadVersionAsync(DiscoveredDatabaseInstance instance, string dataSource)
    {
        try
        {
            using var connection = new SqlConnection(BuildConnectionString(dataSource, null, null));
            await connection.OpenAsync();

            using var command = new SqlCommand(
                "SELECT CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128)), CAST(SERVERPROPERTY('Edition') AS nvarchar(128))",
                connection);
            // The command timeout and the connect timeout both use SqlTimeoutSeconds, so a full
            // read can take about twice that value.
            command.CommandTimeout = _config.SqlTimeoutSeconds;

            using var reader = await command.ExecuteReaderAsync();
            // SERVERPROPERTY returns one row, and a NULL column becomes "Unknown". Without a row,
            // Version and Edition keep whatever they held.
            if (await reader.ReadAsync())
            {
                instance.Version = reader.IsDBNull(0) ? "Unknown" : reader.GetString(0);
                instance.Edition = reader.IsDBNull(1) ? "Unknown" : reader.GetString(1);
            }
        }
        catch (Exception ex)
        {
            // Only the message is logged, at debug level; the exception is swallowed so that
            // discovery carries on.
            _logger.LogDebug("Could not read the version of SQL Server {DataSource}: {Error}", dataSource, ex.Message);
        }

        // FriendlyVersion is derived from whatever Version holds after the attempt, including a
        // value set before this call.
        instance.Properties["FriendlyVersion"] = SqlServerVersionHelper.GetVersionNameFromString(instance.Version);
    }

    private string BuildConnectionString(string dataSource, string? username, string? password)
    {
        // TrustServerCertificate skips validation of the server's certificate, so servers with
        // self-signed certificates still connect.
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = dataSource,
            TrustServerCertificate = true,
            ConnectTimeout = _config.SqlTimeoutSeconds
        };

        // A username or password that is empty or only whitespace counts as absent, so a
        // half-supplied pair falls back to integrated security under the agent's account.
        if (!string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(password))
        {
            builder.UserID = username;
            builder.Password = password;
        }
        else
        {
            builder.IntegratedSecurity = true;
        }

        return builder.ConnectionString;
    }
}
