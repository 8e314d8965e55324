/*
 * Runs two agent operations against SQL Server and the local file system: writing a database
 * backup into a folder, and scanning a folder tree for SQL Server backup files. The backup path
 * reads JSON-shaped parameters and builds a timestamped file name and an escaped BACKUP statement.
 * It then runs that statement over SqlClient, turning the server's "N percent processed" messages
 * into progress reports. The scan path counts directories first to get a percentage denominator,
 * then walks the tree depth-first. It checks each .bak/.trn/.backup candidate with RESTORE
 * HEADERONLY on one shared connection when a server is given, and with binary header validation
 * otherwise. Every step reports through the progress reporter keyed by operation id, throttled to
 * one report per 200 ms, and a failing folder is counted as skipped rather than ending the scan.
 */
using FENLAVIA.Agent.Models;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Data;
using System.IO.Enumeration;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FENLAVIA.Agent.Services.Operations;

/// <summary>
/// Its only instance fields are the readonly injected services, so per-call scan state lives in
/// ScanState and FolderCountState objects or in ref parameters, never in fields.
/// </summary>
public class BackupOperationExecutor : IBackupOperationExecutor
{
    /// <summary>
    /// Receives OperationProgress updates keyed by the operation id; some call sites await it, and
    /// the synchronous helpers block on it with Wait().
    /// </summary>
    private readonly IAgentOperationProgressReporter _progressReporter;
    private readonly ILogger<BackupOperationExecutor> _logger;
    /// <summary>
    /// Reads a backup file's bytes directly; it is the only validator in the synchronous scans and
    /// the fallback in the async scan.
    /// </summary>
    private readonly ISqlBackupHeaderValidator _backupValidator;
    /// <summary>
    /// Opens SQL connections and runs RESTORE HEADERONLY and RESTORE FILELISTONLY against a backup
    /// file on a given connection.
    /// </summary>
    private readonly ISqlBackupRestoreHeaderService _restoreHeaderService;

    public BackupOperationExecutor(
        IAgentOperationProgressReporter progressReporter,
        ILogger<BackupOperationExecutor> logger,
        ISqlBackupHeaderValidator backupValidator,
        ISqlBackupRestoreHeaderService restoreHeaderService)
    {
        _progressReporter = progressReporter;
        _logger = logger;
        _backupValidator = backupValidator;
        _restoreHeaderService = restoreHeaderService;
    }

    public async Task<object> ExecuteBackupDatabaseToFolderAsync(int operationId, object parameters)
    {
        try
        {
            // Parse parameters - expecting database name, server, destination path, backup type
            var parameterJson = JsonSerializer.Serialize(parameters);
            // Serializing and re-parsing lets any parameter shape (a JsonElement, a dictionary or
            // an anonymous object) be read the same way; property names below are matched
            // case-sensitively. A plain string parameter yields a string root, and TryGetProperty
            // then throws InvalidOperationException, which the outer catch logs and rethrows.
            using var doc = JsonDocument.Parse(parameterJson);
            var root = doc.RootElement;

            // A missing property or a JSON null gives null here; a non-string value makes
            // GetString throw, which ends the operation through the outer catch.
            var databaseName = root.TryGetProperty("databaseName", out var dbName) ? dbName.GetString() : null;
            var serverName = root.TryGetProperty("serverName", out var srv) ? srv.GetString() : null;
            var destinationPath = root.TryGetProperty("destinationPath", out var dest) ? dest.GetString() : null;
            // An absent or null backupType becomes "Full"; an unrecognised text is kept as given
            // for the file name, while BuildBackupSql still produces a full backup for it.
            var backupType = root.TryGetProperty("backupType", out var bt) ? bt.GetString() ?? "Full" : "Full";
            // Credentials are optional and are only used when both are non-blank (see the
            // connection builder below).
            var username = root.TryGetProperty("username", out var usr) ? usr.GetString() : null;
            var password = root.TryGetProperty("password", out var pwd) ? pwd.GetString() : null;

            // Validate required parameters
            if (string.IsNullOrWhiteSpace(databaseName))
                throw new ArgumentException("databaseName parameter is required");
            if (string.IsNullOrWhiteSpace(serverName))
                throw new ArgumentException("serverName parameter is required");
            if (string.IsNullOrWhiteSpace(destinationPath))
                throw new ArgumentException("destinationPath parameter is required");

            // The first report is fixed at 5%; the next one is at 10%, and server progress is
            // later scaled into 10–95%.
            await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress
            {
                StatusMessage = $"Preparing backup of '{databaseName}' on {serverName}",
                PercentComplete = 5
            });

            // Ensure destination directory exists
            if (!Directory.Exists(destinationPath))
            {
                // CreateDirectory also creates any missing parent folders. This runs on the
                // agent's side, while the BACKUP statement has the SQL Server process write the
                // file to the same path.
                Directory.CreateDirectory(destinationPath);
                _logger.LogInformation("Created backup destination directory: {Path}", destinationPath);
            }

            // Generate backup file name with timestamp
            var timestamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmssfff");
            // The comparison ignores case, so "log" or "LOG" also gives a .trn extension; every
            // other type gives .bak.
            var extension = backupType.Equals("Log", StringComparison.OrdinalIgnoreCase) ? "trn" : "bak";
            // For example, database "Sales" with type "Log" gives
            // "Sales_Log_<yyyyMMdd_HHmmssfff>.trn". The UTC timestamp has millisecond precision,
            // so repeated runs produce distinct names instead of reusing one file.
            var backupFileName = $"{databaseName}_{backupType}_{timestamp}.{extension}";
            var backupFilePath = Path.Combine(destinationPath, backupFileName);

            await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress
            {
                StatusMessage = $"Starting {backupType} backup to {backupFilePath}",
                PercentComplete = 10
            });

            _logger.LogInformation("Starting {BackupType} backup of database '{Database}' on '{Server}' to '{Path}'", 
                backupType, databaseName, serverName, backupFilePath);

            // Build connection string
            var connStrBuilder = new SqlConnectionStringBuilder
            {
                DataSource = serverName,
                TrustServerCertificate = true,
                ConnectTimeout = 30
            };

            // SQL authentication applies only when both values are non-blank; if either is
            // missing, the connection uses integrated security, which signs in as the account the
            // agent process runs under.
            if (!string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(password))
            {
                connStrBuilder.UserID = username;
                connStrBuilder.Password = password;
            }
            else
            {
                connStrBuilder.IntegratedSecurity = true;
            }

            // The name and path are escaped inside BuildBackupSql, so they never appear unescaped
            // in the SQL text.
            var backupSql = BuildBackupSql(backupType, databaseName, backupFilePath);

            // Stays 0 when the file cannot be seen from the agent after the backup; the result
            // still reports success.
            long backupSizeBytes = 0;

            // Execute backup on background thread to avoid blocking
            await Task.Run(async () =>
            {
                SqlConnection? connection = null;
                try
                {
                    // The connection is created inside the try so that the finally below disposes
                    // it even when OpenAsync throws.
                    connection = new SqlConnection(connStrBuilder.ConnectionString);
                    await connection.OpenAsync();

                    using var command = new SqlCommand(backupSql, connection);
                    // CommandTimeout is in seconds; a backup running past 3600 s throws a timeout
                    // SqlException that reaches the outer catch and is rethrown.
                    command.CommandTimeout = 3600; // 1 hour timeout for backup operations

                    // Add info message handler for progress updates
                    connection.InfoMessage += async (sender, args) =>
                    {
                        // The handler runs for each informational message the server sends on this
                        // connection; with STATS = 10, BACKUP sends one roughly every 10 percent.
                        var message = args.Message;
                        _logger.LogDebug("Backup progress message: {Message}", message);
                        
                        // Parse backup progress (e.g., "10 percent processed.", "Processed X pages")
                        if (message.Contains("percent processed", StringComparison.OrdinalIgnoreCase) ||
                            message.Contains("%", StringComparison.Ordinal))
                        {
                            // Captures the digits just before "percent", e.g. "30 percent
                            // processed." gives 30. A message that only contains "%" passes the
                            // filter above but fails this match and is ignored.
                            var match = System.Text.RegularExpressions.Regex.Match(message, @"(\d+)\s*percent", 
                                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                            if (match.Success && int.TryParse(match.Groups[1].Value, out var percent))
                            {
                                // Maps server progress into 10–95%: 0% reports 10, 30% reports
                                // 35.5 (10 + 30 × 0.85), and 100% reports 95, leaving room for the
                                // preparation and completion reports.
                                await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress
                                {
                                    StatusMessage = $"Backup progress: {percent}%",
                                    PercentComplete = 10 + (percent * 0.85) // Scale to 10-95%
                                });
                            }
                        }
                    };

                    // Returns once the server finishes the BACKUP statement; a server-side failure
                    // surfaces as a SqlException and propagates out of Task.Run.
                    await command.ExecuteNonQueryAsync();
                }
                finally
                {
                    // The command is already disposed by its using declaration when this runs, and
                    // the null check covers a failure in the SqlConnection constructor.
                    connection?.Dispose();
                }
            });

            // Verify backup file exists and get its size
            if (File.Exists(backupFilePath))
            {
                // The size is read only if the path is visible from the agent machine.
                backupSizeBytes = new FileInfo(backupFilePath).Length;
            }

            // The status message is an "__i18n:" key rather than display text.
            await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress
            {
                StatusMessage = "__i18n:Agent_Progress_BackupSuccess",
                PercentComplete = 100
            });

            _logger.LogInformation("Backup completed: {BackupFile} ({SizeBytes} bytes)", 
                backupFilePath, backupSizeBytes);

            // The anonymous result is returned as object; its property names form the reply shape
            // for this operation.
            return new
            {
                success = true,
                backupFile = backupFilePath,
                backupFileName = backupFileName,
                databaseName = databaseName,
                serverName = serverName,
                backupType = backupType,
                backupSizeBytes = backupSizeBytes,
                completedTime = DateTime.UtcNow
            };
        }
        catch (Exception ex)
        {
            // Argument errors from the validation above also pass through here; each error is
            // logged with its exception and rethrown unchanged.
            _logger.LogError(ex, "Error during database backup operation");
            throw;
        }
    }

    /// <summary>
    /// Builds the BACKUP statement for a backup type (Differential, Log, anything else Full).
    /// </summary>
    internal static string BuildBackupSql(string backupType, string databaseName, string backupFilePath)
    {
        // Escape identifier and literal before building the BACKUP statement
        var safeDatabaseName = databaseName.Replace("]", "]]");
        // Doubling "]" keeps the name inside the bracketed identifier ("a]b" becomes "[a]]b]"),
        // and doubling "'" keeps the path inside the N'…' literal ("O'Neil" becomes "O''Neil").
        // The switch below upper-cases the type with the invariant culture, so "differential" also
        // matches. INIT overwrites existing backup sets in the target file, SKIP bypasses the
        // expiration check, and STATS = 10 produces the percent messages parsed in the backup
        // method.
        var safeBackupFilePath = backupFilePath.Replace("'", "''");

        // Generate BACKUP DATABASE SQL command
        return backupType.ToUpperInvariant() switch
        {
            "DIFFERENTIAL" => $"BACKUP DATABASE [{safeDatabaseName}] TO DISK = N'{safeBackupFilePath}' WITH DIFFERENTIAL, NOFORMAT, INIT, SKIP, STATS = 10",
            "LOG" => $"BACKUP LOG [{safeDatabaseName}] TO DISK = N'{safeBackupFilePath}' WITH NOFORMAT, INIT, SKIP, STATS = 10",
            _ => $"BACKUP DATABASE [{safeDatabaseName}] TO DISK = N'{safeBackupFilePath}' WITH NOFORMAT, INIT, SKIP, STATS = 10"
        };
    }

    /// <summary>
    /// Validates the folder parameter, runs the two-pass scan on a worker thread, then sends a
    /// final 100% report and returns the list of backup files found.
    /// </summary>
    public async Task<object> ExecuteScanBackupFilesAsync(int operationId, object parameters)
    {
        try
        {
            // This helper also accepts a plain string parameter as the path itself; the property
            // and bool helpers below return null or their default for such input.
            var folderPath = ExtractPathFromParameters(parameters, "folderPath", "FolderPath", "path");
            var serverName = ExtractPropertyFromParameters(parameters, "serverName", "ServerName");
            var username = ExtractPropertyFromParameters(parameters, "username", "Username", "user");
            var password = ExtractPropertyFromParameters(parameters, "password", "Password");
            // System folders are excluded unless the caller explicitly passes false.
            var excludeSystemFolders = ExtractBoolFromParameters(parameters, true, "excludeSystemFolders", "ExcludeSystemFolders");


            _logger.LogInformation("Scanning for backup files in: {FolderPath}", folderPath);
            if (!string.IsNullOrWhiteSpace(serverName))
            {
                _logger.LogInformation("Using RESTORE HEADERONLY with SQL Server: {ServerName}", serverName);
            }
            else
            {
                _logger.LogInformation("SQL Server details not provided, using binary header validation only");
            }

            // A missing path arrives as "" from the helper, so it also ends here; the
            // ArgumentException is logged by the catch below and rethrown.
            if (string.IsNullOrWhiteSpace(folderPath))
            {
                throw new ArgumentException("Folder path is required for backup file scanning");
            }

            var backupFiles = new List<object>();
            var skippedFoldersCount = 0;

            // Task.Run moves the scan off the caller's thread; the inner awaits run on the thread
            // pool.
            await Task.Run(async () =>
            {
                // A missing folder is not an error: the lambda returns early, the result has zero
                // files, and the final 100% report is still sent.
                if (!Directory.Exists(folderPath))
                {
                    _logger.LogWarning("Directory not found: {FolderPath}, returning 0 files", folderPath);
                    return;
                }

                // Send initial heartbeat
                await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress
                {
                    FilesDiscovered = 0,
                    CurrentPath = folderPath,
                    PercentComplete = 0
                });

                // Two-pass enumeration: count total directories first, then scan with progress tracking
                var (discoveredBackupFiles, skippedCount) = await SafeEnumerateBackupFilesWithProgressAsync(operationId, folderPath, serverName, username, password, excludeSystemFolders);
                // The tuple results are copied into variables captured from the outer method,
                // because Task.Run returns nothing to the caller here.
                backupFiles.AddRange(discoveredBackupFiles);
                skippedFoldersCount = skippedCount;
            });

            _logger.LogInformation("Found {Count} backup files in {Path}", backupFiles.Count, folderPath);
            
            // The skipped count includes folders that failed to list either their files or their
            // subfolders; one folder can count twice if both listings fail.
            if (skippedFoldersCount > 0)
            {
                _logger.LogInformation("Skipped {SkippedCount} folders due to permissions or access errors", skippedFoldersCount);
            }

            // Send final progress with total file count
            await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress
            {
                FilesDiscovered = backupFiles.Count,
                PercentComplete = 100,
                CurrentPath = "__i18n:Agent_Progress_Completed"
            });

            // The result is built after the final report, which carries FilesDiscovered equal to
            // backupFiles.Count and an "__i18n:" key as its path.
            return new
            {
                backupFiles = backupFiles,
                scannedPath = folderPath,
                scanTime = DateTime.UtcNow,
                totalFiles = backupFiles.Count,
                skippedFolders = skippedFoldersCount
            };
        }
        catch (Exception ex)
        {
            // Only the exception message is logged here, not the exception object, before
            // rethrowing.
            _logger.LogError("Failed to scan backup files: {Error}", ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Fixed C: drive locations, matched case-insensitively as a whole path or as a prefix followed
    /// by a separator; folders on other drives are never matched by this list.
    /// </summary>
    private static readonly string[] ExcludedAbsolutePrefixes =
    [
        @"C:\Windows",
        @"C:\Windows.old",
        @"C:\$Recycle.Bin",
        @"C:\$WinREAgent",
        @"C:\$GetCurrent",
        @"C:\System Volume Information",
        @"C:\ProgramData\Package Cache",
        @"C:\ProgramData\Microsoft\Windows\WER",
    ];

    /// <summary>
    /// Matched against the final segment of any folder anywhere in the tree, ignoring case, so
    /// "D:\src\node_modules" is skipped as well.
    /// </summary>
    private static readonly string[] ExcludedFolderNames =
    [
        "AppData",
        "node_modules",
        ".git",
        "$RECYCLE.BIN",
        "System Volume Information",
        "WinSxS",
    ];

    /// <summary>
    /// A folder is skipped if its last segment is in ExcludedFolderNames or its full path falls
    /// under one of ExcludedAbsolutePrefixes. For example, "C:\Windows\System32" matches the
    /// C:\Windows prefix plus "\". "C:\WindowsApps" does not match that prefix because "A" follows.
    /// "C:\Windows.old" fails the C:\Windows entry (a "." follows) but matches its own entry.
    /// </summary>
    private static bool ShouldSkipFolder(string fullPath)
    {
        // fast check by last path segment
        var lastSegment = Path.GetFileName(fullPath.AsSpan().TrimEnd(Path.DirectorySeparatorChar));
        // Trailing separators are trimmed first, so "…\.git\" still yields ".git".
        if (!lastSegment.IsEmpty)
        {
            foreach (var excluded in ExcludedFolderNames)
            {
                if (lastSegment.Equals(excluded, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }

        foreach (var prefix in ExcludedAbsolutePrefixes)
        {
            // Checking the length first guarantees that indexing at prefix.Length below stays in
            // range whenever the path is longer than the prefix.
            if (fullPath.Length >= prefix.Length &&
                fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                // Match the whole path or a subdirectory (delimited by a separator).
                if (fullPath.Length == prefix.Length ||
                    fullPath[prefix.Length] == Path.DirectorySeparatorChar ||
                    fullPath[prefix.Length] == Path.AltDirectorySeparatorChar)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Mutable state for the counting pass, passed by reference as a class so the progress helper
    /// can update it between calls.
    /// </summary>
    private sealed class FolderCountState
    {
        /// <summary>
        /// Incremented once by the forced initial report and once per directory, so it ends equal
        /// to the total returned by CountDirectoriesRecursive.
        /// </summary>
        public int FoldersFound;
        /// <summary>
        /// MinValue makes the elapsed-time check pass on the first throttled call.
        /// </summary>
        public DateTime LastProgressUpdate = DateTime.MinValue;
        public bool ExcludeSystemFolders = true;
    }

    /// <summary>
    /// Carries the counters and result list through the async recursion, since async methods cannot
    /// take ref parameters as the synchronous variant does.
    /// </summary>
    private class ScanState
    {
        public int SkippedFoldersCount { get; set; }
        /// <summary>
        /// The number of directories entered so far; it is the numerator of the percent complete.
        /// </summary>
        public int ProgressUpdateCounter { get; set; }
        public List<object> BackupFiles { get; set; } = new List<object>();
        public DateTime LastProgressUpdate { get; set; } = DateTime.MinValue;
        public bool ExcludeSystemFolders { get; set; } = true;
    }

    /// <summary>
    /// Gives the denominator for progress: it starts at 1 for the root and adds 1 for every
    /// directory the enumeration yields. Excluded folders are still yielded and counted once, but
    /// their contents are not entered. Device, reparse-point and offline entries are skipped
    /// entirely, and inaccessible folders are passed over silently.
    /// </summary>
    private int CountDirectoriesRecursive(string rootPath, int operationId, FolderCountState state)
    {
        int total = 1; // rootPath itself
        // The forced report lets the caller see activity at once, even when the first directory
        // takes long to list.
        EmitFindingFoldersProgress(operationId, state, force: true);

        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.Device | FileAttributes.ReparsePoint | FileAttributes.Offline
        };

        bool excludeSystemFolders = state.ExcludeSystemFolders;
        // Only the number of yielded items matters, so the transform returns a placeholder. The
        // predicates are re-evaluated for every entry, and the exclusion flag is copied to a local
        // that the recursion lambda captures.
        var enumerable = new FileSystemEnumerable<bool>(rootPath, static (ref FileSystemEntry _) => true, options)
        {
            ShouldIncludePredicate = static (ref FileSystemEntry entry) => entry.IsDirectory,
            ShouldRecursePredicate = (ref FileSystemEntry entry) =>
                !excludeSystemFolders || !ShouldSkipFolder(entry.ToFullPath())
        };

        try
        {
            // An exception mid-enumeration is swallowed by the catch below, and the partial count
            // so far is returned.
            foreach (var _ in enumerable)
            {
                total++;
                EmitFindingFoldersProgress(operationId, state, force: false);
            }
        }
        catch
        {
            // counting failures don't break the real scan
        }

        // The total is at least 1 because the root is counted, so percentages below never divide
        // by zero.
        return total;
    }

    /// <summary>
    /// Increments FoldersFound on every call but reports only when forced or when 200 ms have
    /// passed since the last report. For example, a root with three subfolders produces
    /// FoldersFound 4, matching the returned total.
    /// </summary>
    private void EmitFindingFoldersProgress(int operationId, FolderCountState state, bool force)
    {
        state.FoldersFound++;
        var now = DateTime.UtcNow;
        if (!force && (now - state.LastProgressUpdate).TotalMilliseconds < 200)
            return;
        state.LastProgressUpdate = now;
        // Wait() blocks the counting thread until the report finishes. A reporting failure throws
        // an AggregateException: inside the counting loop it is swallowed and counting ends, while
        // from the forced first call it leaves CountDirectoriesRecursive.
        _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress
        {
            FilesDiscovered = 0,
            CurrentPath = $"__i18n:BackupScan_FindingFolders:{state.FoldersFound}",
            PercentComplete = 1
        }).Wait();
    }

    /// <summary>
    /// Synchronous scan without progress reports; it returns the files found and the number of
    /// folders that could not be read.
    /// </summary>
    private (List<object>, int) SafeEnumerateBackupFiles(string rootPath)
    {
        var backupFiles = new List<object>();
        int skippedFoldersCount = 0;

        SafeEnumerateBackupFilesRecursive(rootPath, backupFiles, ref skippedFoldersCount);

        return (backupFiles, skippedFoldersCount);
    }

    /// <summary>
    /// Lists the files in one folder before recursing into its subfolders. If the file listing
    /// fails, the folder and everything below it are skipped and counted once.
    /// </summary>
    private void SafeEnumerateBackupFilesRecursive(string directoryPath, List<object> backupFiles, ref int skippedFoldersCount)
    {
        try
        {
            try
            {
                // Enumerate backup files directly in this directory
                var filePaths = Directory.GetFiles(directoryPath, "*", SearchOption.TopDirectoryOnly);
                foreach (var filePath in filePaths)
                {
                    try
                    {
                        var fileInfo = new FileInfo(filePath);

                        bool isCandidateBackupFile = false;
                        bool isValidBackup = false;

                        var extension = fileInfo.Extension.ToLowerInvariant();
                        // Lower-casing makes the check case-insensitive, so "DB.BAK" is a
                        // candidate; files with any other extension are not inspected further.
                        if (extension == ".bak" || extension == ".trn" || extension == ".backup")
                        {
                            isCandidateBackupFile = true;
                        }
                        else
                        {
                            var fileSize = fileInfo.Length;
                        }

                        // If it has backup extension, validate that it's truly a SQL Server backup file
                        if (isCandidateBackupFile)
                        {
                            // A file is included only when the validator accepts it; header
                            // details may still come back null, in which case those fields are
                            // null.
                            isValidBackup = _backupValidator.IsValidSqlServerBackup(filePath);
                            if (isValidBackup)
                            {
                                var headerInfo = _backupValidator.GetBackupHeaderInfo(filePath);

                                // sizeMB divides bytes by 1,048,576 and rounds to two places, e.g.
                                // 1,572,864 bytes gives 1.5. Creation and write times are local
                                // times.
                                backupFiles.Add(new
                                {
                                    name = fileInfo.Name,
                                    filePath = fileInfo.FullName,
                                    directoryPath = fileInfo.DirectoryName,
                                    size = fileInfo.Length,
                                    sizeMB = Math.Round(fileInfo.Length / 1048576.0, 2),
                                    createdDate = fileInfo.CreationTime,
                                    modifiedDate = fileInfo.LastWriteTime,
                                    extension = fileInfo.Extension,
                                    isValidBackup = true,
                                    sqlServerVersion = headerInfo?.SqlServerVersion,
                                    databaseName = headerInfo?.DatabaseName,
                                    backupType = headerInfo?.BackupType,
                                    backupTypeCode = headerInfo?.BackupTypeCode,
                                    backupStartDateUtc = headerInfo?.BackupStartDateUtc,
                                    backupFinishDateUtc = headerInfo?.BackupFinishDateUtc,
                                    firstLsn = headerInfo?.FirstLsn,
                                    lastLsn = headerInfo?.LastLsn,
                                    checkpointLsn = headerInfo?.CheckpointLsn,
                                    databaseBackupLsn = headerInfo?.DatabaseBackupLsn,
                                    forkPointLsn = headerInfo?.ForkPointLsn,
                                    recoveryForkId = headerInfo?.RecoveryForkId
                                });
                                _logger.LogDebug("Validated SQL Server backup file: {File} (Version: {Version}, Database: {Database})",
                                    filePath, headerInfo?.SqlServerVersion ?? "Unknown", headerInfo?.DatabaseName ?? "Unknown");
                            }
                            else
                            {
                                _logger.LogInformation("File has backup extension but failed header validation, excluding from results: {File}", filePath);
                            }
                        }
                    }
                    catch (Exception fileEx)
                    {
                        // A failure on one file is logged and that file is left out; the loop
                        // continues with the next file.
                        _logger.LogWarning("Error processing file {File}: {Error}", filePath, fileEx.Message);
                    }
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                _logger.LogWarning("Access denied to files in directory {Directory}: {Error}", directoryPath, ex.Message);
                // Returning here also skips every subfolder of this directory.
                skippedFoldersCount++;
                return;
            }
            catch (DirectoryNotFoundException ex)
            {
                _logger.LogWarning("Directory not found: {Directory}: {Error}", directoryPath, ex.Message);
                skippedFoldersCount++;
                return;
            }
            catch (IOException ex)
            {
                _logger.LogWarning("IO error accessing directory {Directory}: {Error}", directoryPath, ex.Message);
                skippedFoldersCount++;
                return;
            }

            // Now recurse into subdirectories
            try
            {
                // This variant recurses into every subfolder GetDirectories returns, with neither
                // the reparse-point nor the ShouldSkipFolder filter the progress variants apply.
                var directories = Directory.GetDirectories(directoryPath);
                foreach (var dir in directories)
                {
                    SafeEnumerateBackupFilesRecursive(dir, backupFiles, ref skippedFoldersCount);
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                _logger.LogWarning("Access denied to subdirectories of {Directory}: {Error}", directoryPath, ex.Message);
                skippedFoldersCount++;
            }
            catch (DirectoryNotFoundException ex)
            {
                _logger.LogWarning("Directory not found: {Directory}: {Error}", directoryPath, ex.Message);
                skippedFoldersCount++;
            }
            catch (IOException ex)
            {
                _logger.LogWarning("IO error accessing subdirectories of {Directory}: {Error}", directoryPath, ex.Message);
                skippedFoldersCount++;
            }
        }
        catch (Exception ex)
        {
            // Catches anything the specific handlers above do not, so one folder's failure never
            // ends the whole walk.
            _logger.LogWarning("Unexpected error scanning directory {Directory}: {Error}", directoryPath, ex.Message);
            skippedFoldersCount++;
        }
    }

    /// <summary>
    /// Synchronous two-pass scan: it counts directories with a default FolderCountState (exclusion
    /// on), then walks the tree passing counters and the throttle timestamp by ref.
    /// </summary>
    private (List<object>, int) SafeEnumerateBackupFilesWithProgress(int operationId, string rootPath)
    {
        var backupFiles = new List<object>();
        int skippedFoldersCount = 0;
        int progressUpdateCounter = 0;

        _logger.LogDebug("Counting directories for progress calculation...");
        int totalDirectories = CountDirectoriesRecursive(rootPath, operationId, new FolderCountState());
        _logger.LogDebug("Found {TotalDirectories} directories to scan", totalDirectories);

        // MinValue makes the first directory visited always send a report.
        DateTime lastProgressUpdate = DateTime.MinValue;

        SafeEnumerateBackupFilesRecursiveWithProgress(operationId, rootPath, backupFiles, 
            ref skippedFoldersCount, ref progressUpdateCounter, totalDirectories, ref lastProgressUpdate);

        return (backupFiles, skippedFoldersCount);
    }

    /// <summary>
    /// Each directory entered increments the counter before its files are listed, so folders that
    /// fail to list still advance the percentage.
    /// </summary>
    private void SafeEnumerateBackupFilesRecursiveWithProgress(int operationId, string directoryPath, List<object> backupFiles, 
        ref int skippedFoldersCount, ref int progressUpdateCounter, int totalDirectories, ref DateTime lastProgressUpdate)
    {
        try
        {
            progressUpdateCounter++;
            
            // Update progress throttled to max 1 update per 200ms
            double? percentComplete = totalDirectories > 0 ? Math.Min(100.0, (progressUpdateCounter / (double)totalDirectories) * 100.0) : null;
            // Percent is counter / total × 100, capped at 100 if the walk visits more folders than
            // the count found; e.g. the third of 4 counted folders gives 75.
            var now = DateTime.UtcNow;
            // Reports at most once per 200 ms of wall time across the whole recursion, because
            // lastProgressUpdate is shared by ref.
            if ((now - lastProgressUpdate).TotalMilliseconds >= 200)
            {
                lastProgressUpdate = now;
                // Blocks on the report; a reporting failure is caught as an unexpected error for
                // this directory, counted as skipped, and ends the visit.
                _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress
                {
                    FilesDiscovered = backupFiles.Count,
                    CurrentPath = directoryPath,
                    PercentComplete = percentComplete,
                    TotalFilesExpected = totalDirectories
                }).Wait();
            }

            try
            {
                // Enumerate backup files directly in this directory
                var filePaths = Directory.GetFiles(directoryPath, "*", SearchOption.TopDirectoryOnly);
                foreach (var filePath in filePaths)
                {
                    try
                    {
                        var fileInfo = new FileInfo(filePath);

                        bool isCandidateBackupFile = false;
                        bool isValidBackup = false;

                        var extension = fileInfo.Extension.ToLowerInvariant();
                        if (extension == ".bak" || extension == ".trn" || extension == ".backup")
                        {
                            isCandidateBackupFile = true;
                        }
                        else
                        {
                            var fileSize = fileInfo.Length;
                        }

                        // If it has backup extension, validate that it's truly a SQL Server backup file
                        if (isCandidateBackupFile)
                        {
                            // Same inclusion rule as the non-progress variant: only files the
                            // binary validator accepts are added.
                            isValidBackup = _backupValidator.IsValidSqlServerBackup(filePath);
                            if (isValidBackup)
                            {
                                // Extract detailed header information
                                var headerInfo = _backupValidator.GetBackupHeaderInfo(filePath);
                                
                                backupFiles.Add(new
                                {
                                    name = fileInfo.Name,
                                    filePath = fileInfo.FullName,
                                    directoryPath = fileInfo.DirectoryName,
                                    size = fileInfo.Length,
                                    sizeMB = Math.Round(fileInfo.Length / 1048576.0, 2),
                                    createdDate = fileInfo.CreationTime,
                                    modifiedDate = fileInfo.LastWriteTime,
                                    extension = fileInfo.Extension,
                                    isValidBackup = true,
                                    sqlServerVersion = headerInfo?.SqlServerVersion,
                                    databaseName = headerInfo?.DatabaseName,
                                    backupType = headerInfo?.BackupType,
                                    backupTypeCode = headerInfo?.BackupTypeCode,
                                    backupStartDateUtc = headerInfo?.BackupStartDateUtc,
                                    backupFinishDateUtc = headerInfo?.BackupFinishDateUtc,
                                    firstLsn = headerInfo?.FirstLsn,
                                    lastLsn = headerInfo?.LastLsn,
                                    checkpointLsn = headerInfo?.CheckpointLsn,
                                    databaseBackupLsn = headerInfo?.DatabaseBackupLsn,
                                    forkPointLsn = headerInfo?.ForkPointLsn,
                                    recoveryForkId = headerInfo?.RecoveryForkId
                                });
                                _logger.LogDebug("Validated SQL Server backup file: {File} (Version: {Version}, Database: {Database})", 
                                    filePath, headerInfo?.SqlServerVersion ?? "Unknown", headerInfo?.DatabaseName ?? "Unknown");
                                    
                                // Update progress with current file being added, reuse current percentage
                                double? percentCompleteForFile = totalDirectories > 0 ? Math.Min(100.0, (progressUpdateCounter / (double)totalDirectories) * 100.0) : null;
                                // This per-file report is not throttled, so every backup file
                                // found produces one report at the current percentage.
                                _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress
                                {
                                    FilesDiscovered = backupFiles.Count,
                                    CurrentPath = $"Found: {fileInfo.Name}",
                                    PercentComplete = percentCompleteForFile,
                                    TotalFilesExpected = totalDirectories
                                }).Wait();
                            }
                            else
                            {
                                _logger.LogInformation("File has backup extension but failed header validation, excluding from results: {File}", filePath);
                            }
                        }
                    }
                    catch (Exception fileEx)
                    {
                        _logger.LogWarning("Error processing file {File}: {Error}", filePath, fileEx.Message);
                        // Continue with other files
                    }
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                _logger.LogWarning("Access denied to files in directory {Directory}: {Error}", directoryPath, ex.Message);
                skippedFoldersCount++;
                return; // Skip this directory and continue with others
            }
            catch (DirectoryNotFoundException ex)
            {
                _logger.LogWarning("Directory not found: {Directory}: {Error}", directoryPath, ex.Message);
                skippedFoldersCount++;
                return;
            }
            catch (IOException ex)
            {
                _logger.LogWarning("IO error accessing directory {Directory}: {Error}", directoryPath, ex.Message);
                skippedFoldersCount++;
                return;
            }

            // Now enumerate and recurse into subdirectories
            try
            {
                // EnumerateDirectories is lazy, so an error can arise partway through the loop;
                // subfolders already visited keep their results.
                var directories = new DirectoryInfo(directoryPath).EnumerateDirectories();
                foreach (var dir in directories)
                {
                    // Skips reparse points, such as junctions that can lead back into the tree.
                    // ShouldSkipFolder applies here regardless of any exclusion flag.
                    if ((dir.Attributes & FileAttributes.ReparsePoint) == 0 && !ShouldSkipFolder(dir.FullName))
                    {
                        SafeEnumerateBackupFilesRecursiveWithProgress(operationId, dir.FullName, backupFiles, 
                            ref skippedFoldersCount, ref progressUpdateCounter, totalDirectories, ref lastProgressUpdate);
                    }
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                _logger.LogWarning("Access denied to subdirectories of {Directory}: {Error}", directoryPath, ex.Message);
                skippedFoldersCount++;
            }
            catch (DirectoryNotFoundException ex)
            {
                _logger.LogWarning("Directory not found: {Directory}: {Error}", directoryPath, ex.Message);
                skippedFoldersCount++;
            }
            catch (IOException ex)
            {
                _logger.LogWarning("IO error accessing subdirectories of {Directory}: {Error}", directoryPath, ex.Message);
                skippedFoldersCount++;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Unexpected error scanning directory {Directory}: {Error}", directoryPath, ex.Message);
            skippedFoldersCount++;
        }
    }

    /// <summary>
    /// Two-pass directory enumeration with progress tracking and optional RESTORE HEADERONLY validation.
    /// Pass 1: Count total directories for accurate progress percentage calculation
    /// Pass 2: Depth-first recursive scan of all *.bak, *.trn, and *.backup files in found directories
    /// </summary>
    private async Task<(List<object>, int)> SafeEnumerateBackupFilesWithProgressAsync(int operationId, string rootPath, string? serverName = null, string? username = null, string? password = null,
        bool excludeSystemFolders = true)
    {
        // Initialize shared state
        ScanState state = new ScanState { ExcludeSystemFolders = excludeSystemFolders };

        // The scan state carries the exclusion flag so the walk filters folders the same way the
        // count pass limits recursion.
        _logger.LogDebug("Counting directories for progress calculation (excludeSystemFolders={Exclude})...", excludeSystemFolders);
        // Pass 1 uses the same flag, so the contents of excluded folders are left out of the
        // denominator.
        int totalDirectories = CountDirectoriesRecursive(rootPath, operationId,
            new FolderCountState { ExcludeSystemFolders = excludeSystemFolders });
        _logger.LogDebug("Found {TotalDirectories} directories to scan", totalDirectories);

        // Open shared SQL connection if server info provided (for RESTORE HEADERONLY optimization)
        SqlConnection? sharedConnection = null;
        // Without a server name, no connection is attempted and every candidate goes through
        // binary validation.
        if (!string.IsNullOrWhiteSpace(serverName))
        {
            try
            {
                // One connection is opened for the whole scan and owned by this method; a failure
                // leaves it null, which switches the scan to binary validation only.
                sharedConnection = await _restoreHeaderService.OpenConnectionAsync(serverName, username, password);
                _logger.LogInformation("Opened shared SQL connection to {ServerName} for batch scan", serverName);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Failed to open shared SQL connection to {ServerName}: {Error}. Falling back to binary validation.", serverName, ex.Message);
                // Continue with binary validation if connection fails
            }
        }

        // The finally disposes the shared connection even if the walk throws.
        try
        {
            // Pass 2: Perform the actual scan
            await SafeEnumerateBackupFilesRecursiveWithProgressAsync(operationId, rootPath, state, totalDirectories, sharedConnection);
        }
        finally
        {
            // Clean up shared connection
            sharedConnection?.Dispose();
        }

        // Returns the list held in the shared state, along with the number of folders that could
        // not be read.
        return (state.BackupFiles, state.SkippedFoldersCount);
    }

    /// <summary>
    /// Async form of the progress walk, with ScanState in place of ref parameters. Report calls are
    /// awaited here rather than blocked on.
    /// </summary>
    private async Task SafeEnumerateBackupFilesRecursiveWithProgressAsync(int operationId, string directoryPath, ScanState state,
        int totalDirectories, SqlConnection? sharedConnection)
    {
                    // The outer try turns any unhandled failure in this directory, including a
                    // failed progress report, into one skipped folder.
                    try
                    {
                        // Counted on entry, before listing, matching the synchronous variant's
                        // percentage rule.
                        state.ProgressUpdateCounter++;

                        // Update progress throttled to max 1 update per 200ms
                        double? percentComplete = totalDirectories > 0 ? Math.Min(100.0, (state.ProgressUpdateCounter / (double)totalDirectories) * 100.0) : null;
                        var now = DateTime.UtcNow;
                        // The 200 ms throttle uses the shared state, so it spans all recursion
                        // levels.
                        if ((now - state.LastProgressUpdate).TotalMilliseconds >= 200)
                        {
                            state.LastProgressUpdate = now;
                            await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress
                            {
                                FilesDiscovered = state.BackupFiles.Count,
                                CurrentPath = directoryPath,
                                PercentComplete = percentComplete,
                                TotalFilesExpected = totalDirectories
                            });
                        }

                        try
                        {
                            // Enumerate files candidate to database backup directly in this directory
                            var filePaths = Directory.GetFiles(directoryPath, "*", SearchOption.TopDirectoryOnly);
                            // Files are processed one at a time, so RESTORE commands on the shared
                            // connection never overlap.
                            foreach (var filePath in filePaths)
                            {
                                try
                                {
                                    var fileInfo = new FileInfo(filePath);

                                    bool isCandidateBackupFile = false;

                                    var extension = fileInfo.Extension.ToLowerInvariant();
                                    // Lower-cased comparison, so any casing of .bak, .trn or
                                    // .backup qualifies.
                                    if (extension == ".bak" || extension == ".trn" || extension == ".backup")
                                    {
                                        isCandidateBackupFile = true;
                                    }

                                    // If it has backup extension, validate that it's truly a SQL Server backup file
                                    if (isCandidateBackupFile)
                                    {
                                        // Order of checks: RESTORE HEADERONLY on the shared
                                        // connection first, and binary parsing only when that
                                        // gives no valid header. No per-file connection is ever
                                        // opened.
                                        BackupHeaderInfo? headerInfo = null;

                                        // Prefer authoritative SQL Server RESTORE HEADERONLY over binary header parsing
                                        // Only use shared connection, no fallback to creating a new connection
                                        if (sharedConnection != null)
                                        {
                                            try
                                            {
                                                headerInfo = await _restoreHeaderService.GetBackupHeaderInfoAsync(filePath, sharedConnection);
                                                // A header counts as usable only when it is non-null
                                                // and IsValid; anything else falls through to binary
                                                // validation.
                                                if (headerInfo != null && headerInfo.IsValid)
                                                {
                                                    _logger.LogDebug("RESTORE HEADERONLY successful for {File}: Database={Database}, Version={Version}",
                                                        filePath, headerInfo.DatabaseName ?? "Unknown", headerInfo.SqlServerVersion ?? "Unknown");

                                                    // Additionally, try to get required space using RESTORE FILELISTONLY
                                                    try
                                                    {
                                                        // RequiredSpaceBytes is set only when FILELISTONLY
                                                        // returns a value; a failure here leaves it unset
                                                        // and the file is still included.
                                                        var requiredSpace = await _restoreHeaderService.GetRequiredSpaceBytesAsync(filePath, sharedConnection);
                                                        if (requiredSpace.HasValue)
                                                        {
                                                            headerInfo.RequiredSpaceBytes = requiredSpace.Value;
                                                            _logger.LogDebug("RESTORE FILELISTONLY successful for {File}: RequiredSpace={RequiredSpace} bytes", filePath, requiredSpace.Value);
                                                        }
                                                    }
                                                    catch (Exception fileListEx)
                                                    {
                                                        _logger.LogDebug("RESTORE FILELISTONLY failed for {File}: {Error}", filePath, fileListEx.Message);
                                                        // Continue without required space - not critical
                                                    }
                                                }
                                                else
                                                {
                                                    _logger.LogDebug("RESTORE HEADERONLY returned null or invalid for {File}, will try binary header validation", filePath);
                                                }
                                            }
                                            catch (Exception restoreEx)
                                            {
                                                _logger.LogDebug("RESTORE HEADERONLY failed for {File}: {Error}, will try binary header validation", filePath, restoreEx.Message);
                                            }
                                        }

                                        // Fallback to binary header parsing if RESTORE HEADERONLY failed
                                        if (headerInfo == null || !headerInfo.IsValid)
                                        {
                                            // Also reached when there is no shared connection. If
                                            // the binary validator rejects the file, the continue
                                            // below moves on to the next file.
                                            bool isValidBackup = _backupValidator.IsValidSqlServerBackup(filePath);
                                            if (isValidBackup)
                                            {
                                                headerInfo = _backupValidator.GetBackupHeaderInfo(filePath);
                                                _logger.LogDebug("Binary header validation successful for {File}", filePath);
                                            }
                                            else
                                            {
                                                _logger.LogDebug("File has backup extension but failed both RESTORE HEADERONLY and binary validation: {File}", filePath);
                                                // Jumps to the next file in the foreach, so this
                                                // candidate is neither added nor reported.
                                                continue;
                                            }
                                        }

                                        // Add the validated backup file
                                        if (headerInfo != null && headerInfo.IsValid)
                                        {
                                            // Added only when the final header is valid. A file
                                            // that passes IsValidSqlServerBackup is still left out
                                            // if GetBackupHeaderInfo returns null or an invalid
                                            // header.
                                            state.BackupFiles.Add(new
                                            {
                                                name = fileInfo.Name,
                                                filePath = fileInfo.FullName,
                                                directoryPath = fileInfo.DirectoryName,
                                                size = fileInfo.Length,
                                                sizeMB = Math.Round(fileInfo.Length / 1048576.0, 2),
                                                createdDate = fileInfo.CreationTime,
                                                modifiedDate = fileInfo.LastWriteTime,
                                                extension = fileInfo.Extension,
                                                isValidBackup = true,
                                                sqlServerVersion = headerInfo.SqlServerVersion,
                                                databaseName = headerInfo.DatabaseName,
                                                backupType = headerInfo.BackupType,
                                                backupTypeCode = headerInfo.BackupTypeCode,
                                                backupStartDateUtc = headerInfo.BackupStartDateUtc,
                                                backupFinishDateUtc = headerInfo.BackupFinishDateUtc,
                                                firstLsn = headerInfo.FirstLsn,
                                                lastLsn = headerInfo.LastLsn,
                                                checkpointLsn = headerInfo.CheckpointLsn,
                                                databaseBackupLsn = headerInfo.DatabaseBackupLsn,
                                                forkPointLsn = headerInfo.ForkPointLsn,
                                                recoveryForkId = headerInfo.RecoveryForkId,
                                                requiredSpaceBytes = headerInfo.RequiredSpaceBytes
                                            });
                                            _logger.LogDebug("Added validated backup file: {File} (Version: {Version}, Database: {Database})",
                                                filePath, headerInfo.SqlServerVersion ?? "Unknown", headerInfo.DatabaseName ?? "Unknown");

                                            // Update progress with current file being added, reuse current percentage
                                            double? percentCompleteForFile = totalDirectories > 0 ? Math.Min(100.0, (state.ProgressUpdateCounter / (double)totalDirectories) * 100.0) : null;
                                            // Unthrottled report for each file added, at the
                                            // directory's current percentage.
                                            await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress
                                            {
                                                FilesDiscovered = state.BackupFiles.Count,
                                                CurrentPath = $"Found: {fileInfo.Name}",
                                                PercentComplete = percentCompleteForFile,
                                                TotalFilesExpected = totalDirectories
                                            });
                                        }
                                    }
                                }
                                catch (Exception fileEx)
                                {
                                    _logger.LogWarning("Error processing file {File}: {Error}", filePath, fileEx.Message);
                                }
                            }
                        }
                        catch (UnauthorizedAccessException ex)
                        {
                            _logger.LogWarning("Access denied to files in directory {Directory}: {Error}", directoryPath, ex.Message);
                            state.SkippedFoldersCount++;
                            // Returning here skips this folder's subfolders as well.
                            return;
                        }
                        catch (DirectoryNotFoundException ex)
                        {
                            _logger.LogWarning("Directory not found: {Directory}: {Error}", directoryPath, ex.Message);
                            state.SkippedFoldersCount++;
                            return;
                        }
                        catch (IOException ex)
                        {
                            _logger.LogWarning("IO error accessing directory {Directory}: {Error}", directoryPath, ex.Message);
                            state.SkippedFoldersCount++;
                            return;
                        }

                        // Now enumerate and recurse into subdirectories
                        try
                        {
                            var directories = new DirectoryInfo(directoryPath).EnumerateDirectories();
                            foreach (var dir in directories)
                            {
                                // Skips reparse points in every case; the system-folder filter
                                // below applies only when ExcludeSystemFolders is true.
                                if ((dir.Attributes & FileAttributes.ReparsePoint) == 0)
                                {
                                    if (!state.ExcludeSystemFolders || !ShouldSkipFolder(dir.FullName))
                                    {
                                        // Awaited one folder at a time, giving a depth-first,
                                        // sequential walk that shares one ScanState and one
                                        // connection.
                                        await SafeEnumerateBackupFilesRecursiveWithProgressAsync(operationId, dir.FullName, state,
                                            totalDirectories, sharedConnection);
                                    }
                                }
                            }
                        }
                        catch (UnauthorizedAccessException ex)
                        {
                            _logger.LogWarning("Access denied to subdirectories of {Directory}: {Error}", directoryPath, ex.Message);
                            state.SkippedFoldersCount++;
                        }
                        catch (DirectoryNotFoundException ex)
                        {
                            _logger.LogWarning("Directory not found: {Directory}: {Error}", directoryPath, ex.Message);
                            state.SkippedFoldersCount++;
                        }
                        catch (IOException ex)
                        {
                            _logger.LogWarning("IO error accessing subdirectories of {Directory}: {Error}", directoryPath, ex.Message);
                            state.SkippedFoldersCount++;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning("Unexpected error scanning directory {Directory}: {Error}", directoryPath, ex.Message);
                        state.SkippedFoldersCount++;
                    }
    }

    /// <summary>
    /// Resolution order: a string parameter is returned as is; for a JsonElement object, the first
    /// matching name wins; a JsonElement string is returned as is; any other object is serialized
    /// and searched; null gives "". A non-string property value makes GetString throw: in the
    /// JsonElement branch the exception leaves this method, while in the serialized branch it is
    /// caught and "" is returned.
    /// </summary>
    private string ExtractPathFromParameters(object parameters, params string[] propertyNames)
    {
        // Returns the value of the first of the given property names found in the parameters

        if (parameters is string str)
        {
            // Simple string case - return directly
            return str;
        }
        else if (parameters is JsonElement jsonElement)
        {
            foreach (var propertyName in propertyNames)
            {
                // The ValueKind check keeps TryGetProperty from throwing on arrays, strings and
                // other non-object elements.
                if (jsonElement.ValueKind == JsonValueKind.Object && jsonElement.TryGetProperty(propertyName, out var value))
                {
                    return value.GetString() ?? "";
                }
            }
            
            // If we didn't find any of the property names, try treating the JsonElement itself as a string
            if (jsonElement.ValueKind == JsonValueKind.String)
            {
                // Lets the caller send the path itself as a bare JSON string.
                return jsonElement.GetString() ?? "";
            }
            
            _logger.LogWarning("JsonElement does not contain any of the expected path properties: {Properties}", string.Join(", ", propertyNames));
            return "";
        }
        else if (parameters != null)
        {
            // Other objects are serialized to JSON and re-parsed for field extraction
            var paramJson = JsonSerializer.Serialize(parameters);
            _logger.LogDebug("Extracting path from parameters JSON (fallback path): {ParamJson}", paramJson);
            try
            {
                // A serialized string or array has no properties, so TryGetProperty throws and the
                // catch returns "".
                using var doc = JsonDocument.Parse(paramJson);
                var root = doc.RootElement;
                
                foreach (var propertyName in propertyNames)
                {
                    if (root.TryGetProperty(propertyName, out var value))
                    {
                        return value.GetString() ?? "";
                    }
                }
                
                return "";
            }
            catch
            {
                return "";
            }
        }
        
        return "";
    }

    /// <summary>
    /// Returns the first matching property's string value, or null when none matches. Unlike
    /// ExtractPathFromParameters, it has no plain-string case: a string parameter serializes to a
    /// JSON string, TryGetProperty throws, and the catch returns null. A non-string value throws
    /// out of the JsonElement branch but gives null in the serialized branch.
    /// </summary>
    private string? ExtractPropertyFromParameters(object parameters, params string[] propertyNames)
    {
        if (parameters is JsonElement jsonElement)
        {
            foreach (var propertyName in propertyNames)
            {
                if (jsonElement.ValueKind == JsonValueKind.Object && jsonElement.TryGetProperty(propertyName, out var value))
                {
                    // GetString returns null for a JSON null, so an explicit null value and a
                    // missing property look the same to callers.
                    return value.GetString();
                }
            }
            return null;
        }
        else if (parameters != null)
        {
            var paramJson = JsonSerializer.Serialize(parameters);
            try
            {
                using var doc = JsonDocument.Parse(paramJson);
                var root = doc.RootElement;
                foreach (var propertyName in propertyNames)
                {
                    if (root.TryGetProperty(propertyName, out var value))
                    {
                        return value.GetString();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug("Error parsing property from parameters: {Error}", ex.Message);
            }
        }
        return null;
    }

    /// <summary>
    /// Accepts JSON true/false or a string that bool.TryParse understands (case-insensitive
    /// "true"/"false"). Anything else gives defaultValue, e.g. "yes" or 1.
    /// </summary>
    private bool ExtractBoolFromParameters(object parameters, bool defaultValue, params string[] propertyNames)
    {
        if (parameters is JsonElement jsonElement)
        {
            foreach (var propertyName in propertyNames)
            {
                if (jsonElement.ValueKind == JsonValueKind.Object && jsonElement.TryGetProperty(propertyName, out var value))
                {
                    return value.ValueKind switch
                    {
                        JsonValueKind.True => true,
                        JsonValueKind.False => false,
                        JsonValueKind.String => bool.TryParse(value.GetString(), out var b) ? b : defaultValue,
                        _ => defaultValue
                    };
                }
            }
            // No matching property, or a non-object element, gives the caller's default.
            return defaultValue;
        }
        else if (parameters != null)
        {
            var paramJson = JsonSerializer.Serialize(parameters);
            try
            {
                using var doc = JsonDocument.Parse(paramJson);
                var root = doc.RootElement;
                foreach (var propertyName in propertyNames)
                {
                    if (root.TryGetProperty(propertyName, out var value))
                    {
                        return value.ValueKind switch
                        {
                            JsonValueKind.True => true,
                            JsonValueKind.False => false,
                            JsonValueKind.String => bool.TryParse(value.GetString(), out var b) ? b : defaultValue,
                            _ => defaultValue
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                // A parse failure, such as a string parameter that has no properties, is logged
                // and the default is returned.
                _logger.LogDebug("Error parsing bool from parameters: {Error}", ex.Message);
            }
        }
        return defaultValue;
    }
}
