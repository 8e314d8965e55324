using System;

namespace FENLAVIA.Agent.Services.LiveImport.Audit;

/// <summary>
/// One row in <c>live_import_audit</c>.
///
/// Every field maps onto the same-named column.
/// </summary>
public sealed record LiveImportAuditEntry(
    string ImportId,
    DateTime StartedUtc,
    DateTime? CompletedUtc,
    string OutcomeStatus,
    string SourceServer,
    int SourcePort,
    string SourceDatabaseName,
    string SourceVersion,
    int? SourceMajorVersion,
    string SourceEdition,
    string SourceHostPlatform,
    string Transport,
    string? SinkEndpointHostPort,
    string? SinkResourceName,
    string? LeafCertSha256,
    string BackupInitiatedBy,
    int RetriesAllocated,
    int RetriesConsumed,
    long? BytesTransferred,
    string ImportedByUser);
