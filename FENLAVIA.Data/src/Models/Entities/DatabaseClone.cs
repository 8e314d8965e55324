/*
 * A clone database on a target instance, optionally made from an imported database and prepared
 * with a SQL script set; source and target database type and version are copied onto the row as
 * plain strings.
 */
using System.ComponentModel.DataAnnotations;

namespace FENLAVIA.Data.Models;

/// <summary>
/// A database clone attached to a target server instance.
/// </summary>
public class DatabaseClone
{
    public int Id { get; set; }

    [MaxLength(128)]
    public string CloneDatabaseName { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, so a clone can be stored with no source import recorded.
    /// </summary>
    public int? SourceImportedDatabaseId { get; set; }

    public ImportedDatabase? SourceImportedDatabase { get; set; }

    /// <summary>
    /// The target instance is required (non-nullable), unlike the source import and script set
    /// links.
    /// </summary>
    public int TargetInstanceId { get; set; }

    public ServerInstance? TargetInstance { get; set; }

    public int? SqlScriptSetId { get; set; }

    public SqlScriptSet? SqlScriptSet { get; set; }

    public string? SourceDatabaseType { get; set; }

    public string? SourceDatabaseVersion { get; set; }

    public string? TargetDatabaseType { get; set; }

    public string? TargetDatabaseVersion { get; set; }

    public byte[] RowVersion { get; set; } = Array.Empty<byte>();
}
