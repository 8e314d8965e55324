/*
 * Runs two SQL Server operations for the agent: executing a caller-supplied SQL script on a named
 * database, and masking columns whose names suggest personal data. Both methods turn the untyped
 * parameters into JSON, read named properties, and send progress updates keyed by the operation id
 * to the shared reporter. Script execution goes through a DatabaseManagement instance created for
 * each call. Masking opens its own SqlConnection, lists candidate columns, matches them against
 * MaskingHelpers rules and runs one generated statement per column. On error, script execution
 * returns a failure object, while masking rethrows.
 */
using FENLAVIA.Data;
using FENLAVIA.Utilities;
using FENLAVIA.Agent.Services;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using FENLAVIA.Agent.Models;

namespace FENLAVIA.Agent.Services.Operations;

/// <summary>
/// Executes SQL script operations
/// </summary>
public class ScriptOperationExecutor : IScriptOperationExecutor
{
    /// <summary>
    /// Shared by both methods; every update carries the caller's operationId so reports from
    /// concurrent operations stay apart.
    /// </summary>
    private readonly IAgentOperationProgressReporter _progressReporter;
    private readonly ILogger<ScriptOperationExecutor> _logger;
    /// <summary>
    /// Only used to create the logger handed to each per-call DatabaseManagement instance.
    /// </summary>
    private readonly ILoggerFactory _loggerFactory;

    public ScriptOperationExecutor(
        IAgentOperationProgressReporter progressReporter,
        ILogger<ScriptOperationExecutor> logger,
        ILoggerFactory loggerFactory)
    {
        _progressReporter = progressReporter;
        _logger = logger;
        _loggerFactory = loggerFactory;
    }

    /// <summary>
    /// Execute a SQL script on a database
    /// </summary>
    public async Task<object> ExecuteSqlScriptAsync(int operationId, object? parameters)
    {
        try
        {
            // Report progress: script execution
            await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress
            {
                StatusMessage = "__i18n:Agent_Progress_ScriptExecuting",
                PercentComplete = 0
            });

            // The check runs after the 0% report, so a call with no parameters still shows the
            // executing status before failing; the exception is caught below and returned as a
            // failure object rather than thrown.
            if (parameters == null)
            {
                throw new ArgumentException("Parameters are required for execute_sql_script operation");
            }

            // Extract parameters
            var paramJson = JsonSerializer.Serialize(parameters);
            // Serializing and reparsing lets any parameter shape (anonymous object, dictionary,
            // JsonElement) be read the same way by property name; TryGetProperty matches names
            // case-sensitively.
            using var doc = JsonDocument.Parse(paramJson);
            var root = doc.RootElement;

            // A missing property or JSON null becomes an empty string, which the whitespace checks
            // below reject; a non-string value makes GetString throw, which also ends in the
            // catch.
            string databaseName = root.TryGetProperty("databaseName", out var dbElement) ? dbElement.GetString() ?? "" : "";
            string sqlScript = root.TryGetProperty("sqlScript", out var scriptElement) ? scriptElement.GetString() ?? "" : "";
            string? serverName = root.TryGetProperty("serverName", out var srvElement) ? srvElement.GetString() : null;
            // This method reads serverUser and serverPassword, while masking reads userName and
            // password, so callers must send the keys each method expects.
            string? userName = root.TryGetProperty("serverUser", out var userElement) ? userElement.GetString() : null;
            string? password = root.TryGetProperty("serverPassword", out var passElement) ? passElement.GetString() : null;

            if (string.IsNullOrWhiteSpace(databaseName)) throw new ArgumentException("databaseName is required");
            if (string.IsNullOrWhiteSpace(sqlScript)) throw new ArgumentException("sqlScript is required");

            // Report progress: connecting
            await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress
            {
                StatusMessage = "__i18n:Agent_Progress_ScriptConnecting",
                PercentComplete = 25
            });

            // Execute the SQL script
            _logger.LogInformation("Executing SQL script on database {DatabaseName}", databaseName);

            var dbLogger = _loggerFactory.CreateLogger<FENLAVIA.Utilities.DatabaseManagement>();
            var dbManagement = new FENLAVIA.Utilities.DatabaseManagement(dbLogger);
            // A blank or missing server name falls back to localhost; user name and password are
            // passed on as given, possibly null.
            string srvName = string.IsNullOrWhiteSpace(serverName) ? "localhost" : serverName;
            dbManagement.SetServerConnection(srvName, userName, password);

            // Report progress: running script
            await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress
            {
                StatusMessage = "__i18n:Agent_Progress_ScriptRunning",
                PercentComplete = 50
            });

            // Synchronous call, so the thread blocks until the script finishes; an exception here
            // skips the 100% report and goes straight to the catch.
            dbManagement.ExecuteSqlScript(databaseName, sqlScript);

            // Report progress: operation completed
            await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress
            {
                StatusMessage = "__i18n:Agent_Progress_Completed",
                PercentComplete = 100
            });

            // executedAt is taken in UTC after the script has completed.
            return new
            {
                success = true,
                message = $"SQL script executed successfully on database {databaseName}",
                databaseName = databaseName,
                executedAt = DateTime.UtcNow
            };
        }
        catch (Exception ex)
        {
            // The error is returned, not rethrown, so the caller sees success false; details
            // carries the full exception text, stack trace included.
            _logger.LogError(ex, "Error executing SQL script: {Error}", ex.Message);
            return new
            {
                success = false,
                message = ex.Message,
                details = ex.ToString()
            };
        }
    }

    /// <summary>
    /// Apply data masking to PII columns in a database
    /// </summary>
    public async Task<object> ApplyDataMaskingAsync(int operationId, object? parameters)
    {
        try
        {
            // Parameters are not null-checked here: null serializes to JSON null, and
            // TryGetProperty on a non-object root throws InvalidOperationException, which the
            // outer catch rethrows.
            var paramJson = JsonSerializer.Serialize(parameters);
            using var doc = JsonDocument.Parse(paramJson);
            var root = doc.RootElement;

            var databaseName = root.TryGetProperty("databaseName", out var dbElement) ? dbElement.GetString() : null;
            var serverName = root.TryGetProperty("serverName", out var srvElement) ? srvElement.GetString() : null;
            var userName = root.TryGetProperty("userName", out var userElement) ? userElement.GetString() : null;
            var password = root.TryGetProperty("password", out var passElement) ? passElement.GetString() : null;
            // Absent or null mode defaults to replace; the value is passed unchecked to
            // BuildMaskSql.
            var dataMaskingMode = root.TryGetProperty("dataMaskingMode", out var modeElement) ? modeElement.GetString() ?? "replace" : "replace";

            if (string.IsNullOrWhiteSpace(databaseName)) throw new ArgumentException("databaseName parameter is required");
            // Unlike script execution, the server name is required here and has no localhost
            // fallback.
            if (string.IsNullOrWhiteSpace(serverName)) throw new ArgumentException("serverName parameter is required");

            await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress
            {
                StatusMessage = $"Connecting to '{databaseName}' on {serverName} to detect PII columns",
                PercentComplete = 5
            });

            var builder = new SqlConnectionStringBuilder
            {
                DataSource = serverName,
                InitialCatalog = databaseName,
                TrustServerCertificate = true,
                ConnectTimeout = 30
            };
            // SQL authentication is used only when both user and password are non-blank; a user
            // with an empty password falls back to integrated security under the agent process
            // account.
            if (!string.IsNullOrWhiteSpace(userName) && !string.IsNullOrWhiteSpace(password))
            {
                builder.UserID = userName;
                builder.Password = password;
            }
            else
            {
                builder.IntegratedSecurity = true;
            }

            var maskedColumns = new List<object>();
            var failedColumns = new List<string>();
            using var connection = new SqlConnection(builder.ConnectionString);
            // One open connection serves the column query and every mask statement, and is
            // disposed when the method exits, including on a throw.
            await connection.OpenAsync();

            await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress
            {
                StatusMessage = "__i18n:Agent_Progress_PiiScanning",
                PercentComplete = 10
            });

            // Rules are tried in their returned order, and the first rule whose pattern matches
            // decides a column's PII and mask type.
            var piiRules = MaskingHelpers.GetPiiDetectionRules();

            // Fetch all text/date columns in the database
            var candidateColumns = new List<(string Schema, string Table, string Column, string PiiType, string MaskType)>();
            var allColumns = new List<(string Schema, string Table, string Column, string DataType)>();

            // DB_NAME() limits results to the catalog named in the connection string; only the
            // listed string and date types are returned.
            using (var cmd = new SqlCommand(@"SELECT TABLE_SCHEMA, TABLE_NAME, COLUMN_NAME, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH
FROM INFORMATION_SCHEMA.COLUMNS
WHERE TABLE_CATALOG = DB_NAME()
  AND DATA_TYPE IN ('char','nchar','varchar','nvarchar','text','ntext','date','datetime','datetime2')
  AND TABLE_NAME NOT IN ('sysdiagrams')
  AND TABLE_SCHEMA NOT IN ('sys', 'INFORMATION_SCHEMA')
ORDER BY TABLE_SCHEMA, TABLE_NAME, COLUMN_NAME", connection)
            { CommandTimeout = 120 })
            {
                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    allColumns.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3)));
                }
            }

            _logger.LogInformation("Data masking: found {Count} text/date columns in database '{Db}'", allColumns.Count, databaseName);

            // Apply PII detection rules to columns
            foreach (var col in allColumns)
            {
                // Only these three date types can appear, since the query admits no other date
                // types.
                var isDateType = col.DataType == "date" || col.DataType == "datetime" || col.DataType == "datetime2";

                // Both branches break, so at most one rule is applied per column. If a datetime
                // column first matches a non-DateOfBirth rule, the column is skipped even if a
                // later DateOfBirth rule would also match.
                foreach (var (piiType, patterns, maskType) in piiRules)
                {
                    // Matching is a case-insensitive substring test on the column name alone;
                    // column contents are never read.
                    if (patterns.Any(p => col.Column.Contains(p, StringComparison.OrdinalIgnoreCase)))
                    {
                        // Date columns only qualify as a date of birth; the other masks are text.
                        if (isDateType && piiType != "DateOfBirth")
                        {
                            break;
                        }
                        candidateColumns.Add((col.Schema, col.Table, col.Column, piiType, maskType));
                        break;
                    }
                }
            }

            _logger.LogInformation("Data masking: {Count} PII candidate columns identified", candidateColumns.Count);

            await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress
            {
                StatusMessage = $"Detected {candidateColumns.Count} PII columns, applying masks...",
                PercentComplete = 30
            });

            // Apply masks
            int processed = 0;
            foreach (var (Schema, Table, Column, PiiType, MaskType) in candidateColumns)
            {
                try
                {
                    // The helper returns complete SQL text built from the names, mask type, mode
                    // and PII type; it runs as-is with no command parameters.
                    var maskedSql = MaskingHelpers.BuildMaskSql(Schema, Table, Column, MaskType, dataMaskingMode, PiiType);

                    long rowsAffected = 0;
                    using var cmd = new SqlCommand(maskedSql, connection) { CommandTimeout = 300 };

                    // The int count from ExecuteNonQueryAsync is widened to long and reported per
                    // column.
                    rowsAffected = await cmd.ExecuteNonQueryAsync();

                    maskedColumns.Add(new
                    {
                        schema = Schema,
                        table = Table,
                        column = Column,
                        piiType = PiiType,
                        maskType = MaskType,
                        rowsAffected
                    });
                    _logger.LogInformation("Masked {Schema}.{Table}.{Column} ({PiiType}/{MaskType}): {Rows} rows",
                        Schema, Table, Column, PiiType, MaskType, rowsAffected);
                }
                catch (Exception colEx)
                {
                    // A failure on one column is logged and recorded as failed, then the loop
                    // moves on, so one bad column does not stop the rest; the operation then fails.
                    _logger.LogWarning(colEx, "Could not mask column {Schema}.{Table}.{Column}: {Error}",
                        Schema, Table, Column, colEx.Message);
                    // Columns masked earlier stay masked; no transaction wraps the statements, so
                    // a later failure does not undo them.
                    failedColumns.Add($"{Schema}.{Table}.{Column}: {colEx.Message}");
                }

                processed++;
                // Progress spans 30 to 95 across the columns. With 4 candidates, the first gives
                // 30 + (int)(0.25 × 65) = 46 and the fourth gives 95; 100 is set only after the
                // loop. Math.Max guards the division, though the loop body never runs with zero
                // candidates.
                int pct = 30 + (int)((double)processed / Math.Max(1, candidateColumns.Count) * 65);
                await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress
                {
                    StatusMessage = $"Masking {Schema}.{Table}.{Column} ({processed}/{candidateColumns.Count})",
                    PercentComplete = pct
                });
            }

            // Thrown after every column has been tried, so the message lists all failures, joined
            // by semicolons.
            if (failedColumns.Count > 0)
                throw new InvalidOperationException($"Could not mask {failedColumns.Count} column(s): {string.Join("; ", failedColumns)}");

            await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress
            {
                StatusMessage = $"Data masking complete. {maskedColumns.Count} column(s) processed.",
                PercentComplete = 100
            });

            // A database with no matching columns still returns success, with an empty
            // maskedColumns list and totalMasked of 0.
            return new
            {
                success = true,
                databaseName = databaseName,
                maskedColumns = maskedColumns,
                totalMasked = maskedColumns.Count,
                executedAt = DateTime.UtcNow
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during data masking operation");
            // Rethrown so the caller sees the operation fail; per-column errors are collected in
            // the loop and fail the operation after it.
            throw;
        }
    }
}
