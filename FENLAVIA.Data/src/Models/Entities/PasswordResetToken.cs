using System.ComponentModel.DataAnnotations;

namespace FENLAVIA.Data.Models;

/// <summary>
/// A password reset token, stored as a hash; UsedAtUtc is NULL while outstanding.
/// </summary>
public class PasswordResetToken
{
    public int Id { get; set; }

    public int UserId { get; set; }

    public User? User { get; set; }

    [MaxLength(128)]
    public string TokenHash { get; set; } = string.Empty;

    public DateTime? UsedAtUtc { get; set; }
}
