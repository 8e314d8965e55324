using FENLAVIA.Agent.Models;

namespace FENLAVIA.Agent.Services;

/// <summary>
/// Queues operations and answers their state.
/// </summary>
public interface IAgentOperationService
{
    Task<int> StartOperationAsync(string name, object? parameters = null);
    Task CompleteOperationAsync(int operationId, object? result = null);
    Task FailOperationAsync(int operationId, string errorMessage, string? errorDetails = null);
    Task<int> StartBackgroundOperationAsync(string operationName, object? parameters = null);
    Operation? GetOperation(int operationId);
    List<Operation> GetAllOperations();
}

/// <summary>
/// What an executor uses to report a running operation's progress.
/// </summary>
public interface IAgentOperationProgressReporter
{
    Task UpdateOperationProgressAsync(int operationId, OperationProgress progress);
}
