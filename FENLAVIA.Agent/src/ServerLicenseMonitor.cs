namespace FENLAVIA.Agent.Services;

/// <summary>
/// Remembers whether the management server refuses the agent for want of a licence. While it does,
/// enrollment and check-in wait and probe again every <see cref="UnlicensedRetryInterval"/> (one
/// minute) instead of giving up; the licence is the server's and only the server lifts the refusal.
/// </summary>
public class ServerLicenseMonitor : IServerLicenseMonitor
{
    private readonly ILogger<ServerLicenseMonitor> _logger;
    private volatile bool _isServerUnlicensed;

    public ServerLicenseMonitor(ILogger<ServerLicenseMonitor> logger, TimeSpan? unlicensedRetryInterval = null)
    {
        _logger = logger;
        UnlicensedRetryInterval = unlicensedRetryInterval ?? TimeSpan.FromMinutes(1);
    }

    public bool IsServerUnlicensed => _isServerUnlicensed;

    public TimeSpan UnlicensedRetryInterval { get; }

    public void ReportUnlicensedResponse(string context)
    {
        if (!_isServerUnlicensed)
        {
            _logger.LogWarning(
                "The management server refused {Context} because it is not licensed; waiting, probing every {Interval}.",
                context, UnlicensedRetryInterval);
        }

        _isServerUnlicensed = true;
    }

    public void ReportServerOk()
    {
        if (_isServerUnlicensed)
        {
            _logger.LogInformation("The management server answers again; no longer waiting for its licence.");
        }

        _isServerUnlicensed = false;
    }
}
