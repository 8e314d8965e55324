using Microsoft.Extensions.Logging;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;

namespace FENLAVIA.Utilities;

/// <summary>
/// Wraps SMO operations on one SQL Server instance. Call SetServerConnection before any other
/// member, because each operation builds a new Server from ServerConn.
/// </summary>
public class DatabaseManagement
{
    private readonly ILogger<DatabaseManagement> logger;

    public DatabaseManagement(ILogger<DatabaseManagement> logger)
    {
        this.logger = logger;
    }

    /// <summary>
    /// Stays null until SetServerConnection succeeds. It is replaced, not merged, on each call.
    /// </summary>
    private ServerConnection ServerConn { get; set; }

    /// <summary>
    /// Connects with Windows integrated security, like the three-argument overload without credentials.
    /// </summary>
    public void SetServerConnection(string serverName) => SetServerConnection(serverName, null!, null!);

    public void SetServerConnection(string serverName, string userName, string password)
    {
        try
        {
            // If either the user name or the password is missing, the login falls back to Windows
            // authentication and the other value is ignored.
            if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password))
            {
                this.ServerConn = new ServerConnection(serverName);
            }
            else
            {
                this.ServerConn = new ServerConnection(serverName, userName, password);
            }

            // Set unlimited timeout for long-running operations like large database restores
            this.ServerConn.StatementTimeout = 0;

            logger.LogInformation("Server connection established successfully with unlimited timeout.");
        }
        catch (Exception ex)
        {
            // The failure is only logged. ServerConn keeps whatever value it had before, which may
            // be null, and later calls fail on their own.
            logger.LogError(ex, $"Failed to establish server connection. ERROR: {ex.Message}");
        }
    }

    /// <summary>
    /// Get the SQL Server service account name
    /// This helps identify the account that needs file system permissions for restores
    /// </summary>
    /// <returns>The service account name or null if it cannot be determined</returns>
    public string GetSqlServerServiceAccount()
    {
        try
        {
            // Reading ServiceAccount needs rights to query service details. Any failure becomes
            // null so callers can carry on without it.
            var server = new Server(this.ServerConn);
            return server.ServiceAccount;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Could not query SQL Server service account name.");
            return null;
        }
    }

    /// <summary>
    /// Backups the specified database to the specified backup file.
    /// </summary>
    /// <param name="databaseName">Name of the database.</param>
    /// <param name="backupFilePath">The backup file path.</param>
    public void BackupDatabase(string databaseName, string backupFilePath)
    {
        try
        {
            var server = new Server(this.ServerConn);
            var backup = new Backup
            {
                Action = BackupActionType.Database,
                Database = databaseName
            };

            backup.Devices.AddDevice(backupFilePath, DeviceType.File);
            // Initialize overwrites existing backup sets in the file instead of appending to them.
            backup.Initialize = true;
            backup.SqlBackup(server);

            logger.LogInformation($"Database '{databaseName}' backed up successfully to '{backupFilePath}'.");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, $"Database backup failed. ERROR: {ex.Message}");
            // Rethrows after logging, so the caller sees backup failures.
            throw;
        }
    }

    /// <summary>
    /// Restores the database from the specified backup file.
    /// </summary>
    /// <param name="databaseName">Name of the database.</param>
    /// <param name="backupFilePath">The backup file path.</param>
    public void RestoreDatabase(string databaseName, string backupFilePath)
    {
        try
        {
            Microsoft.SqlServer.Management.Smo.Server server = new Server(this.ServerConn);
            var restore = new Restore
            {
                Database = databaseName,
                Action = RestoreActionType.Database
            };

            restore.Devices.AddDevice(backupFilePath, DeviceType.File);

            // ReplaceDatabase overwrites an existing database of the same name.
            restore.ReplaceDatabase = true;
            restore.SqlRestore(server);

            logger.LogInformation($"Database '{databaseName}' restored successfully from '{backupFilePath}'.");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, $"Database restoration failed. ERROR: {ex.Message}");
            // Rethrows after logging, like the move variants.
            throw;
        }
    }

    /// <summary>
    /// Gets SQL Server information including name, version, and edition
    /// </summary>
    /// <returns>A tuple containing the server name, version string, and edition (e.g., "Express Edition")</returns>
    public (string serverName, string version, string edition) GetServerInfo()
    {
        try
        {
            var server = new Server(this.ServerConn);
            var serverName = server.Name;
            
            // Get version string (e.g., "15.0.2000.5")
            var versionString = server.VersionString;
            
            // Get edition (e.g., "Express Edition", "Developer Edition", "Standard Edition")
            var edition = server.Edition;
            
            logger.LogInformation($"Server Info - Name: {serverName}, Version: {versionString}, Edition: {edition}");
            
            return (serverName, versionString, edition);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to get server info.");
            // Empty strings, not null, signal failure to callers.
            return (string.Empty, string.Empty, string.Empty);
        }
    }

    /// <summary>
    /// Restores the database using RelocateFile options.
    /// </summary>
    /// <param name="databaseName">Name of the database to restore.</param>
    /// <param name="backupFilePath">Path of the backup file.</param>
    /// <param name="dataFilePath">Target data file path.</param>
    /// <param name="logFilePath">Target log file path.</param>
    public void RestoreDatabaseWithMove(string databaseName, string backupFilePath, string dataFilePath,
        string logFilePath, Action<int, string> progressCallback = null)
    {
        try
        {
            // Estimate the total size of the database to be restored
            long totalRestoredBytes = this.GetRestoredDatabaseSize(backupFilePath);

            logger.LogInformation($"Estimated total database size to restore: {totalRestoredBytes} bytes.");

            var server = new Server(this.ServerConn);
            var restore = new Restore
            {
                Database = databaseName,
                Action = RestoreActionType.Database
            };

            restore.Devices.AddDevice(backupFilePath, DeviceType.File);
            restore.ReplaceDatabase = true;

            // Dynamically determine logical names for both .mdf and .ldf
            if (!string.IsNullOrEmpty(dataFilePath))
            {
                // Relocation happens only when a target directory is given. Otherwise each file is
                // restored to the path recorded in the backup.
                var fileList = restore.ReadFileList(server);
                for (int i = 0; i < fileList.Rows.Count; i++)
                {
                    string logicalName = fileList.Rows[i]["LogicalName"].ToString() ?? string.Empty;
                    string fileType = fileList.Rows[i]["Type"].ToString();
                    string fileExtension = fileType == "D" ? ".mdf" : (fileType == "L" ? ".ldf" : "");
                    // Log files go under logFilePath when it is given, every other file under
                    // dataFilePath. For example, logical name "Sales" with type D becomes
                    // dataFilePath\Sales.mdf, and type L becomes logFilePath\Sales.ldf. Other
                    // types get no extension.
                    string targetDirectory = fileType == "L" && !string.IsNullOrEmpty(logFilePath) ? logFilePath : dataFilePath;
                    string physicalPath = Path.Combine(targetDirectory, logicalName) + fileExtension;

                    var relocateFile = new RelocateFile
                    {
                        LogicalFileName = logicalName,
                        PhysicalFileName = physicalPath
                    };
                    restore.RelocateFiles.Add(relocateFile);
                }
            }

            // Set up progress reporting with proper event handling and debouncing
            restore.PercentCompleteNotification = 1; // Request notifications every 1%

            // Starts at -1 so the first notification, even at 0%, passes the threshold check.
            int lastReportedPercent = -1;

            if (progressCallback != null)
            {
                restore.PercentComplete += (sender, e) =>
                {
                    // Only report when we reach a new percentage threshold and it's different from last reported
                    int currentPercent = e.Percent;
                    int lastValue = lastReportedPercent;
                    // Reports only a percent higher than the last one reported, or 100, so
                    // repeated or stale events are dropped.
                    if (currentPercent >= (lastValue + 1) || currentPercent == 100)
                    {
                        // Use a simple atomic check to avoid duplicate reports from multiple handlers
                        int previousValue = System.Threading.Interlocked.CompareExchange(
                            ref lastReportedPercent, currentPercent, lastValue);

                        // CompareExchange succeeds only if no other event updated
                        // lastReportedPercent since it was read. A concurrent event with the same
                        // value is therefore reported once.
                        if (previousValue == lastValue) // Only proceed if we won the race
                        {
                            progressCallback(currentPercent,
                                $"__i18n:Agent_Progress_RestoreRestoringPercent:{currentPercent}");
                            logger.LogDebug("Database restore progress: {Percent}%", currentPercent);
                        }
                    }
                };
            }

            restore.SqlRestore(server);

            logger.LogInformation($"Database '{databaseName}' restored successfully from '{backupFilePath}' with files moved to '{dataFilePath}' and '{logFilePath}'.");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, $"Database restoration with move failed. ERROR: {ex.Message}");
            // Rethrows after logging, so the caller sees restore failures.
            throw;
        }
    }

    /// <summary>
    /// Creates a new database.
    /// </summary>
    /// <param name="databaseName">Name of the database to create.</param>
    public void CreateDatabase(string databaseName)
    {
        try
        {
            var server = new Server(this.ServerConn);
            var database = new Database(server, databaseName);
            server.Databases.Add(database);
            database.Create();
            // Errors, including a database that already exists, are logged and rethrown.
            logger.LogInformation("Database '" + databaseName + "' created successfully.");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Database creation failed. ERROR: " + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Gets the total size in bytes that a database restore will require, by summing the
    /// size recorded for every file in the backup via RESTORE FILELISTONLY.
    /// </summary>
    /// <param name="backupFilePath">Path of the backup file.</param>
    /// <returns>Total restored size in bytes, or 0 if it could not be determined.</returns>
    public long GetRestoredDatabaseSize(string backupFilePath)
    {
        try
        {
            var server = new Server(this.ServerConn);

            // Summed from the Size column of RESTORE FILELISTONLY. No database is created.
            long totalSizeBytes = 0L;
            var restore = new Restore
            {
                Database = $"GatDbRestoreSize{DateTime.Now.ToFileTime()}",
                Action = RestoreActionType.Database
            };

            restore.Devices.AddDevice(backupFilePath, DeviceType.File);
            restore.ReplaceDatabase = true;

            var fileList = restore.ReadFileList(server);

            // Iterate through file list and sum the size of each file
            for (int i = 0; i < fileList.Rows.Count; i++)
            {
                var sizeValue = fileList.Rows[i]["Size"];
                // Rows with a null or DBNull size are skipped rather than counted as zero-sized
                // failures.
                if (sizeValue != null && sizeValue != DBNull.Value)
                {
                    totalSizeBytes += Convert.ToInt64(sizeValue);
                }
            }

            // Also 0 when the file list has no rows, so 0 does not by itself mean failure.
            return totalSizeBytes;
        }
        catch (Exception ex)
        {
            // RESTORE FILELISTONLY can fail for some backups; this estimate is best-effort only.
            logger.LogWarning(ex, "RESTORE FILELISTONLY size estimate failed for backup {Backup}; caller should fall back.", backupFilePath);
            return 0L;
        }
    }

    /// <summary>
    /// Executes a SQL script content on the specified database.
    /// </summary>
    /// <param name="databaseName">Name of the database to execute the script on.</param>
    /// <param name="scriptContent">The SQL script content to execute.</param>
    public void ExecuteSqlScript(string databaseName, string scriptContent)
    {
        try
        {
            var server = new Server(this.ServerConn);
            // The indexer yields null for an unknown name, which is turned into an exception
            // below.
            var database = server.Databases[databaseName];
            
            if (database == null)
            {
                throw new InvalidOperationException($"Database '{databaseName}' not found");
            }

            logger.LogInformation("Executing SQL script on database: {DatabaseName}", databaseName);
            
            // Execute the script using SMO
            database.ExecuteNonQuery(scriptContent);
            
            logger.LogInformation("SQL script executed successfully on database: {DatabaseName}", databaseName);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to execute SQL script on database: {DatabaseName}", databaseName);
            // Rethrows, so the caller sees both script errors and a missing database.
            throw;
        }
    }

    /// <summary>
    /// Restores a database from a backup file with support for transaction logs.
    /// </summary>
    /// <param name="databaseName">Name of the database to restore.</param>
    /// <param name="backupFilePath">Path to the backup file.</param>
    /// <param name="transactionLogPaths">List of paths to transaction log files (T-log backups).</param>
    /// <param name="dataFilePath">Target directory for data files (.mdf, .ndf).</param>
    /// <param name="logFilePath">Target directory for log files (.ldf).</param>
    /// <param name="progressCallback">Optional callback for progress updates.</param>
    /// <exception cref="InvalidOperationException">Thrown when restore fails.</exception>
    public void RestoreDatabaseWithMoveAndLogs(string databaseName, string backupFilePath, 
        List<string> transactionLogPaths, string dataFilePath, string logFilePath, 
        Action<int, string> progressCallback = null)
    {
        try
        {
            // Validate inputs
            if (!File.Exists(backupFilePath))
            {
                throw new FileNotFoundException($"Backup file not found: {backupFilePath}");
            }

            // Every log file is checked up front, so a missing one fails before the existing
            // database is replaced.
            if (transactionLogPaths != null && transactionLogPaths.Count > 0)
            {
                foreach (var logPath in transactionLogPaths)
                {
                    if (!File.Exists(logPath))
                    {
                        throw new FileNotFoundException($"Transaction log file not found: {logPath}");
                    }
                }
            }

            // Estimate the total size of the database to be restored
            long totalRestoredBytes = this.GetRestoredDatabaseSize(backupFilePath);

            logger.LogInformation($"Estimated total database size to restore: {totalRestoredBytes} bytes.");

            var server = new Server(this.ServerConn);

            // Step 1: Restore the full backup WITH NORECOVERY (if we have transaction logs)
            var relocateFiles = new List<RelocateFile>();

            // Prepare file relocations
            if (!string.IsNullOrEmpty(dataFilePath))
            {
                var restoreTemp = new Restore();
                restoreTemp.Devices.AddDevice(backupFilePath, DeviceType.File);
                var fileList = restoreTemp.ReadFileList(server);

                for (int i = 0; i < fileList.Rows.Count; i++)
                {
                    string logicalName = fileList.Rows[i]["LogicalName"]?.ToString() ?? string.Empty;
                    string fileType = fileList.Rows[i]["Type"]?.ToString() ?? string.Empty;
                    string fileExtension = fileType == "D" ? ".mdf" : (fileType == "L" ? ".ldf" : "");
                    string targetDirectory = fileType == "L" && !string.IsNullOrEmpty(logFilePath) ? logFilePath : dataFilePath;
                    string physicalPath = Path.Combine(targetDirectory, logicalName) + fileExtension;

                    relocateFiles.Add(new RelocateFile
                    {
                        LogicalFileName = logicalName,
                        PhysicalFileName = physicalPath
                    });
                }
            }

            // A full backup restored WITH NORECOVERY stays in restoring state so the logs can be
            // applied. Without logs, it is brought online immediately.
            bool hasTransactionLogs = transactionLogPaths != null && transactionLogPaths.Count > 0;

            if (hasTransactionLogs)
            {
                logger.LogInformation("Restoring full backup with NORECOVERY: {BackupFile}", backupFilePath);
            }
            else
            {
                logger.LogInformation("Restoring full backup with RECOVERY: {BackupFile}", backupFilePath);
            }

            // The overall progress bands are: 1 at the start, 0 to 50 for the full restore when
            // logs follow, 50 to 90 for the logs, and 100 at the end.
            progressCallback?.Invoke(1, "__i18n:Agent_Progress_RestoreRestoring");

            // Perform the full backup restore
            var restore = new Restore
            {
                Database = databaseName,
                Action = RestoreActionType.Database,
                NoRecovery = hasTransactionLogs // NORECOVERY if we're restoring logs after
            };

            restore.Devices.AddDevice(backupFilePath, DeviceType.File);
            restore.ReplaceDatabase = true;

            foreach (var relocateFile in relocateFiles)
            {
                restore.RelocateFiles.Add(relocateFile);
            }

            // Set up progress reporting with proper event handling and debouncing
            restore.PercentCompleteNotification = 1; // Request notifications every 1%

            int lastReportedPercent = -1;

            if (progressCallback != null)
            {
                restore.PercentComplete += (sender, e) =>
                {
                    // Only report when we reach a new percentage threshold and it's different from last reported
                    int currentPercent = e.Percent;
                    int lastValue = lastReportedPercent;
                    // Same debounce as in RestoreDatabaseWithMove. lastReportedPercent is local to
                    // this call.
                    if (currentPercent >= lastValue + 1 || currentPercent == 100)
                    {
                        // Use a simple atomic check to avoid duplicate reports from multiple handlers
                        int previousValue = System.Threading.Interlocked.CompareExchange(
                            ref lastReportedPercent, currentPercent, lastValue);

                        if (previousValue == lastValue) // Only proceed if we won the race
                        {
                            // The full restore's 0 to 100 maps to 0 to 50 overall. For example,
                            // 37% reports 18, because of integer division. The message still
                            // carries the raw percent. This halving also applies when there are no
                            // logs, which then jumps to 90.
                            int overallPercent = currentPercent / 2; // First half of total progress
                            progressCallback(overallPercent,
                                $"__i18n:Agent_Progress_RestoreRestoringPercent:{currentPercent}");
                            logger.LogDebug("Full backup restore progress: {Percent}%", currentPercent);
                        }
                    }
                };
            }

            restore.SqlRestore(server);

            if (hasTransactionLogs)
            {
                logger.LogInformation("Full backup restored successfully with NORECOVERY");
                progressCallback?.Invoke(50, "__i18n:Agent_Progress_RestoreApplyingLogs");
            }
            else
            {
                logger.LogInformation("Full backup restored successfully with RECOVERY - database is online");
                // With no logs, the restore skips the 50 to 90 band.
                progressCallback?.Invoke(90, "__i18n:Agent_Progress_RestoreRestored");
            }

            // Step 2: Apply transaction logs if we have any
            if (hasTransactionLogs)
            {
                logger.LogInformation("Applying {Count} transaction log files", transactionLogPaths.Count);

                for (int logIndex = 0; logIndex < transactionLogPaths.Count; logIndex++)
                {
                    string logFile = transactionLogPaths[logIndex];
                    // Only the last log restores WITH RECOVERY and brings the database online. All
                    // earlier logs keep it in restoring state for the next one.
                    bool isLastLog = logIndex == transactionLogPaths.Count - 1;

                    logger.LogInformation("Applying transaction log {Index}/{Total}: {LogFile} (NoRecovery={NoRecovery})",
                        logIndex + 1, transactionLogPaths.Count, logFile, !isLastLog);

                    // Calculate progress for this log (50% + distributed progress for each log)
                    int baseProgress = 50;
                    // Each log gets an equal share of 50 to 90, taken at its start. With 4 logs,
                    // this gives 50, 60, 70 and 80. The multiplication happens before the
                    // division, so small counts are not truncated to zero.
                    int currentProgress = baseProgress + (logIndex * (90 - 50) / transactionLogPaths.Count);

                    progressCallback?.Invoke(currentProgress,
                        $"__i18n:Agent_Progress_RestoreApplyingLog:{logIndex + 1}:{transactionLogPaths.Count}");

                    // Logs are applied in list order. The caller must order them in the log chain
                    // sequence.
                    var logRestore = new Restore
                    {
                        Database = databaseName,
                        Action = RestoreActionType.Log,
                        // NoRecovery = true for all logs except the last one
                        NoRecovery = !isLastLog,
                        ReplaceDatabase = true
                    };

                    logRestore.Devices.AddDevice(logFile, DeviceType.File);

                    // Apply the same file relocations
                    foreach (var relocateFile in relocateFiles)
                    {
                        // The same relocations as the full restore are passed with each log.
                        logRestore.RelocateFiles.Add(relocateFile);
                    }

                    // A failure here leaves the database in restoring state. The exception is
                    // rethrown below.
                    logRestore.SqlRestore(server);

                    logger.LogInformation("Transaction log {Index}/{Total} applied successfully",
                        logIndex + 1, transactionLogPaths.Count);
                }

                progressCallback?.Invoke(90, "__i18n:Agent_Progress_RestoreLogsApplied");
            }

            progressCallback?.Invoke(100, "__i18n:Agent_Progress_RestoreCompleted");
            this.logger.LogInformation(
                $"Database '{databaseName}' restored successfully with {transactionLogPaths?.Count ?? 0} transaction logs");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, $"Database restoration with transaction logs failed. ERROR: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Gets the status of the database.
    /// </summary>
    /// <param name="databaseName">Name of the database.</param>
    /// <returns>The database status.</returns>
    public DatabaseStatus? GetDatabaseStatus(string databaseName)
    {
        try
        {
            var server = new Server(this.ServerConn);
            var database = server.Databases[databaseName];
            // Null means either the database is missing or the lookup failed.
            return database?.Status;
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, $"Could not get status for database {databaseName}. Error was {ex.Message}");

            return null;
        }
    }

    /// <summary>
    /// Checks if the database with given name exists or not.
    /// </summary>
    /// <param name="databaseName">Name of the database.</param>
    /// <returns>True if it exists or False if it doesn't exists.</returns>
    public bool DatabaseExists(string databaseName)
    {
        var server = new Server(this.ServerConn);
        // Not wrapped in try, so connection errors reach the caller.
        return server.Databases.Contains(databaseName);
    }

    /// <summary>
    /// Force-drops the database: kills its connections (best effort) and then drops it.
    /// </summary>
    /// <param name="databaseName">Name of the database to drop.</param>
    /// <returns>True if the drop succeeded (or the database did not exist), otherwise false.</returns>
    public bool ForceDropDatabase(string databaseName)
    {
        try
        {
            var server = new Server(this.ServerConn);
            var droppedDb = server.Databases[databaseName];
            // A missing database counts as a successful drop.
            if (droppedDb == null)
            {
                this.logger.LogInformation("Database " + databaseName + " does not exist, nothing to drop.");
                return true;
            }

            // Try to kill connections first so the drop is able to proceed.
            try
            {
                // Killing sessions is best effort. If it fails, the drop is still attempted and
                // may fail on open connections.
                server.KillAllProcesses(databaseName);
            }
            catch (Exception killEx)
            {
                this.logger.LogWarning(killEx, "Could not kill processes for database " + databaseName + " before force drop.");
            }

            droppedDb.DropIfExists();

            this.logger.LogInformation("Database " + databaseName + " force-dropped successfully.");
            return true;
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "Could not force-drop database " + databaseName + ". Error was " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Detaches the database.
    /// </summary>
    /// <param name="databaseName">Name of the database.</param>
    /// <returns>True if detach is successful, otherwise False</returns>
    public bool DetachFromSQLServer(string databaseName)
    {
        System.Console.WriteLine("Detaching database from SQL Server.");
        try
        {
            var server = new Server(this.ServerConn);
            var db = server.Databases[databaseName];
            if (db == null)
            {
                logger.LogInformation("Database " + databaseName + " is does not exist, so does not need to be detached.");
                return true;
            }

            // Sessions are killed only when connections are reported. The check runs twice, so a
            // second pass catches sessions that appeared during the first kill.
            if (db.ActiveConnections != 0)
            {
                server.KillAllProcesses(databaseName);
            }

            if (db.ActiveConnections != 0)
            {
                server.KillAllProcesses(databaseName);
            }

            // A database that is recovering or pending recovery is dropped rather than detached.
            // The method still returns true.
            if (db.Status == DatabaseStatus.RecoveryPending || db.Status == DatabaseStatus.Recovering)
            {
                db.DropIfExists();
                logger.LogInformation("Database " + databaseName + " is suspect. it has been dropped.");
                return true;
            }

            // The second argument is updateStatistics. Passing false skips updating statistics
            // before the detach.
            server.DetachDatabase(databaseName, false);
            logger.LogInformation("Database " + databaseName + " detached.");
            return true;
        }
        catch (Exception ex)
        {
            // Returns false instead of throwing. Only the messages are logged, not the exception
            // object.
            logger.LogError("Could not detach database. Error was " + ex.Message + ". " + ex.InnerException?.Message);
            return false;
        }
    }

    /// <summary>
    /// Reads basic information from a SQL Server backup header file.
    /// </summary>
    /// <param name="backupFilePath">The path to the backup file.</param>
    /// <returns>Tuple containing database name and version</returns>
    public (string databaseName, string version, string edition) GetBackupHeaderInfo(string backupFilePath)
    {
        try
        {
            var server = new Server(this.ServerConn);
            var restore = new Restore();
            restore.Devices.AddDevice(backupFilePath, DeviceType.File);
            var backupHeader = restore.ReadBackupHeader(server);

            // Only the first backup set in the file is read. Any later sets are ignored.
            if (backupHeader.Rows.Count > 0)
            {
                var firstRow = backupHeader.Rows[0];
                string databaseName = firstRow["DatabaseName"]?.ToString() ?? "Unknown";
                string versionStr = "Unknown";

                // Try to get version from SoftwareVersionMajor first, fallback to DatabaseVersion
                try
                {
                    // Reading a column that the header lacks throws, which the catch below treats
                    // like a null value.
                    var softwareMajor = firstRow["SoftwareVersionMajor"];
                    var softwareMinor = firstRow["SoftwareVersionMinor"];
                    var softwareBuild = firstRow["SoftwareVersionBuild"];

                    if (softwareMajor != null && softwareMajor != DBNull.Value &&
                        softwareMinor != null && softwareMinor != DBNull.Value &&
                        softwareBuild != null && softwareBuild != DBNull.Value)
                    {
                        // Builds the version from the server that made the backup, for example
                        // "15.0.2000".
                        versionStr = $"{softwareMajor}.{softwareMinor}.{softwareBuild}";
                    }
                    else
                    {
                        string dbVersion = firstRow["DatabaseVersion"]?.ToString();
                        if (!string.IsNullOrEmpty(dbVersion))
                        {
                            // Falls back to the internal database version number, converted to a
                            // release year.
                            versionStr = ConvertVersionNumberToYear(dbVersion);
                        }
                    }
                }
                catch
                {
                    string dbVersion = firstRow["DatabaseVersion"]?.ToString();
                    if (!string.IsNullOrEmpty(dbVersion))
                    {
                        versionStr = ConvertVersionNumberToYear(dbVersion);
                    }
                }

                this.logger.LogInformation("Backup header info - Database: {DatabaseName}, Version: {Version}",
                    databaseName, versionStr);

                // Edition is never read from the header and is always null.
                return (databaseName, versionStr, null);
            }

            this.logger.LogWarning("No backup header information found in file: {BackupFilePath}", backupFilePath);
            // "Unknown" is returned both here and on error, so the two cases look the same to
            // callers.
            return ("Unknown", "Unknown", null);
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "Failed to read backup header information from: {BackupFilePath}", backupFilePath);
            return ("Unknown", "Unknown", null);
        }
    }

    /// <summary>
    /// Converts SQL Server database version number to version year
    /// </summary>
    /// <param name="versionNumber">DatabaseVersion value from the backup header (e.g. "957")</param>
    /// <returns>Release year, with service pack where known (e.g. "2008 R2", "2016 SP2", "2022"); unknown numbers come back unchanged</returns>
    private static string ConvertVersionNumberToYear(string versionNumber) =>
        SqlServerVersionHelper.ConvertVersionNumberToYear(versionNumber);

    /// <summary>
    /// Converts SQL Server major version number to version year
    /// </summary>
    /// <param name="majorVersion">Major version from SoftwareVersionMajor column</param>
    /// <returns>Version year (e.g., "2005", "2008", "2008R2", "2012", "2014", "2016", "2017", "2019", "2022")</returns>
    private static string ConvertMajorVersionToYear(int majorVersion) =>
        SqlServerVersionHelper.ConvertMajorVersionToYear(majorVersion);

    /// <summary>
    /// Attaches a database from its data file to SQL Server.
    /// </summary>
    /// <param name="databaseName">Name of the database to attach.</param>
    /// <param name="dataFilePath">Path to the database data file (.mdf).</param>
    /// <param name="logFilePath">Optional path to the log file (.ldf). If not provided, SQL Server will use the default naming convention.</param>
    /// <returns>True if attachment is successful, otherwise False.</returns>
    public bool AttachToSQLServer(string databaseName, string dataFilePath, string logFilePath = null)
    {
        try
        {
            logger.LogInformation("Attaching database '{DatabaseName}' to SQL Server from '{DataFile}'", databaseName, dataFilePath);

            var server = new Server(this.ServerConn);
            
            // Check if database already exists
            if (server.Databases.Contains(databaseName))
            {
                logger.LogWarning("Database '{DatabaseName}' already exists on server", databaseName);
                return false;
            }

            // Prepare file paths collection for attachment
            var attachFiles = new System.Collections.Specialized.StringCollection();
            
            // Only the given data file and, when given, the given log file are attached; other
            // files in the same folder may belong to other databases.
            foreach (var file in new[] { dataFilePath, logFilePath })
            {
                if (!string.IsNullOrEmpty(file))
                {
                    attachFiles.Add(file);
                    logger.LogDebug("Including file for attachment: {FilePath}", file);
                }
            }

            // Perform the database attachment
            server.AttachDatabase(databaseName, attachFiles);

            logger.LogInformation("Database '{DatabaseName}' attached successfully", databaseName);
            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Could not attach database '{DatabaseName}'. Error: {ErrorMessage}", databaseName, ex.Message);
            return false;
        }
    }
}
