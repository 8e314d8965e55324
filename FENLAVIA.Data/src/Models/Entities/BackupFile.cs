/*
 * Describes one backup file an agent found, by full path and directory, with its database name,
 * backup type code, optional backup environment and the LSN values from its header.
 */
using System.ComponentModel.DataAnnotations;

namespace FENLAVIA.Data.Models;

/// <summary>
/// A backup file seen by an agent, with its header LSNs.
/// </summary>
public class BackupFile
{
    public int Id { get; set; }

    public int AgentId { get; set; }

    [MaxLength(450)]
    public string FullPath { get; set; } = string.Empty;

    [MaxLength(450)]
    public string DirectoryPath { get; set; } = string.Empty;

    [MaxLength(128)]
    public string? DatabaseName { get; set; }

    /// <summary>
    /// Nullable like every header field here, so a row can exist before or without header values.
    /// </summary>
    public int? BackupTypeCode { get; set; }

    /// <summary>
    /// LSNs are kept as decimal, which holds SQL Server's numeric(25,0) LSN values without loss.
    /// </summary>
    public decimal? FirstLsn { get; set; }

    public decimal? LastLsn { get; set; }

    public decimal? CheckpointLsn { get; set; }

    public decimal? DatabaseBackupLsn { get; set; }

    public decimal? ForkPointLsn { get; set; }

    public int? BackupEnvironmentId { get; set; }

    public BackupEnvironment? BackupEnvironment { get; set; }
}
