/*
 * Recognizes, inspects, copies and deletes VHD and VHDX disk image files on the local file system
 * behind the IImageFormatService interface. Validation checks that the file exists, is at least
 * 512 bytes and starts with a known signature, and integrity verification reuses that same check.
 * Metadata combines file-system facts with a virtual size parsed from the file's own headers, and
 * leaves the size out when parsing fails. Most public methods catch exceptions, log them and
 * return false, null or a partial result. Deletion rethrows after logging, and conversion to any
 * other format always throws.
 */
using System.Buffers.Binary;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace FENLAVIA.Agent.Services
{
    /// <summary>
    /// Service for VHDX image format operations
    /// </summary>
    public class VhdxImageService : IImageFormatService
    {
        private readonly ILogger<VhdxImageService> _logger;

        /// <summary>
        /// Identifies the metadata region among the region-table entries; ReadVhdxVirtualSizeAsync
        /// compares it with Guids built from 16 on-disk bytes.
        /// </summary>
        private static readonly Guid VhdxMetadataRegion = new("8B7CA206-4790-4B9A-B8FE-575F050F886E");
        /// <summary>
        /// Identifies the virtual-disk-size item among the entries of the metadata table that the
        /// region above points to.
        /// </summary>
        private static readonly Guid VhdxVirtualDiskSize = new("2FA54224-CD1B-4876-B211-5DBED83BF4B8");

        /// <summary>
        /// ConvertImageAsync compares a target service's Format with this value to choose between a
        /// plain copy and an unsupported conversion.
        /// </summary>
        public string Format => "VHDX";
        public string FileExtension => ".vhdx";

        public VhdxImageService(ILogger<VhdxImageService> logger)
        {
            _logger = logger;
        }

        public async Task<bool> ValidateImageAsync(string imagePath, CancellationToken cancellationToken = default)
        {
            try
            {
                if (!File.Exists(imagePath))
                {
                    _logger.LogWarning("VHDX file does not exist: {ImagePath}", imagePath);
                    return false;
                }

                var fileInfo = new FileInfo(imagePath);
                // Files under 512 bytes are rejected before any signature is read.
                if (fileInfo.Length < 512)
                {
                    _logger.LogWarning("VHDX file is too small to be valid: {ImagePath} ({Size} bytes)", 
                        imagePath, fileInfo.Length);
                    return false;
                }

                // Basic validation - check VHDX signature
                return await VerifyVhdxSignatureAsync(imagePath, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error validating VHDX image: {ImagePath}", imagePath);
                return false;
            }
        }

        public async Task<long?> GetImageSizeAsync(string imagePath, CancellationToken cancellationToken = default)
        {
            try
            {
                if (!File.Exists(imagePath))
                {
                    return null;
                }

                var fileInfo = new FileInfo(imagePath);
                // This is the size on disk, not the guest-visible disk size, which
                // GetImageMetadataAsync reports separately as VirtualSize.
                return await Task.FromResult(fileInfo.Length);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting VHDX image size: {ImagePath}", imagePath);
                return null;
            }
        }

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
                
                // Basic file metadata
                metadata["Format"] = Format;
                metadata["FilePath"] = imagePath;
                metadata["FileSize"] = fileInfo.Length.ToString();
                metadata["Created"] = fileInfo.CreationTimeUtc.ToString("O");
                metadata["Modified"] = fileInfo.LastWriteTimeUtc.ToString("O");

                // Try to read VHDX-specific metadata if available
                var virtualSize = await ReadVhdxVirtualSizeAsync(imagePath, cancellationToken);
                // A null size means the headers could not be parsed; the key is then omitted
                // rather than written empty.
                if (virtualSize.HasValue)
                {
                    metadata["VirtualSize"] = virtualSize.Value.ToString();
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged as a warning, so callers receive whatever keys were
                // filled in before the exception.
                _logger.LogWarning(ex, "Error reading VHDX metadata: {ImagePath}", imagePath);
            }

            return metadata;
        }

        /// <summary>
        /// Passes exactly when ValidateImageAsync passes; only the first 8 bytes of content are
        /// read, so damage further into the file is not detected.
        /// </summary>
        public async Task<bool> VerifyImageIntegrityAsync(string imagePath, CancellationToken cancellationToken = default)
        {
            try
            {
                // Basic validation first
                var isValid = await ValidateImageAsync(imagePath, cancellationToken);
                if (!isValid)
                {
                    return false;
                }

                var fileInfo = new FileInfo(imagePath);
                if (fileInfo.Length < 512)
                {
                    return false;
                }

                _logger.LogInformation("VHDX integrity check passed: {ImagePath}", imagePath);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "VHDX integrity verification failed: {ImagePath}", imagePath);
                return false;
            }
        }

        public async Task ConvertImageAsync(string sourcePath, string targetPath, IImageFormatService targetFormat, CancellationToken cancellationToken = default)
        {
            if (targetFormat.Format == this.Format)
            {
                // Same format, just copy
                _logger.LogInformation("Source and target formats are both VHDX, performing copy instead of conversion");
                // The token only stops the copy from starting; once File.Copy runs it completes,
                // and an existing target file is replaced.
                await Task.Run(() => File.Copy(sourcePath, targetPath, overwrite: true), cancellationToken);
                return;
            }

            _logger.LogInformation("Converting VHDX image from {Source} to {TargetFormat} at {Target}", 
                sourcePath, targetFormat.Format, targetPath);
            
            // Every other target format ends here, and the exception is not caught, so callers
            // receive it directly.
            throw new NotSupportedException($"VHDX to {targetFormat.Format} conversion is not yet implemented");
        }

        public async Task DeleteImageAsync(string imagePath, CancellationToken cancellationToken = default)
        {
            try
            {
                if (!File.Exists(imagePath))
                {
                    // A missing file is treated as already deleted and does not throw.
                    _logger.LogWarning("VHDX file not found for deletion: {ImagePath}", imagePath);
                    return;
                }

                await Task.Run(() => File.Delete(imagePath), cancellationToken);
                _logger.LogInformation("VHDX image deleted: {ImagePath}", imagePath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting VHDX image: {ImagePath}", imagePath);
                // Unlike the other public methods, a failed deletion is rethrown after logging.
                throw;
            }
        }

        private async Task<bool> VerifyVhdxSignatureAsync(string imagePath, CancellationToken cancellationToken)
        {
            try
            {
                await using var file = File.OpenRead(imagePath);
                var buffer = new byte[8];
                // A single ReadAsync may return fewer than 8 bytes even for a longer file, and
                // that case is reported as not matching.
                var bytesRead = await file.ReadAsync(buffer, 0, 8, cancellationToken);
                
                if (bytesRead < 8)
                {
                    return false;
                }

                // Trailing NUL bytes are trimmed before comparing; "conectix" marks a VHD footer
                // copy and a "vhdx" prefix a VHDX file identifier, so both formats pass.
                var signature = Encoding.ASCII.GetString(buffer).TrimEnd('\0');
                return signature == "conectix" || signature.StartsWith("vhdx");
            }
            catch
            {
                return false;
            }
        }

        private async Task<long?> ReadVhdxVirtualSizeAsync(string imagePath, CancellationToken cancellationToken)
        {
            try
            {
                await using var file = File.OpenRead(imagePath);
                var buffer = new byte[512];
                // Only the VHD branch needs all 512 bytes; for a VHDX just the first 8 are checked
                // before the region table is read.
                var bytesRead = await file.ReadAsync(buffer, 0, 512, cancellationToken);
                
                if (bytesRead < 512)
                {
                    return null;
                }

                if (Encoding.ASCII.GetString(buffer, 0, 8) == "conectix")
                {
                    // A VHD begins with a copy of its footer, whose current size (bytes 48-55) is
                    // the virtual size as a big-endian value
                    var sizeBytes = new byte[8];
                    Array.Copy(buffer, 48, sizeBytes, 0, 8);
                    
                    // Example: bytes 00 00 00 01 00 00 00 00 at offsets 48-55 become 0x100000000,
                    // that is 4 GiB, after reversal on a little-endian host.
                    if (BitConverter.IsLittleEndian)
                    {
                        Array.Reverse(sizeBytes);
                    }
                    
                    return BitConverter.ToInt64(sizeBytes, 0);
                }
                
                // A VHDX keeps the virtual size as the little-endian VirtualDiskSize item of its
                // metadata region, which the region table at 192 KiB locates. A short read throws
                // and yields null.
                var table = new byte[64 * 1024];
                // The region table header holds a 32-bit entry count at offset 8. Entries start at
                // offset 16 and are 32 bytes each, with the GUID first and the region's file
                // offset at entry+16.
                file.Position = 192 * 1024;
                await file.ReadExactlyAsync(table, cancellationToken);
                // Example: a count of 2 visits entries at offsets 16 and 48 and stops at 80.
                for (var entry = 16; entry < 16 + BinaryPrimitives.ReadInt32LittleEndian(table.AsSpan(8, 4)) * 32; entry += 32)
                {
                    if (new Guid(table.AsSpan(entry, 16)) == VhdxMetadataRegion)
                    {
                        var region = BinaryPrimitives.ReadInt64LittleEndian(table.AsSpan(entry + 16, 8));
                        file.Position = region;
                        // The same 64 KiB buffer now holds the start of the metadata region. Its
                        // header keeps a 16-bit item count at offset 10, and its items start at
                        // offset 32, 32 bytes each.
                        await file.ReadExactlyAsync(table, cancellationToken);
                        // Example: a count of 5 checks items at offsets 32, 64, 96, 128 and 160.
                        for (var item = 32; item < 32 + BinaryPrimitives.ReadUInt16LittleEndian(table.AsSpan(10, 2)) * 32; item += 32)
                        {
                            if (new Guid(table.AsSpan(item, 16)) == VhdxVirtualDiskSize)
                            {
                                // The item's 32-bit offset at item+16 is relative to the region
                                // start, so it is added to the region's file offset.
                                file.Position = region + BinaryPrimitives.ReadUInt32LittleEndian(table.AsSpan(item + 16, 4));
                                // The 512-byte buffer is reused as scratch space for the 8-byte
                                // little-endian size.
                                await file.ReadExactlyAsync(buffer, 0, 8, cancellationToken);
                                return BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(0, 8));
                            }
                        }
                    }
                }
                
                // Reached when the region table lists no metadata region or the metadata table
                // lists no size item.
                return null;
            }
            catch
            {
                // An I/O error, a short read, or a count or offset that reaches outside the
                // buffers or the file ends here as null, which GetImageMetadataAsync treats as no
                // virtual size.
                return null;
            }
        }
    }
}
