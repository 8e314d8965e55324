/*
 * Recognises QCOW2 disk images by reading the first 104 bytes, and reports their size and
 * metadata. ValidateImageAsync and GetImageMetadataAsync share ReadHeaderAsync and compare its
 * start with the magic. VerifyImageIntegrityAsync only calls ValidateImageAsync. Conversion copies
 * the file when the target format is also QCOW2 and otherwise throws. Most methods log errors and
 * return false, null or a partial result; DeleteImageAsync rethrows.
 */
using System.Buffers.Binary;

namespace FENLAVIA.Agent.Services
{
    /// <summary>
    /// Service for QCOW2 image format operations
    /// </summary>
    public class QcowImageService : IImageFormatService
    {
        /// <summary>
        /// Every QCOW image starts with "QFI" followed by 0xFB.
        /// </summary>
        private static readonly byte[] QcowMagic = { (byte)'Q', (byte)'F', (byte)'I', 0xFB };
        private readonly ILogger<QcowImageService> _logger;

        public string Format => "QCOW2";
        public string FileExtension => ".qcow2";

        public QcowImageService(ILogger<QcowImageService> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Reports false, without throwing, for a missing file, a file shorter than the 104-byte
        /// version 2 header, or a file without the QCOW magic and version 2 or 3.
        /// </summary>
        public async Task<bool> ValidateImageAsync(string imagePath, CancellationToken cancellationToken = default)
        {
            try
            {
                if (!File.Exists(imagePath))
                {
                    _logger.LogWarning("QCOW2 file does not exist: {ImagePath}", imagePath);
                    return false;
                }

                var header = await ReadHeaderAsync(imagePath, cancellationToken);
                // A null header means the file is shorter than 104 bytes. It gets the same warning
                // as a wrong magic.
                if (header == null || !header.AsSpan(0, 4).SequenceEqual(QcowMagic))
                {
                    _logger.LogWarning("QCOW2 file has no valid header: {ImagePath}", imagePath);
                    return false;
                }

                // The version is big-endian, so bytes 00 00 00 03 read as 3. Other versions return
                // false without a warning.
                var version = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(4, 4));
                return version is 2 or 3;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error validating QCOW2 image: {ImagePath}", imagePath);
                return false;
            }
        }

        /// <summary>
        /// Returns the size of the file on disk, not the virtual disk size, and null when the file
        /// is missing. The work is synchronous and wrapped in a finished task.
        /// </summary>
        public Task<long?> GetImageSizeAsync(string imagePath, CancellationToken cancellationToken = default)
        {
            try
            {
                return Task.FromResult<long?>(File.Exists(imagePath) ? new FileInfo(imagePath).Length : null);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting QCOW2 image size: {ImagePath}", imagePath);
                return Task.FromResult<long?>(null);
            }
        }

        /// <summary>
        /// Returns an empty dictionary for a missing file. After an exception it keeps the entries
        /// it set before the failure.
        /// </summary>
        public async Task<Dictionary<string, string>> GetImageMetadataAsync(string imagePath, CancellationToken cancellationToken = default)
        {
            var metadata = new Dictionary<string, string>();

            try
            {
                if (!File.Exists(imagePath))
                {
                    return metadata;
                }

                var fileInfo = new FileInfo(imagePath);
                metadata["Format"] = Format;
                metadata["FilePath"] = imagePath;
                metadata["FileSize"] = fileInfo.Length.ToString();
                metadata["Created"] = fileInfo.CreationTimeUtc.ToString("O");
                metadata["Modified"] = fileInfo.LastWriteTimeUtc.ToString("O");

                // The header holds the version at offset 4 and the virtual disk size at offset 24,
                // both big-endian.
                var header = await ReadHeaderAsync(imagePath, cancellationToken);
                if (header != null && header.AsSpan(0, 4).SequenceEqual(QcowMagic))
                {
                    metadata["Version"] = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(4, 4)).ToString();
                    // The version is not checked here. Bytes 00 00 00 02 80 00 00 00 give
                    // 10737418240, a 10 GiB virtual disk.
                    metadata["VirtualSize"] = BinaryPrimitives.ReadUInt64BigEndian(header.AsSpan(24, 8)).ToString();
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error reading QCOW2 metadata: {ImagePath}", imagePath);
            }

            return metadata;
        }

        /// <summary>
        /// A failure is already logged by ValidateImageAsync, except for a wrong version, which
        /// gives false without a log.
        /// </summary>
        public async Task<bool> VerifyImageIntegrityAsync(string imagePath, CancellationToken cancellationToken = default)
        {
            var isValid = await ValidateImageAsync(imagePath, cancellationToken);
            if (isValid)
            {
                _logger.LogInformation("QCOW2 integrity check passed: {ImagePath}", imagePath);
            }
            return isValid;
        }

        public async Task ConvertImageAsync(string sourcePath, string targetPath, IImageFormatService targetFormat, CancellationToken cancellationToken = default)
        {
            // Formats are compared by their Format strings. For a copy, the token only stops the
            // work before Task.Run starts it.
            if (targetFormat.Format == this.Format)
            {
                _logger.LogInformation("Source and target formats are both QCOW2, performing copy instead of conversion");
                await Task.Run(() => File.Copy(sourcePath, targetPath, overwrite: true), cancellationToken);
                return;
            }

            _logger.LogInformation("Converting QCOW2 image from {Source} to {TargetFormat} at {Target}",
                sourcePath, targetFormat.Format, targetPath);

            // Any other target is logged first and then refused.
            throw new NotSupportedException($"QCOW2 to {targetFormat.Format} conversion is not yet implemented");
        }

        /// <summary>
        /// A missing file only causes a warning. Unlike the other methods, a failed delete is
        /// logged and then rethrown.
        /// </summary>
        public async Task DeleteImageAsync(string imagePath, CancellationToken cancellationToken = default)
        {
            try
            {
                if (!File.Exists(imagePath))
                {
                    _logger.LogWarning("QCOW2 file not found for deletion: {ImagePath}", imagePath);
                    return;
                }

                await Task.Run(() => File.Delete(imagePath), cancellationToken);
                _logger.LogInformation("QCOW2 image deleted: {ImagePath}", imagePath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting QCOW2 image: {ImagePath}", imagePath);
                throw;
            }
        }

        /// <summary>
        /// The first 104 bytes (the version 2 header), or null when the file is shorter.
        /// </summary>
        private static async Task<byte[]?> ReadHeaderAsync(string imagePath, CancellationToken cancellationToken)
        {
            await using var file = File.OpenRead(imagePath);
            var header = new byte[104];
            // With throwOnEndOfStream false, a short file returns fewer bytes instead of throwing.
            // Only the first 104 bytes are ever read.
            var read = await file.ReadAtLeastAsync(header, header.Length, throwOnEndOfStream: false, cancellationToken);
            return read < header.Length ? null : header;
        }
    }
}
