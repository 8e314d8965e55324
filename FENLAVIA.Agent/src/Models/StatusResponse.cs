namespace FENLAVIA.Agent.Models;

/// <summary>
/// Body of GET /status.
/// </summary>
public class StatusResponse
{
    public DateTime Timestamp { get; set; }
    public bool IsAlive { get; set; }
    public List<Operation> Operations { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
}
