/*
 * Immutable record of the inputs for importing a live database: how to connect and sign in to the
 * source, how the backup travels and compresses, and how often to retry.
 */
using FENLAVIA.Agent.Services.LiveImport.Probe;
using FENLAVIA.Agent.Services.LiveImport.TSql;

namespace FENLAVIA.Agent.Services.LiveImport;

public sealed record LiveImportRequest(
    string Server,
    int Port,
    string DatabaseName,
    LiveSourceAuthMode AuthMode,
    string? Username,
    string? Password,
    BackupTransport Transport,
    bool ManualBackupMode,
    bool UseZstdCompression,
    int MaxRetries,
    bool SaveConnectionProfile,
    long? EstimatedSourceSizeBytes,
    string? ImportId);
