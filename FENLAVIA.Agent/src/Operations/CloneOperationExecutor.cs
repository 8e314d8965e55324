/*
 * Runs clone create and delete requests on the agent host, each taking a loosely typed parameters
 * object that is round-tripped through JSON so named properties can be read from a JsonElement.
 * Create builds a differencing VHDX from a source disk. It can then mount that disk to a folder
 * and, only when mounting succeeded, attach the first database files found under that folder to
 * SQL Server. Delete works through detach, unmount and file removal in that order, treating each
 * step as best effort. The WithProgress variants push percentage and status updates to the
 * progress reporter keyed by operation id, and a private recursive search finds .mdf and .ldf
 * files while tolerating unreadable folders.
 */
using FENLAVIA.Agent.Models;
using FENLAVIA.Utilities;
using Microsoft.Data.SqlClient;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Text;
using System.Text.Json;

namespace FENLAVIA.Agent.Services.Operations;

/// <summary>
/// Executes clone operations (create and delete) on the agent host.
/// </summary>
public class CloneOperationExecutor : ICloneOperationExecutor {
    /// <summary>
    /// Receives percentage and status updates for the two WithProgress methods; the plain create
    /// method never uses it.
    /// </summary>
    private readonly IAgentOperationProgressReporter _progressReporter;
    private readonly ILogger<CloneOperationExecutor> _logger;
    /// <summary>
    /// Builds a typed logger for each DatabaseManagement instance, which is created fresh for every
    /// attach or detach rather than kept as a field.
    /// </summary>
    private readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// Performs every disk-level action here: creating the differencing VHDX, mounting it to a
    /// folder and dismounting it.
    /// </summary>
    private readonly VirtualDiskUtils _virtualDiskUtils;
    public CloneOperationExecutor(
        IAgentOperationProgressReporter progressReporter,
        ILogger<CloneOperationExecutor> logger,
        ILoggerFactory loggerFactory,
        VirtualDiskUtils virtualDiskUtils
    ) {
        _progressReporter = progressReporter;
        _logger = logger;
        _loggerFactory = loggerFactory;
        _virtualDiskUtils = virtualDiskUtils;
    }

    /// <summary>
    /// Executes a clone create operation on the agent.
    /// </summary>
    public async Task<object> ExecuteCreateDatabaseCloneAsync(object parameters) {
        // Any exception from parsing, validation, disk creation or a failed mount is caught below
        // and turned into a failure object, so callers of this variant must check Success rather
        // than expect a throw.
        try {
            // Extract parameters from the object using JSON
            var json = JsonSerializer.Serialize(parameters);
            // Serializing and reparsing lets any object shape be read by property name. Lookups
            // are case-sensitive, so an input whose property is SourceVhdxPath instead of
            // sourceVhdxPath is not found.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // GetProperty throws KeyNotFoundException when a required property is absent, and
            // GetString throws if the value is not a JSON string. A JSON null yields null, which
            // the null-forgiving operator lets through to the whitespace checks below.
            var sourceVhdxPath = root.GetProperty("sourceVhdxPath").GetString()!;
            var cloneVhdxPath = root.GetProperty("cloneVhdxPath").GetString()!;
            var cloneDatabaseName = root.GetProperty("cloneDatabaseName").GetString()!;
            // Optional settings fall back to null when absent. A mount path that is null, empty or
            // whitespace means the clone is created but not mounted, which in turn rules out
            // attaching.
            var mountPath = root.TryGetProperty("mountPath", out var mp) ? mp.GetString() : null;
            var sqlServerInstance = root.TryGetProperty("sqlServerInstance", out var si) ? si.GetString() : null;
            var sqlServerUsername = root.TryGetProperty("sqlServerUsername", out var su) ? su.GetString() : null;
            var sqlServerPassword = root.TryGetProperty("sqlServerPassword", out var sp) ? sp.GetString() : null;
            // Short-circuiting means a missing flag counts as false, but a present non-boolean
            // value such as the string "true" makes GetBoolean throw and fails the whole request.
            var attachToSqlServer = root.TryGetProperty("attachToSqlServer", out var at) && at.GetBoolean();

            if (string.IsNullOrWhiteSpace(sourceVhdxPath)) {
                throw new ArgumentException("sourceVhdxPath is required");
            }

            if (string.IsNullOrWhiteSpace(cloneVhdxPath)) {
                throw new ArgumentException("cloneVhdxPath is required");
            }

            if (string.IsNullOrWhiteSpace(cloneDatabaseName)) {
                throw new ArgumentException("cloneDatabaseName is required");
            }

            _logger.LogInformation("Creating database clone '{CloneName}' from '{SourcePath}' to '{ClonePath}'",
                cloneDatabaseName, sourceVhdxPath, cloneVhdxPath);

            // Create differencing VHDX for the clone
            // This creates a lightweight overlay that references the original
            _virtualDiskUtils.CreateDifferencingVhdx(sourceVhdxPath, cloneVhdxPath);

            // Both stay null unless their step succeeds; they are returned as MountPath and
            // AttachedDatabaseName so the caller can tell how far the optional steps got.
            string? actualMountPath = null;
            string? attachedDatabaseName = null;
            if (!string.IsNullOrWhiteSpace(mountPath)) {
                try {
                    // Generate a volume label based on the clone VHDX file name
                    var cloneVhdxFileName = Path.GetFileNameWithoutExtension(cloneVhdxPath);
                    // For example, a clone at C:\Clones\sales_01.vhdx gets the label
                    // Clone_sales_01, since the directory and extension are dropped.
                    var volumeLabel = $"Clone_{cloneVhdxFileName}";

                    _logger.LogInformation("Mounting clone with volume label '{VolumeLabel}'", volumeLabel);
                    _virtualDiskUtils.MountVirtualDiskToFolder(cloneVhdxPath, mountPath, volumeLabel);
                    actualMountPath = mountPath;

                    _logger.LogInformation("Successfully mounted clone VHDX to '{MountPath}'", mountPath);
                } catch (Exception mountEx) {
                    _logger.LogError(mountEx, "Failed to mount clone VHDX to '{MountPath}'", mountPath);
                    // On a mount failure the clone is dismounted and its file deleted before
                    // rethrowing, so the failed request does not leave the new differencing disk
                    // behind. The rethrow lands in the outer catch and becomes a failure result.
                    _virtualDiskUtils.DismountVirtualDisk(cloneVhdxPath);
                    File.Delete(cloneVhdxPath);
                    throw;
                }
            }

            // Attempt to attach the clone database to SQL Server if requested
            if (attachToSqlServer && !string.IsNullOrEmpty(sqlServerInstance) && !string.IsNullOrEmpty(actualMountPath)) {
                // Attaching needs all three of the flag, a non-empty instance name and a mount
                // that actually succeeded, because the database files are searched for under the
                // mount folder. Every failure inside this block is only logged as a warning, so
                // the request still reports Success with AttachedDatabaseName left null.
                try {
                    _logger.LogInformation("Attempting to attach database '{DatabaseName}' to SQL Server '{SqlServer}'", cloneDatabaseName, sqlServerInstance);
                    // Both searches walk the whole mounted tree. The first hit is used, and files
                    // at the root come before any found in subfolders.
                    var mdfFiles = SafeGetFiles(actualMountPath, "*.mdf");
                    var ldfFiles = SafeGetFiles(actualMountPath, "*.ldf");

                    if (mdfFiles.Length > 0) {
                        var mdfPath = mdfFiles[0];
                        // The log file is the first .ldf found, picked independently of which .mdf
                        // was chosen; when there is none, null is passed on to AttachToSQLServer.
                        var ldfPath = ldfFiles.Length > 0 ? ldfFiles[0] : null;

                        var dbLogger = _loggerFactory.CreateLogger<DatabaseManagement>();
                        var dbManager = new DatabaseManagement(dbLogger);
                        // Connection details are set on this new instance before AttachToSQLServer
                        // is called; username and password may be null here.
                        dbManager.SetServerConnection(sqlServerInstance, sqlServerUsername, sqlServerPassword);

                        var attached = dbManager.AttachToSQLServer(
                            cloneDatabaseName,
                            mdfPath,
                            ldfPath);

                        // A false return is handled as a soft failure: it is logged, not thrown,
                        // and the clone result still reports success.
                        if (attached) {
                            attachedDatabaseName = cloneDatabaseName;
                            _logger.LogInformation("Successfully attached database '{DatabaseName}' to SQL Server", cloneDatabaseName);
                        } else {
                            _logger.LogWarning("Failed to attach database '{DatabaseName}' to SQL Server", cloneDatabaseName);
                        }
                    } else {
                        _logger.LogWarning("No MDF files found in mounted path '{MountPath}' for database attachment", actualMountPath);
                    }
                } catch (Exception attachEx) {
                    _logger.LogWarning(attachEx, "Failed to attach database to SQL Server, but clone creation and mounting succeeded");
                }
            }

            // TargetInstanceName is reported whenever attaching was requested, even if the attach
            // was skipped or failed, while AttachedDatabaseName is set only after a successful
            // attach.
            return new {
                Success = true,
                Message = "Database clone created successfully",
                SourceVhdxPath = sourceVhdxPath,
                CloneVhdxPath = cloneVhdxPath,
                CloneDatabaseName = cloneDatabaseName,
                MountPath = actualMountPath,
                AttachedDatabaseName = attachedDatabaseName,
                TargetInstanceName = attachToSqlServer ? sqlServerInstance : null,
                Timestamp = DateTime.UtcNow
            };
        } catch (Exception ex) {
            _logger.LogError(ex, "Error creating database clone: {Error}", ex.Message);
            // Details carries the full exception text, including the stack trace, alongside the
            // shorter message.
            return new { Success = false, Error = ex.Message, Details = ex.ToString() };
        }
    }

    /// <summary>
    /// Executes a clone create operation on the agent, reporting progress for the given operation.
    /// </summary>
    public async Task<object> ExecuteCreateDatabaseCloneWithProgressAsync(int operationId, object parameters) {
        // Unlike the plain variant, this method reports the error and then rethrows, so its caller
        // sees the exception rather than a failure object.
        try {
            // Extract parameters from the object using JSON
            var json = JsonSerializer.Serialize(parameters);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // The same required and optional properties are read as in the plain variant, with the
            // same rules for missing properties and wrong value types.
            var sourceVhdxPath = root.GetProperty("sourceVhdxPath").GetString()!;
            var cloneVhdxPath = root.GetProperty("cloneVhdxPath").GetString()!;
            var cloneDatabaseName = root.GetProperty("cloneDatabaseName").GetString()!;
            var mountPath = root.TryGetProperty("mountPath", out var mp) ? mp.GetString() : null;
            var sqlServerInstance = root.TryGetProperty("sqlServerInstance", out var si) ? si.GetString() : null;
            var sqlServerUsername = root.TryGetProperty("sqlServerUsername", out var su) ? su.GetString() : null;
            var sqlServerPassword = root.TryGetProperty("sqlServerPassword", out var sp) ? sp.GetString() : null;
            var attachToSqlServer = root.TryGetProperty("attachToSqlServer", out var at) && at.GetBoolean();

            if (string.IsNullOrWhiteSpace(sourceVhdxPath)) {
                throw new ArgumentException("sourceVhdxPath is required");
            }

            if (string.IsNullOrWhiteSpace(cloneVhdxPath)) {
                throw new ArgumentException("cloneVhdxPath is required");
            }

            if (string.IsNullOrWhiteSpace(cloneDatabaseName)) {
                throw new ArgumentException("cloneDatabaseName is required");
            }

            // Progress runs 0, 25 and 75, then 90 only when mounting, 95 only when attaching, and
            // 100 on success. Status messages here are __i18n:-prefixed strings, while the error
            // update carries plain text.
            await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress {
                PercentComplete = 0,
                CurrentPath = sourceVhdxPath,
                StatusMessage = "__i18n:Agent_Progress_CloneInitializing"
            });

            _logger.LogInformation("Creating database clone '{CloneName}' from '{SourcePath}' to '{ClonePath}'",
                cloneDatabaseName, sourceVhdxPath, cloneVhdxPath);

            // The 25 percent update is sent before the disk is created, so it marks the start of
            // that step rather than its completion.
            await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress {
                PercentComplete = 25,
                CurrentPath = cloneVhdxPath,
                StatusMessage = "__i18n:Agent_Progress_CloneCreatingVhdx"
            });

            // Create differencing VHDX for the clone
            // This creates a lightweight overlay that references the original
            _virtualDiskUtils.CreateDifferencingVhdx(sourceVhdxPath, cloneVhdxPath);

            await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress {
                PercentComplete = 75,
                CurrentPath = cloneVhdxPath,
                StatusMessage = "__i18n:Agent_Progress_CloneVerifying"
            });

            // Verify the clone was created
            if (!File.Exists(cloneVhdxPath)) {
                // This variant checks that the clone file exists after creation; a missing file
                // raises an error that the catch below reports and rethrows.
                throw new InvalidOperationException("Clone VHDX was not created successfully");
            }

            string? actualMountPath = null;
            if (!string.IsNullOrWhiteSpace(mountPath)) {
                await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress {
                    PercentComplete = 90,
                    CurrentPath = mountPath,
                    StatusMessage = "__i18n:Agent_Progress_CloneMounting"
                });

                try {
                    // Generate a volume label based on the clone VHDX file name
                    var cloneVhdxFileName = Path.GetFileNameWithoutExtension(cloneVhdxPath);
                    var volumeLabel = $"Clone_{cloneVhdxFileName}";

                    _logger.LogInformation("Mounting clone with volume label '{VolumeLabel}'", volumeLabel);
                    _virtualDiskUtils.MountVirtualDiskToFolder(cloneVhdxPath, mountPath, volumeLabel);
                    actualMountPath = mountPath;

                    _logger.LogInformation("Successfully mounted clone VHDX to '{MountPath}'", mountPath);
                } catch (Exception mountEx) {
                    _logger.LogError(mountEx, "Failed to mount clone VHDX to '{MountPath}'", mountPath);
                    _virtualDiskUtils.DismountVirtualDisk(cloneVhdxPath);
                    File.Delete(cloneVhdxPath);
                    // Wrapping keeps the mount exception as InnerException while giving the
                    // reported error message a clear prefix.
                    throw new InvalidOperationException($"Failed to mount clone VHDX: {mountEx.Message}", mountEx);
                }
            }

            // Attempt to attach the clone database to SQL Server if requested
            string? attachedDatabaseName = null;
            // Same three conditions as the plain variant; the 95 percent update is sent only when
            // attaching is actually attempted.
            if (attachToSqlServer && !string.IsNullOrEmpty(sqlServerInstance) && !string.IsNullOrEmpty(actualMountPath)) {
                await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress {
                    PercentComplete = 95,
                    CurrentPath = actualMountPath,
                    StatusMessage = "__i18n:Agent_Progress_CloneAttaching"
                });

                // Attach errors are swallowed here just as in the plain variant, so progress still
                // reaches 100 and the method returns Success.
                try {
                    _logger.LogInformation("Attempting to attach database '{DatabaseName}' to SQL Server '{SqlServer}'", cloneDatabaseName, sqlServerInstance);
                    var mdfFiles = SafeGetFiles(actualMountPath, "*.mdf");
                    var ldfFiles = SafeGetFiles(actualMountPath, "*.ldf");

                    if (mdfFiles.Length > 0) {
                        var mdfPath = mdfFiles[0];
                        var ldfPath = ldfFiles.Length > 0 ? ldfFiles[0] : null;

                        var dbLogger = _loggerFactory.CreateLogger<DatabaseManagement>();
                        var dbManager = new DatabaseManagement(dbLogger);
                        dbManager.SetServerConnection(sqlServerInstance, sqlServerUsername, sqlServerPassword);

                        var attached = dbManager.AttachToSQLServer(
                            cloneDatabaseName,
                            mdfPath,
                            ldfPath);

                        if (attached) {
                            attachedDatabaseName = cloneDatabaseName;
                            _logger.LogInformation("Successfully attached database '{DatabaseName}' to SQL Server", cloneDatabaseName);
                        } else {
                            _logger.LogWarning("Failed to attach database '{DatabaseName}' to SQL Server", cloneDatabaseName);
                        }
                    } else {
                        _logger.LogWarning("No MDF files found in mounted path '{MountPath}' for database attachment", actualMountPath);
                    }
                } catch (Exception attachEx) {
                    _logger.LogWarning(attachEx, "Failed to attach database to SQL Server, but clone creation and mounting succeeded");
                }
            }

            await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress {
                PercentComplete = 100,
                CurrentPath = cloneVhdxPath,
                StatusMessage = "__i18n:Agent_Progress_CloneSuccess"
            });

            return new {
                Success = true,
                Message = "Database clone created successfully",
                SourceVhdxPath = sourceVhdxPath,
                CloneVhdxPath = cloneVhdxPath,
                CloneDatabaseName = cloneDatabaseName,
                MountPath = actualMountPath,
                AttachedDatabaseName = attachedDatabaseName,
                TargetInstanceName = attachToSqlServer ? sqlServerInstance : null,
                Timestamp = DateTime.UtcNow
            };
        } catch (Exception ex) {
            // Progress is reset to 0 with the exception message before the exception is rethrown
            // unchanged.
            await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress {
                PercentComplete = 0,
                StatusMessage = $"Error: {ex.Message}"
            });
            _logger.LogError(ex, "Error creating database clone: {Error}", ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Executes a clone delete operation on the agent.
    /// Performs cleanup: detach from SQL Server if attached, unmount VHDX, and delete VHDX file.
    /// </summary>
    public async Task<object> ExecuteDeleteCloneWithProgressAsync(int operationId, object parameters) {
        // Only failures outside the three guarded steps, such as malformed parameters or a
        // progress update that throws, reach the outer catch and produce Success false.
        try {

            // Extract parameters from the object using JSON
            var json = JsonSerializer.Serialize(parameters);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Every property is optional, and a missing or null value skips the step that needs
            // it. A request with no fields therefore still succeeds, with all three steps reported
            // as skipped.
            var cloneDatabaseName = root.TryGetProperty("cloneDatabaseName", out var cdn) ? cdn.GetString() : null;
            var vhdxPath = root.TryGetProperty("vhdxPath", out var vp) ? vp.GetString() : null;
            var mountedFolder = root.TryGetProperty("mountedFolder", out var mf) ? mf.GetString() : null;
            var targetInstanceName = root.TryGetProperty("targetInstanceName", out var tin) ? tin.GetString() : null;
            var sqlServerUsername = root.TryGetProperty("sqlServerUsername", out var su) ? su.GetString() : null;
            var sqlServerPassword = root.TryGetProperty("sqlServerPassword", out var sp) ? sp.GetString() : null;

            _logger.LogInformation("Starting delete clone operation for database '{DatabaseName}'", cloneDatabaseName ?? "unknown");

            // The builder collects one line per step, whether success, skip or failure, and is
            // returned as Details. allStepsSucceeded flips to false on any caught step error and
            // never flips back.
            var detailsBuilder = new StringBuilder();
            var allStepsSucceeded = true;

            // Step 1: Detach database from SQL Server if attached
            await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress {
                PercentComplete = 0,
                StatusMessage = "__i18n:Agent_Progress_ClonePreparingDelete"
            });

            // Detach needs both the database name and the instance; with only one of them the step
            // is recorded as skipped.
            if (!string.IsNullOrWhiteSpace(cloneDatabaseName) && !string.IsNullOrWhiteSpace(targetInstanceName)) {
                await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress {
                    PercentComplete = 25,
                    StatusMessage = "__i18n:Agent_Progress_CloneDetaching"
                });

                try {
                    var databaseLogger = _loggerFactory.CreateLogger<DatabaseManagement>();
                    var databaseManager = new DatabaseManagement(databaseLogger);
                    databaseManager.SetServerConnection(targetInstanceName, sqlServerUsername, sqlServerPassword);

                    // A false result is counted as success and noted as not attached, so only a
                    // thrown exception marks this step as failed.
                    var detachSucceeded = databaseManager.DetachFromSQLServer(cloneDatabaseName);
                    if (detachSucceeded) {
                        detailsBuilder.AppendLine("Detached database from SQL Server.");
                        _logger.LogInformation("Successfully detached database '{DatabaseName}'", cloneDatabaseName);
                    } else {
                        detailsBuilder.AppendLine("Database was not attached or detach not needed.");
                        _logger.LogInformation("Database '{DatabaseName}' was not attached or detach not needed", cloneDatabaseName);
                    }
                } catch (Exception detachEx) {
                    allStepsSucceeded = false;
                    _logger.LogWarning(detachEx, "Failed to detach database '{DatabaseName}'", cloneDatabaseName);
                    detailsBuilder.AppendLine($"Detach failed: {detachEx.Message}");
                }
            } else {
                detailsBuilder.AppendLine("Skipped database detach (not attached to SQL Server).");
            }

            // Step 2: Unmount VHDX if mounted
            if (!string.IsNullOrWhiteSpace(vhdxPath)) {
                await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress {
                    PercentComplete = 50,
                    StatusMessage = "__i18n:Agent_Progress_CloneUnmounting"
                });

                try {
                    // Passes the mounted folder, which may be null, along with the disk path.
                    _virtualDiskUtils.DismountVirtualDisk(vhdxPath, mountedFolder);
                    detailsBuilder.AppendLine("Unmounted clone VHDX.");
                    _logger.LogInformation("Successfully unmounted VHDX '{VhdxPath}'", vhdxPath);
                } catch (Exception unmountEx) {
                    allStepsSucceeded = false;
                    _logger.LogWarning(unmountEx, "Failed to unmount VHDX '{VhdxPath}'", vhdxPath);
                    detailsBuilder.AppendLine($"Unmount failed: {unmountEx.Message}");
                }
            } else {
                detailsBuilder.AppendLine("Skipped VHDX unmount (no VHDX path specified).");
            }

            // Step 3: Delete VHDX file
            if (!string.IsNullOrWhiteSpace(vhdxPath)) {
                await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress {
                    PercentComplete = 75,
                    StatusMessage = "__i18n:Agent_Progress_CloneDeletingFiles"
                });

                try {
                    // Ensure the file is dismounted before attempting to delete it
                    try {
                        // This second dismount, without a folder, runs even if step 2 failed or
                        // already dismounted the disk. Its error is only logged at debug level
                        // because the disk may simply not be mounted.
                        _virtualDiskUtils.DismountVirtualDisk(vhdxPath, null);
                    } catch (Exception dismountEx) {
                        _logger.LogDebug(dismountEx, "Failed to dismount VHDX before deletion (might not be mounted): {VhdxPath}", vhdxPath);
                    }

                    // A file that is already gone counts as success, so repeating the delete for
                    // the same clone is tolerated.
                    if (File.Exists(vhdxPath)) {
                        File.Delete(vhdxPath);
                        detailsBuilder.AppendLine("Deleted clone VHDX file.");
                        _logger.LogInformation("Successfully deleted VHDX file '{VhdxPath}'", vhdxPath);
                    } else {
                        detailsBuilder.AppendLine("VHDX file does not exist (may have been deleted already).");
                        _logger.LogInformation("VHDX file '{VhdxPath}' does not exist", vhdxPath);
                    }
                } catch (Exception deleteEx) {
                    allStepsSucceeded = false;
                    _logger.LogWarning(deleteEx, "Failed to delete VHDX file '{VhdxPath}'", vhdxPath);
                    detailsBuilder.AppendLine($"Delete VHDX failed: {deleteEx.Message}");
                }
            } else {
                detailsBuilder.AppendLine("Skipped VHDX deletion (no VHDX path specified).");
            }

            // The final message is plain text rather than an __i18n: string, and the same wording
            // is returned as Message.
            await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress {
                PercentComplete = 100,
                StatusMessage = allStepsSucceeded ? "Clone deleted successfully" : "Clone deletion completed with warnings"
            });

            // Success stays true even when steps failed, so callers must read AllStepsSucceeded
            // and Details to see partial cleanup.
            return new {
                Success = true,
                AllStepsSucceeded = allStepsSucceeded,
                Message = allStepsSucceeded ? "Clone deleted successfully" : "Clone deletion completed with warnings",
                Details = detailsBuilder.ToString(),
                Timestamp = DateTime.UtcNow
            };
        } catch (Exception ex) {
            // Unlike the create variant, this error update sets no PercentComplete, and the error
            // is returned as a failure object instead of being rethrown.
            await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress {
                StatusMessage = $"Error: {ex.Message}"
            });
            _logger.LogError(ex, "Error deleting clone: {Error}", ex.Message);
            return new { Success = false, Error = ex.Message, Details = ex.ToString() };
        }
    }

    /// <summary>
    /// Safely searches for files in a directory tree, skipping system directories that cause access issues.
    /// </summary>
    /// <param name="rootPath">The root path to search</param>
    /// <param name="searchPattern">The file pattern to search for (e.g., "*.mdf")</param>
    /// <returns>Array of file paths found</returns>
    private string[] SafeGetFiles(string rootPath, string searchPattern) {
        // Results list the root's own matches first, then subfolders depth-first in enumeration
        // order, which is why callers take index 0 as the preferred match.
        var results = new List<string>();

        try {
            // First, search the root directory for files
            try {
                // The root is searched on its own at top level only, so a denied root still lets
                // its subfolders be tried.
                results.AddRange(Directory.GetFiles(rootPath, searchPattern, SearchOption.TopDirectoryOnly));
            } catch (UnauthorizedAccessException accessEx) {
                _logger.LogDebug("Access denied to root directory {Path}: {Message}", rootPath, accessEx.Message);
            } catch (Exception ex) {
                _logger.LogWarning(ex, "Error accessing root directory {Path}", rootPath);
            }

            // Then manually recurse through subdirectories, skipping problematic ones
            SafeSearchSubdirectories(rootPath, searchPattern, results);
        } catch (Exception ex) {
            // This outer catch is a last guard, since errors from the searches are normally caught
            // and logged inside them and a partial list is still returned.
            _logger.LogError(ex, "Error during safe file search in {Path}", rootPath);
        }

        // Returns an empty array, not null, when nothing matches or every search failed.
        return [.. results];
    }

    /// <summary>
    /// Recursively searches subdirectories, skipping system directories that commonly cause issues.
    /// </summary>
    private void SafeSearchSubdirectories(string currentPath, string searchPattern, List<string> files) {
        // Enumerating the children of currentPath is guarded as a whole; if it fails, nothing
        // below this folder is searched.
        try {
            var subDirs = Directory.GetDirectories(currentPath);

            foreach (var subDir in subDirs) {
                // Names are compared case-insensitively and the check runs at every depth, so a
                // nested folder named Recovery is skipped as well as one at the root.
                var dirName = Path.GetFileName(subDir);

                // Skip known problematic system directories
                if (string.Equals(dirName, "System Volume Information", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(dirName, "$RECYCLE.BIN", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(dirName, "Recovery", StringComparison.OrdinalIgnoreCase)) {
                    _logger.LogDebug("Skipping system directory: {Directory}", subDir);
                    continue;
                }

                // File search and recursion share one try, so if reading a subfolder's files
                // fails, its own subfolders are skipped too, while its siblings are still
                // searched.
                try {
                    // Search files in this subdirectory only (not recursively yet)
                    files.AddRange(Directory.GetFiles(subDir, searchPattern, SearchOption.TopDirectoryOnly));

                    // Recursively search deeper subdirectories
                    SafeSearchSubdirectories(subDir, searchPattern, files);
                } catch (UnauthorizedAccessException accessEx) {
                    // Access denial is logged only at debug level, and other errors as warnings,
                    // before the loop moves on to the next sibling.
                    _logger.LogDebug("Access denied to directory {Directory}: {Message}", subDir, accessEx.Message);
                } catch (Exception ex) {
                    _logger.LogWarning(ex, "Error accessing directory {Directory}", subDir);
                }
            }
        } catch (UnauthorizedAccessException accessEx) {
            _logger.LogDebug("Access denied to enumerate directories in {Path}: {Message}", currentPath, accessEx.Message);
        } catch (Exception ex) {
            _logger.LogWarning(ex, "Error enumerating directories in {Path}", currentPath);
        }
    }
}
