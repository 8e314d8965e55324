namespace FENLAVIA.Utilities;

/// <summary>
/// Mounts, dismounts and inspects virtual disk images.
/// </summary>
public interface IVhdxManager
{
    Task<bool> IsMountedAsync(string vhdxPath);

    Task<bool> MountAsync(string vhdxPath, string? mountPath = null, string? volumeLabel = null);

    Task<bool> DismountAsync(string vhdxPath, bool force = false, string? originalMountedFolder = null);

    Task<string?> GetMountedFolderAsync(string vhdxPath);
}
