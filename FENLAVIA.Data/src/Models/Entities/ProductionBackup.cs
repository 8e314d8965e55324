namespace FENLAVIA.Data.Models;

/// <summary>
/// A backup taken of a production database.
/// </summary>
public class ProductionBackup
{
    public int Id { get; set; }

    public string DatabaseName { get; set; } = string.Empty;

    public string BackupFilePath { get; set; } = string.Empty;

    public DateTime CreatedAtUtc { get; set; }
}
