namespace FENLAVIA.Agent.Services;

/// <summary>
/// Once the listener is up, enrolls the agent if needed, checks in with the management server and
/// asks it for a clone audit. Stops the agent when check-in gives up.
/// </summary>
public class AgentCheckInHostedService : BackgroundService
{
    private readonly IAgentCheckInService _checkInService;
    private readonly IHostApplicationLifetime _lifetime;

    /// <summary>
    /// The one check-in service instance carries a key issued at enrollment on to check-in.
    /// </summary>
    public AgentCheckInHostedService(IAgentCheckInService checkInService, IHostApplicationLifetime lifetime)
    {
        _checkInService = checkInService;
        _lifetime = lifetime;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The server answers the clone-audit request by calling this agent, so wait for the listener.
        var started = new TaskCompletionSource();
        using (_lifetime.ApplicationStarted.Register(() => started.TrySetResult()))
        using (stoppingToken.Register(() => started.TrySetCanceled(stoppingToken)))
        {
            await started.Task;
        }

        await _checkInService.EnrollIfNeededAsync(stoppingToken);
        var agentId = await _checkInService.CheckInWithServerAsync(stoppingToken);
        if (agentId is null)
        {
            _lifetime.StopApplication();
            return;
        }

        await _checkInService.RequestCloneAuditAsync(agentId.Value);
    }
}
