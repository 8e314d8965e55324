using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace FENLAVIA.Utilities;

/// <summary>
/// Creates, mounts and dismounts virtual disk images. On Windows through the Hyper-V and Storage
/// PowerShell cmdlets; elsewhere the image is served with qemu-nbd over a socket, exposed as a file
/// by nbdfuse, and its first partition is mounted through a loop device. The Linux mount state is
/// kept in a folder per image under <see cref="StateRoot"/>, so every instance sees it.
/// </summary>
public class VirtualDiskUtils
{
    private const string MicrosoftReservedPartition = "E3C9E316-0B5C-4DB8-817D-F92DF00215AE";
    private readonly ILogger<VirtualDiskUtils> _logger;

    /// <summary>
    /// The programs this class runs on the current platform.
    /// </summary>
    public static IReadOnlyList<string> ExternalTools { get; } = OperatingSystem.IsWindows()
        ? new[] { "powershell.exe" }
        : new[] { "qemu-img", "qemu-nbd", "nbdfuse", "sfdisk", "losetup", "mkfs.ext4", "mount", "umount", "fusermount3" };

    /// <summary>
    /// Where the Linux mounts keep their socket, pid files, nbdfuse folder and state.
    /// </summary>
    internal static string StateRoot { get; } = Path.Combine(Path.GetTempPath(), "fenlavia-vdisk");

    public VirtualDiskUtils(ILogger<VirtualDiskUtils> logger)
    {
        _logger = logger;
    }

    public bool IsMountedCrossPlatform(string vhdxPath) => IsVirtualDiskMounted(vhdxPath);

    public void MountVirtualDiskCrossPlatform(string vhdxPath, string mountPath) => MountVirtualDiskToFolder(vhdxPath, mountPath);

    /// <summary>
    /// Mounts the image's first partition on the folder (created if missing). A blank image is
    /// partitioned and formatted first (NTFS on Windows, ext4 elsewhere) with the volume label,
    /// which defaults to the file name.
    /// </summary>
    public void MountVirtualDiskToFolder(string vhdxPath, string mountPath, string? volumeLabel = null)
    {
        var label = string.IsNullOrWhiteSpace(volumeLabel) ? Path.GetFileNameWithoutExtension(vhdxPath) : volumeLabel;
        _logger.LogInformation("Mounting virtual disk {VhdxPath} on {MountPath}", vhdxPath, mountPath);
        if (OperatingSystem.IsWindows())
        {
            RunPowerShell($@"$path = {Quote(vhdxPath)}; $folder = {Quote(mountPath)}
New-Item -ItemType Directory -Force -Path $folder | Out-Null
if (-not (Get-VHD -Path $path).Attached) {{ Mount-VHD -Path $path -NoDriveLetter }}
$disk = Get-VHD -Path $path | Get-Disk
if ($disk.PartitionStyle -eq 'RAW') {{
    Initialize-Disk -Number $disk.Number -PartitionStyle GPT
    New-Partition -DiskNumber $disk.Number -UseMaximumSize | Format-Volume -FileSystem NTFS -NewFileSystemLabel {Quote(label[..Math.Min(32, label.Length)])} -Confirm:$false | Out-Null
}}
$part = Get-Partition -DiskNumber $disk.Number | Where-Object {{ $_.Type -ne 'Reserved' }} | Select-Object -First 1
if (($part.AccessPaths | ForEach-Object {{ $_.TrimEnd('\') }}) -notcontains $folder.TrimEnd('\')) {{
    Add-PartitionAccessPath -DiskNumber $disk.Number -PartitionNumber $part.PartitionNumber -AccessPath $folder
}}");
            return;
        }
        MountLinux(Path.GetFullPath(vhdxPath), Path.TrimEndingDirectorySeparator(Path.GetFullPath(mountPath)), label[..Math.Min(16, label.Length)]);
    }

    public void DismountVirtualDiskCrossPlatform(string vhdxPath, string? mountFolder) => DismountVirtualDisk(vhdxPath, mountFolder);

    /// <summary>
    /// Removes the image's folder mounts and detaches it; a disk that is not mounted is left as it is.
    /// The folder the image is mounted on is found from the system, so mountFolder is only logged.
    /// </summary>
    public void DismountVirtualDisk(string vhdxPath, string? mountFolder = null)
    {
        _logger.LogInformation("Dismounting virtual disk {VhdxPath} (folder {MountFolder})", vhdxPath, mountFolder ?? "not specified");
        if (OperatingSystem.IsWindows())
        {
            RunPowerShell($@"$path = {Quote(vhdxPath)}
if ((Get-VHD -Path $path).Attached) {{
    $disk = Get-VHD -Path $path | Get-Disk
    foreach ($part in Get-Partition -DiskNumber $disk.Number) {{
        foreach ($accessPath in $part.AccessPaths | Where-Object {{ $_ -notmatch '^\\\\\?\\Volume' -and $_ -notmatch '^[A-Z]:\\$' }}) {{
            Remove-PartitionAccessPath -DiskNumber $disk.Number -PartitionNumber $part.PartitionNumber -AccessPath $accessPath
        }}
    }}
    Dismount-VHD -Path $path
}}");
            return;
        }
        var stateFolder = StateFolder(vhdxPath);
        if (!Directory.Exists(stateFolder))
        {
            _logger.LogInformation("Virtual disk {VhdxPath} is not mounted", vhdxPath);
            return;
        }
        var state = ReadState(stateFolder);
        TearDown(stateFolder, state?[0], state?[1]);
    }

    public string? GetMountFolderCrossPlatform(string vhdxPath)
    {
        if (OperatingSystem.IsWindows())
        {
            var folder = RunPowerShell($@"$vhd = Get-VHD -Path {Quote(vhdxPath)} -ErrorAction SilentlyContinue
if ($vhd -and $vhd.Attached) {{
    ($vhd | Get-Disk | Get-Partition).AccessPaths | Where-Object {{ $_ -notmatch '^\\\\\?\\Volume' -and $_ -notmatch '^[A-Z]:\\$' }} | Select-Object -First 1
}}").Trim().TrimEnd('\\');
            return folder.Length == 0 ? null : folder;
        }
        return GetMountFolder(vhdxPath);
    }

    /// <summary>
    /// Free bytes for the caller on the volume that holds path (the nearest existing folder).
    /// </summary>
    public long GetAvailableDiskSpace(string path)
    {
        var folder = Path.GetFullPath(path);
        while (!Directory.Exists(folder))
        {
            folder = Path.GetDirectoryName(folder) ?? throw new DirectoryNotFoundException($"No existing folder holds '{path}'");
        }
        return new DriveInfo(OperatingSystem.IsWindows() ? Path.GetPathRoot(folder)! : folder).AvailableFreeSpace;
    }

    /// <summary>
    /// Creates a child image whose unchanged blocks are read from the parent: a differencing VHDX on
    /// Windows; elsewhere a qcow2 overlay, because qemu cannot write a differencing VHDX.
    /// </summary>
    public void CreateDifferencingVhdx(string parentVhdxPath, string childVhdxPath)
    {
        var parent = Path.GetFullPath(parentVhdxPath);
        PrepareNewImage(childVhdxPath, parent);
        _logger.LogInformation("Creating differencing disk {ChildPath} on parent {ParentPath}", childVhdxPath, parent);
        if (OperatingSystem.IsWindows())
        {
            RunPowerShell($"New-VHD -Path {Quote(childVhdxPath)} -ParentPath {Quote(parent)} -Differencing | Out-Null");
            return;
        }
        Run("qemu-img", null, "create", "-f", "qcow2", "-b", parent, "-F", ProbeFormat(parent), childVhdxPath);
    }

    /// <summary>
    /// Creates a new, blank dynamic VHDX of at least sizeBytes (rounded up to whole MiB).
    /// </summary>
    public void CreateVhdx(string vhdxPath, long sizeBytes)
    {
        PrepareNewImage(vhdxPath, null);
        var size = (sizeBytes + (1L << 20) - 1) >> 20 << 20;
        _logger.LogInformation("Creating VHDX {VhdxPath} of {SizeBytes} bytes", vhdxPath, size);
        if (OperatingSystem.IsWindows())
        {
            RunPowerShell($"New-VHD -Path {Quote(vhdxPath)} -SizeBytes {size} -Dynamic | Out-Null");
            return;
        }
        Run("qemu-img", null, "create", "-f", "vhdx", vhdxPath, size.ToString());
    }

    public bool IsVirtualDiskMounted(string vhdxPath)
    {
        if (OperatingSystem.IsWindows())
        {
            return RunPowerShell($"[bool](Get-VHD -Path {Quote(vhdxPath)} -ErrorAction SilentlyContinue).Attached").Trim() == "True";
        }
        return GetMountFolder(vhdxPath) != null;
    }

    /// <summary>
    /// The image format by its magic bytes: "vhdx", "qcow2" or "raw".
    /// </summary>
    internal static string ProbeFormat(string imagePath)
    {
        var magic = new byte[8];
        using (var stream = File.OpenRead(imagePath))
        {
            stream.ReadAtLeast(magic, magic.Length, throwOnEndOfStream: false);
        }
        return Encoding.ASCII.GetString(magic) == "vhdxfile" ? "vhdx"
            : magic.AsSpan(0, 4).SequenceEqual(new byte[] { (byte)'Q', (byte)'F', (byte)'I', 0xFB }) ? "qcow2"
            : "raw";
    }

    internal static string StateFolder(string imagePath) =>
        Path.Combine(StateRoot, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(imagePath))))[..16]);

    /// <summary>
    /// The folder the image is mounted on: the state its mount wrote, confirmed by a mount of the
    /// recorded loop device on that folder in procMounts.
    /// </summary>
    internal static string? GetMountFolder(string imagePath, string procMounts = "/proc/mounts")
    {
        var state = ReadState(StateFolder(imagePath));
        return state != null && IsMountedAt(state[0], state[1], procMounts) ? state[0] : null;
    }

    private static string[]? ReadState(string stateFolder)
    {
        var file = Path.Combine(stateFolder, "mount");
        return File.Exists(file) && File.ReadAllLines(file) is { Length: >= 2 } lines ? lines : null;
    }

    private static bool IsMountedAt(string folder, string? device, string procMounts = "/proc/mounts") =>
        File.ReadLines(procMounts).Select(line => line.Split(' ')).Any(fields => fields.Length > 1
            && (device == null || fields[0] == device)
            && Regex.Replace(fields[1], @"\\([0-7]{3})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 8)).ToString()) == folder);

    private static void PrepareNewImage(string imagePath, string? parentPath)
    {
        if (parentPath != null && !File.Exists(parentPath))
        {
            throw new FileNotFoundException($"Parent image not found: {parentPath}", parentPath);
        }
        if (File.Exists(imagePath))
        {
            throw new IOException($"Image already exists: {imagePath}");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(imagePath))!);
    }

    private void MountLinux(string image, string folder, string label)
    {
        var current = GetMountFolder(image);
        if (current != null)
        {
            if (current == folder) return;
            throw new InvalidOperationException($"'{image}' is already mounted on '{current}'");
        }
        if (!File.Exists(image))
        {
            throw new FileNotFoundException($"Virtual disk not found: {image}", image);
        }

        var stateFolder = StateFolder(image);
        if (Directory.Exists(stateFolder))
        {
            var stale = ReadState(stateFolder);
            TearDown(stateFolder, stale?[0], stale?[1]);
        }
        var fuseFolder = Path.Combine(stateFolder, "fuse");
        var disk = Path.Combine(fuseFolder, "disk");
        var socket = Path.Combine(stateFolder, "nbd.sock");
        Directory.CreateDirectory(fuseFolder);
        Directory.CreateDirectory(folder);
        string? loop = null;
        try
        {
            Run("qemu-nbd", null, "-f", ProbeFormat(image), "--socket", socket, "--persistent", "--fork",
                "--pid-file", Path.Combine(stateFolder, "qemu-nbd.pid"), image);
            StartNbdFuse(stateFolder, disk, socket);

            var blank = IsBlank(disk);
            if (blank)
            {
                _logger.LogInformation("Virtual disk {VhdxPath} is blank; creating a GPT partition and an ext4 file system", image);
                Run("sfdisk", "label: gpt\n,,L\n", "--quiet", disk);
            }
            var (offset, size) = FirstPartition(Run("sfdisk", null, "-J", disk));
            loop = Run("losetup", null, "-f", "--show", "-o", offset.ToString(), "--sizelimit", size.ToString(), disk).Trim();
            if (blank)
            {
                Run("mkfs.ext4", null, "-q", "-L", label, loop);
            }
            Run("mount", null, loop, folder);
            File.WriteAllLines(Path.Combine(stateFolder, "mount"), new[] { folder, loop, image });
            _logger.LogInformation("Mounted {VhdxPath} on {MountFolder} through {LoopDevice}", image, folder, loop);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Mounting {VhdxPath} on {MountFolder} failed; undoing the steps taken", image, folder);
            try
            {
                TearDown(stateFolder, folder, loop);
            }
            catch (Exception cleanupEx)
            {
                _logger.LogWarning(cleanupEx, "Could not undo the partial mount of {VhdxPath}", image);
            }
            throw;
        }
    }

    /// <summary>
    /// Undoes a mount in reverse order, each step only where it is still in place, then removes
    /// the state folder.
    /// </summary>
    private void TearDown(string stateFolder, string? folder, string? loop)
    {
        var disk = Path.Combine(stateFolder, "fuse", "disk");
        if (folder != null && loop != null && IsMountedAt(folder, loop))
        {
            Run("umount", null, folder);
        }
        if (loop != null && File.Exists($"/sys/block/{Path.GetFileName(loop)}/loop/backing_file")
            && File.ReadAllText($"/sys/block/{Path.GetFileName(loop)}/loop/backing_file").Trim() == disk)
        {
            Run("losetup", null, "-d", loop);
        }
        if (IsMountedAt(Path.Combine(stateFolder, "fuse"), null))
        {
            Run("fusermount3", null, "-u", Path.Combine(stateFolder, "fuse"));
        }
        var pidFile = Path.Combine(stateFolder, "qemu-nbd.pid");
        if (File.Exists(pidFile) && int.TryParse(File.ReadAllText(pidFile).Trim(), out var pid) && IsRunning(pid))
        {
            // SIGTERM lets qemu-nbd flush and close the image, which then releases its lock.
            kill(pid, 15);
            for (var i = 0; i < 100 && IsRunning(pid); i++) Thread.Sleep(100);
        }
        Directory.Delete(stateFolder, true);
        _logger.LogInformation("Dismounted virtual disk state {StateFolder}", stateFolder);
    }

    private void StartNbdFuse(string stateFolder, string disk, string socket)
    {
        var pidFile = Path.Combine(stateFolder, "nbdfuse.pid");
        var psi = new ProcessStartInfo("nbdfuse") { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var arg in new[] { "-P", pidFile, disk, "--unix", socket }) psi.ArgumentList.Add(arg);
        // nbdfuse serves in the foreground until fusermount3 -u; it writes its pid file once ready.
        var process = Process.Start(psi)!;
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) _logger.LogWarning("nbdfuse: {Line}", e.Data); };
        process.BeginErrorReadLine();
        process.BeginOutputReadLine();
        for (var i = 0; i < 100 && !File.Exists(pidFile); i++)
        {
            if (process.HasExited) throw new InvalidOperationException($"nbdfuse exited with code {process.ExitCode}");
            Thread.Sleep(100);
        }
        if (!File.Exists(pidFile)) throw new TimeoutException("nbdfuse did not become ready");
    }

    private static bool IsBlank(string disk)
    {
        var head = new byte[1 << 20];
        using var stream = File.OpenRead(disk);
        var read = stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        return !head.AsSpan(0, read).ContainsAnyExcept((byte)0);
    }

    private static (long Offset, long Size) FirstPartition(string sfdiskJson)
    {
        var table = JsonDocument.Parse(sfdiskJson).RootElement.GetProperty("partitiontable");
        var sector = table.TryGetProperty("sectorsize", out var s) ? s.GetInt64() : 512;
        var partition = table.GetProperty("partitions").EnumerateArray()
            .First(p => !string.Equals(p.GetProperty("type").GetString(), MicrosoftReservedPartition, StringComparison.OrdinalIgnoreCase));
        return (partition.GetProperty("start").GetInt64() * sector, partition.GetProperty("size").GetInt64() * sector);
    }

    private static bool IsRunning(int pid) =>
        File.Exists($"/proc/{pid}/stat") && File.ReadAllText($"/proc/{pid}/stat").Split(") ").Last()[0] != 'Z';

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int signal);

    private static string Quote(string value) => "'" + value.Replace("'", "''") + "'";

    private string RunPowerShell(string script) =>
        Run("powershell.exe", null, "-NoProfile", "-NonInteractive", "-EncodedCommand",
            Convert.ToBase64String(Encoding.Unicode.GetBytes("$ErrorActionPreference = 'Stop'\n" + script)));

    /// <summary>
    /// Runs a program to its end and returns its output; a non-zero exit code throws with its error output.
    /// </summary>
    private string Run(string program, string? input, params string[] args)
    {
        _logger.LogDebug("Running {Program} {Arguments}", program, program == "powershell.exe" ? "(script)" : string.Join(' ', args));
        var psi = new ProcessStartInfo(program)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        using var process = Process.Start(psi)!;
        process.StandardInput.Write(input ?? string.Empty);
        process.StandardInput.Close();
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException($"{program} failed with exit code {process.ExitCode}: {error.Result.Trim()}");
        }
        return output;
    }
}
