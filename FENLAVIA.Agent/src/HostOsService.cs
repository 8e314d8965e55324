using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace FENLAVIA.Agent.Services
{
    /// <summary>
    /// Service for detecting and managing host operating system information
    /// </summary>
    public class HostOsService : IHostOsService
    {
        private readonly ILogger<HostOsService> _logger;
        private readonly OperatingSystemType _currentOS;
        private readonly PlatformType _detectedPlatform;
        private readonly List<string> _capabilities;

        /// <summary>
        /// Get the detected operating system type
        /// </summary>
        public OperatingSystemType CurrentOS => _currentOS;

        /// <summary>
        /// Check if running on Windows
        /// </summary>
        public bool IsWindows => _currentOS == OperatingSystemType.Windows;

        /// <summary>
        /// Check if running on Linux
        /// </summary>
        public bool IsLinux => _currentOS == OperatingSystemType.Linux;

        /// <summary>
        /// Check if running on macOS
        /// </summary>
        public bool IsMacOS => _currentOS == OperatingSystemType.MacOS;

        /// <summary>
        /// Get the detected platform type with clone capabilities
        /// </summary>
        public PlatformType DetectedPlatform => _detectedPlatform;

        public HostOsService(ILogger<HostOsService> logger)
        {
            _logger = logger;
            // Order matters: DetectPlatform reads _currentOS and BuildCapabilityList reads
            // _detectedPlatform. Detection runs once, here.
            _currentOS = DetectOperatingSystem();
            _detectedPlatform = DetectPlatform();
            _capabilities = BuildCapabilityList();
            
            _logger.LogInformation("Host OS detected: {OS}, Platform: {Platform}, Capabilities: {Capabilities}", 
                _currentOS, _detectedPlatform, string.Join(", ", _capabilities));
        }

        /// <summary>
        /// Check if a specific capability is available on this platform
        /// </summary>
        public bool HasCapability(string capability)
        {
            // Matching ignores case, so "vss" and "VSS" both count.
            var hasCapability = _capabilities.Contains(capability, StringComparer.OrdinalIgnoreCase);
            
            if (!hasCapability)
            {
                _logger.LogDebug("Capability '{Capability}' not available on this platform", capability);
            }
            
            return hasCapability;
        }

        /// <summary>
        /// Get all available capabilities for this platform
        /// </summary>
        public IReadOnlyList<string> GetAvailableCapabilities()
        {
            // Callers get a read-only view that cannot change the list.
            return _capabilities.AsReadOnly();
        }

        /// <summary>
        /// Get the preferred snapshot method for this platform
        /// </summary>
        public SnapshotMethodPreference GetPreferredSnapshotMethod()
        {
            // macOS maps to None because its platform type has no case here.
            return _detectedPlatform switch
            {
                PlatformType.Windows_VSS => SnapshotMethodPreference.VSS,
                PlatformType.Linux_LVM => SnapshotMethodPreference.LVM,
                _ => SnapshotMethodPreference.None
            };
        }

        /// <summary>
        /// Get the preferred image format for this platform
        /// </summary>
        public string GetPreferredImageFormat()
        {
            // Anything other than Windows or Linux gets RAW, which ImageFormatServiceFactory also
            // uses as its fallback.
            return _detectedPlatform switch
            {
                PlatformType.Windows_VSS => "VHDX",
                PlatformType.Linux_LVM => "QCOW2",
                _ => "RAW"
            };
        }

        private OperatingSystemType DetectOperatingSystem()
        {
            if (OperatingSystem.IsWindows())
            {
                _logger.LogDebug("Operating system detected: Windows");
                return OperatingSystemType.Windows;
            }

            if (OperatingSystem.IsLinux())
            {
                _logger.LogDebug("Operating system detected: Linux");
                return OperatingSystemType.Linux;
            }

            if (OperatingSystem.IsMacOS())
            {
                _logger.LogDebug("Operating system detected: macOS");
                return OperatingSystemType.MacOS;
            }

            _logger.LogWarning("Unable to detect operating system");
            return OperatingSystemType.Unknown;
        }

        private PlatformType DetectPlatform()
        {
            return _currentOS switch
            {
                OperatingSystemType.Windows => PlatformType.Windows_VSS,
                OperatingSystemType.Linux => PlatformType.Linux_LVM,
                OperatingSystemType.MacOS => PlatformType.MacOS_Unknown,
                _ => PlatformType.Unsupported
            };
        }

        /// <summary>
        /// MacOS_Unknown matches no case and logs no warning, so macOS gets only the three
        /// universal capabilities.
        /// </summary>
        private List<string> BuildCapabilityList()
        {
            var capabilities = new List<string>();

            // Platform-specific capabilities
            switch (_detectedPlatform)
            {
                case PlatformType.Windows_VSS:
                    capabilities.AddRange(new[] { "VSS", "VHDX", "Windows", "Hyper-V" });
                    break;
                    
                case PlatformType.Linux_LVM:
                    capabilities.AddRange(new[] { "LVM", "QCOW2", "Linux", "KVM" });
                    break;
                    
                case PlatformType.Unsupported:
                    _logger.LogWarning("Platform is unsupported for database cloning operations");
                    break;
            }

            // Universal capabilities (always available)
            capabilities.Add("RAW");           // RAW format always supported
            capabilities.Add("Metadata");      // Metadata management always supported
            capabilities.Add("Verification");  // File verification always supported

            return capabilities;
        }
    }
}
