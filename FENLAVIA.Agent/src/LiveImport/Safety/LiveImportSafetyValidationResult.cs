namespace FENLAVIA.Agent.Services.LiveImport.Safety;

/// <summary>
/// Result of validating a T-SQL statement for the live source: whether it is safe, and why.
/// </summary>
public sealed record LiveImportSafetyValidationResult(bool IsSafe, string Reason);
