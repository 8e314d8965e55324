namespace FENLAVIA.Agent.Models;

/// <summary>
/// One job kept in memory by AgentOperationService and returned by the operations endpoints.
/// Status is "queued", "in progress", "succeeded" or "failed".
/// </summary>
public class Operation
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public DateTime StartedUtc { get; set; }
    public DateTime? CompletedUtc { get; set; }
    public object? Parameters { get; set; }
    public object? Result { get; set; }
    public string? ErrorMessage { get; set; }
    public string? ErrorDetails { get; set; }
    public OperationProgress? Progress { get; set; }
}
