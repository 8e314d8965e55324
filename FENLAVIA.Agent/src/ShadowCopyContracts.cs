using System.ComponentModel.DataAnnotations;
using FENLAVIA.Data.Models;

namespace FENLAVIA.Agent.Services;

/// <summary>
/// Runs one shadow copy job and returns it with its outcome.
/// </summary>
public interface IShadowCopyService
{
    Task<ShadowCopyJob> ExecuteShadowCopyAsync(ShadowCopyJob job, CancellationToken cancellationToken);
}

/// <summary>
/// Body of POST /api/ShadowCopy/request.
/// </summary>
public class CreateShadowCopyJobRequest
{
    public int AgentId { get; set; }

    [Required]
    public string SourceServer { get; set; } = string.Empty;

    [Required]
    public string DatabaseName { get; set; } = string.Empty;

    /// <summary>
    /// One of <see cref="ShadowCopyCredentialTypes"/>.
    /// </summary>
    [Required]
    public string CredentialType { get; set; } = string.Empty;

    public string? SqlUsername { get; set; }
    public string? SqlPassword { get; set; }
    public string? WindowsDomain { get; set; }
    public string? WindowsUsername { get; set; }
    public string? WindowsPassword { get; set; }
    public string? OutputImagePath { get; set; }
    public string? OutputImagePrefix { get; set; }

    [Range(0, int.MaxValue)]
    public int RetentionDays { get; set; }
}

/// <summary>
/// A shadow copy job as the agent reports it, without its credentials.
/// </summary>
public class ShadowCopyJobResponse
{
    public ShadowCopyJobResponse(ShadowCopyJob job)
    {
        Id = job.Id;
        AgentId = job.AgentId;
        SourceServer = job.SourceServer;
        DatabaseName = job.DatabaseName;
        Status = job.Status;
        StartedUtc = job.StartedUtc;
        CompletedUtc = job.CompletedUtc;
        OutputImageFile = job.OutputImageFile;
        ErrorMessage = job.ErrorMessage;
    }

    public int Id { get; }
    public int AgentId { get; }
    public string SourceServer { get; }
    public string DatabaseName { get; }
    public string Status { get; }
    public DateTime? StartedUtc { get; }
    public DateTime? CompletedUtc { get; }
    public string? OutputImageFile { get; }
    public string? ErrorMessage { get; }
}
