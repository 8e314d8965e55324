using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace FENLAVIA.Utilities;

/// <summary>
/// Restores a SQL Server backup into a new VHDX image mounted on a folder.
/// </summary>
public class DatabaseRestoreToVhdxManager
{
    private readonly ILogger<DatabaseRestoreToVhdxManager> _logger;
    private readonly VirtualDiskUtils _virtualDiskUtils;
    private readonly DatabaseManagement _databaseManagement;

    public DatabaseRestoreToVhdxManager(ILogger<DatabaseRestoreToVhdxManager> logger, VirtualDiskUtils virtualDiskUtils, DatabaseManagement databaseManagement)
    {
        _logger = logger;
        _virtualDiskUtils = virtualDiskUtils;
        _databaseManagement = databaseManagement;
    }

    /// <summary>
    /// Creates a VHDX sized for the restored database, mounts it on mountFolder, restores the backup
    /// (and the transaction logs) into it, runs the scripts and the masking callback, detaches the
    /// database and dismounts the image. On a failure the image is dismounted and the error returned.
    /// </summary>
    public DatabaseRestoreToVhdxResult RestoreDatabaseToVhdx(string backupFilePath, string vhdxPath, string mountFolder, string databaseName,
        Action<int, string>? progressCallback = null, List<string>? sqlScripts = null, List<string>? transactionLogPaths = null,
        Func<string, Task>? preDetachMaskingCallback = null)
    {
        var mountAttempted = false;
        try
        {
            // A dynamic VHDX only takes the space written, so the image is sized generously: half
            // again the restored files, or ten times a backup whose restored size is unknown
            // (compressed backups), and never under 1 GiB.
            var restoredBytes = _databaseManagement.GetRestoredDatabaseSize(backupFilePath);
            var sizeBytes = Math.Max(1L << 30, restoredBytes > 0 ? restoredBytes * 3 / 2 : new FileInfo(backupFilePath).Length * 10);

            _logger.LogInformation("Creating VHDX {VhdxPath} of {SizeBytes} bytes for database {DatabaseName}", vhdxPath, sizeBytes, databaseName);
            _virtualDiskUtils.CreateVhdx(vhdxPath, sizeBytes);

            _logger.LogInformation("Mounting VHDX {VhdxPath} on {MountFolder}", vhdxPath, mountFolder);
            mountAttempted = true;
            _virtualDiskUtils.MountVirtualDiskToFolder(vhdxPath, mountFolder, databaseName);
            GrantServiceAccountAccess(mountFolder);

            _logger.LogInformation("Restoring database {DatabaseName} from {BackupFilePath} into {MountFolder}", databaseName, backupFilePath, mountFolder);
            _databaseManagement.RestoreDatabaseWithMoveAndLogs(databaseName, backupFilePath, transactionLogPaths ?? new List<string>(),
                mountFolder, mountFolder, progressCallback!);

            foreach (var script in sqlScripts ?? new List<string>())
            {
                _databaseManagement.ExecuteSqlScript(databaseName, script);
            }
            if (preDetachMaskingCallback != null)
            {
                preDetachMaskingCallback(databaseName).GetAwaiter().GetResult();
            }

            _logger.LogInformation("Detaching database {DatabaseName}", databaseName);
            if (!_databaseManagement.DetachFromSQLServer(databaseName))
            {
                throw new InvalidOperationException($"Failed to detach database '{databaseName}'");
            }

            _logger.LogInformation("Dismounting VHDX {VhdxPath}", vhdxPath);
            _virtualDiskUtils.DismountVirtualDisk(vhdxPath, mountFolder);
            mountAttempted = false;

            return new DatabaseRestoreToVhdxResult
            {
                Success = true,
                DatabaseName = databaseName,
                VhdxPath = vhdxPath,
                VhdxSizeBytes = sizeBytes,
                CompletedAt = DateTime.UtcNow
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Restoring database {DatabaseName} to VHDX {VhdxPath} failed", databaseName, vhdxPath);
            if (mountAttempted)
            {
                try
                {
                    _logger.LogInformation("Dismounting VHDX {VhdxPath}", vhdxPath);
                    _virtualDiskUtils.DismountVirtualDisk(vhdxPath, mountFolder);
                }
                catch (Exception dismountEx)
                {
                    _logger.LogWarning(dismountEx, "Could not dismount VHDX {VhdxPath} after the failure", vhdxPath);
                }
            }
            return new DatabaseRestoreToVhdxResult
            {
                Success = false,
                DatabaseName = databaseName,
                VhdxPath = vhdxPath,
                ErrorMessage = ex.Message,
                ErrorDetails = ex.ToString(),
                FailedAt = DateTime.UtcNow
            };
        }
    }

    /// <summary>
    /// Lets the SQL Server service account write to the mounted folder; without a known account the
    /// folder stays as it is and the restore reports any access error.
    /// </summary>
    private void GrantServiceAccountAccess(string folder)
    {
        var account = _databaseManagement.GetSqlServerServiceAccount();
        if (string.IsNullOrWhiteSpace(account))
        {
            _logger.LogWarning("SQL Server service account unknown; {MountFolder} keeps its permissions", folder);
            return;
        }
        var psi = OperatingSystem.IsWindows()
            ? new ProcessStartInfo("icacls", new[] { folder, "/grant", $"{account}:(OI)(CI)F" })
            : new ProcessStartInfo("chown", new[] { account, folder });
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        using var process = Process.Start(psi)!;
        var error = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
        {
            _logger.LogWarning("Could not grant {Account} access to {MountFolder}: {Error}", account, folder, error.Result.Trim());
        }
    }
}

/// <summary>
/// Outcome of <see cref="DatabaseRestoreToVhdxManager.RestoreDatabaseToVhdx"/>.
/// </summary>
public class DatabaseRestoreToVhdxResult
{
    public bool Success { get; set; }
    public string? DatabaseName { get; set; }
    public string? VhdxPath { get; set; }
    public long VhdxSizeBytes { get; set; }
    public DateTime CompletedAt { get; set; }
    public string? ErrorMessage { get; set; }
    public string? ErrorDetails { get; set; }
    public DateTime? FailedAt { get; set; }
}
