/*
 * Runs a set of agent operations: diagnostics that return a greeting, the time, the given
 * parameters or a wait; database-instance discovery through the injected DatabaseDiscoveryManager;
 * a file-existence check; and a list of user databases with their latest backup times on a SQL
 * Server. Most methods send a 0 percent progress update through the reporter, keyed by the
 * operation id, and a 100 percent update on success. Each returns an anonymous object. Parameters
 * arrive as an untyped object and are read either by a JSON serialize-and-parse round trip or
 * through ExtractPath. The try blocks log a failure and rethrow it, so no failure progress is
 * reported here.
 */
using FENLAVIA.Agent.Models;
using FENLAVIA.Agent.Services.Discovery;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.SqlClient;

namespace FENLAVIA.Agent.Services.Operations;

/// <summary>
/// Executes discovery and diagnostic operations including Hello, Time, Echo, Delay, and SQL Server discovery
/// </summary>
public class DiscoveryOperationExecutor : IDiscoveryOperationExecutor
{
    /// <summary>
    /// Receives every status update sent by this class. Messages are either keys with the "__i18n:"
    /// prefix or literal text built here, such as the database type, the server name or a database
    /// count.
    /// </summary>
    private readonly IAgentOperationProgressReporter _progressReporter;
    private readonly ILogger<DiscoveryOperationExecutor> _logger;
    /// <summary>
    /// Does the actual instance detection; the discovery methods here only pick the call, reshape
    /// the returned instances and add counts and a timestamp.
    /// </summary>
    private readonly DatabaseDiscoveryManager _discoveryManager;

    /// <summary>
    /// Initializes a new instance of the <see cref="DiscoveryOperationExecutor"/> class.
    /// </summary>
    public DiscoveryOperationExecutor(
        IAgentOperationProgressReporter progressReporter,
        ILogger<DiscoveryOperationExecutor> logger,
        DatabaseDiscoveryManager discoveryManager)
    {
        _progressReporter = progressReporter;
        _logger = logger;
        _discoveryManager = discoveryManager;
    }

    /// <summary>
    /// Executes the Hello operation, returning a greeting with timestamp.
    /// </summary>
    public async Task<object> ExecuteHelloAsync(int operationId, object? parameters)
    {
        // Each update is awaited, so the 0 percent update is sent before the result is built, and
        // an exception from the reporter ends the operation.
        await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress
        {
            StatusMessage = "__i18n:Agent_Progress_HelloExecuting",
            PercentComplete = 0
        });

        // The parameters argument is not read; the timestamp is taken in UTC between the two
        // progress updates.
        var result = new
        {
            message = "Hello from Agent",
            timestamp = DateTime.UtcNow
        };

        await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress
        {
            StatusMessage = "__i18n:Agent_Progress_Completed",
            PercentComplete = 100
        });

        return result;
    }

    /// <summary>
    /// Executes the Time operation, returning the agent's current time.
    /// </summary>
    public async Task<object> ExecuteTimeAsync(int operationId, object? parameters)
    {
        await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress
        {
            StatusMessage = "__i18n:Agent_Progress_TimeGetting",
            PercentComplete = 0
        });

        // Two separate reads of the clock; localTime uses the agent host's time zone, so comparing
        // the two values shows that host's offset from UTC.
        var result = new
        {
            utcTime = DateTime.UtcNow,
            localTime = DateTime.Now
        };

        await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress
        {
            StatusMessage = "__i18n:Agent_Progress_Completed",
            PercentComplete = 100
        });

        return result;
    }

    /// <summary>
    /// Executes the Echo operation, returning the parameters that were passed in.
    /// </summary>
    public async Task<object> ExecuteEchoAsync(int operationId, object? parameters)
    {
        await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress
        {
            StatusMessage = "__i18n:Agent_Progress_EchoProcessing",
            PercentComplete = 0
        });

        // When parameters is null, echo holds a fixed message instead, so the field is never null.
        // Any other value is returned as it arrived, with no copying or validation.
        var result = new
        {
            echo = parameters ?? "No parameters provided"
        };

        await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress
        {
            StatusMessage = "__i18n:Agent_Progress_Completed",
            PercentComplete = 100
        });

        return result;
    }

    /// <summary>
    /// Executes the Delay operation, simulating work for the specified duration.
    /// </summary>
    public async Task<object> ExecuteDelayAsync(object? parameters)
    {
        // Used when parameters is null or cannot be read as an integer. A boxed int is used
        // directly. Anything else goes through ToString and int.TryParse: the string "250" gives
        // 250, while a double 2.5 fails to parse and keeps 1000.
        int delayMs = 1000;

        if (parameters is int intValue)
        {
            delayMs = intValue;
        }
        else if (parameters != null && int.TryParse(parameters.ToString(), out var parsedDelay))
        {
            delayMs = parsedDelay;
        }

        // No progress is reported for this operation; the task simply completes after the wait.
        await Task.Delay(delayMs);

        return new
        {
            delayed = $"Delayed for {delayMs}ms",
            timestamp = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Discovers SQL Server instances on the agent host.
    /// Returns instance name, hostname, port, status, version, and edition.
    /// </summary>
    public async Task<object> DiscoverSqlInstancesAsync(int operationId, object? parameters)
    {
        try
        {
            await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress
            {
                StatusMessage = "__i18n:Agent_Progress_DiscoverySqlStart",
                PercentComplete = 0
            });

            _logger.LogInformation("Discovering SQL Server instances using new discovery manager");

            // The database type is fixed to SqlServer and the parameters argument is not read.
            var instances = await _discoveryManager.DiscoverInstancesAsync(FENLAVIA.Data.Models.DatabaseType.SqlServer);

            // friendlyVersion and detectionMethod come from the instance's Properties dictionary
            // and fall back to "Unknown" when the key is absent. Only this method includes
            // friendlyVersion. ToList runs the projection once, so the returned object holds a
            // finished list.
            var discoveredInstances = instances.Select(instance => new
            {
                instanceName = instance.InstanceName,
                hostname = instance.Host,
                port = instance.Port,
                serviceName = instance.ServiceName,
                status = instance.Status,
                displayName = instance.DisplayName,
                version = instance.Version,
                friendlyVersion = instance.Properties.GetValueOrDefault("FriendlyVersion", "Unknown"),
                edition = instance.Edition,
                databaseType = instance.DatabaseType.ToString(),
                detectionMethod = instance.Properties.GetValueOrDefault("DetectionMethod", "Unknown")
            }).ToList();

            _logger.LogInformation("Discovered {Count} SQL Server instances", instances.Count);

            await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress
            {
                StatusMessage = "__i18n:Agent_Progress_Completed",
                PercentComplete = 100
            });

            return new
            {
                instances = discoveredInstances,
                discoveredAt = DateTime.UtcNow,
                count = instances.Count,
                databaseType = FENLAVIA.Data.Models.DatabaseType.SqlServer.ToString()
            };
        }
        catch (Exception ex)
        {
            // Only the exception message is logged here; the bare throw rethrows the original
            // exception with its stack trace intact.
            _logger.LogError("Failed to discover SQL Server instances: {Error}", ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Discovers all supported database instances across all database types on the agent host.
    /// </summary>
    public async Task<object> DiscoverAllDatabaseInstancesAsync(int operationId, object? parameters)
    {
        try
        {
            await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress
            {
                StatusMessage = "__i18n:Agent_Progress_DiscoveryAllStart",
                PercentComplete = 0
            });

            _logger.LogInformation("Discovering all database instances across all supported types");

            var allInstances = await _discoveryManager.DiscoverAllInstancesAsync();

            // Groups instances by type and keys each group with the enum name. For example, two
            // SqlServer instances and one PostgreSQL instance give {"SqlServer": [2 items],
            // "PostgreSQL": [1 item]}. A type with no instances has no key at all; supportedTypes
            // in the result lists every type the manager supports, so callers can tell the two
            // cases apart.
            var instancesByType = allInstances
                .GroupBy(i => i.DatabaseType)
                .ToDictionary(
                    g => g.Key.ToString(),
                    g => g.Select(instance => new
                    {
                        instanceName = instance.InstanceName,
                        hostname = instance.Host,
                        port = instance.Port,
                        serviceName = instance.ServiceName,
                        status = instance.Status,
                        displayName = instance.DisplayName,
                        version = instance.Version,
                        edition = instance.Edition,
                        databaseType = instance.DatabaseType.ToString(),
                        detectionMethod = instance.Properties.GetValueOrDefault("DetectionMethod", "Unknown")
                    }).ToList()
                );

            var totalCount = allInstances.Count;
            // TypeCount counts only the types that produced at least one instance, not the
            // supported types.
            _logger.LogInformation("Discovered {Count} database instances across {TypeCount} database types",
                totalCount, instancesByType.Count);

            await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress
            {
                StatusMessage = "__i18n:Agent_Progress_Completed",
                PercentComplete = 100
            });

            return new
            {
                instancesByType = instancesByType,
                supportedTypes = _discoveryManager.GetSupportedDatabaseTypes().Select(t => t.ToString()),
                discoveredAt = DateTime.UtcNow,
                totalCount = totalCount
            };
        }
        catch (Exception ex)
        {
            _logger.LogError("Failed to discover database instances: {Error}", ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Discovers database instances of a specific database type on the agent host.
    /// Requires databaseType parameter (SqlServer, Oracle, MySQL, PostgreSQL, SQLite).
    /// </summary>
    public async Task<object> DiscoverDatabaseInstancesByTypeAsync(int operationId, object? parameters)
    {
        try
        {
            await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress
            {
                StatusMessage = "__i18n:Agent_Progress_DiscoveryParamsParsing",
                PercentComplete = 0
            });

            // Parse databaseType from parameters
            using var jsonDoc = JsonDocument.Parse(JsonSerializer.Serialize(parameters));
            var root = jsonDoc.RootElement;
            // Serializing then parsing lets anonymous objects, dictionaries and JsonElement values
            // all be read the same way. If parameters is null, the root is a JSON null and
            // TryGetProperty throws. A non-string databaseType value makes GetString throw. Either
            // exception reaches the catch below.
            var databaseTypeStr = root.TryGetProperty("databaseType", out var dbTypeProp)
                ? dbTypeProp.GetString()
                : null;

            // Parsing ignores case, so "sqlserver" and "SQLSERVER" both give SqlServer. A missing,
            // empty or unrecognised name ends the operation with an ArgumentException.
            if (string.IsNullOrEmpty(databaseTypeStr) || !Enum.TryParse<FENLAVIA.Data.Models.DatabaseType>(databaseTypeStr, true, out var databaseType))
            {
                throw new ArgumentException("Valid databaseType parameter is required (SqlServer, Oracle, MySQL, PostgreSQL, SQLite)");
            }

            // This 25 percent message is literal text with the parsed enum name, not a translation
            // key.
            await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress
            {
                StatusMessage = $"Discovering {databaseType} instances",
                PercentComplete = 25
            });

            _logger.LogInformation("Discovering {DatabaseType} instances", databaseType);

            var instances = await _discoveryManager.DiscoverInstancesAsync(databaseType);

            var formattedInstances = instances.Select(instance => new
            {
                instanceName = instance.InstanceName,
                hostname = instance.Host,
                port = instance.Port,
                serviceName = instance.ServiceName,
                status = instance.Status,
                displayName = instance.DisplayName,
                version = instance.Version,
                edition = instance.Edition,
                databaseType = instance.DatabaseType.ToString(),
                detectionMethod = instance.Properties.GetValueOrDefault("DetectionMethod", "Unknown")
            }).ToList();

            _logger.LogInformation("Discovered {Count} {DatabaseType} instances",
                formattedInstances.Count, databaseType);

            await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress
            {
                StatusMessage = "__i18n:Agent_Progress_Completed",
                PercentComplete = 100
            });

            return new
            {
                instances = formattedInstances,
                discoveredAt = DateTime.UtcNow,
                count = formattedInstances.Count,
                databaseType = databaseType.ToString()
            };
        }
        catch (Exception ex)
        {
            _logger.LogError("Failed to discover database instances by type: {Error}", ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Verifies if a file exists at the specified path on the agent's filesystem.
    /// Parameters: filePath (full path to file)
    /// </summary>
    public async Task<object> VerifyFileExistsAsync(int operationId, object? parameters)
    {
        try
        {
            await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress
            {
                StatusMessage = "__i18n:Agent_Progress_VerifyingFile",
                PercentComplete = 0
            });

            // Extract file path using type-safe extraction helper
            var filePath = ExtractPath(parameters, "filePath", "FilePath", "path");

            // The path is logged before the blank check, so an empty result also appears in the
            // log.
            _logger.LogInformation("Verifying file existence: {FilePath}", filePath);

            // ExtractPath returns "" rather than null when it finds nothing, so this check catches
            // a missing property, a null property value and an unsupported parameter shape alike.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException("File path is required for verification");
            }

            // File.Exists returns false instead of throwing for a path that does not exist, a
            // directory, an invalid path or one the agent cannot access. In all these cases exists
            // is false.
            var exists = File.Exists(filePath);

            await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress
            {
                StatusMessage = "__i18n:Agent_Progress_Completed",
                PercentComplete = 100
            });

            return new
            {
                filePath = filePath,
                exists = exists,
                checkedAt = DateTime.UtcNow
            };
        }
        catch (Exception ex)
        {
            _logger.LogError("Failed to verify file existence: {Error}", ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Executes the ListDatabasesOnServer operation.
    /// Connects to a SQL Server and returns a list of user databases with backup status.
    /// </summary>
    public async Task<object> ListDatabasesOnServerAsync(int operationId, object? parameters)
    {
        try
        {
            // Same serialize-and-parse round trip as the type lookup above. A null parameters
            // value or a non-string property value throws here and is logged by the catch.
            using var jsonDoc = JsonDocument.Parse(JsonSerializer.Serialize(parameters));
            var root = jsonDoc.RootElement;

            var serverName = root.TryGetProperty("serverName", out var sn) ? sn.GetString() : null;
            var username = root.TryGetProperty("username", out var u) ? u.GetString() : null;
            var password = root.TryGetProperty("password", out var p) ? p.GetString() : null;

            // Only serverName is required; username and password decide the authentication mode
            // below.
            if (string.IsNullOrWhiteSpace(serverName))
                throw new ArgumentException("serverName parameter is required");

            await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress
            {
                StatusMessage = "Connecting to " + serverName + "...",
                PercentComplete = 10
            });

            // Build connection string
            var connStrBuilder = new SqlConnectionStringBuilder
            {
                DataSource = serverName,
                ConnectTimeout = 15
            };

            // SQL authentication is used only when both username and password are non-blank. If
            // either is missing, the connection uses integrated security under the agent process's
            // account. For example, a username with an empty password connects with integrated
            // security and the username is not used.
            if (!string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(password))
            {
                connStrBuilder.UserID = username;
                connStrBuilder.Password = password;
            }
            else
            {
                connStrBuilder.IntegratedSecurity = true;
            }

            // The builder's 15-second ConnectTimeout limits how long opening the connection may
            // take before a SqlException is raised.
            await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress
            {
                StatusMessage = "__i18n:Agent_Progress_QueryingDatabases",
                PercentComplete = 40
            });

            // Filled inside the Task.Run lambda and read only after that task has been awaited, so
            // the list is never used by two threads at once.
            var databases = new List<object>();

            // The connection, query and read loop run on a thread-pool task. Because it is
            // awaited, a connection or query exception propagates to the catch below.
            await Task.Run(async () =>
            {
                using var connection = new SqlConnection(connStrBuilder.ConnectionString);
                await connection.OpenAsync();

                // Query for user databases with last backup timestamps per backup type
                var query = @"
SELECT
    d.name                      AS DatabaseName,
    d.recovery_model_desc       AS RecoveryModel,
    d.state_desc                AS State,
    MAX(CASE WHEN bs.type = 'D' THEN bs.backup_finish_date END) AS LastFullBackup,
    MAX(CASE WHEN bs.type = 'I' THEN bs.backup_finish_date END) AS LastDifferentialBackup,
    MAX(CASE WHEN bs.type = 'L' THEN bs.backup_finish_date END) AS LastLogBackup
FROM sys.databases d
LEFT JOIN msdb.dbo.backupset bs ON d.name = bs.database_name
WHERE d.name NOT IN ('master', 'tempdb', 'model', 'msdb')
  AND d.state_desc = 'ONLINE'
GROUP BY d.name, d.recovery_model_desc, d.state_desc
ORDER BY d.name";

                // The LEFT JOIN keeps databases that have never been backed up, with NULL dates.
                // System databases and databases that are not ONLINE are excluded, and grouping
                // reduces the backup history to the latest finish date for each backup type code.
                using var command = new SqlCommand(query, connection);
                // The 30-second limit applies to running this query, separate from the connect
                // timeout.
                command.CommandTimeout = 30;

                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // Ordinals 0 to 5 follow the SELECT column order, so reordering the query's
                    // columns must be matched here. A backup date is null when no backup of that
                    // type is recorded for the database.
                    databases.Add(new
                    {
                        DatabaseName = reader.GetString(0),
                        RecoveryModel = reader.GetString(1),
                        State = reader.GetString(2),
                        LastFullBackup = reader.IsDBNull(3) ? (DateTime?)null : reader.GetDateTime(3),
                        LastDifferentialBackup = reader.IsDBNull(4) ? (DateTime?)null : reader.GetDateTime(4),
                        LastLogBackup = reader.IsDBNull(5) ? (DateTime?)null : reader.GetDateTime(5)
                    });
                }
            });

            // The final message is literal text with the count. For example, three rows give
            // "Found 3 database(s)".
            await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress
            {
                StatusMessage = $"Found {databases.Count} database(s)",
                PercentComplete = 100
            });

            _logger.LogInformation("ListDatabasesOnServer: Found {Count} databases on {Server}", databases.Count, serverName);

            // Rows keep the query's ORDER BY, so databases are listed by name.
            return new
            {
                databases = databases
            };
        }
        catch (Exception ex)
        {
            // Unlike the other methods, this passes the exception itself, so the log keeps its
            // type and stack trace.
            _logger.LogError(ex, "Failed to list databases on server");
            throw;
        }
    }

    /// <summary>
    /// Robustly extracts a file path from parameters, handling both JsonElement and other object types.
    /// </summary>
    private string ExtractPath(object? parameters, params string[] propertyNames)
    {
        // If parameters is already a string, return it
        if (parameters is string strValue)
            return strValue;

        // If it's a JsonElement, safely extract
        if (parameters is JsonElement jsonElement)
        {
            // Names are tried in the order given, and the first one present wins: with both
            // "filePath" and "path" present, filePath is used. Property lookup is case-sensitive,
            // so "filePath" and "FilePath" are listed separately. A matched value that is a number
            // or an object makes GetString throw, and that exception reaches the caller's catch.
            foreach (var propertyName in propertyNames)
            {
                // TryGetProperty throws InvalidOperationException when the element is not an
                // object, so other kinds, such as a bare string, skip the lookup.
                if (jsonElement.ValueKind == JsonValueKind.Object && jsonElement.TryGetProperty(propertyName, out var value))
                    return value.GetString() ?? "";
            }

            // Try to return the string value if the JSON itself is a string
            if (jsonElement.ValueKind == JsonValueKind.String)
                return jsonElement.GetString() ?? "";

            // Reached when an object has none of the names, or when the element is a number,
            // array, boolean or null.
            _logger.LogWarning("JsonElement does not contain any of the expected path properties: {Properties}",
                string.Join(", ", propertyNames));
            return "";
        }

        // For other object types or if parameters is null, try serializing to JSON as fallback
        if (parameters != null)
        {
            // Handles anonymous objects, dictionaries and other types. Default serializer options
            // keep member names as declared, so new { FilePath = "x" } becomes {"FilePath":"x"}
            // and matches the second name.
            var jsonStr = JsonSerializer.Serialize(parameters);
            // Logs the whole serialized parameter object at debug level before the lookup.
            _logger.LogDebug("Extracting path from parameters JSON (fallback path): {ParamJson}", jsonStr);

            try
            {
                using var doc = JsonDocument.Parse(jsonStr);
                var root = doc.RootElement;
                foreach (var propertyName in propertyNames)
                {
                    if (root.TryGetProperty(propertyName, out var value))
                        return value.GetString() ?? "";
                }
                // When no named property exists, "" is returned so the caller's blank-path check
                // reports the problem.
                return "";
            }
            catch
            {
                // This is reached when the serialized root is not an object, for example a number,
                // and TryGetProperty throws, or when the path value is not a string.
                return "";
            }
        }

        // Reached only when parameters is null.
        return "";
    }
}
