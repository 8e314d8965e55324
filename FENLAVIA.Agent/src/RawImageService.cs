namespace FENLAVIA.Agent.Services
{
    /// <summary>
    /// Service for RAW image format operations. A raw image is the disk's bytes as they are, so its
    /// only marks are a size of whole 512-byte sectors.
    /// </summary>
    public class RawImageService : IImageFormatService
    {
        private const int SectorSize = 512;
        private readonly ILogger<RawImageService> _logger;

        public string Format => "RAW";
        public string FileExtension => ".img";

        public RawImageService(ILogger<RawImageService> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Reports false, without throwing, for a missing or empty file or one that is not a whole
        /// number of sectors.
        /// </summary>
        public Task<bool> ValidateImageAsync(string imagePath, CancellationToken cancellationToken = default)
        {
            try
            {
                if (!File.Exists(imagePath))
                {
                    _logger.LogWarning("RAW image does not exist: {ImagePath}", imagePath);
                    return Task.FromResult(false);
                }

                var length = new FileInfo(imagePath).Length;
                if (length == 0 || length % SectorSize != 0)
                {
                    _logger.LogWarning("RAW image is not a whole number of sectors: {ImagePath} ({Size} bytes)", imagePath, length);
                    return Task.FromResult(false);
                }

                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error validating RAW image: {ImagePath}", imagePath);
                return Task.FromResult(false);
            }
        }

        public Task<long?> GetImageSizeAsync(string imagePath, CancellationToken cancellationToken = default)
        {
            try
            {
                return Task.FromResult<long?>(File.Exists(imagePath) ? new FileInfo(imagePath).Length : null);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting RAW image size: {ImagePath}", imagePath);
                return Task.FromResult<long?>(null);
            }
        }

        public Task<Dictionary<string, string>> GetImageMetadataAsync(string imagePath, CancellationToken cancellationToken = default)
        {
            var metadata = new Dictionary<string, string>();

            try
            {
                if (File.Exists(imagePath))
                {
                    var fileInfo = new FileInfo(imagePath);
                    metadata["Format"] = Format;
                    metadata["FilePath"] = imagePath;
                    metadata["FileSize"] = fileInfo.Length.ToString();
                    metadata["Created"] = fileInfo.CreationTimeUtc.ToString("O");
                    metadata["Modified"] = fileInfo.LastWriteTimeUtc.ToString("O");
                    // A raw image's virtual size is its length.
                    metadata["VirtualSize"] = fileInfo.Length.ToString();
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error reading RAW metadata: {ImagePath}", imagePath);
            }

            return Task.FromResult(metadata);
        }

        public async Task<bool> VerifyImageIntegrityAsync(string imagePath, CancellationToken cancellationToken = default)
        {
            var isValid = await ValidateImageAsync(imagePath, cancellationToken);
            if (isValid)
            {
                _logger.LogInformation("RAW integrity check passed: {ImagePath}", imagePath);
            }
            return isValid;
        }

        public async Task ConvertImageAsync(string sourcePath, string targetPath, IImageFormatService targetFormat, CancellationToken cancellationToken = default)
        {
            if (targetFormat.Format == this.Format)
            {
                _logger.LogInformation("Source and target formats are both RAW, performing copy instead of conversion");
                await Task.Run(() => File.Copy(sourcePath, targetPath, overwrite: true), cancellationToken);
                return;
            }

            _logger.LogInformation("Converting RAW image from {Source} to {TargetFormat} at {Target}",
                sourcePath, targetFormat.Format, targetPath);

            throw new NotSupportedException($"RAW to {targetFormat.Format} conversion is not yet implemented");
        }

        public async Task DeleteImageAsync(string imagePath, CancellationToken cancellationToken = default)
        {
            try
            {
                if (!File.Exists(imagePath))
                {
                    _logger.LogWarning("RAW image not found for deletion: {ImagePath}", imagePath);
                    return;
                }

                await Task.Run(() => File.Delete(imagePath), cancellationToken);
                _logger.LogInformation("RAW image deleted: {ImagePath}", imagePath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting RAW image: {ImagePath}", imagePath);
                throw;
            }
        }
    }
}
