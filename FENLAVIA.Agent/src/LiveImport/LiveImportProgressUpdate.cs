namespace FENLAVIA.Agent.Services.LiveImport;

/// <summary>
/// One unit of forward motion the live importer reports back through
/// the supervisor's progress callback, with the bandwidth + ETA numbers;
/// the operation executor maps it onto <see cref="Models.OperationProgress"/>.
/// </summary>
public sealed record LiveImportProgressUpdate(
    string? Status,
    int PercentComplete,
    double? CurrentMbps,
    TimeSpan? Eta,
    string? ManualBackupTsql = null);
