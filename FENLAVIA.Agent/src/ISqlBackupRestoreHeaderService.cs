using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System.Data.Common;

namespace FENLAVIA.Agent.Services;

/// <summary>
/// Service for retrieving backup header information from SQL Server
/// using RESTORE HEADERONLY and RESTORE FILELISTONLY commands over TCP/IP
/// </summary>
public interface ISqlBackupRestoreHeaderService
{
    /// <summary>
    /// Retrieves backup header information from SQL Server backup file
    /// </summary>
    /// <param name="backupFilePath">Path to the backup file (can be remote: \\server\path\file.bak or local path)</param>
    /// <param name="serverName">SQL Server name or IP address</param>
    /// <param name="username">SQL Server username (optional - uses SSPI if not provided)</param>
    /// <param name="password">SQL Server password (optional - uses SSPI if not provided)</param>
    /// <returns>BackupHeaderInfo containing required space, database details, and file information</returns>
    Task<BackupHeaderInfo?> GetBackupHeaderInfoAsync(string backupFilePath, string serverName, string? username = null, string? password = null);

    /// <summary>
    /// Retrieves backup header information using an existing SQL Server connection.
    /// Useful when you already have an open connection to avoid creating multiple connections.
    /// </summary>
    /// <param name="backupFilePath">Path to the backup file (accessible from SQL Server context)</param>
    /// <param name="connection">Open SQL Server connection (TCP/IP or Named Pipes)</param>
    /// <returns>BackupHeaderInfo containing required space, database details, and file information</returns>
    /// <remarks>
    /// The connection must remain open for the duration of the call.
    /// This method is more efficient than passing server/credentials when you already have an open connection.
    /// </remarks>
    Task<BackupHeaderInfo?> GetBackupHeaderInfoAsync(string backupFilePath, SqlConnection connection);

    /// <summary>
    /// Opens a SQL Server connection to the specified server (TCP/IP only)
    /// </summary>
    /// <param name="serverName">SQL Server name or IP address</param>
    /// <param name="username">SQL Server username (optional - uses SSPI if not provided)</param>
    /// <param name="password">SQL Server password (optional - uses SSPI if not provided)</param>
    /// <returns>Opened SQL Server connection via TCP/IP</returns>
    Task<SqlConnection> OpenConnectionAsync(string serverName, string? username = null, string? password = null);

    /// <summary>
    /// Gets the required space in bytes from a database backup
    /// </summary>
    /// <param name="backupFilePath">Path to the backup file</param>
    /// <param name="serverName">SQL Server name or IP address</param>
    /// <param name="username">SQL Server username (optional)</param>
    /// <param name="password">SQL Server password (optional)</param>
    /// <returns>Required space in bytes for restore operation</returns>
    Task<long?> GetRequiredSpaceBytesAsync(string backupFilePath, string serverName, string? username = null, string? password = null);

    /// <summary>
    /// Gets the required space in bytes from a database backup using an existing connection
    /// </summary>
    /// <param name="backupFilePath">Path to the backup file (accessible from SQL Server context)</param>
    /// <param name="connection">Open SQL Server connection (TCP/IP or Named Pipes)</param>
    /// <returns>Required space in bytes for restore operation</returns>
    Task<long?> GetRequiredSpaceBytesAsync(string backupFilePath, SqlConnection connection);
}
