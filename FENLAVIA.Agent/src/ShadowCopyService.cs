using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using FENLAVIA.Data.Models;
using FENLAVIA.Utilities;

namespace FENLAVIA.Agent.Services;

/// <summary>
/// Snapshots a database's files into a disk image.
/// </summary>
/// <remarks>
/// The image is built without the virtual-disk mount code. On Linux the snapshot's files are
/// copied into a staging folder, sfdisk gives a raw image a GPT partition, "mkfs.ext4 -d" writes
/// them into an ext4 file system on it, and qemu-img converts that to the preferred format. On
/// Windows PowerShell creates, formats and mounts a VHDX (New-VHD, Mount-VHD) and the files are
/// copied onto its volume.
/// </remarks>
public class ShadowCopyService : IShadowCopyService
{
    private const string TimestampFormat = "yyyyMMdd_HHmmss";
    private const long MiB = 1024 * 1024;

    private readonly ILogger<ShadowCopyService> _logger;
    private readonly IHostOsService _hostOsService;
    private readonly ImageFormatServiceFactory _imageFormatServiceFactory;
    private readonly ISqlDatabaseManager _sqlDatabaseManager;

    public ShadowCopyService(
        ILogger<ShadowCopyService> logger,
        IHostOsService hostOsService,
        ImageFormatServiceFactory imageFormatServiceFactory,
        ISqlDatabaseManager sqlDatabaseManager)
    {
        _logger = logger;
        _hostOsService = hostOsService;
        _imageFormatServiceFactory = imageFormatServiceFactory;
        _sqlDatabaseManager = sqlDatabaseManager;
    }

    /// <summary>
    /// Never throws for a failed step: the job comes back Failed with the step's error.
    /// </summary>
    public async Task<ShadowCopyJob> ExecuteShadowCopyAsync(ShadowCopyJob job, CancellationToken cancellationToken)
    {
        job.StartedUtc = DateTime.UtcNow;
        job.Status = "Running";
        var snapshots = new Dictionary<string, VolumeSnapshot>();

        try
        {
            // Other credential types run as the agent's own account.
            var useSql = job.CredentialType == ShadowCopyCredentialTypes.SqlCredential;
            var files = await _sqlDatabaseManager.GetDatabaseFilesPathAsync(job.SourceServer, job.DatabaseName,
                useSql ? job.SqlUsername : null, useSql ? job.SqlPasswordEncrypted : null)
                ?? throw new InvalidOperationException($"Database {job.DatabaseName} was not found on {job.SourceServer}");

            if (string.IsNullOrWhiteSpace(job.OutputImagePath))
            {
                throw new InvalidOperationException("OutputImagePath is required");
            }

            var format = _imageFormatServiceFactory.GetService(_hostOsService.GetPreferredImageFormat());
            var method = _hostOsService.GetPreferredSnapshotMethod();
            var prefix = job.OutputImagePrefix ?? string.Empty;
            Directory.CreateDirectory(job.OutputImagePath);
            var imagePath = Path.Combine(job.OutputImagePath, GetImageFileName(prefix, DateTime.UtcNow, format));

            var snapshotFiles = new List<string>();
            foreach (var file in files)
            {
                var volume = await GetVolumeAsync(method, file, cancellationToken);
                if (!snapshots.TryGetValue(volume.Root, out var snapshot))
                {
                    snapshot = await CreateSnapshotAsync(method, volume, cancellationToken);
                    snapshots[volume.Root] = snapshot;
                }
                snapshotFiles.Add(Path.Combine(snapshot.Root, Path.GetRelativePath(volume.Root, file)));
            }

            _logger.LogInformation("Copying {Count} files of {Database} into {ImagePath}", snapshotFiles.Count, job.DatabaseName, imagePath);
            if (_hostOsService.IsWindows)
            {
                await BuildVhdxImageAsync(snapshotFiles, imagePath, cancellationToken);
            }
            else
            {
                await BuildExt4ImageAsync(snapshotFiles, imagePath, format, cancellationToken);
            }

            await ReleaseSnapshotsAsync(snapshots.Values);
            snapshots.Clear();

            await DeleteExpiredImagesAsync(job.OutputImagePath, prefix, job.RetentionDays, format, DateTime.UtcNow, cancellationToken);

            job.OutputImageFile = imagePath;
            job.Status = "Completed";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Shadow copy of {Database} on {Server} failed", job.DatabaseName, job.SourceServer);
            job.Status = "Failed";
            job.ErrorMessage = ex.Message;
            await ReleaseSnapshotsAsync(snapshots.Values);
        }

        job.CompletedUtc = DateTime.UtcNow;
        return job;
    }

    /// <summary>
    /// The image's file name: the prefix, the UTC time as yyyyMMdd_HHmmss and the format's extension.
    /// </summary>
    public static string GetImageFileName(string prefix, DateTime utcNow, IImageFormatService format)
        => prefix + utcNow.ToString(TimestampFormat, CultureInfo.InvariantCulture) + format.FileExtension;

    /// <summary>
    /// Deletes the images in the folder named by <see cref="GetImageFileName"/> with this prefix and
    /// format whose timestamp is more than retentionDays old. Zero days keeps every image.
    /// </summary>
    public static async Task<int> DeleteExpiredImagesAsync(string folder, string prefix, int retentionDays, IImageFormatService format, DateTime utcNow, CancellationToken cancellationToken)
    {
        if (retentionDays <= 0)
        {
            return 0;
        }

        var deleted = 0;
        foreach (var path in Directory.EnumerateFiles(folder, prefix + "*" + format.FileExtension))
        {
            var name = Path.GetFileName(path);
            var stamp = name.Substring(prefix.Length, name.Length - prefix.Length - format.FileExtension.Length);
            if (DateTime.TryParseExact(stamp, TimestampFormat, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var createdUtc)
                && createdUtc < utcNow.AddDays(-retentionDays))
            {
                await format.DeleteImageAsync(path, cancellationToken);
                deleted++;
            }
        }
        return deleted;
    }

    /// <summary>
    /// The volume that holds the file: its root (drive or mount point) and, on Linux, its device
    /// and file system type.
    /// </summary>
    private static async Task<(string Root, string Device, string FsType)> GetVolumeAsync(SnapshotMethodPreference method, string file, CancellationToken cancellationToken)
    {
        switch (method)
        {
            case SnapshotMethodPreference.VSS:
                return (Path.GetPathRoot(file)!, string.Empty, string.Empty);
            case SnapshotMethodPreference.LVM:
                var json = await RunAsync("findmnt", cancellationToken, "-J", "-o", "SOURCE,TARGET,FSTYPE", "--target", file);
                var fs = JsonDocument.Parse(json).RootElement.GetProperty("filesystems")[0];
                return (fs.GetProperty("target").GetString()!, fs.GetProperty("source").GetString()!, fs.GetProperty("fstype").GetString()!);
            default:
                throw new NotSupportedException("This host has no snapshot method");
        }
    }

    private async Task<VolumeSnapshot> CreateSnapshotAsync(SnapshotMethodPreference method, (string Root, string Device, string FsType) volume, CancellationToken cancellationToken)
    {
        if (method == SnapshotMethodPreference.VSS)
        {
            // The shadow copy is read through its device path, \\?\GLOBALROOT\Device\HarddiskVolumeShadowCopyN.
            var output = await RunPowerShellAsync(cancellationToken,
                $"$r = Invoke-CimMethod -ClassName Win32_ShadowCopy -MethodName Create -Arguments @{{ Volume = {Quote(volume.Root)}; Context = 'ClientAccessible' }}; " +
                "if ($r.ReturnValue -ne 0) { throw \"Win32_ShadowCopy.Create returned $($r.ReturnValue)\" }; " +
                "$s = Get-CimInstance -ClassName Win32_ShadowCopy -Filter \"ID='$($r.ShadowID)'\"; \"$($s.ID)|$($s.DeviceObject)\"");
            var parts = output.Split('|');
            _logger.LogInformation("Created shadow copy {ShadowId} of {Volume}", parts[0], volume.Root);
            return new VolumeSnapshot(parts[0], parts[1] + "\\");
        }

        // The LV's snapshot is mounted read-only on a temporary folder; XFS refuses the clone's
        // duplicate UUID unless told not to check it.
        var lv = (await RunAsync("lvs", cancellationToken, "--noheadings", "-o", "vg_name,lv_name", volume.Device))
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var snapshotName = $"{lv[1]}_shadow_{DateTime.UtcNow:yyyyMMddHHmmss}";
        await RunAsync("lvcreate", cancellationToken, "--snapshot", "--extents", "20%ORIGIN", "--name", snapshotName, $"{lv[0]}/{lv[1]}");
        var mountFolder = Directory.CreateTempSubdirectory("shadowcopy_").FullName;
        var snapshot = new VolumeSnapshot($"{lv[0]}/{snapshotName}", mountFolder);
        try
        {
            await RunAsync("mount", cancellationToken, "-o", volume.FsType == "xfs" ? "ro,nouuid" : "ro", $"/dev/{lv[0]}/{snapshotName}", mountFolder);
        }
        catch
        {
            Directory.Delete(mountFolder);
            await RunAsync("lvremove", CancellationToken.None, "-f", snapshot.Id);
            throw;
        }
        _logger.LogInformation("Created LVM snapshot {Snapshot} of {Volume} at {MountFolder}", snapshot.Id, volume.Root, mountFolder);
        return snapshot;
    }

    /// <summary>
    /// Failures are logged, not thrown, so that one stuck snapshot does not keep the others.
    /// </summary>
    private async Task ReleaseSnapshotsAsync(IEnumerable<VolumeSnapshot> snapshots)
    {
        foreach (var snapshot in snapshots)
        {
            try
            {
                if (_hostOsService.IsWindows)
                {
                    await RunPowerShellAsync(CancellationToken.None,
                        $"Get-CimInstance -ClassName Win32_ShadowCopy -Filter \"ID='{snapshot.Id}'\" | Remove-CimInstance");
                }
                else
                {
                    await RunAsync("umount", CancellationToken.None, snapshot.Root);
                    Directory.Delete(snapshot.Root);
                    await RunAsync("lvremove", CancellationToken.None, "-f", snapshot.Id);
                }
                _logger.LogInformation("Released snapshot {Snapshot}", snapshot.Id);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error releasing snapshot {Snapshot}", snapshot.Id);
            }
        }
    }

    internal static async Task BuildExt4ImageAsync(List<string> files, string imagePath, IImageFormatService format, CancellationToken cancellationToken)
    {
        var staging = Directory.CreateDirectory(imagePath + ".staging").FullName;
        var rawPath = format.Format == "RAW" ? imagePath : imagePath + ".raw";
        try
        {
            foreach (var file in files)
            {
                await Task.Run(() => File.Copy(file, Path.Combine(staging, Path.GetFileName(file))), cancellationToken);
            }
            // A GPT partition from 1 MiB holds the file system, as mount_vdisk expects; the last MiB
            // leaves room for the backup GPT.
            var size = GetImageSize(files);
            await using (var raw = File.Create(rawPath))
            {
                raw.SetLength(size + 2 * MiB);
            }
            await RunAsync("sfdisk", $"label: gpt\nstart=2048, size={size / 512}, type=L\n", cancellationToken, "--quiet", rawPath);
            await RunAsync("mkfs.ext4", cancellationToken, "-q", "-F", "-E", $"offset={MiB}", "-d", staging, rawPath, $"{size / 1024}k");
            if (rawPath != imagePath)
            {
                await RunAsync("qemu-img", cancellationToken, "convert", "-f", "raw", "-O", format.Format.ToLowerInvariant(), rawPath, imagePath);
            }
        }
        finally
        {
            Directory.Delete(staging, recursive: true);
            if (rawPath != imagePath)
            {
                File.Delete(rawPath);
            }
        }
    }

    private static async Task BuildVhdxImageAsync(List<string> files, string imagePath, CancellationToken cancellationToken)
    {
        var root = await RunPowerShellAsync(cancellationToken,
            $"$v = New-VHD -Path {Quote(imagePath)} -SizeBytes {GetImageSize(files)} -Dynamic | Mount-VHD -Passthru | " +
            "Initialize-Disk -PartitionStyle GPT -PassThru | New-Partition -AssignDriveLetter -UseMaximumSize | " +
            "Format-Volume -FileSystem NTFS -Confirm:$false -Force; \"$($v.DriveLetter):\\\"");
        try
        {
            foreach (var file in files)
            {
                await Task.Run(() => File.Copy(file, Path.Combine(root, Path.GetFileName(file))), cancellationToken);
            }
        }
        finally
        {
            await RunPowerShellAsync(CancellationToken.None, $"Dismount-VHD -Path {Quote(imagePath)}");
        }
    }

    /// <summary>
    /// The files' total plus a tenth and 64 MiB for the file system, in whole MiB.
    /// </summary>
    private static long GetImageSize(List<string> files)
    {
        var total = files.Sum(f => new FileInfo(f).Length);
        return (total + total / 10 + 64 * MiB + MiB - 1) / MiB * MiB;
    }

    private static string Quote(string value) => "'" + value.Replace("'", "''") + "'";

    /// <summary>
    /// The script goes as -EncodedCommand (Base64 of UTF-16), so it needs no command-line quoting;
    /// any error stops it with a non-zero exit code.
    /// </summary>
    private static Task<string> RunPowerShellAsync(CancellationToken cancellationToken, string script)
        => RunAsync("powershell", cancellationToken, "-NoProfile", "-NonInteractive", "-EncodedCommand",
            Convert.ToBase64String(Encoding.Unicode.GetBytes("$ErrorActionPreference = 'Stop'; $ProgressPreference = 'SilentlyContinue'; " + script)));

    private static Task<string> RunAsync(string fileName, CancellationToken cancellationToken, params string[] arguments)
        => RunAsync(fileName, null, cancellationToken, arguments);

    /// <summary>Runs a program with the input, if any, on its standard input.</summary>
    private static async Task<string> RunAsync(string fileName, string? input, CancellationToken cancellationToken, params string[] arguments)
    {
        var startInfo = new ProcessStartInfo(fileName)
        {
            RedirectStandardInput = input != null,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = Process.Start(startInfo)!;
        if (input != null)
        {
            await process.StandardInput.WriteAsync(input);
            process.StandardInput.Close();
        }
        var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var error = process.StandardError.ReadToEndAsync(cancellationToken);
        await process.WaitForExitAsync(cancellationToken);
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException($"{fileName} failed with exit code {process.ExitCode}: {(await error).Trim()}");
        }
        return (await output).Trim();
    }

    /// <summary>
    /// A snapshot of one volume: its id for release and the folder or device path its files are read from.
    /// </summary>
    private sealed record VolumeSnapshot(string Id, string Root);
}
