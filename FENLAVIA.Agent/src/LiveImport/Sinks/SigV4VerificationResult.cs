namespace FENLAVIA.Agent.Services.LiveImport.Sinks;

/// <summary>
/// Outcome of <see cref="SigV4Verifier.Verify"/>: passed, or failed with the reason.
/// </summary>
internal sealed class SigV4VerificationResult
{
    private SigV4VerificationResult(bool isValid, string? failureReason)
    {
        IsValid = isValid;
        FailureReason = failureReason;
    }

    public bool IsValid { get; }

    public string? FailureReason { get; }

    public static SigV4VerificationResult Pass() => new(true, null);

    public static SigV4VerificationResult Fail(string reason) => new(false, reason);
}
