namespace FENLAVIA.Agent.Services;

/// <summary>
/// Operating system type
/// </summary>
public enum OperatingSystemType
{
    Windows,
    Linux,
    MacOS,
    Unknown
}

/// <summary>
/// Platform type for snapshot operations
/// </summary>
public enum PlatformType
{
    /// <summary>
    /// Underscored names pair each operating system with its snapshot mechanism.
    /// </summary>
    Windows_VSS,
    Linux_LVM,
    MacOS_Unknown,
    Unsupported
}

/// <summary>
/// Snapshot method preference.
/// </summary>
public enum SnapshotMethodPreference
{
    /// <summary>
    /// Explicit values suggest the numbers may be stored or sent; changing them would misread
    /// existing settings.
    /// </summary>
    VSS = 0,
    LVM = 1,
    None = 2
}
