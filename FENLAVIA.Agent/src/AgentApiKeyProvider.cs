namespace FENLAVIA.Agent.Services;

/// <summary>
/// Holds the agent's API key: <c>ApiAuth:ApiKey</c> until enrollment sets a new one.
/// </summary>
public class AgentApiKeyProvider : IAgentApiKeyProvider
{
    private readonly IConfiguration _configuration;
    private volatile string? _issuedApiKey;

    public AgentApiKeyProvider(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public string? ApiKey => _issuedApiKey ?? _configuration.GetValue<string>("ApiAuth:ApiKey");

    public void Set(string apiKey)
    {
        _issuedApiKey = apiKey;
    }
}
