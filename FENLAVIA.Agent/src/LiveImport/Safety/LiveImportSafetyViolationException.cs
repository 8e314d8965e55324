namespace FENLAVIA.Agent.Services.LiveImport.Safety;

/// <summary>
/// Thrown by <see cref="ILiveImportSafetyGuard.EnsureSafe"/> for a statement the guard refuses.
/// </summary>
public sealed class LiveImportSafetyViolationException : Exception
{
    public LiveImportSafetyViolationException(string message) : base(message)
    {
    }
}
