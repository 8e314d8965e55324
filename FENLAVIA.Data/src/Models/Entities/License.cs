/*
 * A licence key with an optional machine fingerprint and expiry date, an IsActive switch, and the
 * collection of its recorded validations.
 */
using System.ComponentModel.DataAnnotations;

namespace FENLAVIA.Data.Models;

/// <summary>
/// A licence key, optionally bound to a machine fingerprint.
/// </summary>
public class License
{
    public int Id { get; set; }

    [MaxLength(256)]
    public string LicenseKey { get; set; } = string.Empty;

    [MaxLength(256)]
    public string? MachineFingerprint { get; set; }

    /// <summary>
    /// Null means no expiry date is stored for the key.
    /// </summary>
    public DateTime? ExpiresAtUtc { get; set; }

    public bool IsActive { get; set; }

    public ICollection<LicenseValidation> LicenseValidations { get; set; } = new List<LicenseValidation>();

    public byte[] RowVersion { get; set; } = Array.Empty<byte>();
}
