/*
 * Declares what a service for one disk image format offers: validation, size and metadata reads,
 * integrity checks, conversion to another format and deletion, each cancellable.
 */
namespace FENLAVIA.Agent.Services;

/// <summary>
/// Operations on one disk image format.
/// </summary>
public interface IImageFormatService
{
    string Format { get; }
    string FileExtension { get; }
    Task<bool> ValidateImageAsync(string imagePath, CancellationToken cancellationToken = default);
    /// <summary>
    /// The size is nullable, so an implementation can report that it has no size for an image
    /// without throwing.
    /// </summary>
    Task<long?> GetImageSizeAsync(string imagePath, CancellationToken cancellationToken = default);
    Task<Dictionary<string, string>> GetImageMetadataAsync(string imagePath, CancellationToken cancellationToken = default);
    Task<bool> VerifyImageIntegrityAsync(string imagePath, CancellationToken cancellationToken = default);
    /// <summary>
    /// Conversion receives the service for the target format itself, not just a format name.
    /// </summary>
    Task ConvertImageAsync(string sourcePath, string targetPath, IImageFormatService targetFormat, CancellationToken cancellationToken = default);
    Task DeleteImageAsync(string imagePath, CancellationToken cancellationToken = default);
}
