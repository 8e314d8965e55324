using Microsoft.Extensions.Logging;

namespace FENLAVIA.Utilities;

/// <summary>
/// Creates, mounts and dismounts virtual disk images.
/// </summary>
public class VirtualDiskUtils
{
    private const string Pending = "Virtual disks and clones: VirtualDiskUtils, VhdxManager, the vdisk and clone operations and the clone controller work";
    private readonly ILogger<VirtualDiskUtils> _logger;

    /// <summary>
    /// The programs this class runs on the current platform.
    /// </summary>
    public static IReadOnlyList<string> ExternalTools { get; } = OperatingSystem.IsWindows()
        ? new[] { "powershell.exe" }
        : new[] { "qemu-img", "qemu-nbd", "nbdfuse", "losetup", "mount", "umount", "sfdisk", "mkfs.ntfs" };

    public VirtualDiskUtils(ILogger<VirtualDiskUtils> logger)
    {
        _logger = logger;
    }

    public bool IsMountedCrossPlatform(string vhdxPath) => throw new NotImplementedException(Pending);

    public void MountVirtualDiskCrossPlatform(string vhdxPath, string mountPath) => throw new NotImplementedException(Pending);

    public void MountVirtualDiskToFolder(string vhdxPath, string mountPath, string? volumeLabel = null) => throw new NotImplementedException(Pending);

    public void DismountVirtualDiskCrossPlatform(string vhdxPath, string? mountFolder) => throw new NotImplementedException(Pending);

    public void DismountVirtualDisk(string vhdxPath, string? mountFolder = null) => throw new NotImplementedException(Pending);

    public string? GetMountFolderCrossPlatform(string vhdxPath) => throw new NotImplementedException(Pending);

    public long GetAvailableDiskSpace(string path) => throw new NotImplementedException(Pending);

    public void CreateDifferencingVhdx(string parentVhdxPath, string childVhdxPath) => throw new NotImplementedException(Pending);

    public bool IsVirtualDiskMounted(string vhdxPath) => throw new NotImplementedException(Pending);
}
