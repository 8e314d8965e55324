using System.ComponentModel.DataAnnotations;

namespace FENLAVIA.Data.Models;

/// <summary>
/// A database on a server instance.
/// </summary>
public class Database
{
    public int Id { get; set; }

    public int ServerInstanceId { get; set; }

    [MaxLength(128)]
    public string DatabaseName { get; set; } = string.Empty;

    public byte[] RowVersion { get; set; } = Array.Empty<byte>();
}
