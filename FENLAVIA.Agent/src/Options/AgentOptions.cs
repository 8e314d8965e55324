namespace FENLAVIA.Agent.Options;

/// <summary>
/// This agent's identity and listener, bound from the "Agent" section.
/// </summary>
public class AgentOptions
{
    public const string SectionName = "Agent";

    public string Name { get; set; } = Environment.MachineName;
    public string Hostname { get; set; } = "localhost";
    public int Port { get; set; } = 5055;
    public bool UseHttps { get; set; }
    public bool IsPollingAgent { get; set; }
}
