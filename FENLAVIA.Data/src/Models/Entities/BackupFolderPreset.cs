using System.ComponentModel.DataAnnotations;

namespace FENLAVIA.Data.Models;

/// <summary>
/// A backup folder preset of a system within a backup environment.
/// </summary>
public class BackupFolderPreset
{
    public int Id { get; set; }

    public int BackupEnvironmentId { get; set; }

    public BackupEnvironment? BackupEnvironment { get; set; }

    [MaxLength(128)]
    public string SystemName { get; set; } = string.Empty;

    [MaxLength(450)]
    public string FolderPath { get; set; } = string.Empty;
}
