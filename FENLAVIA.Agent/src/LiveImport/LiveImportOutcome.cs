using FENLAVIA.Agent.Services.LiveImport.Audit;

namespace FENLAVIA.Agent.Services.LiveImport;

/// <summary>
/// Result of a single import attempt (success, retry-exhausted, or
/// non-retryable failure). The audit entry is populated on every
/// outcome — successful or failed — so the operator can postmortem
/// from the job record alone.
/// </summary>
public sealed record LiveImportOutcome(
    bool Success,
    long BytesTransferred,
    int RetriesConsumed,
    string? ErrorMessage,
    LiveImportAuditEntry Audit);
