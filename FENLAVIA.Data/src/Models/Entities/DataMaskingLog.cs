namespace FENLAVIA.Data.Models;

/// <summary>
/// A log entry of a data masking operation.
/// </summary>
public class DataMaskingLog
{
    public int Id { get; set; }

    public string DatabaseName { get; set; } = string.Empty;

    public string? Message { get; set; }

    public DateTime TimestampUtc { get; set; }
}
