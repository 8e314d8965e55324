namespace FENLAVIA.Agent.Services.LiveImport;

/// <summary>
/// One unit of forward motion the live importer reports back through
/// the supervisor's progress callback. Wider than the shipping
/// <see cref="Jobs.JobProgress"/> shape because it carries the
/// bandwidth + ETA numbers.
/// </summary>
public sealed record LiveImportProgressUpdate(
    string? Status,
    int PercentComplete,
    double? CurrentMbps,
    TimeSpan? Eta,
    string? ManualBackupTsql = null);
