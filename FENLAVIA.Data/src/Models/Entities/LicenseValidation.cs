namespace FENLAVIA.Data.Models;

/// <summary>
/// One validation of a licence.
/// </summary>
public class LicenseValidation
{
    public int Id { get; set; }

    public int LicenseId { get; set; }

    public License? License { get; set; }

    public DateTime ValidatedAtUtc { get; set; }
}
