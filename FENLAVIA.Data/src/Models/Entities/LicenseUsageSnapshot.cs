namespace FENLAVIA.Data.Models;

/// <summary>
/// A point-in-time record of licence usage.
/// </summary>
public class LicenseUsageSnapshot
{
    public int Id { get; set; }

    public int LicenseId { get; set; }

    public DateTime CapturedAtUtc { get; set; }
}
