using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace FENLAVIA.Agent.Services.LiveImport.Sinks;

/// <summary>
/// In-memory state for a single in-flight multipart upload on the S3 sink.
/// Receives parts in any order, writes each to a per-upload temp file, and
/// emits the concatenated payload on Complete. One instance per uploadId.
/// </summary>
internal sealed class MultipartUploadSession : IAsyncDisposable
{
    public string UploadId { get; }
    public string PartsDirectory { get; }
    public DateTimeOffset CreatedUtc { get; } = DateTimeOffset.UtcNow;

    public ConcurrentDictionary<int, ReceivedPart> Parts { get; } = new();

    public MultipartUploadSession(string uploadId, string partsDirectory)
    {
        UploadId = uploadId;
        PartsDirectory = partsDirectory;
        // This succeeds if the directory already exists, so a reused path keeps any older part
        // files.
        Directory.CreateDirectory(partsDirectory);
    }

    /// <summary>
    /// Write a part body to its temp file, stream-compute its ETag (MD5 hex),
    /// and record it. A repeated part number replaces the earlier record.
    /// </summary>
    public async Task<ReceivedPart> WritePartAsync(int partNumber, Stream body, CancellationToken ct)
    {
        // D6 zero-padding keeps the file names sortable up to 999999. Larger numbers still work
        // but get longer names.
        string path = Path.Combine(PartsDirectory, $"part-{partNumber:D6}.bin");
        // The earlier record goes before its file is truncated, so a re-send that fails midway
        // leaves the part missing rather than recorded with a length and ETag its file no longer has.
        Parts.TryRemove(partNumber, out _);
        await using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        using var md5 = MD5.Create();

        var buffer = new byte[64 * 1024];
        long total = 0;
        int read;
        while ((read = await body.ReadAsync(buffer.AsMemory(0, buffer.Length), ct)) > 0)
        {
            md5.TransformBlock(buffer, 0, read, null, 0);
            await fs.WriteAsync(buffer.AsMemory(0, read), ct);
            total += read;
        }
        md5.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        string etag = Convert.ToHexString(md5.Hash!).ToLowerInvariant();

        var received = new ReceivedPart(partNumber, total, etag, path);
        // A re-sent part writes to the same file name, and FileMode.Create truncates the earlier
        // body; only a complete re-send is recorded again.
        Parts[partNumber] = received;
        return received;
    }

    /// <summary>
    /// Concatenate parts in ascending-partNumber order into <paramref name="destination"/>,
    /// verifying that each received part's ETag matches what the requested
    /// manifest claimed. Any mismatch throws.
    ///
    /// Returns the multipart-ETag (same algorithm as AWS:
    /// MD5(concat(part_md5_bytes)) + "-N").
    /// </summary>
    public async Task<MultipartCompletionResult> CompleteAsync(
        IReadOnlyList<RequestedPart> requestedParts,
        Stream destination,
        CancellationToken ct)
    {
        if (requestedParts.Count == 0)
            throw new InvalidOperationException("CompleteMultipartUpload requires at least one part.");

        var ordered = requestedParts.OrderBy(p => p.PartNumber).ToList();
        for (int i = 0; i < ordered.Count; i++)
        {
            // After sorting, part numbers must be exactly 1..N. A gap, a duplicate or a list
            // starting above 1 fails here before any byte is written. For example, 1,2,2 fails at
            // index 2.
            if (ordered[i].PartNumber != i + 1)
                throw new InvalidOperationException(
                    $"Parts list is not contiguous; expected part {i + 1}, got {ordered[i].PartNumber}.");
        }

        long totalBytes = 0;
        var partMd5Bytes = new List<byte>(ordered.Count * 16);
        var buffer = new byte[256 * 1024];

        foreach (var req in ordered)
        {
            if (!Parts.TryGetValue(req.PartNumber, out var received))
                throw new InvalidOperationException(
                    $"Part {req.PartNumber} listed in complete request was never uploaded.");

            // Quotes and whitespace are stripped and case is ignored, so a client ETag of
            // "\"ABC…\"" matches a stored lowercase hex ETag.
            if (!string.Equals(Trim(received.ETag), Trim(req.ETag), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    $"Part {req.PartNumber} ETag mismatch — received '{received.ETag}', client claimed '{req.ETag}'.");

            // The per-part MD5 bytes are collected in part-number order, and the final hash
            // depends on that order. Hex is decoded from the stored ETag, not from the client's
            // ETag, so surrounding quotes never reach FromHexString.
            partMd5Bytes.AddRange(Convert.FromHexString(received.ETag));

            await using var partStream = new FileStream(
                received.TempFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            int read;
            while ((read = await partStream.ReadAsync(buffer.AsMemory(0, buffer.Length), ct)) > 0)
            {
                await destination.WriteAsync(buffer.AsMemory(0, read), ct);
                totalBytes += read;
            }
        }
        // The destination is flushed only after every part has been copied. If any check throws
        // midway, the destination already holds the earlier parts.
        await destination.FlushAsync(ct);

        // The multipart-ETag at rest follows AWS's convention: MD5 of the
        // concatenated per-part MD5 bytes, followed by "-<part count>".
        using var combinedMd5 = MD5.Create();
        byte[] combined = combinedMd5.ComputeHash(partMd5Bytes.ToArray());
        // For example, three parts give 48 hashed bytes and a suffix of "-3".
        string multipartEtag = $"{Convert.ToHexString(combined).ToLowerInvariant()}-{ordered.Count}";

        return new MultipartCompletionResult(multipartEtag, totalBytes, ordered.Count);
    }

    private static string Trim(string etag) =>
        etag.Trim().TrimStart('"').TrimEnd('"');

    public async ValueTask DisposeAsync()
    {
        // Yield makes the directory delete run after the caller's await point instead of
        // synchronously.
        await Task.Yield();
        try
        {
            if (Directory.Exists(PartsDirectory))
                Directory.Delete(PartsDirectory, recursive: true);
        }
        catch
        {
            // Best-effort cleanup.
        }
    }
}
