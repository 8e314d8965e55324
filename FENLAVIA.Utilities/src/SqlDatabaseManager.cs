/*
 * Manages SQL Server databases on a named instance: it checks whether a database is attached,
 * reads its file paths and state, and attaches, detaches or drops it. The read-only checks open an
 * ADO.NET connection to master through GetConnectionString and query the catalog views. Attach,
 * detach and drop go through one shared DatabaseManagement instance, and drop also uses an SMO
 * Server. Each public method runs its blocking work inside Task.Run, logs failures, and turns most
 * of them into a false or null result. The server connection held by DatabaseManagement is set
 * before each use, so those calls are serialized by a lock on it.
 */
using System;
using System.Linq;
using System.Data;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;

namespace FENLAVIA.Utilities;

public class SqlDatabaseManager : ISqlDatabaseManager
{
    /// <summary>
    /// sys.databases and sys.master_files are read from this database, so the metadata queries can
    /// run whether or not the target database exists.
    /// </summary>
    private const string MasterDatabaseName = "master";
    private readonly ILogger<SqlDatabaseManager> _logger;
    /// <summary>
    /// One instance is shared by all calls on this manager. Attach, detach and drop each replace
    /// its server connection, which is why those methods lock on it.
    /// </summary>
    private readonly DatabaseManagement _databaseManagement;

    public SqlDatabaseManager(ILogger<SqlDatabaseManager> logger)
    {
        _logger = logger;
        // It is created with a null logger, so the messages DatabaseManagement writes itself are
        // discarded and only this class's logger records failures.
        _databaseManagement = new DatabaseManagement(NullLogger<DatabaseManagement>.Instance);
    }

    /// <summary>
    /// Builds a connection string that always trusts the server certificate. SQL authentication is
    /// used only when both user name and password are non-empty; a user name without a password
    /// falls back to integrated security. A null instance or database name becomes an empty string.
    /// </summary>
    public string GetConnectionString(string sqlInstance, string databaseName, string? username = null, string? password = null, string? databaseType = null)
    {
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = sqlInstance ?? string.Empty,
            InitialCatalog = databaseName ?? string.Empty,
            TrustServerCertificate = true
        };
        if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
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

    /// <summary>
    /// Always targets master, with the same credential rule as GetConnectionString.
    /// </summary>
    private string GetMetadataConnectionString(string sqlInstance, string? username = null, string? password = null)
    {
        return GetConnectionString(sqlInstance, MasterDatabaseName, username, password);
    }

    /// <summary>
    /// Returns true when sys.databases has a row with this exact name. Any failure inside the
    /// query, including a refused login or an unreachable instance, is logged as a warning and
    /// reported as false, so a false result also covers a check that could not run.
    /// </summary>
    public async Task<bool> IsDatabaseAttachedAsync(string sqlInstance, string databaseName, string userName, string password)
    {
        try
        {
            _logger.LogInformation("Checking if database is attached: {DatabaseName} on {SqlInstance}", databaseName, sqlInstance);

            // Task.Run moves the blocking open and query off the caller's thread. The connection
            // and command are disposed when the lambda returns.
            return await Task.Run(() =>
            {
                try
                {
                    var connectionString = GetMetadataConnectionString(sqlInstance, userName, password);
                    if (connectionString == null)
                    {
                        throw new InvalidOperationException("Invalid connection string");
                    }
                    using var connection = new SqlConnection(connectionString);

                    connection.Open();
                    
                    using var command = new SqlCommand(@"
                        SELECT COUNT(*) 
                        FROM sys.databases 
                        WHERE name = @databaseName", connection);

                    command.Parameters.AddWithValue("@databaseName", databaseName);
                    // COUNT(*) yields one int row; the fallback of 0 only guards the cast from
                    // object.
                    var count = (int)(command.ExecuteScalar() ?? 0);

                    return count > 0;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Error checking if database is attached, assuming not attached");
                    return false;
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking if database is attached: {DatabaseName} on {SqlInstance}", databaseName, sqlInstance);
            // Query errors are already turned into false by the inner catch, so only failures
            // outside the lambda reach this rethrow.
            throw;
        }
    }

    /// <summary>
    /// Lists the physical path of every file registered for the database in sys.master_files. DB_ID
    /// returns NULL for an unknown name, which matches no rows, so a missing database gives null
    /// instead of an array.
    /// </summary>
    public async Task<string[]?> GetDatabaseFilesPathAsync(string sqlInstance, string databaseName, string? username = null, string? password = null)
    {
        try
        {
            _logger.LogInformation("Getting database file paths for: {DatabaseName} on {SqlInstance}", databaseName, sqlInstance);

            // Query failures, a refused connection included, are logged and passed to the caller.
            return await Task.Run(() =>
            {
                try
                {
                    using var connection = new SqlConnection(GetMetadataConnectionString(sqlInstance, username, password));

                    connection.Open();

                    using var command = new SqlCommand(@"
                        SELECT physical_name
                        FROM sys.master_files
                        WHERE database_id = DB_ID(@databaseName)", connection);

                    command.Parameters.AddWithValue("@databaseName", databaseName);

                    var paths = new List<string>();
                    using var reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        paths.Add(reader.GetString(0));
                    }

                    // A null result, not an empty array, signals that no files were found.
                    return paths.Count > 0 ? paths.ToArray() : null;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Error getting database file paths");
                    // Unlike the other methods here, errors are rethrown; the outer catch logs
                    // them again at error level before they reach the caller.
                    throw;
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting database file paths: {DatabaseName} on {SqlInstance}", databaseName, sqlInstance);
            throw;
        }
    }

    /// <summary>
    /// Detaches a database from SQL Server using the DatabaseManagement class.
    /// </summary>
    public async Task<bool> DetachAsync(string sqlInstance, string databaseName, string? username = null, string? password = null)
    {
        try
        {
            _logger.LogInformation("Detaching database: {DatabaseName} from {SqlInstance}", databaseName, sqlInstance);

            // SetServerConnection updates the shared _databaseManagement, so the connection is set
            // and used under a lock on it; concurrent calls for other instances wait their turn.
            return await Task.Run(() =>
            {
                try
                {
                    lock (_databaseManagement)
                    {
                        // Set the server connection for DatabaseManagement
                        if (!string.IsNullOrWhiteSpace(username))
                        {
                            // A non-blank user name selects the credential overload even when the
                            // password is null or empty; otherwise only the instance name is
                            // passed.
                            _databaseManagement.SetServerConnection(sqlInstance, username, password);
                        }
                        else
                        {
                            _databaseManagement.SetServerConnection(sqlInstance);
                        }

                        // Use the DatabaseManagement class to detach the database
                        return _databaseManagement.DetachFromSQLServer(databaseName);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error detaching database via DatabaseManagement");
                    // Exceptions from DatabaseManagement, including any thrown while setting the
                    // connection, are logged and reported as false; the outer catch only sees
                    // failures outside Task.Run.
                    return false;
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error detaching database: {DatabaseName} from {SqlInstance}", databaseName, sqlInstance);
            throw;
        }
    }

    /// <summary>
    /// Attaches a database to SQL Server using the DatabaseManagement class.
    /// </summary>
    public async Task<bool> AttachAsync(string sqlInstance, string databaseName, string dataFilePath, string? logFilePath = null, string? username = null, string? password = null)
    {
        try
        {
            _logger.LogInformation("Attaching database: {DatabaseName} to {SqlInstance} with data file {DataFile}", databaseName, sqlInstance, dataFilePath);

            return await Task.Run(() =>
            {
                try
                {
                    // The shared instance is locked from setting the connection until it is used.
                    lock (_databaseManagement)
                    {
                        // Set the server connection for DatabaseManagement
                        if (!string.IsNullOrWhiteSpace(username))
                        {
                            // This makes the same credential choice as DetachAsync. logFilePath is
                            // passed through as given, null included.
                            _databaseManagement.SetServerConnection(sqlInstance, username, password);
                        }
                        else
                        {
                            _databaseManagement.SetServerConnection(sqlInstance);
                        }

                        // Use the DatabaseManagement class to attach the database
                        return _databaseManagement.AttachToSQLServer(databaseName, dataFilePath, logFilePath);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error attaching database via DatabaseManagement");
                    // Failures become false, as in DetachAsync.
                    return false;
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error attaching database: {DatabaseName} to {SqlInstance}", databaseName, sqlInstance);
            throw;
        }
    }

    /// <summary>
    /// Returns the state_desc text from sys.databases, such as ONLINE or OFFLINE. ExecuteScalar
    /// gives null when no row matches, so null covers both a database absent from the instance and
    /// a query failure that was logged as a warning.
    /// </summary>
    public async Task<string?> GetDatabaseStateAsync(string sqlInstance, string databaseName, string? username = null, string? password = null)
    {
        try
        {
            _logger.LogInformation("Getting database state: {DatabaseName} on {SqlInstance}", databaseName, sqlInstance);

            return await Task.Run(() =>
            {
                try
                {
                    using var connection = new SqlConnection(GetMetadataConnectionString(sqlInstance, username, password));

                    connection.Open();

                    using var command = new SqlCommand(@"
                        SELECT state_desc 
                        FROM sys.databases 
                        WHERE name = @databaseName", connection);

                    command.Parameters.AddWithValue("@databaseName", databaseName);

                    return command.ExecuteScalar()?.ToString();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Error getting database state");
                    return null;
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting database state: {DatabaseName} on {SqlInstance}", databaseName, sqlInstance);
            throw;
        }
    }

    /// <summary>
    /// Drops the database through SMO. It returns true both when the database was dropped and when
    /// it was not found; failures from killing sessions or from the drop itself are logged and give
    /// false.
    /// </summary>
    public async Task<bool> DropDatabaseAsync(string sqlInstance, string databaseName, string? username = null, string? password = null)
    {
        try
        {
            _logger.LogInformation("Dropping database: {DatabaseName} from {SqlInstance}", databaseName, sqlInstance);

            return await Task.Run(() =>
            {
                try
                {
                    // Set the server connection for DatabaseManagement, under the same lock as
                    // attach and detach so it cannot replace theirs between set and use.
                    lock (_databaseManagement)
                    {
                        if (!string.IsNullOrWhiteSpace(username))
                        {
                            _databaseManagement.SetServerConnection(sqlInstance, username, password);
                        }
                        else
                        {
                            _databaseManagement.SetServerConnection(sqlInstance);
                        }
                    }

                    // Create a direct SMO Server connection to drop the database, with the SQL
                    // login when both user name and password are given, as DatabaseManagement does.
                    var serverConnection = string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password)
                        ? new ServerConnection(sqlInstance)
                        : new ServerConnection(sqlInstance, username, password);

                    var server = new Server(serverConnection);

                    // Check if database exists
                    var database = server.Databases[databaseName];
                    // The Databases indexer returns null for an unknown name, and that case is
                    // treated as success below.
                    if (database != null)
                    {
                        // Kill any existing connections first
                        if (database.ActiveConnections > 0)
                        {
                            // A database still in use cannot be dropped, so every session on it is
                            // ended first. The check skips the kill when nothing is connected.
                            server.KillAllProcesses(databaseName);
                        }

                        // Drop the database
                        database.DropIfExists();
                        _logger.LogInformation("Database {DatabaseName} dropped successfully", databaseName);
                        return true;                    }
                    else
                    {
                        _logger.LogInformation("Database {DatabaseName} does not exist, no need to drop", databaseName);
                        return true; // Consider it successful if database doesn't exist
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error dropping database via SMO");
                    return false;
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error dropping database: {DatabaseName} from {SqlInstance}", databaseName, sqlInstance);
            throw;
        }
    }
} 
