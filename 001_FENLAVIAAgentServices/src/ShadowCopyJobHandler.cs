namespace FENLAVIA.Agent.Services;

/// <summary>
/// Runs the "shadow-copy" operation.
/// </summary>
public class ShadowCopyJobHandler
{
    public Task<object?> ExecuteAsync(int operationId, object? parameters) => throw new NotImplementedException("Shadow copy: POST /api/ShadowCopy/request and the shadow-copy operation");
}
