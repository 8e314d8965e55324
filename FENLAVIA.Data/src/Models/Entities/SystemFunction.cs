using System.ComponentModel.DataAnnotations;

namespace FENLAVIA.Data.Models;

/// <summary>
/// A named system function that groups can be granted.
/// </summary>
public class SystemFunction
{
    public int Id { get; set; }

    [MaxLength(200)]
    public string Name { get; set; } = string.Empty;

    public ICollection<GroupFunction> GroupFunctions { get; set; } = new List<GroupFunction>();

    public byte[] RowVersion { get; set; } = Array.Empty<byte>();
}
