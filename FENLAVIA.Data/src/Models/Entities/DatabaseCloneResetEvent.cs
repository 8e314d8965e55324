namespace FENLAVIA.Data.Models;

/// <summary>
/// Records one reset of a database clone.
/// </summary>
public class DatabaseCloneResetEvent
{
    public int Id { get; set; }

    public int DatabaseCloneId { get; set; }

    public DateTime ResetAtUtc { get; set; }
}
