namespace FENLAVIA.Data.Models.CloneMountAudit;

/// <summary>
/// One clone as sent by the server.
/// </summary>
public class CloneDescriptor
{
    public Guid CloneId { get; set; }

    public string CloneName { get; set; } = string.Empty;

    public string? SqlInstance { get; set; }

    public string DatabaseName { get; set; } = string.Empty;

    public string? SourceDatabaseName { get; set; }

    public string Username { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;

    public string VhdxPath { get; set; } = string.Empty;

    /// <summary>
    /// Null when the server sends no mount folder for this clone.
    /// </summary>
    public string? MountedFolder { get; set; }

    public bool ShouldBeMounted { get; set; }
}
