using System.Net;

namespace FENLAVIA.Agent.Services;

/// <summary>
/// Enrollment, check-in and the clone-audit request to the management server.
/// </summary>
public interface IAgentCheckInService
{
    Task<bool> EnrollIfNeededAsync(CancellationToken cancellationToken = default);
    Task<int?> CheckInWithServerAsync(CancellationToken cancellationToken = default);
    Task<bool> RequestCloneAuditAsync(int agentId);
}

/// <summary>
/// Holds the agent's API key: ApiAuth:ApiKey until enrollment sets a new one.
/// </summary>
public interface IAgentApiKeyProvider
{
    string? ApiKey { get; }
    void Set(string apiKey);
}

/// <summary>
/// Remembers whether the management server refuses the agent for want of a licence.
/// </summary>
public interface IServerLicenseMonitor
{
    bool IsServerUnlicensed { get; }
    TimeSpan UnlicensedRetryInterval { get; }
    void ReportUnlicensedResponse(string context);
    void ReportServerOk();
}
