namespace FENLAVIA.Agent.Models;

/// <summary>
/// Progress of a running operation; each update replaces the previous one whole.
/// </summary>
public class OperationProgress
{
    public double? PercentComplete { get; set; }
    public string? StatusMessage { get; set; }
    public string? CurrentPath { get; set; }
    public int FilesDiscovered { get; set; }
    public int? TotalFilesExpected { get; set; }
    public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
    public double? CurrentMegabytesPerSecond { get; set; }
    public TimeSpan? EstimatedTimeRemaining { get; set; }
    public string? ManualBackupTsql { get; set; }
}
