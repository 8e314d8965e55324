using System.ComponentModel.DataAnnotations;

namespace FENLAVIA.Data.Models;

/// <summary>
/// Permanent record of a clone, kept after the clone is deleted.
/// </summary>
public class DatabaseCloneHistory
{
    public int Id { get; set; }

    [MaxLength(128)]
    public string CloneDatabaseName { get; set; } = string.Empty;

    public DateTime CompletedAtUtc { get; set; }

    public int? SourceImportedDatabaseId { get; set; }

    public ImportedDatabase? SourceImportedDatabase { get; set; }

    public int? SqlScriptSetId { get; set; }

    public SqlScriptSet? SqlScriptSet { get; set; }
}
