using System.ComponentModel.DataAnnotations;

namespace FENLAVIA.Data.Models;

/// <summary>
/// An ordered set of SQL scripts; names are unique among active sets.
/// </summary>
public class SqlScriptSet
{
    public int Id { get; set; }

    [MaxLength(200)]
    public string Name { get; set; } = string.Empty;

    public bool IsActive { get; set; }

    public SqlScriptSetScope Scope { get; set; }

    [MaxLength(256)]
    public string? OwnerUserName { get; set; }

    public ICollection<SqlScript> Scripts { get; set; } = new List<SqlScript>();

    public byte[] RowVersion { get; set; } = Array.Empty<byte>();
}
