namespace FENLAVIA.Data.Models;

/// <summary>
/// A detailed operation log entry (stored only when enabled in Settings).
/// </summary>
public class OperationLog
{
    public int Id { get; set; }

    public DateTime TimestampUtc { get; set; }

    public string OperationName { get; set; } = string.Empty;

    public string? Message { get; set; }
}
