namespace FENLAVIA.Agent.Services;

/// <summary>
/// Recognises SQL Server backup files by their header.
/// </summary>
public interface ISqlBackupHeaderValidator
{
    bool IsValidSqlServerBackup(string filePath);
    BackupHeaderInfo? GetBackupHeaderInfo(string filePath);
}
