namespace FENLAVIA.Data.Models;

/// <summary>
/// Body of a request to start a named background operation.
/// </summary>
public class ExecuteOperationRequest
{
    public string OperationName { get; set; } = string.Empty;

    public object? Parameters { get; set; }
}
