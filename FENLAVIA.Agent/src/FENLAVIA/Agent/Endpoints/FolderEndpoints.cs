/*
 * Maps three agent HTTP endpoints that inspect storage before other work relies on it. The first
 * checks free space against a required size for a VHDX path, the second reports free and total
 * space for any path, and the third probes read, write and delete permissions on a folder. Each
 * handler validates its input and does its filesystem work inline or through the injected
 * VirtualDiskUtils. It answers with an anonymous object or a FolderPermissionCheckResult. The
 * handlers share no state, and FormatBytes turns byte counts into the readable strings that the
 * first endpoint returns.
 */
using System.Data.Common;
using System.IO;
using FENLAVIA.Agent.Hosting;
using FENLAVIA.Utilities;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace FENLAVIA.Agent.Endpoints;

internal static class FolderEndpoints
{
    internal static void MapFolderEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapPost("/api/disk-space/check", async (DiskSpaceCheckRequest request, VirtualDiskUtils virtualDiskUtils) =>
        {
            if (string.IsNullOrWhiteSpace(request.VhdxPath))
            {
                return Results.BadRequest(new { error = "VhdxPath is required" });
            }
            if (request.RequiredSizeBytes <= 0)
            {
                return Results.BadRequest(new { error = "RequiredSizeBytes must be greater than 0" });
            }
            try
            {
                // An exception from the disk lookup, such as one caused by a bad path, becomes a
                // 500 problem response that carries the exception message, not a 400.
                var availableSpace = virtualDiskUtils.GetAvailableDiskSpace(request.VhdxPath);
                var requiredSpace = request.RequiredSizeBytes;
                var hasEnoughSpace = availableSpace >= requiredSpace;
                // Shortage is zero when there is enough space. For example, 10 GB available and 12
                // GB required gives a 2 GB shortage, formatted as "2.00 GB".
                var shortage = hasEnoughSpace ? 0 : requiredSpace - availableSpace;
                var response = new
                {
                    success = true,
                    availableBytes = availableSpace,
                    requiredBytes = requiredSpace,
                    hasEnoughSpace,
                    shortageBytes = shortage,
                    availableFormatted = FormatBytes(availableSpace),
                    requiredFormatted = FormatBytes(requiredSpace),
                    shortageFormatted = shortage > 0 ? FormatBytes(shortage) : "0 bytes"
                };
                return Results.Ok(response);
            }
            catch (Exception ex)
            {
                return Results.Problem("Failed to check disk space: " + ex.Message);
            }
        });

        // Unlike the POST check, every failure here, including a blank path, comes back as a 200
        // response with an error field.
        app.MapGet("/api/folders/diskspace", (string path, ILogger<Program> logger) =>
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return Results.Ok(new { error = "path parameter is required" });
            }
            try
            {
                try
                {
                    // A path with an extension is treated as a file, so its directory is checked
                    // instead. The loop then climbs to the nearest existing ancestor: a
                    // not-yet-created D:\vms\new\disk.vhdx falls back to D:\vms if that folder
                    // exists. It stops on a null or empty parent, or when the parent equals the
                    // path itself.
                    var checkPath = string.IsNullOrEmpty(Path.GetExtension(path)) ? path : Path.GetDirectoryName(path);
                    while (!string.IsNullOrEmpty(checkPath) && !Directory.Exists(checkPath))
                    {
                        var parent = Path.GetDirectoryName(checkPath);
                        if (parent == checkPath)
                        {
                            break;
                        }
                        checkPath = parent;
                    }
                    // If the walk ended on null, the root of the original path is used, and "/" is
                    // used when no root can be found.
                    var root = Path.GetPathRoot(checkPath ?? path) ?? "/";
                    var drive = new DriveInfo(root);
                    var freeBytes = drive.AvailableFreeSpace;
                    var totalBytes = drive.TotalSize;
                    // The percentage is rounded to one decimal, so 50 GB free of 200 GB gives
                    // 25.0. A zero total size gives 0 instead of dividing by zero.
                    var percentFree = totalBytes > 0 ? Math.Round((double)freeBytes / totalBytes * 100.0, 1) : 0;
                    return Results.Ok(new { path, freeBytes, totalBytes, percentFree });
                }
                catch
                {
                    // When DriveInfo fails, Windows retries through the native GetDiskFreeSpaceEx
                    // call on the raw path, while other platforms return an error body. Exceptions
                    // thrown in this block reach the outer catch, which logs them.
                    if (!OperatingSystem.IsWindows())
                    {
                        return Results.Ok(new { error = "Unable to determine disk space for this path" });
                    }
                    ulong freeBytesAvailable, totalBytes, totalFreeBytes;
                    if (!DiskSpaceNative.GetDiskFreeSpaceEx(path, out freeBytesAvailable, out totalBytes, out totalFreeBytes))
                    {
                        return Results.Ok(new { error = "Unable to query disk space for this path" });
                    }
                    // The native unsigned counts are cast to long so that this response has the
                    // same shape as the DriveInfo one.
                    var freeBytes = (long)freeBytesAvailable;
                    var totalBytesLong = (long)totalBytes;
                    var percentFree = totalBytesLong > 0 ? Math.Round((double)freeBytes / totalBytesLong * 100.0, 1) : 0;
                    return Results.Ok(new { path, freeBytes, totalBytes = totalBytesLong, percentFree });
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Disk space check failed for path {Path}", path);
                return Results.Ok(new { error = ex.Message });
            }
        });

        // The probes run independently, so a failed read still lets the write probe run. The one
        // exception is delete, which needs the file that the write probe created. The result
        // carries one flag and one error message per probe.
        app.MapPost("/api/folders/check-permissions", (FolderPermissionCheckRequest request, ILogger<Program> logger) =>
        {
            if (string.IsNullOrWhiteSpace(request?.Path))
            {
                return Results.BadRequest(new { error = "path is required" });
            }

            var normalized = request.Path.Trim();
            var response = new FolderPermissionCheckResult
            {
                Path = normalized
            };

            // An exception from the existence check ends the request early, with its message
            // placed in Error.
            try
            {
                response.Exists = Directory.Exists(normalized);
            }
            catch (Exception ex)
            {
                response.Exists = false;
                response.Error = ex.Message;
                return Results.Ok(response);
            }

            if (!response.Exists)
            {
                response.Error = "Folder does not exist";
                return Results.Ok(response);
            }

            // Read probe — enumerate at most one entry to stay lightweight
            try
            {
                _ = Directory.EnumerateFileSystemEntries(normalized).Take(1).ToArray();
                response.CanRead = true;
            }
            catch (Exception ex)
            {
                response.CanRead = false;
                response.ReadError = ex.Message;
            }

            // Write / delete probe — create a temp file with a probe prefix,
            // then delete it. File is < 80 bytes.
            var probePath = Path.Combine(normalized, $".dt-probe-{Guid.NewGuid():N}.tmp");
            // Formatting the GUID as "N" (32 hex digits) gives the probe a file name that will not
            // clash with existing files or with concurrent probes.
            try
            {
                File.WriteAllText(probePath, "PelleVik permission probe");
                response.CanWrite = true;
            }
            catch (Exception ex)
            {
                response.CanWrite = false;
                response.WriteError = ex.Message;
            }

            if (response.CanWrite)
            {
                try
                {
                    // If deletion fails, the probe file stays in the folder and the error is
                    // reported in DeleteError.
                    File.Delete(probePath);
                    response.CanDelete = true;
                }
                catch (Exception ex)
                {
                    response.CanDelete = false;
                    response.DeleteError = ex.Message;
                }
            }
            else
            {
                response.CanDelete = false;
                response.DeleteError = "Skipped — write failed";
            }

            return Results.Ok(response);
        });
    }

    /// <summary>
    /// Picks the largest binary unit the value reaches and prints two decimals: 1,610,612,736 gives
    /// "1.50 GB" and 1,536 gives "1.50 KB", while 1,023 stays "1023 bytes".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes >= 1_073_741_824L) return $"{bytes / 1_073_741_824.0:F2} GB";
        if (bytes >= 1_048_576L) return $"{bytes / 1_048_576.0:F2} MB";
        if (bytes >= 1_024L) return $"{bytes / 1_024.0:F2} KB";
        return $"{bytes} bytes";
    }
}
