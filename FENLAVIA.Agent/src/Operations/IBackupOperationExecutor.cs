namespace FENLAVIA.Agent.Services.Operations;

/// <summary>
/// Interface for backup operation executors.
/// </summary>
public interface IBackupOperationExecutor
{
    /// <summary>
    /// Executes a database backup to a folder.
    /// </summary>
    Task<object> ExecuteBackupDatabaseToFolderAsync(int operationId, object parameters);

    /// <summary>
    /// Scans backup files.
    /// </summary>
    Task<object> ExecuteScanBackupFilesAsync(int operationId, object parameters);
}
