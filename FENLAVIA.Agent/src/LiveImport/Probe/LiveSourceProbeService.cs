using System.Threading;
using System.Threading.Tasks;
using FENLAVIA.Agent.Services.LiveImport.Safety;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace FENLAVIA.Agent.Services.LiveImport.Probe;

/// <summary>Production implementation of ILiveSourceProbeService.</summary>
public sealed class LiveSourceProbeService : ILiveSourceProbeService
{
    private readonly ILiveImportSafetyGuard _guard;
    private readonly ISqlConnectionFactory _connectionFactory;
    private readonly ILogger<LiveSourceProbeService> _logger;

    public LiveSourceProbeService(
        ILiveImportSafetyGuard guard,
        ISqlConnectionFactory connectionFactory,
        ILogger<LiveSourceProbeService> logger)
    {
        _guard = guard;
        _connectionFactory = connectionFactory;
        _logger = logger;
    }

    public async Task<ProbeResult> ProbeAsync(
        LiveSourceConnectionDetails details,
        CancellationToken cancellationToken)
    {
        // Build a connection string from the details.
        var connectionString = BuildConnectionString(details);

        // Only SqlException and guard refusals are turned into a failed result; an
        // ArgumentException from missing SQL Auth credentials is thrown before this block and
        // reaches the caller.
        try
        {
            // Disposed on every exit path, including the caught SqlException and guard refusal
            // paths.
            await using var conn = _connectionFactory.Create(connectionString);
            await conn.OpenAsync(cancellationToken);

            // Server version — full @@VERSION string.
            var version = await RunScalarAsync<string>(conn, "SELECT @@VERSION", cancellationToken);

            // Product major version (e.g. 15 for SQL 2019, 16 for 2022).
            var majorRaw = await RunScalarAsync<object>(conn, "SELECT SERVERPROPERTY('ProductMajorVersion')", cancellationToken);
            // SERVERPROPERTY returns sql_variant, so the value may arrive as int, long or string;
            // anything unparseable becomes null rather than failing the probe.
            int? productMajor = majorRaw switch
            {
                int  i => i,
                long l => (int)l,
                string s when int.TryParse(s, out var p) => p,
                _ => null,
            };

            // Edition string.
            var edition = await RunScalarAsync<string>(conn, "SELECT SERVERPROPERTY('Edition')", cancellationToken);

            // Host platform.
            var hostPlatform = await RunScalarAsync<string>(conn, "SELECT SERVERPROPERTY('HostPlatform')", cancellationToken);

            // BACKUP DATABASE permission check. Returns 1 if we can backup the
            // target database, 0 if we can't, NULL if we couldn't evaluate.
            bool? hasBackupPermission = await RunPermissionCheckAsync(
                conn,
                "SELECT HAS_PERMS_BY_NAME(@db, 'DATABASE', 'BACKUP DATABASE')",
                details.DatabaseName,
                cancellationToken);

            // Rough estimate of source database size on disk.
            long? estimatedBytes = await RunDatabaseScopedScalarAsync<long?>(
                conn,
                "SELECT SUM(CAST(size AS bigint)) * 8 * 1024 FROM sys.database_files",
                details.DatabaseName,
                cancellationToken);

            // Success only means every statement ran; permission and size may still be null when
            // the server could not evaluate them.
            return new ProbeResult(
                Success: true,
                Version: version,
                ProductMajorVersion: productMajor,
                Edition: edition,
                HostPlatform: hostPlatform,
                HasBackupPermission: hasBackupPermission,
                EstimatedDatabaseSizeBytes: estimatedBytes,
                ErrorMessage: null
            );
        }
        catch (SqlException ex)
        {
            // Only server, port and message are logged, so credentials in the connection string
            // stay out of the log.
            _logger.LogWarning(
                ex,
                "Probe to {Server}:{Port} failed: {Message}",
                details.Server, details.Port, ex.Message);

            return new ProbeResult(
                Success: false,
                Version: null,
                ProductMajorVersion: null,
                Edition: null,
                HostPlatform: null,
                HasBackupPermission: null,
                EstimatedDatabaseSizeBytes: null,
                ErrorMessage: ex.Message);
        }
        catch (LiveImport.Safety.LiveImportSafetyViolationException ex)
        {
            // Return a clean error rather than crashing.
            _logger.LogError(ex, "Probe statement was refused by the safety guard. This is a code bug.");
            return new ProbeResult(
                Success: false,
                Version: null,
                ProductMajorVersion: null,
                Edition: null,
                HostPlatform: null,
                HasBackupPermission: null,
                EstimatedDatabaseSizeBytes: null,
                ErrorMessage: $"Probe statement refused by safety guard: {ex.Message}");
        }
    }

        // ── helpers ───────────────────────────────────────────────────────
        //
        // Every method in this block constructs exactly one SELECT string that
        // is a compile-time constant (or a parameterised variant of one).

        private async Task<T?> RunScalarAsync<T>(
            SqlConnection conn,
            string sql,
            CancellationToken ct)
        {
            // The guard runs before any command is built, so a refused statement never reaches the
            // server and surfaces as LiveImportSafetyViolationException.
            _guard.EnsureSafe(sql);
            // ALLOW_UNSAFE_EXECUTE: source database, SELECT only, called once
            // during probe — no data is written. Safety guard runs above
            // regardless.
            await using var cmd = new SqlCommand(sql, conn);
            // ExecuteScalar reads the first column of the first row; an empty result set yields
            // null.
            var raw = await cmd.ExecuteScalarAsync(ct);
            // Null or DBNull come back as default(T), so a non-nullable T such as long would give
            // 0 instead of signalling "unknown".
            return ConvertScalar<T>(raw);
        }

        /// <summary>
        /// Converts the raw value returned by SqlCommand.ExecuteScalarAsync into
        /// the typed result the caller asked for. Never throws on null/DBNull —
        /// callers pass T as a nullable type when they want to accept those cases.
        /// Everything else goes through Convert.ChangeType.
        /// </summary>
        internal static T? ConvertScalar<T>(object? raw)
        {
            // DBNull is a SQL NULL, which is treated the same as no row.
            if (raw is null or DBNull) return default;
            // Convert.ChangeType cannot target Nullable<T>, so the underlying type is used; e.g. T
            // = long? converts to long.
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            // Throws InvalidCastException or FormatException when the raw value cannot convert; no
            // catch here handles those.
            return (T?)Convert.ChangeType(raw, type);
        }

        private async Task<bool?> RunPermissionCheckAsync(
            SqlConnection conn,
            string sql,
            string databaseName,
            CancellationToken ct)
        {
            _guard.EnsureSafe(sql);
            // ALLOW_UNSAFE_EXECUTE: source database, SELECT only, called once
            // during probe — no data is written. The parameter is a
            // database NAME being tested for backup permission, not a mutation.
            await using var cmd = new SqlCommand(sql, conn);
            // Passed as a parameter, not concatenated, so the database name cannot alter the
            // statement text; names longer than 256 characters are truncated.
            cmd.Parameters.Add(new SqlParameter("@db", System.Data.SqlDbType.NVarChar, 256)
            {
                Value = databaseName,
            });
            var raw = await cmd.ExecuteScalarAsync(ct);
            // HAS_PERMS_BY_NAME returns 1, 0 or NULL; 0 maps to false, anything other than an int
            // maps to null meaning "could not evaluate".
            return raw switch
            {
                int  i => i == 1,
                null   => null,
                DBNull => null,
                _      => null,
            };
        }

        /// <summary>
        /// Leaves the connection switched to databaseName, so any later statement on it runs in
        /// that database.
        /// </summary>
        private async Task<T?> RunDatabaseScopedScalarAsync<T>(
            SqlConnection conn,
            string sql,
            string databaseName,
            CancellationToken ct)
        {
            // Switch to the target database so sys.* views resolve against it
            // before the size query.
            await conn.ChangeDatabaseAsync(databaseName, ct);
            // sys.database_files counts 8 KB pages, so the query multiplies by 8 * 1024; e.g.
            // 131072 pages is 1 GB.
            return await RunScalarAsync<T>(conn, sql, ct);
        }

        /// <summary>
        /// Constructs the connection string with ApplicationName set so the
        /// source DBA can see who's connected in sys.dm_exec_sessions. The
        /// password is never logged.
        /// </summary>
        private static string BuildConnectionString(LiveSourceConnectionDetails details)
        {
            // 15 s connect and 30 s per-command limits keep the probe from hanging on an
            // unreachable or busy source.
            var builder = new SqlConnectionStringBuilder
            {
                DataSource        = $"{details.Server},{details.Port}",
                InitialCatalog    = details.DatabaseName,
                ApplicationName   = "PelleVik Live Import",
                ConnectTimeout    = 15,
                CommandTimeout    = 30,
                Encrypt           = true,
            };

            // Any mode other than SqlAuth uses Windows integrated security, so the agent's own
            // identity connects.
            if (details.AuthMode == LiveSourceAuthMode.SqlAuthentication)
            {
                builder.UserID   = details.Username ?? throw new ArgumentException("Username required for SQL Auth", nameof(details));
                builder.Password = details.Password ?? throw new ArgumentException("Password required for SQL Auth", nameof(details));
            }
            else
            {
                builder.IntegratedSecurity = true;
            }

            return builder.ConnectionString;
        }

        // ── compile-time constants ────────────────────────────────────────

        /// <summary>
        /// Every SELECT string in this service. Exposed as an internal field for
        /// tests that assert "no probe statement contains DDL/DML keywords."
        /// </summary>
        internal static readonly string[] ProbeStatements = new[]
        {
            "SELECT @@VERSION",
            "SELECT SERVERPROPERTY('ProductMajorVersion')",
            "SELECT SERVERPROPERTY('Edition')",
            "SELECT SERVERPROPERTY('HostPlatform')",
        };
}
