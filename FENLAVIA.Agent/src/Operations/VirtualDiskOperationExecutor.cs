/*
 * Runs virtual disk and database image operations for the agent, using loosely typed parameter
 * objects. Each public method turns its parameters into JSON, reads properties by name, and
 * returns an anonymous object with a success flag instead of letting exceptions escape. The
 * restore path is the longest. It validates input, creates folders and reads the backup header. It
 * then builds a DatabaseManagement and a DatabaseRestoreToVhdxManager for that call, optionally
 * supplies a masking callback, and reports progress at fixed percentages. The mount, attach,
 * unmount, dismount, delete and detach operations send disk work to VirtualDiskUtils and SQL
 * Server work to a new DatabaseManagement whose connection is set first. Apart from the injected
 * services, no state outlives a call.
 */
using System.Text.Json;
using FENLAVIA.Utilities;

namespace FENLAVIA.Agent.Services.Operations
{
    /// <summary>
    /// Executor for virtual disk operations.
    /// </summary>
    public class VirtualDiskOperationExecutor : IVirtualDiskOperationExecutor
    {
        /// <summary>
        /// Receives percent and message updates keyed by operation id. Only the restore operation
        /// and its masking callback report through it.
        /// </summary>
        private readonly IAgentOperationProgressReporter _progressReporter;
        private readonly ILogger<VirtualDiskOperationExecutor> _logger;
        /// <summary>
        /// Creates DatabaseManagement loggers for the attach, dismount and detach operations. The
        /// restore operation resolves its logger factory from the service provider instead.
        /// </summary>
        private readonly ILoggerFactory _loggerFactory;
        private readonly VirtualDiskUtils _virtualDiskUtils;
        private readonly ISqlBackupRestoreHeaderService _restoreHeaderService;
        /// <summary>
        /// Used to resolve the live import executor only when a live source is requested, and to
        /// open a scope for the path validation service.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;

        /// <summary>
        /// Stores the injected services exactly as given and does no other work, so construction
        /// cannot fail on a dependency.
        /// </summary>
        public VirtualDiskOperationExecutor(
            IAgentOperationProgressReporter progressReporter,
            ILogger<VirtualDiskOperationExecutor> logger,
            ILoggerFactory loggerFactory,
            VirtualDiskUtils virtualDiskUtils,
            ISqlBackupRestoreHeaderService restoreHeaderService,
            IServiceProvider serviceProvider)
        {
            _progressReporter = progressReporter;
            _logger = logger;
            _loggerFactory = loggerFactory;
            _virtualDiskUtils = virtualDiskUtils;
            _restoreHeaderService = restoreHeaderService;
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Builds its result step by step. It parses parameters, validates them, creates
        /// directories, reads the backup header, runs the restore with an optional masking hook,
        /// and then checks the VHDX exists at the requested path. Progress goes out at 0, 5, 10, 15
        /// and 20 percent, between 20 and 90 during the restore, at 91 when masking starts, and at
        /// 100 on success. Failures come back as objects with success false. Early validation
        /// failures return before any folder exists, so they skip cleanup.
        /// </summary>
        public async Task<object> ExecuteRestoreDatabaseToVhdxOperationWithProgressAsync(int operationId, object? parameters)
        {
            // Declared outside the try so the catch block can pass it to CleanupMountFolder. It
            // stays null until parsing reaches the mountFolder property, and CleanupMountFolder
            // returns at once on null.
            string? mountFolder = null;
            try
            {
                // A null parameter object fails before the first progress update, so the operation
                // never shows as started.
                if (parameters == null)
                {
                    _logger.LogWarning("Restore database to VHDX operation called with no parameters");
                    // Uses the same anonymous shape as every other failure here: success false
                    // plus an error string.
                    return new { success = false, error = "Parameters are required" };
                }

                // Send initial progress update
                await _progressReporter.UpdateOperationProgressAsync(operationId, new Models.OperationProgress
                {
                    PercentComplete = 0,
                    CurrentPath = "__i18n:Agent_Progress_RestoreInitializing",
                    LastUpdated = DateTime.UtcNow
                });

                // Serializing whatever object arrives and parsing it back lets the code read
                // properties by name whatever the runtime type. Only the length is logged, because
                // the text would include the password property.
                var paramsJson = JsonSerializer.Serialize(parameters);
                _logger.LogDebug("Restore database to VHDX parameters received ({Length} characters)", paramsJson.Length);

                // The document is disposed when the method returns. Every JsonElement taken from
                // it, including the one handed to the live import branch, is valid only until
                // then. That branch is awaited inside this scope for that reason.
                using var doc = JsonDocument.Parse(paramsJson);
                var root = doc.RootElement;

                // A liveSource object sends the whole operation to the live import executor, and
                // none of the backup-based steps below run. mountFolder is still null at this
                // point, so the outer catch has nothing to clean up if that call throws.
                if (root.TryGetProperty("liveSource", out var liveSourceParam)
                    && liveSourceParam.ValueKind == JsonValueKind.Object)
                {
                    // Resolved at call time rather than injected, so the live import executor is
                    // needed only when this branch is taken.
                    return await _serviceProvider.GetRequiredService<ILiveImportOperationExecutor>()
                        .ExecuteLiveImportBranchAsync(operationId, root, liveSourceParam);
                }

                // A missing property or a JSON null becomes an empty string, which the
                // required-parameter check below rejects. A property of another kind, such as a
                // number, makes GetString throw, and the outer catch turns that into a failure
                // result.
                var backupFilePath = root.TryGetProperty("backupFilePath", out var backupPathProp) ? backupPathProp.GetString() ?? "" : "";
                var vhdxPath = root.TryGetProperty("vhdxPath", out var vhdxPathProp) ? vhdxPathProp.GetString() ?? "" : "";
                // Assigned to the outer variable rather than a new local, so every later cleanup
                // call sees the folder the server asked for.
                mountFolder = root.TryGetProperty("mountFolder", out var mountFolderProp) ? mountFolderProp.GetString() ?? "" : "";
                var databaseName = root.TryGetProperty("databaseName", out var dbNameProp) ? dbNameProp.GetString() ?? "" : "";
                
                // Logs the path exactly as received. Later steps use vhdxPath unchanged, and the
                // success branch checks the file exists at this same string.
                _logger.LogInformation(
                    "Agent received vhdxPath from server: {VhdxPath} - This exact path will be used without modification",
                    vhdxPath);
                
                // Server-coordinated architecture parameters (optional for Agent)
                var serverName = root.TryGetProperty("serverName", out var serverNameProp) ? serverNameProp.GetString() : null;
                // Null when absent. These credentials go to SetServerConnection and to the masking
                // connection, and are never logged.
                var userName = root.TryGetProperty("userName", out var userNameProp) ? userNameProp.GetString() : null;
                var password = root.TryGetProperty("password", out var passwordProp) ? passwordProp.GetString() : null;
                
                // Data masking parameters (optional)
                var enableDataMasking = root.TryGetProperty("enableDataMasking", out var maskProp) && maskProp.GetBoolean();
                // dataMaskingMode falls back to "replace" when it is missing or null. The
                // enableDataMasking read just above calls GetBoolean, which throws for any value
                // other than true or false, so a value such as the string "true" fails the whole
                // operation.
                var dataMaskingMode = root.TryGetProperty("dataMaskingMode", out var maskModeProp) ? maskModeProp.GetString() ?? "replace" : "replace";

                // Handle folderPaths object
                var folderPaths = new Dictionary<string, string>();
                // Only the four known keys are copied, and any other key in folderPaths is
                // ignored. If folderPaths is not a JSON object, TryGetProperty throws and the
                // outer catch reports the error.
                if (root.TryGetProperty("folderPaths", out var folderPathsProp))
                {
                    // A present key with a null value is stored as an empty string, and the folder
                    // creation loop then skips it.
                    if (folderPathsProp.TryGetProperty("databaseImagesPath", out var dbImagesProp))
                    {
                        folderPaths["databaseImagesPath"] = dbImagesProp.GetString() ?? "";
                    }
                    if (folderPathsProp.TryGetProperty("imageMountpointsPath", out var imageMountpointsProp))
                    {
                        folderPaths["imageMountpointsPath"] = imageMountpointsProp.GetString() ?? "";
                    }
                    if (folderPathsProp.TryGetProperty("clonedVhdxPath", out var clonedVhdxProp))
                    {
                        folderPaths["clonedVhdxPath"] = clonedVhdxProp.GetString() ?? "";
                    }
                    if (folderPathsProp.TryGetProperty("cloneMountpointsPath", out var cloneMountpointsProp))
                    {
                        folderPaths["cloneMountpointsPath"] = cloneMountpointsProp.GetString() ?? "";
                    }
                }

                // Handle sqlScripts array (for templates)
                var sqlScripts = new List<string>();
                // A missing or non-array sqlScripts is treated as no scripts. Blank entries are
                // dropped and the order of the rest is kept. A non-string element makes GetString
                // throw.
                if (root.TryGetProperty("sqlScripts", out var sqlScriptsProp) && sqlScriptsProp.ValueKind == JsonValueKind.Array)
                {
                    foreach (var scriptElement in sqlScriptsProp.EnumerateArray())
                    {
                        var script = scriptElement.GetString();
                        if (!string.IsNullOrWhiteSpace(script))
                        {
                            sqlScripts.Add(script);
                        }
                    }
                }

                // Handle transactionLogPaths array (for PITR)
                var transactionLogPaths = new List<string>();
                // Parsed like sqlScripts: blank entries are dropped and order is kept. The count
                // is logged only when an array was present.
                if (root.TryGetProperty("transactionLogPaths", out var transactionLogPathsProp) && 
                    transactionLogPathsProp.ValueKind == JsonValueKind.Array)
                {
                    foreach (var logPathElement in transactionLogPathsProp.EnumerateArray())
                    {
                        var logPath = logPathElement.GetString();
                        if (!string.IsNullOrWhiteSpace(logPath))
                        {
                            transactionLogPaths.Add(logPath);
                        }
                    }
                    _logger.LogInformation("Received {Count} transaction log paths for restore", transactionLogPaths.Count);
                }

                // Validate required parameters
                if (string.IsNullOrWhiteSpace(backupFilePath) || string.IsNullOrWhiteSpace(vhdxPath) ||
                    string.IsNullOrWhiteSpace(mountFolder) || string.IsNullOrWhiteSpace(databaseName))
                {
                    // This check runs after all optional properties have been parsed. A malformed
                    // optional value therefore fails through the outer catch before a missing
                    // required value is reported here.
                    _logger.LogWarning("Missing required parameters for restore database to VHDX operation");
                    return new { success = false, error = "backupFilePath, vhdxPath, mountFolder, and databaseName are required" };
                }

                // Reported only after the four required values are known to be non-blank.
                await _progressReporter.UpdateOperationProgressAsync(operationId, new Models.OperationProgress
                {
                    PercentComplete = 5,
                    CurrentPath = "__i18n:Agent_Progress_RestoreValidating",
                    LastUpdated = DateTime.UtcNow
                });

                // CRITICAL: Verify that the path provided by server is NOT being modified
                // Extract filename and validate it matches expectations
                var receivedFileName = Path.GetFileName(vhdxPath);
                // Null when vhdxPath is a root path, and empty when it is a bare file name. The
                // parent directory step later skips both cases.
                var receivedDirectory = Path.GetDirectoryName(vhdxPath);
                
                // A path ending in a separator, such as "D:\images\", gives an empty file name and
                // is rejected here before any folder is created.
                if (string.IsNullOrEmpty(receivedFileName))
                {
                    _logger.LogError("vhdxPath does not contain a valid filename: {VhdxPath}", vhdxPath);
                    return new { success = false, error = "vhdxPath must include a filename component" };
                }

                // Validate filename (but keep it unchanged)
                try
                {
                    // A scope is created so a scoped IPathValidationService can be resolved, and
                    // it is disposed as soon as validation ends. ValidateFilename reports a bad
                    // name by throwing, and the exception message is returned to the caller. The
                    // file name itself is never altered.
                    using var validationScope = _serviceProvider.CreateScope();
                    var pathValidationService = validationScope.ServiceProvider.GetRequiredService<IPathValidationService>();
                    pathValidationService.ValidateFilename(receivedFileName);
                    _logger.LogInformation(
                        "Server-provided VHDX filename validated (unchanged): {FileName} in directory: {Directory}",
                        receivedFileName,
                        receivedDirectory);
                }
                catch (Exception valEx)
                {
                    _logger.LogError(valEx, "Filename validation failed for: {FileName}", receivedFileName);
                    return new { success = false, error = $"Invalid filename: {valEx.Message}" };
                }

                // Validate backup file exists
                if (!File.Exists(backupFilePath))
                {
                    // Checked before any folder is created. A relative path resolves against the
                    // agent's current directory.
                    _logger.LogWarning("Backup file not found: {BackupFilePath}", backupFilePath);
                    return new { success = false, error = $"Backup file not found: {backupFilePath}" };
                }

                // Directory creation starts at 10 percent. Nothing on disk has been changed before
                // this point.
                await _progressReporter.UpdateOperationProgressAsync(operationId, new Models.OperationProgress
                {
                    PercentComplete = 10,
                    CurrentPath = "__i18n:Agent_Progress_RestoreCreatingDirs",
                    LastUpdated = DateTime.UtcNow
                });

                // Ensure all required folders exist (create if they don't)
                // CRITICAL: Do not modify folder paths provided by server
                foreach (var folder in folderPaths)
                {
                    // Blank folder values are skipped. CreateDirectory also creates missing parent
                    // directories. The first failure returns at once, and folders created earlier
                    // in the loop stay in place.
                    if (!string.IsNullOrWhiteSpace(folder.Value))
                    {
                        try
                        {
                            if (!Directory.Exists(folder.Value))
                            {
                                _logger.LogInformation("Creating folder: {FolderPath} ({FolderType})", folder.Value, folder.Key);
                                Directory.CreateDirectory(folder.Value);
                            }
                            else
                            {
                                _logger.LogDebug("Folder exists: {FolderPath} ({FolderType})", folder.Value, folder.Key);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Failed to create/verify folder: {FolderPath} ({FolderType})", folder.Value, folder.Key);
                            // Returns without cleaning up the mount folder, which has not been
                            // created yet at this point.
                            return new { success = false, error = $"Failed to create folder {folder.Value}: {ex.Message}" };
                        }
                    }
                }

                // Ensure VHDX parent directory exists (required for disk creation)
                if (!string.IsNullOrEmpty(receivedDirectory) && !Directory.Exists(receivedDirectory))
                {
                    _logger.LogInformation("Creating VHDX parent directory: {VhdxDir}", receivedDirectory);
                    // This call is not inside its own try. A failure here reaches the outer catch,
                    // which passes the mount folder to cleanup.
                    Directory.CreateDirectory(receivedDirectory);
                }

                // Create mount folder
                if (!Directory.Exists(mountFolder))
                {
                    _logger.LogInformation("Creating mount folder: {MountFolder}", mountFolder);
                    // Created before the restore runs. Every later exit path hands it to
                    // CleanupMountFolder, which removes it only if it is empty.
                    Directory.CreateDirectory(mountFolder);
                }

                // Marks the point where the database helpers are about to be built.
                await _progressReporter.UpdateOperationProgressAsync(operationId, new Models.OperationProgress
                {
                    PercentComplete = 15,
                    CurrentPath = "__i18n:Agent_Progress_RestoreInitUtils",
                    LastUpdated = DateTime.UtcNow
                });

                _logger.LogInformation("Starting database restore to VHDX: {DatabaseName} from {BackupFilePath} to {VhdxPath}",
                    databaseName, backupFilePath, vhdxPath);

                // Create DatabaseManagement instance
                var dbLoggerFactory = _serviceProvider.GetService<ILoggerFactory>();
                // The logger comes from the service provider's factory. If none is registered, a
                // console logger factory is built on the spot.
                var dbLogger = dbLoggerFactory?.CreateLogger<DatabaseManagement>() ?? 
                              LoggerFactory.Create(b => b.AddConsole()).CreateLogger<DatabaseManagement>();
                var databaseManagement = new DatabaseManagement(dbLogger);

                // Create DatabaseRestoreToVhdxManager instance
                var restoreManagerLogger = dbLoggerFactory?.CreateLogger<DatabaseRestoreToVhdxManager>() ??
                                         LoggerFactory.Create(b => b.AddConsole()).CreateLogger<DatabaseRestoreToVhdxManager>();
                // The restore manager is given this same DatabaseManagement instance, so the
                // server connection set just below is the one it receives.
                var restoreManager = new DatabaseRestoreToVhdxManager(restoreManagerLogger, _virtualDiskUtils, databaseManagement);

                // Set server connection - handle optional serverName (Agent-only architecture)
                var actualServerName = string.IsNullOrWhiteSpace(serverName) ? "localhost" : serverName;
                // A blank or missing serverName becomes "localhost". userName and password are
                // passed through as they are and may be null.
                databaseManagement.SetServerConnection(actualServerName, userName, password);

                // Extract original database name from backup header and validate compatibility
                string? originalDatabaseName = databaseName; // Default to specified name
                // Stays the requested name when the header cannot be read or does not name a
                // database.
                string? sqlServerVersion = null;
                string? sqlServerEdition = null;
                
                try
                {
                    // Reads the backup header through the connection configured above, before any
                    // restore work begins.
                    var headerInfo = databaseManagement.GetBackupHeaderInfo(backupFilePath);
                    // A header name of "Sales" is kept. A null, empty or "Unknown" name fails the
                    // pattern, so the requested databaseName is used instead.
                    originalDatabaseName = headerInfo.databaseName is { Length: > 0 } and not "Unknown" ? headerInfo.databaseName : databaseName;
                    // Version and edition stay null if the header read throws, and the success
                    // result then reports them as null.
                    sqlServerVersion = headerInfo.version;
                    sqlServerEdition = headerInfo.edition;
                    
                    _logger.LogInformation(
                        "Backup contains database '{OriginalDatabaseName}' from SQL Server version: {SqlServerVersion}",
                        originalDatabaseName, sqlServerVersion);
                }
                catch (Exception ex)
                {
                    // If we can't read header info, log warning but continue
                    // The restore might still work if it's a standalone backup
                    _logger.LogWarning(ex, "Could not extract version information from backup file. Continuing with restore...");
                }

                // 20 percent is the base of the range the restore callback maps into.
                await _progressReporter.UpdateOperationProgressAsync(operationId, new Models.OperationProgress
                {
                    PercentComplete = 20,
                    CurrentPath = "__i18n:Agent_Progress_RestoreStarting",
                    LastUpdated = DateTime.UtcNow
                });

                // Restore database to VHDX with progress callback
                // Progress callback: 20% to 90% is the restore operation
                var maskingResults = new List<object>();

                // maskingResults is declared outside the callback so the closure can append to it
                // and the success result can return it. It stays empty when masking is off, and
                // the callback stays null.
                Func<string, Task>? maskingCallback = null;
                if (enableDataMasking)
                {
                    // The restore manager receives this as preDetachMaskingCallback and calls it
                    // with a database name. The callback opens its own connection rather than
                    // using DatabaseManagement.
                    maskingCallback = async (string dbName) =>
                    {
                        _logger.LogInformation(
                            "Applying data masking to '{DatabaseName}' on '{ServerName}' before detach",
                            dbName, actualServerName);

                        // Fixed at 91, just above the 90 percent ceiling of the restore progress
                        // mapping, so masking shows as a separate phase.
                        await _progressReporter.UpdateOperationProgressAsync(operationId, new Models.OperationProgress
                        {
                            PercentComplete = 91,
                            CurrentPath = "__i18n:Agent_Progress_RestorePiiMasking",
                            LastUpdated = DateTime.UtcNow
                        });

                        // Build connection string directly against the restore server.
                        var csb = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder
                        {
                            DataSource = actualServerName,
                            InitialCatalog = dbName,
                            TrustServerCertificate = true,
                            ConnectTimeout = 30
                        };

                        // SQL authentication is used only when both user name and password are
                        // non-blank. Otherwise the connection uses integrated security under the
                        // agent's own account.
                        if (!string.IsNullOrWhiteSpace(userName) && !string.IsNullOrWhiteSpace(password))
                        {
                            csb.UserID = userName;
                            csb.Password = password;
                        }
                        else
                        {
                            csb.IntegratedSecurity = true;
                        }

                        // This one connection serves both the column query and every UPDATE, and
                        // it is disposed when the callback ends.
                        using var conn = new Microsoft.Data.SqlClient.SqlConnection(csb.ConnectionString);
                        await conn.OpenAsync();

                        // Rules are tried in their returned order for each column, and the first
                        // keyword match decides the outcome. Reordering them changes which PII
                        // type and mask a column gets.
                        var piiRules = MaskingHelpers.GetPiiDetectionRules();

                        // Pull all candidate columns in one go and match in-process. Data
                        // types are restricted to character + date families so static
                        // replacement values can be safely cast back into the column.
                        var allCols = new List<(string Schema, string Table, string Column, string DataType)>();
                        // DB_NAME() limits the query to the database named in InitialCatalog. The
                        // type filter keeps only character and date columns. The sysdiagrams table
                        // and the sys and INFORMATION_SCHEMA schemas are excluded. The 120 second
                        // timeout covers the whole query.
                        using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                            @"SELECT TABLE_SCHEMA, TABLE_NAME, COLUMN_NAME, DATA_TYPE
FROM INFORMATION_SCHEMA.COLUMNS
WHERE TABLE_CATALOG = DB_NAME()
  AND DATA_TYPE IN ('char','nchar','varchar','nvarchar','text','ntext','date','datetime','datetime2')
  AND TABLE_NAME NOT IN ('sysdiagrams')
  AND TABLE_SCHEMA NOT IN ('sys', 'INFORMATION_SCHEMA')
ORDER BY TABLE_SCHEMA, TABLE_NAME, COLUMN_NAME",
                            conn)
                        {
                            CommandTimeout = 120
                        })
                        using (var reader = await cmd.ExecuteReaderAsync())
                        {
                            // All four columns are read with GetString. The rows arrive ordered by
                            // schema, table and column, which sets the order of the UPDATE
                            // statements.
                            while (await reader.ReadAsync())
                            {
                                allCols.Add((
                                    reader.GetString(0),
                                    reader.GetString(1),
                                    reader.GetString(2),
                                    reader.GetString(3)));
                            }
                        }

                        // Holds at most one entry per column, because the rule loop below always
                        // stops after its first keyword match.
                        var piiColumns = new List<(
                            string Schema, string Table, string Column,
                            string PiiType, string MaskType)>();

                        foreach (var (schemaName, tableName, columnName, dataType) in allCols)
                        {
                            // Only the three date types selected by the query count here. Every
                            // other selected type is a character type.
                            var isDateType = dataType == "date" || dataType == "datetime" || dataType == "datetime2";

                            foreach (var (rulePiiType, keywords, ruleMaskType) in piiRules)
                            {
                                // A rule matches when any of its keywords appears anywhere in the
                                // column name, ignoring case. A column that matches no rule is not
                                // masked.
                                if (!keywords.Any(keyword => columnName.Contains(keyword, StringComparison.OrdinalIgnoreCase)))
                                {
                                    continue;
                                }

                                // Date columns only qualify as a date of birth
                                if (isDateType && rulePiiType != "DateOfBirth")
                                {
                                    // The first matching rule ends the search. If that rule is not
                                    // DateOfBirth, a date column is dropped completely, even when
                                    // a later DateOfBirth rule would also match.
                                    break;
                                }

                                // A character column takes the first rule that matches, together
                                // with that rule's mask type.
                                piiColumns.Add((schemaName, tableName, columnName, rulePiiType, ruleMaskType));
                                break;
                            }
                        }

                        _logger.LogInformation(
                            "Data masking: {Count} PII candidate columns identified in '{Db}'",
                            piiColumns.Count, dbName);

                        // Columns are masked one at a time, in the query's order, each with its
                        // own UPDATE statement.
                        foreach (var (schema, table, col, piiType, maskType) in piiColumns)
                        {
                            try
                            {
                                // Build UPDATE statement
                                var maskSql = MaskingHelpers.BuildMaskSql(schema, table, col, maskType, dataMaskingMode, piiType);
                                // MaskingHelpers builds the statement from the schema, table and
                                // column names, the mask type, the masking mode and the PII type.
                                // Each statement gets up to 300 seconds.
                                using var cmd = new Microsoft.Data.SqlClient.SqlCommand(maskSql, conn)
                                {
                                    CommandTimeout = 300
                                };
                                // Returns the number of rows the UPDATE changed, which is recorded
                                // for that column in the results.
                                var rowsAffected = await cmd.ExecuteNonQueryAsync();
                                // One entry is added for each column masked successfully. The
                                // success result returns this list.
                                maskingResults.Add(new { schema, table, column = col, piiType, maskType, rowsAffected });
                                _logger.LogInformation(
                                    "Masked {Schema}.{Table}.{Column} ({PiiType}/{MaskType}): {Rows} rows",
                                    schema, table, col, piiType, maskType, rowsAffected);
                            }
                            catch (Exception colEx)
                            {
                                // After the warning, the exception is rethrown, so the remaining
                                // columns are not processed and the callback ends with that
                                // exception.
                                _logger.LogWarning(colEx,
                                    "Could not mask column {Schema}.{Table}.{Column}: {Error}",
                                    schema, table, col, colEx.Message);
                                // The column stays unmasked, so the restore fails rather than produce the image.
                                throw;
                            }
                        }

                        // Only successful columns add entries, so reaching this line means every
                        // candidate column was processed.
                        _logger.LogInformation(
                            "Data masking complete: {Count} column(s) processed in '{Db}'",
                            maskingResults.Count, dbName);
                    };
                }

                // Runs the restore synchronously on this thread. Empty script and log lists are
                // passed as null rather than as empty lists. Each progress callback maps percent
                // to 20 + (int)(percent / 100.0 * 70). For example, 0 gives 20, 50 gives 55, 33
                // gives 43 and 100 gives 90. The callback blocks until the reporter's task
                // completes, so updates are sent in order.
                var result = restoreManager.RestoreDatabaseToVhdx(
                    backupFilePath,
                    vhdxPath,
                    mountFolder,
                    databaseName,
                    progressCallback: (int percent, string message) =>
                    {
                        // Map restore progress (0-100) to 20-90% of total progress
                        var adjustedPercent = 20 + (int)((percent / 100.0) * 70);
                        // Update progress synchronously
                        _progressReporter.UpdateOperationProgressAsync(operationId, new Models.OperationProgress
                        {
                            PercentComplete = adjustedPercent,
                            CurrentPath = message,
                            LastUpdated = DateTime.UtcNow
                        }).GetAwaiter().GetResult();
                    },
                    sqlScripts: sqlScripts.Count > 0 ? sqlScripts : null,
                    transactionLogPaths: transactionLogPaths.Count > 0 ? transactionLogPaths : null,
                    preDetachMaskingCallback: maskingCallback);

                // A reported success is trusted only after the file check below also passes.
                if (result.Success)
                {
                    // CRITICAL: Verify final path matches what server provided
                    if (!File.Exists(vhdxPath))
                    {
                        // The restore manager reported success, but no file exists at the exact
                        // requested path, so the operation still fails and the mount folder is
                        // cleaned up.
                        _logger.LogError(
                            "VHDX file was not created at the expected path. Expected: {ExpectedPath}",
                            vhdxPath);
                        CleanupMountFolder(mountFolder);
                        return new { success = false, error = $"VHDX file not found at expected location: {vhdxPath}" };
                    }
                    
                    // Logged only after the file has been found at the requested path.
                    _logger.LogInformation(
                        "Database restore to VHDX completed successfully. Verified: File created with exact server-provided filename: {FileName}",
                        receivedFileName);
                    
                    // Clean up mount folder on success
                    CleanupMountFolder(mountFolder);
                    
                    // 100 percent is reported only on this verified success path.
                    await _progressReporter.UpdateOperationProgressAsync(operationId, new Models.OperationProgress
                    {
                        PercentComplete = 100,
                        CurrentPath = "__i18n:Agent_Progress_RestoreCompleted",
                        LastUpdated = DateTime.UtcNow
                    });

                    // The name, path, size and completion time come from the restore result.
                    // sqlScriptsExecuted is the number of scripts passed in, not a count returned
                    // by the restore manager.
                    return new
                    {
                        success = true,
                        databaseName = result.DatabaseName,
                        vhdxPath = result.VhdxPath,
                        vhdxSizeBytes = result.VhdxSizeBytes,
                        completedAt = result.CompletedAt,
                        sqlScriptsExecuted = sqlScripts.Count,
                        sqlServerVersion = sqlServerVersion,
                        sqlServerEdition = sqlServerEdition,
                        originalDatabaseName = originalDatabaseName,
                        maskingResults = maskingResults
                    };
                }
                else
                {
                    // The restore manager reported failure. Its message, details and failure time
                    // are passed on unchanged.
                    _logger.LogError("Database restore to VHDX failed: {Error}", result.ErrorMessage);
                    
                    // Clean up mount folder on failure
                    CleanupMountFolder(mountFolder);
                    
                    return new
                    {
                        success = false,
                        error = result.ErrorMessage,
                        errorDetails = result.ErrorDetails,
                        failedAt = result.FailedAt
                    };
                }
            }
            catch (Exception ex)
            {
                // Catches everything else, including JSON type errors, directory creation errors
                // outside the folder loop, and exceptions from the restore. errorDetails holds
                // ex.ToString(), which includes the stack trace.
                _logger.LogError(ex, "Error during restore database to VHDX operation: {Error}", ex.Message);
                
                // Clean up mount folder on error
                CleanupMountFolder(mountFolder);
                
                return new
                {
                    success = false,
                    error = ex.Message,
                    errorDetails = ex.ToString(),
                    failedAt = DateTime.UtcNow
                };
            }
        }

        /// <summary>
        /// Contains no await, so it runs synchronously and returns an already completed task.
        /// GetProperty throws when diskPath or folderPath is missing, and null parameters serialize
        /// to a JSON null that GetProperty also rejects. The catch below turns both into failure
        /// results.
        /// </summary>
        public async Task<object> ExecuteMountVdiskOperationAsync(object? parameters)
        {
            try
            {
                var paramsJson = JsonSerializer.Serialize(parameters);
                using var doc = JsonDocument.Parse(paramsJson);
                var root = doc.RootElement;

                // A present but null value gives null here, which the blank checks below reject.
                var diskPath = root.GetProperty("diskPath").GetString();
                var folderPath = root.GetProperty("folderPath").GetString();

                // Rejected with an ArgumentException, which the catch below turns into a failure
                // result.
                if (string.IsNullOrWhiteSpace(diskPath))
                {
                    throw new ArgumentException("diskPath is required");
                }

                if (string.IsNullOrWhiteSpace(folderPath))
                {
                    throw new ArgumentException("folderPath is required");
                }

                // Mount the virtual disk
                _virtualDiskUtils.MountVirtualDiskToFolder(diskPath, folderPath);

                // Success here means only that MountVirtualDiskToFolder returned without throwing.
                return new
                {
                    success = true,
                    message = "Virtual disk mounted successfully",
                    diskPath = diskPath,
                    folderPath = folderPath
                };
            }
            catch (Exception ex)
            {
                // Covers parsing, validation and mount errors alike.
                _logger.LogError(ex, "Error mounting virtual disk: {Error}", ex.Message);
                return new
                {
                    success = false,
                    error = ex.Message,
                    errorDetails = ex.ToString()
                };
            }
        }

        /// <summary>
        /// The disk is mounted first and the database attached second. After a successful mount the
        /// result always has success true, and databaseAttached tells whether the attach worked.
        /// Missing diskPath, folderPath or databaseName properties throw from GetProperty and fail
        /// the whole operation.
        /// </summary>
        public async Task<object> ExecuteMountVdiskAndAttachDatabaseOperationAsync(object? parameters)
        {
            try
            {
                var paramsJson = JsonSerializer.Serialize(parameters);
                using var doc = JsonDocument.Parse(paramsJson);
                var root = doc.RootElement;

                var diskPath = root.GetProperty("diskPath").GetString();
                var folderPath = root.GetProperty("folderPath").GetString();
                var databaseName = root.GetProperty("databaseName").GetString();
                // Defaults to "localhost" only when the property is absent. A JSON null gives null
                // here, which is replaced with "localhost" when the connection is set.
                var sqlServerInstance = root.TryGetProperty("sqlServerInstance", out var sqlServerProp)
                    ? sqlServerProp.GetString()
                    : "localhost";
                
                // SQL Server credentials (optional)
                var userName = root.TryGetProperty("userName", out var userNameProp)
                    ? userNameProp.GetString()
                    : null;
                // Optional. When absent, null values are passed to SetServerConnection.
                var password = root.TryGetProperty("password", out var passwordProp)
                    ? passwordProp.GetString()
                    : null;

                // All three required values are checked before anything is mounted, so a failure
                // here leaves the disk untouched.
                if (string.IsNullOrWhiteSpace(diskPath))
                {
                    throw new ArgumentException("diskPath is required");
                }

                if (string.IsNullOrWhiteSpace(folderPath))
                {
                    throw new ArgumentException("folderPath is required");
                }

                if (string.IsNullOrWhiteSpace(databaseName))
                {
                    throw new ArgumentException("databaseName is required");
                }

                // Mounting happens before any SQL Server work, so the disk is mounted even if the
                // database step fails later.
                _logger.LogInformation("Mounting VHDX {DiskPath} to {FolderPath}", diskPath, folderPath);

                // Mount the virtual disk
                _virtualDiskUtils.MountVirtualDiskToFolder(diskPath, folderPath);

                // After this log the method waits a fixed two seconds before listing files in the
                // mounted folder.
                _logger.LogInformation("VHDX mounted successfully");

                // Wait a moment for the mount and filesystem to be ready
                await Task.Delay(2000);

                // Attempt to attach the database using AttachToSQLServer
                try
                {
                    // From here on, the inner catch keeps success true and reports the attach
                    // failure as a separate field.
                    _logger.LogInformation("Attempting to attach database '{DatabaseName}' from mount path '{MountPath}' to SQL Server '{SqlServer}'", 
                        databaseName, folderPath, sqlServerInstance);

                    // Find .mdf and .ldf files in the mounted folder
                    var mdfFiles = Directory.GetFiles(folderPath, "*.mdf", SearchOption.TopDirectoryOnly);
                    // Both searches cover only the top level of the mounted folder, so database
                    // files in subfolders are not found.
                    var ldfFiles = Directory.GetFiles(folderPath, "*.ldf", SearchOption.TopDirectoryOnly);

                    // No .mdf file is not treated as an error. The disk stays mounted and the
                    // result has databaseAttached false.
                    if (mdfFiles.Length == 0)
                    {
                        _logger.LogWarning("No MDF files found in mounted path '{MountPath}'. Database will not be attached.", folderPath);
                        return new
                        {
                            success = true,
                            message = "VHDX mounted successfully, but no database files found for attachment",
                            diskPath = diskPath,
                            folderPath = folderPath,
                            databaseAttached = false
                        };
                    }

                    // Use the first MDF file found
                    var dataFilePath = mdfFiles[0];
                    // With several files, the choice depends on the order Directory.GetFiles
                    // returns them in. When no .ldf file exists, a null log path is passed to
                    // AttachToSQLServer.
                    var logFilePath = ldfFiles.Length > 0 ? ldfFiles[0] : null;

                    _logger.LogInformation("Found data file: {DataFile}", dataFilePath);
                    if (logFilePath != null)
                    {
                        _logger.LogInformation("Found log file: {LogFile}", logFilePath);
                    }

                    // Create DatabaseManagement instance for attaching database
                    var databaseManagement = new DatabaseManagement(_loggerFactory.CreateLogger<DatabaseManagement>());
                    // A null instance from a JSON null value becomes "localhost" here.
                    databaseManagement.SetServerConnection(sqlServerInstance ?? "localhost", userName, password);

                    // Reports the attach outcome as a bool. Exceptions thrown by the call go to
                    // the inner catch below.
                    var attachResult = databaseManagement.AttachToSQLServer(databaseName, dataFilePath, logFilePath);

                    // Only this branch adds the database name and instance to the result.
                    if (attachResult)
                    {
                        _logger.LogInformation("Successfully attached database '{DatabaseName}' to SQL Server '{SqlServer}'", 
                            databaseName, sqlServerInstance);

                        return new
                        {
                            success = true,
                            message = "VHDX mounted and database attached successfully",
                            diskPath = diskPath,
                            folderPath = folderPath,
                            databaseAttached = true,
                            databaseName = databaseName,
                            sqlServerInstance = sqlServerInstance
                        };
                    }
                    else
                    {
                        // A false result from the attach leaves the disk mounted. The caller must
                        // dismount it separately.
                        _logger.LogWarning("Failed to attach database '{DatabaseName}', but VHDX is mounted", databaseName);
                        return new
                        {
                            success = true,
                            message = "VHDX mounted successfully, but database attachment failed",
                            diskPath = diskPath,
                            folderPath = folderPath,
                            databaseAttached = false,
                            databaseAttachmentError = "Database attachment failed but VHDX is mounted"
                        };
                    }
                }
                catch (Exception attachEx)
                {
                    // An exception during file lookup or attach still counts as a successful
                    // mount, and its message is reported in databaseAttachmentError.
                    _logger.LogWarning(attachEx, "Failed to attach database '{DatabaseName}', but VHDX is mounted", databaseName);
                    return new
                    {
                        success = true,
                        message = "VHDX mounted successfully, but database attachment encountered an error",
                        diskPath = diskPath,
                        folderPath = folderPath,
                        databaseAttached = false,
                        databaseAttachmentError = attachEx.Message
                    };
                }
            }
            catch (Exception ex)
            {
                // Reached only through parsing, validation or mount failures, because attach
                // errors are caught inside.
                _logger.LogError(ex, "Error mounting virtual disk and attaching database: {Error}", ex.Message);
                return new
                {
                    success = false,
                    error = ex.Message,
                    errorDetails = ex.ToString()
                };
            }
        }

        /// <summary>
        /// Like the mount operation, this contains no await and runs synchronously. diskPath is
        /// required, and folderPath is optional.
        /// </summary>
        public async Task<object> ExecuteUnmountVdiskOperationAsync(object? parameters)
        {
            try
            {
                var paramsJson = JsonSerializer.Serialize(parameters);
                using var doc = JsonDocument.Parse(paramsJson);
                var root = doc.RootElement;

                // GetProperty throws if diskPath is absent. That case and a null value both end in
                // a failure result.
                var diskPath = root.GetProperty("diskPath").GetString();
                string? folderPath = null;
                // When folderPath is absent or null, the dismount call receives null for it.
                if (root.TryGetProperty("folderPath", out var folderPathProp))
                {
                    folderPath = folderPathProp.GetString();
                }

                // Checked before anything is dismounted, so invalid input changes nothing.
                if (string.IsNullOrWhiteSpace(diskPath))
                {
                    throw new ArgumentException("diskPath is required");
                }

                // Unmount the virtual disk
                _virtualDiskUtils.DismountVirtualDisk(diskPath, folderPath);

                // Success means only that DismountVirtualDisk did not throw.
                return new
                {
                    success = true,
                    message = "Virtual disk unmounted successfully",
                    diskPath = diskPath
                };
            }
            catch (Exception ex)
            {
                // The returned error carries the exception message, and errorDetails carries its
                // full text.
                _logger.LogError(ex, "Error unmounting virtual disk: {Error}", ex.Message);
                return new
                {
                    success = false,
                    error = ex.Message,
                    errorDetails = ex.ToString()
                };
            }
        }

        /// <summary>
        /// Picks one of four paths. If the database is absent, it only dismounts. If the database
        /// is online or offline, it detaches and then dismounts. In any other state it dismounts
        /// first and then force-drops the database. With no database details it just dismounts.
        /// Step failures are collected as warning lines, and success stays true.
        /// </summary>
        public async Task<object> ExecuteDismountDatabaseImageOperationAsync(object? parameters)
        {
            try
            {
                var paramsJson = JsonSerializer.Serialize(parameters);
                using var doc = JsonDocument.Parse(paramsJson);
                var root = doc.RootElement;

                // Required and checked before the optional properties are read, so a missing or
                // blank diskPath fails at once.
                var diskPath = root.GetProperty("diskPath").GetString();

                if (string.IsNullOrWhiteSpace(diskPath))
                {
                    throw new ArgumentException("diskPath is required");
                }

                // Passed to every DismountVirtualDisk call below and may be null.
                var mountPath = root.TryGetProperty("mountPath", out var mountPathProp)
                    ? mountPathProp.GetString()
                    : null;

                var databaseName = root.TryGetProperty("databaseName", out var dbNameProp)
                    ? dbNameProp.GetString()
                    : null;

                var sqlServerInstance = root.TryGetProperty("sqlServerInstance", out var sqlServerProp)
                    ? sqlServerProp.GetString()
                    : null;

                // This operation reads userName and password, while the detach operation reads
                // sqlServerUsername and sqlServerPassword.
                var userName = root.TryGetProperty("userName", out var userNameProp)
                    ? userNameProp.GetString()
                    : null;

                var password = root.TryGetProperty("password", out var passwordProp)
                    ? passwordProp.GetString()
                    : null;

                // Each step adds a line. The lines are joined into the message, and Trim removes
                // the final line break.
                var warnings = new System.Text.StringBuilder();
                
                // Check if image is currently mounted
                var isMounted = _virtualDiskUtils.IsVirtualDiskMounted(diskPath);
                // The mounted state is read once here, and every branch below decides whether to
                // dismount from this value.
                _logger.LogInformation("Dismount database image: diskPath={DiskPath}, isMounted={IsMounted}, databaseName={DatabaseName}, sqlServerInstance={SqlServerInstance}", 
                    diskPath, isMounted, databaseName, sqlServerInstance);

                // Tells the caller whether the database is no longer attached. It is set to true
                // when the database was detached, force-dropped or not found, and also when no
                // database details were given.
                bool databaseWasDetached = false;

                // If database name and SQL instance are provided, check status first
                if (!string.IsNullOrWhiteSpace(databaseName) && !string.IsNullOrWhiteSpace(sqlServerInstance))
                {
                    // SQL Server is contacted only when both the database name and the instance
                    // are non-blank. Otherwise the final else branch only dismounts.
                    var dbManagementLogger = _loggerFactory.CreateLogger<DatabaseManagement>();
                    var databaseManagement = new DatabaseManagement(dbManagementLogger);
                    databaseManagement.SetServerConnection(sqlServerInstance, userName, password);

                    // A null status is treated as the database not existing on that instance.
                    var dbStatus = databaseManagement.GetDatabaseStatus(databaseName);
                    _logger.LogInformation("Database '{DatabaseName}' status: {Status}", databaseName, dbStatus?.ToString() ?? "NotFound");

                    // A database that does not exist counts as detached, so only the image needs
                    // handling.
                    if (dbStatus == null)
                    {
                        // Database doesn't exist on SQL Server — nothing to detach, only dismount
                        warnings.AppendLine($"Database '{databaseName}' not found on SQL Server '{sqlServerInstance}'.");
                        // Set before the dismount attempt, so a failed dismount does not change
                        // it.
                        databaseWasDetached = true;

                        if (isMounted)
                        {
                            try
                            {
                                // A dismount failure becomes a warning line and does not end the
                                // operation.
                                _virtualDiskUtils.DismountVirtualDisk(diskPath, mountPath);
                                warnings.AppendLine($"Image '{diskPath}' dismounted successfully.");
                            }
                            catch (Exception dismountEx)
                            {
                                _logger.LogError(dismountEx, "Failed to dismount image '{DiskPath}'", diskPath);
                                warnings.AppendLine($"Warning: Failed to dismount image '{diskPath}': {dismountEx.Message}");
                            }
                        }
                        else
                        {
                            warnings.AppendLine($"Image '{diskPath}' was not mounted.");
                        }
                    }
                    else if (dbStatus == Microsoft.SqlServer.Management.Smo.DatabaseStatus.Normal ||
                             dbStatus == Microsoft.SqlServer.Management.Smo.DatabaseStatus.Offline)
                    {
                        // Database is attached (online or offline) — detach it first
                        _logger.LogInformation("Database '{DatabaseName}' is in state {Status}. Detaching before dismounting image.", databaseName, dbStatus);
                        // A failed detach is recorded as a warning and the dismount still runs,
                        // but databaseWasDetached stays false.
                        var detachResult = databaseManagement.DetachFromSQLServer(databaseName);
                        if (detachResult)
                        {
                            warnings.AppendLine($"Database '{databaseName}' detached from SQL Server successfully.");
                            databaseWasDetached = true;
                        }
                        else
                        {
                            warnings.AppendLine($"Warning: Could not detach database '{databaseName}'. Proceeding with dismount anyway.");
                        }

                        // Now dismount
                        if (isMounted)
                        {
                            try
                            {
                                // Runs only after the detach attempt, whatever its outcome.
                                _virtualDiskUtils.DismountVirtualDisk(diskPath, mountPath);
                                warnings.AppendLine($"Image '{diskPath}' dismounted successfully.");
                            }
                            catch (Exception dismountEx)
                            {
                                _logger.LogError(dismountEx, "Failed to dismount image '{DiskPath}' after detach", diskPath);
                                warnings.AppendLine($"Warning: Failed to dismount image '{diskPath}': {dismountEx.Message}");
                            }
                        }
                        else
                        {
                            warnings.AppendLine($"Image '{diskPath}' was not mounted.");
                        }
                    }
                    else
                    {
                        // Database exists but not attached (error state, recovery pending, etc.)
                        // Dismount image first to release the file locks, then force-drop the database.
                        _logger.LogInformation("Database '{DatabaseName}' is in error state {Status}. Dismounting image before force-dropping database.", databaseName, dbStatus);

                        // Step 1: Dismount the VHD so SQL Server releases the file handles
                        if (isMounted)
                        {
                            try
                            {
                                // The dismount comes first in this branch, so the file handles are
                                // released before the force-drop.
                                _virtualDiskUtils.DismountVirtualDisk(diskPath, mountPath);
                                warnings.AppendLine($"Image '{diskPath}' dismounted and mount point cleaned up.");
                            }
                            catch (Exception dismountEx)
                            {
                                _logger.LogError(dismountEx, "Failed to dismount image '{DiskPath}' in error state handling", diskPath);
                                warnings.AppendLine($"Warning: Failed to dismount image '{diskPath}': {dismountEx.Message}");
                            }
                        }
                        else
                        {
                            warnings.AppendLine($"Image '{diskPath}' was not mounted.");
                        }

                        // Step 2: Force-drop the database
                        var forceDropResult = databaseManagement.ForceDropDatabase(databaseName);
                        // Runs whether or not the dismount succeeded. Success is the only way this
                        // branch sets databaseWasDetached.
                        if (forceDropResult)
                        {
                            warnings.AppendLine($"Database '{databaseName}' force-dropped from SQL Server successfully.");
                            databaseWasDetached = true;
                        }
                        else
                        {
                            warnings.AppendLine($"Warning: Could not force-drop database '{databaseName}' from SQL Server.");
                        }
                    }
                }
                else
                {
                    // No database info provided, just dismount
                    if (isMounted)
                    {
                        try
                        {
                            // No SQL Server work is done in this branch.
                            _virtualDiskUtils.DismountVirtualDisk(diskPath, mountPath);
                            warnings.AppendLine($"Image '{diskPath}' dismounted successfully.");
                        }
                        catch (Exception dismountEx)
                        {
                            _logger.LogError(dismountEx, "Failed to dismount image '{DiskPath}'", diskPath);
                            warnings.AppendLine($"Warning: Failed to dismount image '{diskPath}': {dismountEx.Message}");
                        }
                    }
                    else
                    {
                        warnings.AppendLine($"Image '{diskPath}' was not mounted.");
                    }
                    // Set to true even though no database state was checked.
                    databaseWasDetached = true;
                }

                // success is true whenever the method gets this far. The caller must read the
                // message and databaseWasDetached to learn the outcome of each step.
                return new
                {
                    success = true,
                    message = warnings.ToString().Trim(),
                    diskPath = diskPath,
                    databaseWasDetached = databaseWasDetached
                };
            }
            catch (Exception ex)
            {
                // Reached on parsing or validation errors, on the mounted-state check, and on
                // failures from the status, detach or force-drop calls.
                _logger.LogError(ex, "Error in dismount_database_image operation: {Error}", ex.Message);
                return new
                {
                    success = false,
                    error = ex.Message,
                    errorDetails = ex.ToString()
                };
            }
        }

        /// <summary>
        /// Dismounts the disk and then deletes its file. It contains no await and runs
        /// synchronously.
        /// </summary>
        public async Task<object> ExecuteDeleteVhdxOperationAsync(object? parameters)
        {
            try
            {
                var paramsJson = JsonSerializer.Serialize(parameters);
                using var doc = JsonDocument.Parse(paramsJson);
                var root = doc.RootElement;

                // Accept diskPath or vhdxPath
                string? diskPath = null;
                // diskPath is preferred. vhdxPath is read only when diskPath is missing, null or
                // blank.
                if (root.TryGetProperty("diskPath", out var diskPathProp))
                {
                    diskPath = diskPathProp.GetString();
                }
                if (string.IsNullOrWhiteSpace(diskPath) && root.TryGetProperty("vhdxPath", out var vhdxPathProp))
                {
                    diskPath = vhdxPathProp.GetString();
                }

                // Fails only when both names are missing or blank.
                if (string.IsNullOrWhiteSpace(diskPath))
                {
                    throw new ArgumentException("diskPath (or vhdxPath) is required");
                }

                // Dismount first if mounted
                try
                {
                    // Called without a folder path. Any exception is ignored, so a disk that is
                    // not mounted does not block deletion.
                    _virtualDiskUtils.DismountVirtualDisk(diskPath);
                }
                catch
                {
                    // Continue even if dismount fails - disk might not be mounted
                }

                // A missing file is not an error, and the operation still reports success.
                if (File.Exists(diskPath))
                {
                    // Throws if the file cannot be deleted, for example while it is still in use.
                    // The outer catch then returns a failure result.
                    File.Delete(diskPath);
                }

                // The message says deleted even when no file existed at the path.
                return new
                {
                    success = true,
                    message = "Virtual disk deleted successfully",
                    diskPath = diskPath
                };
            }
            catch (Exception ex)
            {
                // Covers parsing, validation and delete errors. Dismount errors never get here
                // because they are ignored above.
                _logger.LogError(ex, "Error deleting VHDX: {Error}", ex.Message);
                return new
                {
                    success = false,
                    error = ex.Message,
                    errorDetails = ex.ToString()
                };
            }
        }

        /// <summary>
        /// Both databaseName and sqlServerInstance are required. The credentials are read from
        /// sqlServerUsername and sqlServerPassword. The operation contains no await and runs
        /// synchronously.
        /// </summary>
        public async Task<object> ExecuteDetachDatabaseOperationAsync(object? parameters)
        {
            try
            {
                var paramsJson = JsonSerializer.Serialize(parameters);
                using var doc = JsonDocument.Parse(paramsJson);
                var root = doc.RootElement;

                var databaseName = root.TryGetProperty("databaseName", out var dbNameProp)
                    ? dbNameProp.GetString()
                    : null;

                var sqlServerInstance = root.TryGetProperty("sqlServerInstance", out var sqlServerProp)
                    ? sqlServerProp.GetString()
                    : null;

                var userName = root.TryGetProperty("sqlServerUsername", out var userNameProp)
                    ? userNameProp.GetString()
                    : null;

                var password = root.TryGetProperty("sqlServerPassword", out var passwordProp)
                    ? passwordProp.GetString()
                    : null;

                // Both checks run before any connection is configured, so invalid input never
                // reaches SQL Server.
                if (string.IsNullOrWhiteSpace(databaseName))
                {
                    throw new ArgumentException("databaseName is required");
                }

                if (string.IsNullOrWhiteSpace(sqlServerInstance))
                {
                    throw new ArgumentException("sqlServerInstance is required");
                }

                // Detach database
                var detachLogger = _loggerFactory.CreateLogger<DatabaseManagement>();
                var databaseManagement = new DatabaseManagement(detachLogger);
                // Null credentials are passed through as they are when the properties are absent.
                databaseManagement.SetServerConnection(sqlServerInstance, userName, password);

                // Reports success as a bool. Exceptions from the call go to the catch below.
                var detachResult = databaseManagement.DetachFromSQLServer(databaseName);

                if (detachResult)
                {
                    return new
                    {
                        success = true,
                        message = $"Database '{databaseName}' detached successfully",
                        databaseName = databaseName
                    };
                }
                else
                {
                    // A false detach gives a failure without errorDetails, unlike the exception
                    // path.
                    return new
                    {
                        success = false,
                        error = $"Failed to detach database '{databaseName}'"
                    };
                }
            }
            catch (Exception ex)
            {
                // errorDetails carries the full exception text for the caller.
                _logger.LogError(ex, "Error detaching database: {Error}", ex.Message);
                return new
                {
                    success = false,
                    error = ex.Message,
                    errorDetails = ex.ToString()
                };
            }
        }
        
        /// <summary>
        /// Cleans up the mount folder if it exists and is empty
        /// </summary>
        private void CleanupMountFolder(string? mountFolder)
        {
            // Returns early on null or blank. This covers a restore that failed before mountFolder
            // was parsed.
            if (string.IsNullOrWhiteSpace(mountFolder))
            {
                return;
            }

            try
            {
                if (Directory.Exists(mountFolder))
                {
                    // Check if folder is empty
                    if (!Directory.EnumerateFileSystemEntries(mountFolder).Any())
                    {
                        // This is a non-recursive delete. If an entry appears after the emptiness
                        // check, the delete throws and the catch below handles it.
                        Directory.Delete(mountFolder);
                        _logger.LogInformation("Successfully cleaned up mount folder: {MountFolder}", mountFolder);
                    }
                    else
                    {
                        // A non-empty folder is left in place, so anything still inside it is
                        // never deleted.
                        _logger.LogWarning("Mount folder not empty, skipping cleanup: {MountFolder}", mountFolder);
                    }
                }
                else
                {
                    // Logged at debug level only, because a missing folder needs no action.
                    _logger.LogDebug("Mount folder does not exist, no cleanup needed: {MountFolder}", mountFolder);
                }
            }
            catch (Exception ex)
            {
                // Cleanup errors are only logged, so the caller's result, success or failure, is
                // never replaced by a cleanup error.
                _logger.LogWarning(ex, "Failed to clean up mount folder: {MountFolder}", mountFolder);
                // Don't throw - cleanup failure shouldn't fail the operation
            }
        }
    }
}
