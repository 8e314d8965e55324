namespace FENLAVIA.Data.Models;

/// <summary>
/// A user's import filter settings (one row per user).
/// </summary>
public class UserImportFilter
{
    public int Id { get; set; }

    public int UserId { get; set; }

    public User? User { get; set; }
}
