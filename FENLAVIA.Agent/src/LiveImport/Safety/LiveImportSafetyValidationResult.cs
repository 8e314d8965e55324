namespace FENLAVIA.Agent.Services.LiveImport.Safety;

/// <summary>
/// Result of validating a resolved live-source file path: whether it is safe, and why.
/// </summary>
public sealed record LiveImportSafetyValidationResult(bool IsSafe, string Reason);
