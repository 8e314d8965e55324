namespace FENLAVIA.Agent.Services.LiveImport.Safety;

/// <summary>
/// Validate reports an unsafe string without throwing; EnsureSafe throws instead, so only strings
/// that pass it may be executed.
/// </summary>
public interface ILiveImportSafetyGuard
{
    /// <summary>
    /// Throws if <paramref name="tsql"/> is unsafe (defence in depth). Success
    /// subsequently means the string may be executed. Non-exception callers can use
    /// <see cref="Validate"/> to get the structured result instead.
    /// </summary>
    void EnsureSafe(string tsql);

    /// <summary>
    /// Returns a structured safety result. Never throws for a normal unsafe result.
    /// </summary>
    LiveImportSafetyValidationResult Validate(string tsql);
}
