namespace FENLAVIA.Agent.Services;

/// <summary>
/// Reports what this host lacks for the agent's work, as warnings shown by /status.
/// </summary>
public interface IAgentCapabilityService
{
    Task<List<string>> GetCapabilityWarningsAsync();
}
