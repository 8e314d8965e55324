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

    public DatabaseRestoreToVhdxResult RestoreDatabaseToVhdx(string backupFilePath, string vhdxPath, string mountFolder, string databaseName,
        Action<int, string>? progressCallback = null, List<string>? sqlScripts = null, List<string>? transactionLogPaths = null,
        Func<string, Task>? preDetachMaskingCallback = null)
        => throw new NotImplementedException("Restore a backup into a VHDX image: restore_database_to_vhdx");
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
