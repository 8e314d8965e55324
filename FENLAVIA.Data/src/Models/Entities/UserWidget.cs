namespace FENLAVIA.Data.Models;

/// <summary>
/// A widget on a user's dashboard.
/// </summary>
public class UserWidget
{
    public int Id { get; set; }

    public int UserId { get; set; }

    public User? User { get; set; }

    public int WidgetId { get; set; }

    public Widget? Widget { get; set; }

    public int DisplayOrder { get; set; }

    public byte[] RowVersion { get; set; } = Array.Empty<byte>();
}
