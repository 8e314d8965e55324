using System.ComponentModel.DataAnnotations;

namespace FENLAVIA.Data.Models;

/// <summary>
/// An audit entry; UserId is NULL once the user is deleted.
/// </summary>
public class AuditLog
{
    public int Id { get; set; }

    public DateTime TimestampUtc { get; set; }

    public int? UserId { get; set; }

    public User? User { get; set; }

    [MaxLength(200)]
    public string Operation { get; set; } = string.Empty;

    public byte[] RowVersion { get; set; } = Array.Empty<byte>();
}
