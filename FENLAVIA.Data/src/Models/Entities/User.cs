using System.ComponentModel.DataAnnotations;

namespace FENLAVIA.Data.Models;

/// <summary>
/// An application user, local or from an external identity provider.
/// </summary>
public class User
{
    public int Id { get; set; }

    [MaxLength(256)]
    public string Username { get; set; } = string.Empty;

    [MaxLength(256)]
    public string? Email { get; set; }

    /// <summary>
    /// External identity provider (e.g. GitHub); NULL for username/password accounts.
    /// </summary>
    [MaxLength(64)]
    public string? ExternalProvider { get; set; }

    [MaxLength(256)]
    public string? ExternalProviderId { get; set; }

    public ICollection<UserGroup> UserGroups { get; set; } = new List<UserGroup>();

    public ICollection<AuditLog> AuditLogs { get; set; } = new List<AuditLog>();

    public byte[] RowVersion { get; set; } = Array.Empty<byte>();
}
