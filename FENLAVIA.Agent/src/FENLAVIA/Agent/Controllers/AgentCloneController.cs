/*
 * Keeps each VHDX-backed database clone on this agent machine in the state a caller requests. The
 * audit endpoint walks the clone descriptors one at a time and either mounts the disk and attaches
 * its database, or detaches and dismounts. The reset endpoint rebuilds one clone's differencing
 * disk from a source disk. Both endpoints take a per-clone SemaphoreSlim from a static dictionary
 * keyed by CloneId, so work on the same clone from any request in this process runs one at a time.
 * Work follows a fixed order: detach the database, dismount, recreate when resetting, mount at the
 * target folder, then attach the .mdf/.ldf files found there. Exceptions raised while a clone is
 * processed are caught and reported inside the result body with HTTP 200.
 */
using System.Collections.Concurrent;
using FENLAVIA.Data.Models.CloneMountAudit;
using FENLAVIA.Utilities;
using Microsoft.AspNetCore.Mvc;

namespace FENLAVIA.Agent.Controllers;

/// <summary>
/// Agent-side API controller for clone operations.
/// Handles mount/unmount audit and SQL attach/detach on the agent machine.
/// All concurrent operations on the same clone are serialized using per-clone locks.
/// </summary>
[ApiController]
[Route("api/agent/clone")]
public class AgentCloneController : ControllerBase
{
    /// <summary>
    /// Static because a controller instance lives for one request, and the locks must be shared
    /// across requests. GetOrAdd creates one semaphore per CloneId on first use, and nothing here
    /// removes entries. Count 1 and max 1 make each semaphore a mutex that can be awaited.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, SemaphoreSlim> _cloneLocks = new();
    private readonly IVhdxManager _vhdxManager;
    private readonly ISqlDatabaseManager _sqlDatabaseManager;
    private readonly VirtualDiskUtils _virtualDiskUtils;
    private readonly ILogger<AgentCloneController> _logger;

    public AgentCloneController(
        IVhdxManager vhdxManager,
        ISqlDatabaseManager sqlDatabaseManager,
        VirtualDiskUtils virtualDiskUtils,
        ILogger<AgentCloneController> logger)
    {
        _vhdxManager = vhdxManager;
        _sqlDatabaseManager = sqlDatabaseManager;
        _virtualDiskUtils = virtualDiskUtils;
        _logger = logger;
    }

    /// <summary>
    /// Audit and enforce clone mount state.
    /// Reads the list of clones that should be mounted, checks current state,
    /// and mounts/attaches or dismounts/detaches as needed.
    /// </summary>
    [HttpPost("audit")]
    public async Task<ActionResult<CloneMountAuditResult>> AuditCloneMounts(
        [FromBody] CloneMountAuditRequest request)
    {
        _logger.LogInformation(
            "Received clone mount audit request. TaskId={TaskId}, CloneCount={CloneCount}, ForceRemount={ForceRemount}",
            request.TaskId,
            request.Clones.Count,
            request.ForceRemount);

        var result = new CloneMountAuditResult
        {
            TaskId = request.TaskId,
            Results = new List<CloneMountActionResult>(),
            Errors = new List<string>()
        };

        // Clones are handled sequentially in request order. ProcessCloneAsync catches its own
        // exceptions, so one failing clone does not stop the others. Its error is also copied into
        // Errors, prefixed with the clone name, while the full per-clone record stays in Results.
        foreach (var clone in request.Clones)
        {
            var actionResult = await ProcessCloneAsync(clone, request.ForceRemount);
            result.Results.Add(actionResult);

            if (!string.IsNullOrEmpty(actionResult.Error))
            {
                result.Errors.Add($"Clone {clone.CloneName}: {actionResult.Error}");
            }
        }

        // Stamped only after every clone has been processed, so it marks the end of the whole
        // audit.
        result.CompletedAtUtc = DateTime.UtcNow;

        _logger.LogInformation(
            "Clone mount audit completed. TaskId={TaskId}, TotalClones={Total}, Errors={ErrorCount}",
            request.TaskId,
            request.Clones.Count,
            result.Errors.Count);

        return Ok(result);
    }

    /// <summary>
    /// Reset a clone by dismount+delete+recreate from source VHDX+mount.
    /// This ensures the clone is completely fresh without any leftover state.
    /// </summary>
    [HttpPost("reset")]
    public async Task<ActionResult<CloneResetResult>> ResetClone(
        [FromBody] CloneResetRequest request)
    {
        _logger.LogInformation(
            "Received clone reset request. TaskId={TaskId}, Clone={CloneName}",
            request.TaskId,
            request.Clone.CloneName);

        // CompletedAtUtc is set here, when the result is created, and is not updated later.
        // Success starts false and becomes true only after every step through the attach attempt
        // has run.
        var result = new CloneResetResult
        {
            TaskId = request.TaskId,
            CompletedAtUtc = DateTime.UtcNow,
            Success = false
        };

        // Uses the same dictionary as the audit path, so a reset and an audit of the same CloneId
        // cannot interleave.
        var cloneLock = _cloneLocks.GetOrAdd(request.Clone.CloneId, _ => new SemaphoreSlim(1, 1));
        try
        {
            await cloneLock.WaitAsync();
            _logger.LogInformation(
                "Resetting clone: {CloneName} (CloneId={CloneId})",
                request.Clone.CloneName, request.Clone.CloneId);

            // 1. Detach database from SQL instance if attached
            if (!string.IsNullOrEmpty(request.Clone.SqlInstance))
            {
                // The database is detached before the dismount because its files live on the
                // mounted volume. A false detach result throws, which skips every later step; the
                // catch block then records the message.
                var dbAttached = await _sqlDatabaseManager.IsDatabaseAttachedAsync(
                    request.Clone.SqlInstance,
                    request.Clone.DatabaseName,
                    request.Clone.Username,
                    request.Clone.Password);

                if (dbAttached)
                {
                    _logger.LogInformation(
                        "Detaching database {DatabaseName} from {SqlInstance}",
                        request.Clone.DatabaseName, request.Clone.SqlInstance);

                    var detached = await _sqlDatabaseManager.DetachAsync(
                        request.Clone.SqlInstance,
                        request.Clone.DatabaseName,
                        request.Clone.Username,
                        request.Clone.Password);

                    result.DatabaseDetached = detached;

                    if (!detached)
                    {
                        throw new InvalidOperationException(
                            $"Failed to detach database {request.Clone.DatabaseName}");
                    }
                }
            }

            // 2. Dismount VHDX if mounted.
            var mountFolder = await _vhdxManager.GetMountedFolderAsync(request.Clone.VhdxPath);
            // A null or empty folder is treated as not mounted, and the dismount step is skipped.
            // When mounted, the dismount is forced and told which folder it came from.
            if (!string.IsNullOrEmpty(mountFolder))
            {
                _logger.LogInformation(
                    "Dismounting clone VHDX: {VhdxPath} from folder: {MountFolder}",
                    request.Clone.VhdxPath,
                    mountFolder);

                var dismounted = await _vhdxManager.DismountAsync(
                    request.Clone.VhdxPath,
                    force: true,
                    originalMountedFolder: mountFolder);
                result.OldVhdxDismounted = dismounted;

                if (!dismounted)
                {
                    throw new InvalidOperationException(
                        $"Failed to dismount VHDX: {request.Clone.VhdxPath}");
                }
            }

            // 3. Delete old VHDX file
            if (System.IO.File.Exists(request.Clone.VhdxPath))
            {
                _logger.LogInformation(
                    "Deleting old clone VHDX: {VhdxPath}",
                    request.Clone.VhdxPath);

                // Reaching this line means any needed detach and dismount already succeeded,
                // because a failure would have thrown first. When no file exists at the path,
                // OldVhdxDeleted keeps its default.
                System.IO.File.Delete(request.Clone.VhdxPath);
                result.OldVhdxDeleted = true;

                _logger.LogInformation("Old clone VHDX deleted successfully");
            }

            // 4. Create new differencing VHDX from source
            var newVhdxPath = string.IsNullOrEmpty(request.NewVhdxPath)
                ? request.Clone.VhdxPath
                : request.NewVhdxPath;

            // When NewVhdxPath is empty, the new disk is created at the clone's own VhdxPath, the
            // file just deleted. Otherwise the clone is rebuilt at the new path and the old path
            // is left empty.
            _logger.LogInformation(
                "Creating new clone VHDX from source: {SourceVhdxPath} -> {NewVhdxPath}",
                request.SourceVhdxPath,
                newVhdxPath);

            // SourceVhdxPath becomes the parent of the new differencing disk. Any exception thrown
            // here lands in the catch block with NewVhdxCreated still false.
            _virtualDiskUtils.CreateDifferencingVhdx(request.SourceVhdxPath, newVhdxPath);

            result.NewVhdxCreated = true;
            result.NewVhdxPath = newVhdxPath;

            // 5. Mount the new VHDX
            var targetMountFolder = GetTargetMountFolder(request.Clone);

            _logger.LogInformation(
                "Mounting new clone VHDX to folder: {MountFolder}",
                targetMountFolder);

            // The mount folder comes from the clone descriptor, but the label comes from the new
            // file name. For example, a path ending in Orders.vhdx gives the label Clone_Orders.
            var volumeLabel = $"Clone_{Path.GetFileNameWithoutExtension(newVhdxPath)}";
            _logger.LogInformation(
                "Mounting clone with volume label '{VolumeLabel}'",
                volumeLabel);

            var mounted = await _vhdxManager.MountAsync(newVhdxPath, targetMountFolder, volumeLabel);
            result.NewVhdxMounted = mounted;

            // A failed mount is fatal, unlike a failed attach below, so no attach is attempted on
            // an unmounted disk.
            if (!mounted)
            {
                throw new InvalidOperationException(
                    $"Failed to mount new VHDX: {newVhdxPath}");
            }

            // 6. Attach database to SQL instance if configured
            if (!string.IsNullOrEmpty(request.Clone.SqlInstance))
            {
                _logger.LogInformation(
                    "Attaching database {DatabaseName} to {SqlInstance}",
                    request.Clone.DatabaseName, request.Clone.SqlInstance);

                // The file paths are built under the target mount folder just used for MountAsync,
                // so the attach reads the files on the new disk.
                var (mdfPath, ldfPath) = GetDatabaseFilePaths(request.Clone, targetMountFolder);

                var attached = await _sqlDatabaseManager.AttachAsync(
                    request.Clone.SqlInstance,
                    request.Clone.DatabaseName,
                    mdfPath,
                    ldfPath,
                    request.Clone.Username,
                    request.Clone.Password);

                result.DatabaseAttached = attached;

                if (!attached)
                {
                    // VHDX reset + mount succeeded; SQL attach can fail for many reasons
                    // (wrong credentials on the target SQL instance, file locks, corrupt MDF, etc.).
                    // Surface the SQL error as a non-fatal warning and return Success with the
                    // VHDX in place.
                    result.AttachWarning =
                        $"Clone VHDX was reset and mounted, but attaching database '{request.Clone.DatabaseName}' to " +
                        $"'{request.Clone.SqlInstance}' failed. Set valid SQL credentials on the target instance, then remount.";

                    _logger.LogWarning(
                        "Reset clone {CloneName}: VHDX reset + mount succeeded but database attach failed (non-fatal).",
                        request.Clone.CloneName);
                }
            }

            // Also reached when the attach returned false. In that case AttachWarning is set, and
            // it is what tells a partial reset apart from a full one.
            result.Success = true;
            _logger.LogInformation(
                "Clone reset completed successfully: {CloneName}",
                request.Clone.CloneName);
        }
        catch (Exception ex)
        {
            // Flags set by earlier steps are kept. For example, if creating the disk throws,
            // OldVhdxDeleted stays true while NewVhdxCreated stays false, so the caller can see
            // how far the reset got.
            _logger.LogError(ex,
                "Error resetting clone: {CloneName}",
                request.Clone.CloneName);
            result.Error = ex.Message;
            result.Success = false;
        }
        finally
        {
            // Released in finally, so an exception in any step still frees the clone for the next
            // request.
            cloneLock.Release();
        }

        return Ok(result);
    }

    /// <summary>
    /// Builds the per-clone record and, under the clone lock, records the mount state before and
    /// after, dispatching to either the mount path or the cleanup path. If the first attempt throws
    /// a message that IsTransientError accepts, the method waits 2 seconds and runs the same branch
    /// once more. Success on retry clears Error; a second failure replaces it with a "Failed after
    /// retry" message. Flags set during the first attempt stay on the record.
    /// </summary>
    private async Task<CloneMountActionResult> ProcessCloneAsync(CloneDescriptor clone, bool forceRemount)
    {
        var actionResult = new CloneMountActionResult
        {
            CloneId = clone.CloneId,
            CloneName = clone.CloneName,
            SqlInstance = clone.SqlInstance
        };

        // Get or create a lock for this clone to serialize concurrent operations
        var cloneLock = _cloneLocks.GetOrAdd(clone.CloneId, _ => new SemaphoreSlim(1, 1));
        
        try
        {
            await cloneLock.WaitAsync();
            
            _logger.LogInformation(
                "Processing clone: {CloneName} (CloneId={CloneId}, ShouldBeMounted={ShouldBeMounted})",
                clone.CloneName, clone.CloneId, clone.ShouldBeMounted);

            // Check current state
            actionResult.WasMountedBefore = await _vhdxManager.IsMountedAsync(clone.VhdxPath);

            if (clone.ShouldBeMounted)
            {
                await EnsureCloneMountedAndAttachedAsync(clone, forceRemount, actionResult);
            }
            else
            {
                await EnsureCloneCleanedUpAsync(clone, actionResult);
            }

            // This checks only whether the disk is mounted, not whether it is mounted at the
            // target folder.
            actionResult.IsMountedAfter = await _vhdxManager.IsMountedAsync(clone.VhdxPath);

            _logger.LogInformation(
                "Clone processing completed: {CloneName}, WasMounted={WasBefore}, IsMounted={IsAfter}",
                clone.CloneName, actionResult.WasMountedBefore, actionResult.IsMountedAfter);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing clone: {CloneName}", clone.CloneName);
            actionResult.Error = ex.Message;

            // Check for transient error that warrants retry
            if (IsTransientError(ex))
            {
                _logger.LogInformation(
                    "Retrying transient error for clone: {CloneName}",
                    clone.CloneName);

                // The delay and the retry run while the lock is still held, so other requests for
                // this clone wait through both.
                await Task.Delay(TimeSpan.FromSeconds(2));

                try
                {
                    if (clone.ShouldBeMounted)
                    {
                        await EnsureCloneMountedAndAttachedAsync(clone, forceRemount, actionResult);
                    }
                    else
                    {
                        await EnsureCloneCleanedUpAsync(clone, actionResult);
                    }

                    actionResult.IsMountedAfter = await _vhdxManager.IsMountedAsync(clone.VhdxPath);
                    actionResult.Error = null; // Clear error on successful retry
                }
                catch (Exception retryEx)
                {
                    _logger.LogError(retryEx, "Retry failed for clone: {CloneName}", clone.CloneName);
                    actionResult.Error = $"Failed after retry: {retryEx.Message}";
                }
            }
        }
        finally
        {
            cloneLock.Release();
        }

        return actionResult;
    }

    /// <summary>
    /// Compares the current mount folder with the target folder, ignoring case. It remounts when
    /// forced or when the two differ. Otherwise, if a SQL instance is configured, it repairs the
    /// database when it is not attached or its state names a recovery or restore. When no
    /// SqlInstance is given, isAttached is false without querying SQL. With no SqlInstance and a
    /// correct mount, nothing happens.
    /// </summary>
    private async Task EnsureCloneMountedAndAttachedAsync(
        CloneDescriptor clone,
        bool forceRemount,
        CloneMountActionResult actionResult)
    {
        // Get the mounted folder for this VHDX
        var mountedFolder = await _vhdxManager.GetMountedFolderAsync(clone.VhdxPath);

        // Determine target mount location
        var targetMountFolder = GetTargetMountFolder(clone);

        // Check if VHDX is already mounted in the correct location
        var isMountedInCorrectFolder = !string.IsNullOrEmpty(mountedFolder) &&
            mountedFolder.Equals(targetMountFolder, StringComparison.OrdinalIgnoreCase);

        // Check if database is attached
        var isAttached = !string.IsNullOrEmpty(clone.SqlInstance) &&
            await _sqlDatabaseManager.IsDatabaseAttachedAsync(
                clone.SqlInstance, clone.DatabaseName, clone.Username, clone.Password);

        _logger.LogDebug(
            "Clone {CloneName}: MountedFolder={MountedFolder}, ExpectedFolder={ExpectedFolder}, " +
            "IsMountedCorrectly={IsMountedCorrectly}, IsAttached={IsAttached}, ForceRemount={ForceRemount}",
            clone.CloneName, mountedFolder, clone.MountedFolder,
            isMountedInCorrectFolder, isAttached, forceRemount);

        // Example: mounted at D:\Mounts\A with target d:\mounts\a counts as correct, so no remount
        // happens unless forceRemount is set. A null mountedFolder always leads into the remount.
        if (forceRemount || !isMountedInCorrectFolder)
        {
            // forceRemount is passed as forceDismount. When nothing is mounted and the remount was
            // not forced, the dismount step is skipped.
            await RemountCloneAndAttachAsync(clone, actionResult, mountedFolder, targetMountFolder, isAttached, forceRemount);
        }
        else if (!string.IsNullOrEmpty(clone.SqlInstance))
        {
            // Check database state to handle recovery state properly
            var databaseState = await _sqlDatabaseManager.GetDatabaseStateAsync(
                clone.SqlInstance, clone.DatabaseName, clone.Username, clone.Password);

            // A null state is logged as NOT_FOUND. Below, a null state means the database is not
            // attached, so nothing is detached or dropped before the attach.
            _logger.LogDebug(
                "Database {DatabaseName} state: {State}",
                clone.DatabaseName, databaseState ?? "NOT_FOUND");

            // If not attached OR in recovery state, need to handle it
            if (!isAttached || IsDatabaseInRecoveryState(databaseState))
            {
                _logger.LogInformation(
                    "VHDX already mounted, validating database {DatabaseName} on {SqlInstance} (current state: {State})",
                    clone.DatabaseName, clone.SqlInstance, databaseState ?? "NOT_FOUND");

                // If in recovery state, force detach/drop before proceeding
                if (IsDatabaseInRecoveryState(databaseState))
                {
                    _logger.LogWarning(
                        "Database {DatabaseName} is in {State} state, dropping it before remounting and reattaching",
                        clone.DatabaseName, databaseState);

                    // A database in a recovery or restore state is dropped rather than detached
                    // before the attach.
                    var dropped = await _sqlDatabaseManager.DropDatabaseAsync(
                        clone.SqlInstance, clone.DatabaseName, clone.Username, clone.Password);

                    if (!dropped)
                    {
                        throw new InvalidOperationException(
                            $"Failed to drop database {clone.DatabaseName} in {databaseState} state");
                    }

                    _logger.LogInformation("Database {DatabaseName} dropped successfully", clone.DatabaseName);
                    // Set true after a drop as well, so DatabaseDetached also covers this case.
                    actionResult.DatabaseDetached = true;
                }
                else if (isAttached || databaseState != null)
                {
                    // Normal attached state - just detach
                    try
                    {
                        // Only reached when isAttached is false and the state is non-null, because
                        // the recovery case is handled above. The database still has a state even
                        // though the attach check reported false, so it is detached first. A
                        // failure here is only logged, because the attach that follows decides the
                        // outcome.
                        actionResult.DatabaseDetached = await _sqlDatabaseManager.DetachAsync(
                            clone.SqlInstance, clone.DatabaseName, clone.Username, clone.Password);
                    }
                    catch (Exception detachEx)
                    {
                        _logger.LogWarning(detachEx, "Could not detach database {DatabaseName} before reattaching",
                            clone.DatabaseName);
                    }
                }

                // If this attach fails, the code falls back to the full remount with isAttached
                // false, so no detach is attempted, and with forceDismount true, so the disk is
                // dismounted even if mountedFolder is empty. That path throws if the second attach
                // also fails.
                var attachSucceeded = await AttachCloneDatabaseAsync(clone, targetMountFolder, actionResult);
                if (!attachSucceeded)
                {
                    // Attach failed while the VHDX was already mounted. Fall through into the
                    // full remount path: dismount whatever is there, mount the VHDX again and
                    // re-attach cleanly.
                    _logger.LogWarning(
                        "Attach failed for clone {CloneName} while the VHDX appeared mounted. " +
                        "Forcing dismount/remount before retrying.",
                        clone.CloneName);

                    await RemountCloneAndAttachAsync(
                        clone, actionResult, mountedFolder, targetMountFolder,
                        isAttached: false, forceDismount: true);
                }
            }

            // Database already attached and not in recovery - nothing to do
        }
    }

    /// <summary>
    /// Dismounts and remounts the VHDX and attaches the database.
    /// This is used when forceRemount is true or when the VHDX is mounted in the wrong location.
    /// </summary>
    private async Task RemountCloneAndAttachAsync(
        CloneDescriptor clone,
        CloneMountActionResult actionResult,
        string? mountedFolder,
        string targetMountFolder,
        bool isAttached,
        bool forceDismount)
    {
        // Detach database if needed
        if (isAttached && !string.IsNullOrEmpty(clone.SqlInstance))
        {
            // Runs only when the caller reported the database attached. Skipping the detach
            // matters in the fallback path, where the database was just found unattachable.
            _logger.LogInformation(
                "Detaching database {DatabaseName} from {SqlInstance}",
                clone.DatabaseName, clone.SqlInstance);

            var detached = await _sqlDatabaseManager.DetachAsync(
                clone.SqlInstance, clone.DatabaseName, clone.Username, clone.Password);
            actionResult.DatabaseDetached = detached;

            if (!detached)
            {
                throw new InvalidOperationException(
                    $"Failed to detach database {clone.DatabaseName}");
            }
        }

        // Dismount VHDX if mounted somewhere
        if (!string.IsNullOrEmpty(mountedFolder) || forceDismount)
        {
            _logger.LogInformation(
                "Dismounting VHDX for clone {CloneName} (current folder: {CurrentFolder})",
                clone.CloneName, mountedFolder ?? "unknown");

            // With forceDismount true and no known folder, DismountAsync is called with a null
            // folder.
            var dismounted = await _vhdxManager.DismountAsync(clone.VhdxPath, forceDismount, mountedFolder);
            if (!dismounted)
            {
                throw new InvalidOperationException(
                    $"Failed to dismount VHDX for clone {clone.CloneName}");
            }
        }

        // Mount VHDX to target location
        _logger.LogInformation(
            "Mounting VHDX for clone {CloneName} to folder {MountFolder}",
            clone.CloneName, targetMountFolder);

        // Use unique volume label per clone to prevent conflicts
        var volumeLabel = $"Clone_{Path.GetFileNameWithoutExtension(clone.VhdxPath)}";
        // The label is the file name without its extension behind a Clone_ prefix. For example, a
        // path ending in Orders.vhdx gives Clone_Orders.
        _logger.LogInformation(
            "Mounting clone with volume label '{VolumeLabel}'",
            volumeLabel);

        var mounted = await _vhdxManager.MountAsync(clone.VhdxPath, targetMountFolder, volumeLabel);
        actionResult.VhdxMounted = mounted;

        if (!mounted)
        {
            throw new InvalidOperationException(
                $"Failed to mount VHDX for clone {clone.CloneName}");
        }

        // Attach database if configured
        var attached = await AttachCloneDatabaseAsync(clone, targetMountFolder, actionResult);
        // AttachCloneDatabaseAsync returns true when no SQL instance is configured, so this throw
        // means a real attach failure.
        if (!attached)
        {
            throw new InvalidOperationException(
                $"Failed to attach database {clone.DatabaseName}");
        }
    }

    /// <summary>
    /// Attaches the clone database to SQL Server.
    /// </summary>
    private async Task<bool> AttachCloneDatabaseAsync(
        CloneDescriptor clone,
        string targetMountFolder,
        CloneMountActionResult actionResult)
    {
        // No SQL instance means there is nothing to attach, and that counts as success for every
        // caller.
        if (string.IsNullOrEmpty(clone.SqlInstance))
        {
            return true;
        }

        _logger.LogInformation(
            "Attaching database {DatabaseName} to {SqlInstance}",
            clone.DatabaseName, clone.SqlInstance);

        var (mdfPath, ldfPath) = GetDatabaseFilePaths(clone, targetMountFolder);

        var attached = await _sqlDatabaseManager.AttachAsync(
            clone.SqlInstance,
            clone.DatabaseName,
            mdfPath,
            ldfPath,
            clone.Username,
            clone.Password);
        // Written even on failure, so the record shows false rather than keeping the default.
        actionResult.DatabaseAttached = attached;

        return attached;
    }

    private static string GetTargetMountFolder(CloneDescriptor clone)
    {
        // The ?? operator falls back only on null, so an empty MountedFolder is used as-is. When
        // it is null, the folder is a fixed root plus CloneName.
        return clone.MountedFolder ?? $@"C:\PelleVik\CloneMountpoints\{clone.CloneName}";
    }

    /// <summary>
    /// Gets the database file paths for attach operations.
    /// </summary>
    private static (string MdfPath, string LdfPath) GetDatabaseFilePaths(
        CloneDescriptor clone,
        string targetMountFolder)
    {
        // The files are named after the source database, while the attach uses DatabaseName. For
        // example, DatabaseName Sales_C1 with SourceDatabaseName Sales attaches Sales.mdf and
        // Sales_log.ldf under the name Sales_C1. A blank SourceDatabaseName falls back to
        // DatabaseName.
        var sourceDbName = string.IsNullOrWhiteSpace(clone.SourceDatabaseName)
            ? clone.DatabaseName
            : clone.SourceDatabaseName;

        // Use resolved local path for SQL file operations (requires local paths)
        var resolvedMountFolder = FENLAVIA.Utilities.LocalUncPathResolver.ResolveToLocalPath(targetMountFolder);

        return (
            Path.Combine(resolvedMountFolder, $"{sourceDbName}.mdf"),
            Path.Combine(resolvedMountFolder, $"{sourceDbName}_log.ldf")
        );
    }

    private static bool IsDatabaseInRecoveryState(string? databaseState)
    {
        // Substring matching, ignoring case, so RECOVERING, RECOVERY_PENDING and RESTORING all
        // match, while ONLINE does not. A null or empty state returns false.
        return !string.IsNullOrEmpty(databaseState) &&
               (databaseState.Contains("RECOVER", StringComparison.OrdinalIgnoreCase) ||
                databaseState.Contains("RESTORING", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Detaches before dismounting for the same file-on-volume reason as the mount path. Both steps
    /// run only when needed, and a false result from either throws, which ProcessCloneAsync turns
    /// into an error and possibly a retry.
    /// </summary>
    private async Task EnsureCloneCleanedUpAsync(
        CloneDescriptor clone,
        CloneMountActionResult actionResult)
    {
        _logger.LogInformation(
            "Cleaning up clone {CloneName} (ShouldBeMounted=false)",
            clone.CloneName);

        // Detach database if attached
        if (!string.IsNullOrEmpty(clone.SqlInstance))
        {
            var isAttached = await _sqlDatabaseManager.IsDatabaseAttachedAsync(
                clone.SqlInstance, clone.DatabaseName, clone.Username, clone.Password);

            if (isAttached)
            {
                _logger.LogInformation(
                    "Detaching database {DatabaseName} from {SqlInstance}",
                    clone.DatabaseName, clone.SqlInstance);

                var detached = await _sqlDatabaseManager.DetachAsync(
                    clone.SqlInstance, clone.DatabaseName, clone.Username, clone.Password);
                actionResult.DatabaseDetached = detached;

                if (!detached)
                {
                    throw new InvalidOperationException(
                        $"Failed to detach database {clone.DatabaseName} during cleanup");
                }
            }
        }

        // Dismount VHDX if mounted
        var isMounted = await _vhdxManager.IsMountedAsync(clone.VhdxPath);

        if (isMounted)
        {
            // Get the actual mounted folder for this VHDX
            var mountedFolder = await _vhdxManager.GetMountedFolderAsync(clone.VhdxPath);

            _logger.LogInformation(
                "Dismounting VHDX for clone {CloneName} (mounted folder: {MountedFolder})",
                clone.CloneName, mountedFolder ?? "unknown");

            // Not forced, unlike the reset and remount paths. The folder is looked up only after
            // IsMountedAsync returned true.
            var dismounted = await _vhdxManager.DismountAsync(
                clone.VhdxPath, force: false, originalMountedFolder: mountedFolder);
            if (!dismounted)
            {
                throw new InvalidOperationException(
                    $"Failed to dismount VHDX for clone {clone.CloneName} during cleanup");
            }
        }

        _logger.LogInformation(
            "Clone cleanup completed for {CloneName}",
            clone.CloneName);
    }

    /// <summary>
    /// Classifies by lower-cased text in the top-level message only; the exception type and any
    /// inner exceptions are not examined. For example, "Connection Timeout" matches, and "Access
    /// denied" does not.
    /// </summary>
    private static bool IsTransientError(Exception ex)
    {
        var message = ex.Message.ToLowerInvariant();
        return message.Contains("timeout") ||
               message.Contains("network") ||
               message.Contains("connection") ||
               message.Contains("in use") ||
               message.Contains("locked");
    }
}
