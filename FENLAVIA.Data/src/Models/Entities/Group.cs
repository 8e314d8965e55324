using System.ComponentModel.DataAnnotations;

namespace FENLAVIA.Data.Models;

/// <summary>
/// A group of users that is granted system functions.
/// </summary>
public class Group
{
    public int Id { get; set; }

    [MaxLength(200)]
    public string Name { get; set; } = string.Empty;

    public ICollection<UserGroup> UserGroups { get; set; } = new List<UserGroup>();

    public ICollection<GroupFunction> GroupFunctions { get; set; } = new List<GroupFunction>();

    public byte[] RowVersion { get; set; } = Array.Empty<byte>();
}
