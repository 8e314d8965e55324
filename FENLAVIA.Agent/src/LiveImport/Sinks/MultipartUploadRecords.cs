using System.Security.Cryptography;

namespace FENLAVIA.Agent.Services.LiveImport.Sinks;

/// <summary>
/// A part that has been received and buffered to a temp file, with its
/// part number, length and ETag.
/// </summary>
internal sealed record ReceivedPart(
    int    PartNumber,
    long   Length,
    string ETag,
    string TempFilePath);

/// <summary>
/// Only the part number and ETag, without ReceivedPart's length or temp file.
/// </summary>
internal sealed record RequestedPart(
    int    PartNumber,
    string ETag);

/// <summary>
/// Overall result of the multi-part upload.
/// </summary>
internal sealed record MultipartCompletionResult(
    string ETag,
    long   TotalBytes,
    int    PartCount);
