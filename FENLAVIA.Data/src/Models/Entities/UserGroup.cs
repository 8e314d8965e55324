namespace FENLAVIA.Data.Models;

/// <summary>
/// Membership of a user in a group.
/// </summary>
public class UserGroup
{
    public int Id { get; set; }

    public int UserId { get; set; }

    public User? User { get; set; }

    public int GroupId { get; set; }

    public Group? Group { get; set; }

    public byte[] RowVersion { get; set; } = Array.Empty<byte>();
}
