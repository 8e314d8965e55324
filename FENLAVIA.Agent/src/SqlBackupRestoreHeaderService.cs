using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace FENLAVIA.Agent.Services {
/// <summary>
    /// Service for executing RESTORE HEADERONLY SQL commands and parsing backup header information.
    /// </summary>
    public class SqlBackupRestoreHeaderService : ISqlBackupRestoreHeaderService {
        private readonly ILogger<SqlBackupRestoreHeaderService> _logger;
        /// <summary>
        /// The logger is the only dependency, and no connection state is kept between calls.
        /// </summary>
        public SqlBackupRestoreHeaderService(ILogger<SqlBackupRestoreHeaderService> logger) {
            _logger = logger;
        }
        /// <summary>
        /// Opens a SQL Server connection to the specified server.
        /// </summary>
        /// <param name="serverName">SQL Server instance name or IP address</param>
        /// <param name="username">Optional SQL authentication username (if null or empty, uses integrated security)</param>
        /// <param name="password">Required when username is provided</param>
        /// <returns>An open SqlConnection; caller is responsible for disposing it.</returns>
        public async Task<SqlConnection> OpenConnectionAsync(string serverName, string? username = null, string? password = null) {
            // Connections are created per call and are not pooled or cached by this class. The
            // caller owns the returned connection.
            var connectionStringBuilder = BuildConnectionStringBuilder(serverName, username, password);
            var connection = new SqlConnection(connectionStringBuilder.ConnectionString);
            await connection.OpenAsync();
            return connection;
        }
        /// <summary>
        /// Executes RESTORE HEADERONLY on a backup file and extracts header information.
        /// Backup path must be accessible to SQL Server (typically on a shared folder).
        /// </summary>
        /// <param name="backupFilePath">Path to the backup file</param>
        /// <param name="serverName">SQL Server instance name or IP address</param>
        /// <param name="username">Optional SQL authentication username (if null or empty, uses integrated security)</param>
        /// <param name="password">Required when username is provided</param>
        /// <returns>BackupHeaderInfo if successful; null if SQL Server cannot access the file or header cannot be read</returns>
        public async Task<BackupHeaderInfo?> GetBackupHeaderInfoAsync(string backupFilePath, string serverName, string? username = null, string? password = null) {
            if (string.IsNullOrWhiteSpace(serverName)) {
                _logger.LogWarning("Server name is null or empty");
                return null;
            }
            try {
                // The connection is disposed when this method returns. The overload it calls does
                // not dispose the connection it is given.
                using var connection = await OpenConnectionAsync(serverName, username, password);
                // A missing or empty backup path is not checked here; the overload that takes a
                // connection handles it and returns null.
                return await GetBackupHeaderInfoAsync(backupFilePath, connection);
            }
            catch (SqlException ex) {
                _logger.LogError(ex, "SQL error executing RESTORE HEADERONLY for {BackupFile}: {Message}", backupFilePath, ex.Message);
                return null;
            }
            catch (Exception ex) {
                _logger.LogError(ex, "Unexpected error executing RESTORE HEADERONLY for {BackupFile}: {Message}", backupFilePath, ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Executes RESTORE HEADERONLY on a backup file using an existing database connection and extracts header information.
        /// The connection parameter is preferred as it reuses an existing connection instead of creating a new one.
        /// </summary>
        /// <param name="backupFilePath">Path to the backup file (must be accessible to SQL Server)</param>
        /// <param name="connection">Existing SqlConnection to use for executing the command (preferred over connection parameters)</param>
        /// <returns>BackupHeaderInfo if successful; null if SQL Server cannot access the file or header cannot be read</returns>
        public async Task<BackupHeaderInfo?> GetBackupHeaderInfoAsync(string backupFilePath, SqlConnection connection) {
            if (string.IsNullOrWhiteSpace(backupFilePath)) {
                _logger.LogWarning("Backup file path is null or empty");
                return null;
            }
            try {
                // The path is passed as a parameter, not concatenated into the SQL text. The
                // server resolves it, so it must be reachable from the server's machine, not from
                // this process.
                using var command = new SqlCommand("RESTORE HEADERONLY FROM DISK = @BackupFilePath", connection);
                command.Parameters.AddWithValue("@BackupFilePath", backupFilePath);
                // A timeout here raises a SqlException, which is caught below and turned into
                // null.
                command.CommandTimeout = 120; // 2 minutes for large backup files
                using var reader = await command.ExecuteReaderAsync();
                // Only the first row is read. When the file holds several backup sets, only the
                // first set is described.
                if (await reader.ReadAsync()) {
                    var info = new BackupHeaderInfo { IsValid = true };
                    // Extract DatabaseName
                    if (reader.HasColumn("DatabaseName") && !reader.IsDBNull(reader.GetOrdinal("DatabaseName"))) {
                        info.DatabaseName = reader.GetString(reader.GetOrdinal("DatabaseName"));
                    }
                    // Extract BackupType
                    if (reader.HasColumn("BackupType") && !reader.IsDBNull(reader.GetOrdinal("BackupType"))) {
                        // BackupType arrives as a smallint.
                        var backupType = reader.GetInt16(reader.GetOrdinal("BackupType"));
                        info.BackupTypeCode = backupType;
                        // Codes outside the mapped set still keep their raw value in
                        // BackupTypeCode, while the name becomes "Unknown".
                        info.BackupType = backupType switch {
                            1 => "Database",
                            2 => "Transaction Log",
                            4 => "File/Filegroup",
                            5 => "Differential Database",
                            6 => "Differential File",
                            _ => "Unknown"
                        };
                    }
                    // Extract SoftwareVersionMajor, SoftwareVersionMinor, SoftwareVersionBuild
                    if (reader.HasColumn("SoftwareVersionMajor") && !reader.IsDBNull(reader.GetOrdinal("SoftwareVersionMajor")) &&
                        reader.HasColumn("SoftwareVersionMinor") && !reader.IsDBNull(reader.GetOrdinal("SoftwareVersionMinor")) &&
                        reader.HasColumn("SoftwareVersionBuild") && !reader.IsDBNull(reader.GetOrdinal("SoftwareVersionBuild"))) {
                        // GetInt32 is used, so these version columns must be int-typed, or the
                        // whole result becomes null.
                        var major = reader.GetInt32(reader.GetOrdinal("SoftwareVersionMajor"));
                        var minor = reader.GetInt32(reader.GetOrdinal("SoftwareVersionMinor"));
                        var build = reader.GetInt32(reader.GetOrdinal("SoftwareVersionBuild"));
                        info.SqlServerVersion = FENLAVIA.Utilities.SqlServerVersionHelper.FormatVersionWithDetails(major, minor, build);
                    }
                    // Extract BackupDate (UTC)
                    if (reader.HasColumn("BackupFinishDate") && !reader.IsDBNull(reader.GetOrdinal("BackupFinishDate"))) {
                        // The value is stored as read, with no time zone conversion, so its Kind
                        // is whatever the reader returns despite the Utc property names.
                        var backupFinishDate = reader.GetDateTime(reader.GetOrdinal("BackupFinishDate"));
                        info.BackupDate = backupFinishDate;
                        info.BackupFinishDateUtc = backupFinishDate;
                    }
                    if (reader.HasColumn("BackupStartDate") && !reader.IsDBNull(reader.GetOrdinal("BackupStartDate"))) {
                        info.BackupStartDateUtc = reader.GetDateTime(reader.GetOrdinal("BackupStartDate"));
                    }
                    // Extract LSN values
                    info.FirstLsn = TryGetDecimal(reader, "FirstLSN");
                    info.LastLsn = TryGetDecimal(reader, "LastLSN");
                    info.CheckpointLsn = TryGetDecimal(reader, "CheckpointLSN");
                    info.DatabaseBackupLsn = TryGetDecimal(reader, "DatabaseBackupLSN");
                    info.ForkPointLsn = TryGetDecimal(reader, "ForkPointLSN");
                    // Extract RecoveryForkID
                    info.RecoveryForkId = TryGetGuidString(reader, "RecoveryForkID");
                    _logger.LogInformation("Successfully extracted backup header info from {BackupFile}: Database={Database}, Version={Version}, Type={Type}",
                        backupFilePath, info.DatabaseName ?? "Unknown", info.SqlServerVersion ?? "Unknown", info.BackupType ?? "Unknown");
                    return info;
                }
                _logger.LogWarning("RESTORE HEADERONLY returned no results for {BackupFile}", backupFilePath);
                return null;
            }
            catch (SqlException ex) {
                _logger.LogError(ex, "SQL error executing RESTORE HEADERONLY for {BackupFile}: {Message}", backupFilePath, ex.Message);
                return null;
            }
            catch (Exception ex) {
                _logger.LogError(ex, "Unexpected error executing RESTORE HEADERONLY for {BackupFile}: {Message}", backupFilePath, ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Executes RESTORE FILELISTONLY on a backup file and calculates total required space.
        /// Backup path must be accessible to SQL Server (typically on a shared folder).
        /// </summary>
        /// <param name="backupFilePath">Path to the backup file</param>
        /// <param name="serverName">SQL Server instance name or IP address</param>
        /// <param name="username">Optional SQL authentication username (if null or empty, uses integrated security)</param>
        /// <param name="password">Required when username is provided</param>
        /// <returns>Total space required in bytes; null if SQL Server cannot access the file or file list cannot be read</returns>
        public async Task<long?> GetRequiredSpaceBytesAsync(string backupFilePath, string serverName, string? username = null, string? password = null) {
            // The same pattern as the header lookup applies: a connection per call, disposed on
            // return, and every failure returned as null.
            if (string.IsNullOrWhiteSpace(serverName)) {
                _logger.LogWarning("Server name is null or empty");
                return null;
            }
            try {
                using var connection = await OpenConnectionAsync(serverName, username, password);
                return await GetRequiredSpaceBytesAsync(backupFilePath, connection);
            }
            catch (SqlException ex) {
                _logger.LogError(ex, "SQL error executing RESTORE FILELISTONLY for {BackupFile}: {Message}", backupFilePath, ex.Message);
                return null;
            }
            catch (Exception ex) {
                _logger.LogError(ex, "Unexpected error executing RESTORE FILELISTONLY for {BackupFile}: {Message}", backupFilePath, ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Executes RESTORE FILELISTONLY on a backup file using an existing database connection and calculates total required space.
        /// The connection parameter is preferred as it reuses an existing connection instead of creating a new one.
        /// </summary>
        /// <param name="backupFilePath">Path to the backup file (must be accessible to SQL Server)</param>
        /// <param name="connection">Existing SqlConnection to use for executing the command (preferred over connection parameters)</param>
        /// <returns>Total space required in bytes; null if SQL Server cannot access the file or file list cannot be read</returns>
        public async Task<long?> GetRequiredSpaceBytesAsync(string backupFilePath, SqlConnection connection) {
            if (string.IsNullOrWhiteSpace(backupFilePath)) {
                _logger.LogWarning("Backup file path is null or empty");
                return null;
            }
            try {
                using var command = new SqlCommand("RESTORE FILELISTONLY FROM DISK = @BackupFilePath", connection);
                command.Parameters.AddWithValue("@BackupFilePath", backupFilePath);
                command.CommandTimeout = 120; // 2 minutes for large backup files
                using var reader = await command.ExecuteReaderAsync();
                // Rows with a null or missing Size are skipped and not counted. An empty file list
                // returns 0, not null.
                long totalSize = 0;
                var fileCount = 0;
                while (await reader.ReadAsync()) {
                    if (reader.HasColumn("Size") && !reader.IsDBNull(reader.GetOrdinal("Size"))) {
                        // Size arrives as numeric(20,0). Summing is unchecked, so an extreme total
                        // could wrap without any error.
                        var fileSize = (long)reader.GetDecimal(reader.GetOrdinal("Size"));
                        totalSize += fileSize;
                        fileCount++;
                        // This check avoids the extra column lookups when trace logging is off.
                        if (_logger.IsEnabled(LogLevel.Trace)) {
                            var logicalName = reader.HasColumn("LogicalName") && !reader.IsDBNull(reader.GetOrdinal("LogicalName"))
                                ? reader.GetString(reader.GetOrdinal("LogicalName"))
                                : "Unknown";
                            _logger.LogTrace("File {LogicalName}: {FileSize} bytes", logicalName, fileSize);
                        }
                    }
                }
                _logger.LogInformation("Calculated required space for {BackupFile}: {TotalSize} bytes from {FileCount} files",
                    backupFilePath, totalSize, fileCount);
                return totalSize;
            }
            catch (SqlException ex) {
                _logger.LogError(ex, "SQL error executing RESTORE FILELISTONLY for {BackupFile}: {Message}", backupFilePath, ex.Message);
                return null;
            }
            catch (Exception ex) {
                _logger.LogError(ex, "Unexpected error executing RESTORE FILELISTONLY for {BackupFile}: {Message}", backupFilePath, ex.Message);
                return null;
            }
        }
        /// <summary>
        /// ConnectTimeout is 30 seconds for opening the connection, separate from the 120-second
        /// command timeout.
        /// </summary>
        private static SqlConnectionStringBuilder BuildConnectionStringBuilder(string serverName, string? username, string? password) {
            var builder = new SqlConnectionStringBuilder {
                DataSource = serverName,
                ConnectTimeout = 30
            };
            // Use SQL authentication if username and password are provided
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password)) {
                builder.IntegratedSecurity = true;
            }
            else {
                builder.UserID = username;
                builder.Password = password;
            }
            return builder;
        }
        private static decimal? TryGetDecimal(IDataReader reader, string columnName) {
            if (!reader.HasColumn(columnName)) {
                return null;
            }
            var ordinal = reader.GetOrdinal(columnName);
            if (reader.IsDBNull(ordinal)) {
                return null;
            }
            var value = reader.GetValue(ordinal);
            switch (value) {
                case decimal d:
                    return d;
                case long l:
                    return l;
                case int i:
                    return i;
                case short s:
                    return s;
                case byte b:
                    return b;
                default:
                    // Any other type is parsed from its string form with the current culture, and
                    // null is returned if that fails.
                    return decimal.TryParse(value.ToString(), out var parsed) ? parsed : null;
            }
        }
        private static string? TryGetGuidString(IDataReader reader, string columnName) {
            if (!reader.HasColumn(columnName)) {
                return null;
            }
            var ordinal = reader.GetOrdinal(columnName);
            if (reader.IsDBNull(ordinal)) {
                return null;
            }
            var value = reader.GetValue(ordinal);
            return value switch {
                Guid guid => guid.ToString(),
                byte[] bytes when bytes.Length == 16 => new Guid(bytes).ToString(),
                _ => value.ToString()
            };
        }
    }
}
