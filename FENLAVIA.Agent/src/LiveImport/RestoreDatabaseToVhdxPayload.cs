/*
 * Immutable records describing a restore of a database into a VHDX file, with its folder
 * locations.
 */
namespace FENLAVIA.Agent.Services.LiveImport;

/// <summary>
/// The backup path, scripts, log paths and live source may each be null.
/// </summary>
public sealed record RestoreDatabaseToVhdxPayload(
    string? BackupFilePath,
    string VhdxPath,
    string MountFolder,
    string DatabaseName,
    string ServerName,
    string UserName,
    string Password,
    bool EnableDataMasking,
    string? DataMaskingMode,
    IReadOnlyList<string>? SqlScripts,
    IReadOnlyList<string>? TransactionLogPaths,
    FolderPaths FolderPaths,
    LiveImportRequest? LiveSource);

public sealed record FolderPaths(
    string DatabaseImagesPath,
    string ImageMountpointsPath,
    string ClonedVhdxPath,
    string CloneMountpointsPath);
