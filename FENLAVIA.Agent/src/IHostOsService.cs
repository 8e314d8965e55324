namespace FENLAVIA.Agent.Services;

/// <summary>
/// The host's operating system, platform and snapshot capabilities.
/// </summary>
public interface IHostOsService
{
    OperatingSystemType CurrentOS { get; }
    bool IsWindows { get; }
    bool IsLinux { get; }
    bool IsMacOS { get; }
    PlatformType DetectedPlatform { get; }
    bool HasCapability(string capability);
    IReadOnlyList<string> GetAvailableCapabilities();
    SnapshotMethodPreference GetPreferredSnapshotMethod();
    string GetPreferredImageFormat();
}
