using FENLAVIA.Data.Models;
using Microsoft.Extensions.Logging;

namespace FENLAVIA.Agent.Services
{
    /// <summary>
    /// Factory for creating image format services based on snapshot method
    /// </summary>
    public class ImageFormatServiceFactory
    {
        private readonly ILogger<ImageFormatServiceFactory> _logger;
        private readonly Dictionary<string, IImageFormatService> _services;

        public ImageFormatServiceFactory(
            ILogger<ImageFormatServiceFactory> logger,
            VhdxImageService vhdxService,
            QcowImageService qcowService,
            RawImageService rawService)
        {
            _logger = logger;
            // The keys ignore case and use the same strings as
            // HostOsService.GetPreferredImageFormat, so that result can be passed in directly.
            _services = new Dictionary<string, IImageFormatService>(StringComparer.OrdinalIgnoreCase)
            {
                { "VHDX", vhdxService },
                { "QCOW2", qcowService },
                { "RAW", rawService }
            };
        }

        /// <summary>
        /// Gets the appropriate image format service for a snapshot method
        /// </summary>
        public IImageFormatService GetServiceForSnapshotMethod(SnapshotMethod method)
        {
            // Only VSS and LVM map to a format. Any other method throws, rather than falling back
            // to RAW the way GetService does.
            return method switch
            {
                SnapshotMethod.VSS => GetService("VHDX"),
                SnapshotMethod.LVM => GetService("QCOW2"),
                _ => throw new ArgumentException($"Unknown snapshot method: {method}", nameof(method))
            };
        }

        /// <summary>
        /// Gets an image format service by format name
        /// </summary>
        public IImageFormatService GetService(string formatName)
        {
            if (_services.TryGetValue(formatName, out var service))
            {
                _logger.LogDebug("Retrieved image format service for format: {Format}", formatName);
                return service;
            }

            // An unknown name never throws. It logs a warning and returns the RAW service, so
            // callers can't detect the substitution; use IsSupportedFormat to check first.
            _logger.LogWarning("Unknown image format requested: {Format}. Falling back to RAW format.", formatName);
            return _services["RAW"]; // Fallback to RAW
        }

        /// <summary>
        /// Gets all available image format services
        /// </summary>
        public IReadOnlyDictionary<string, IImageFormatService> GetAllServices()
        {
            return _services.AsReadOnly();
        }

        /// <summary>
        /// Checks if a format is supported
        /// </summary>
        public bool IsSupportedFormat(string formatName)
        {
            return _services.ContainsKey(formatName);
        }
    }
}
