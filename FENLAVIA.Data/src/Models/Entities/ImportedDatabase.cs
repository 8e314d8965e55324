/*
 * A database imported as an offline VHDX image file, with its database name, an optional backup
 * environment, and the source type, version, edition and extra properties kept as strings.
 */
using System.ComponentModel.DataAnnotations;

namespace FENLAVIA.Data.Models;

/// <summary>
/// A database imported as an offline VHDX image.
/// </summary>
public class ImportedDatabase
{
    public int Id { get; set; }

    [MaxLength(450)]
    public string VhdxImagePath { get; set; } = string.Empty;

    [MaxLength(128)]
    public string DatabaseName { get; set; } = string.Empty;

    public int? BackupEnvironmentId { get; set; }

    public BackupEnvironment? BackupEnvironment { get; set; }

    public string? SourceDatabaseType { get; set; }

    public string? SourceDatabaseVersion { get; set; }

    public string? SourceDatabaseEdition { get; set; }

    /// <summary>
    /// Free-form text; this type does not fix its format.
    /// </summary>
    public string? SourceProperties { get; set; }

    public byte[] RowVersion { get; set; } = Array.Empty<byte>();
}
