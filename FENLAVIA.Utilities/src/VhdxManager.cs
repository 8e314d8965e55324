/*
 * Checks, mounts, dismounts and finds the mount folder of VHDX virtual disk files through one of
 * two back ends. Off Windows, or when configuration asks for it, work goes to the cross-platform
 * methods of a private VirtualDiskUtils. On Windows, status and folder lookups run inline Get-VHD
 * PowerShell scripts, and mounting uses the PowerShell methods of VirtualDiskUtils. Two
 * configuration flags, read once in the constructor, pick the back end for mount and dismount,
 * while status and folder lookups decide by operating system alone. Failures inside the background
 * work are logged and returned as false or null; failures on the non-Windows status and folder
 * paths are logged and rethrown.
 */
using System;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace FENLAVIA.Utilities;

/// <summary>
/// VHDX (Virtual Hard Disk) manager implementation.
/// </summary>
public class VhdxManager : IVhdxManager
{
    private readonly ILogger<VhdxManager> _logger;
    private readonly VirtualDiskUtils _virtualDiskUtils;
    /// <summary>
    /// When true, mount and dismount use the cross-platform path on every OS, Windows included. It
    /// is read from VhdxMounting:UseCrossPlatformMount, and a missing key or a missing
    /// configuration gives false.
    /// </summary>
    private readonly bool _useCrossPlatformMount;
    /// <summary>
    /// Off Windows, true selects the cross-platform path. It defaults to true when the key or the
    /// configuration is absent, so Linux uses that path unless the key is set to false.
    /// </summary>
    private readonly bool _preferCrossPlatformOnLinux;

    public VhdxManager(ILogger<VhdxManager> logger, IConfiguration? configuration = null)
    {
        _logger = logger;
        // VirtualDiskUtils gets a null logger, so its own messages are not written.
        _virtualDiskUtils = new VirtualDiskUtils(NullLogger<VirtualDiskUtils>.Instance);
        
        // Read configuration settings
        _useCrossPlatformMount = configuration?.GetValue<bool>("VhdxMounting:UseCrossPlatformMount") ?? false;
        _preferCrossPlatformOnLinux = configuration?.GetValue("VhdxMounting:PreferCrossPlatformOnLinux", true) ?? true;
    }

    /// <summary>
    /// Checks if a VHDX file is currently mounted.
    /// </summary>
    public async Task<bool> IsMountedAsync(string vhdxPath)
    {
        try
        {
            _logger.LogInformation("Checking if VHDX is mounted: {VhdxPath}", vhdxPath);

            // On Linux: delegate to qemu-nbd based cross-platform check
            if (!OperatingSystem.IsWindows())
            {
                // This call runs on the caller's thread, not in Task.Run. Its exceptions skip the
                // inner catch and reach the outer one, which logs and rethrows them.
                var mountedLinux = _virtualDiskUtils.IsMountedCrossPlatform(vhdxPath);
                _logger.LogInformation("VHDX {VhdxPath} mounted (qemu-nbd) = {Mounted}", vhdxPath, mountedLinux);
                return mountedLinux;
            }

            // Windows path (Get-VHD)
            return await Task.Run(() =>
            {
                try
                {
                    // Doubling single quotes keeps the path intact inside the single-quoted
                    // PowerShell literal; for example C:\o'k.vhdx becomes C:\o''k.vhdx. A null
                    // path yields an empty literal.
                    var escapedPath = vhdxPath?.Replace("'", "''");
                    // The script always exits with code 0 and prints only true or false. A missing
                    // disk, an unattached disk and any script error all print false.
                    var powershellCheck = $@"
try {{
    $ErrorActionPreference = 'Stop'
    $vhd = Get-VHD -Path '{escapedPath}' -ErrorAction SilentlyContinue
    if ($vhd -and $vhd.Attached) {{
        Write-Output 'true'
        exit 0
    }} else {{
        Write-Output 'false'
        exit 0
    }}
}} catch {{
    Write-Output 'false'
    exit 0
}}";

                    var processInfo = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = OperatingSystem.IsWindows() ? "powershell.exe" : "pwsh",
                        Arguments = $"-NoProfile -Command \"{powershellCheck.Replace("\"", "\"\"")}\"",
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };

                    using var process = System.Diagnostics.Process.Start(processInfo);
                    if (process == null) return false;

                    // ReadToEnd blocks until PowerShell closes its output, so the 5-second wait
                    // that follows starts only after all output is read.
                    var output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit(5000);

                    // Only the word true, in any case and with surrounding whitespace trimmed,
                    // counts as mounted. Any other output, empty included, means not mounted.
                    return output.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Error checking VHDX mount status via PowerShell, assuming not mounted");
                    return false;
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking if VHDX is mounted: {VhdxPath}", vhdxPath);
            throw;
        }
    }

    /// <summary>
    /// Mounts a VHDX file to a folder path.
    /// </summary>
    public async Task<bool> MountAsync(string vhdxPath, string? mountPath = null, string? volumeLabel = null)
    {
        try
        {
            _logger.LogInformation("Mounting VHDX: {VhdxPath} to {MountPath}", vhdxPath, mountPath ?? "default");

            // Example: on Linux with no configuration this is false || (true && true), which is
            // true. On Windows with no configuration it is false, so MountVirtualDiskToFolder is
            // used.
            var useCrossPlatform = _useCrossPlatformMount || 
                                  (!OperatingSystem.IsWindows() && _preferCrossPlatformOnLinux);

            return await Task.Run(() =>
            {
                try
                {
                    if (!string.IsNullOrEmpty(mountPath))
                    {
                        if (useCrossPlatform)
                        {
                            _logger.LogInformation("Using cross-platform mount (qemu-nbd)");
                            _virtualDiskUtils.MountVirtualDiskCrossPlatform(vhdxPath, mountPath);
                        }
                        else
                        {
                            _logger.LogInformation("Using Windows PowerShell mount");
                            _virtualDiskUtils.MountVirtualDiskToFolder(vhdxPath, mountPath, volumeLabel);
                        }
                    }
                    else
                    {
                        // This is thrown inside the inner try, so a missing mount path is caught
                        // there, logged, and returned as false instead of reaching the caller.
                        throw new ArgumentException("Mount path must be specified for folder mounting");
                    }
                    // True only means that the chosen VirtualDiskUtils call returned without
                    // throwing.
                    return true;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error mounting VHDX via VirtualDiskUtils");
                    return false;
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error mounting VHDX: {VhdxPath}", vhdxPath);
            throw;
        }
    }

    /// <summary>
    /// Dismounts a VHDX file.
    /// </summary>
    public async Task<bool> DismountAsync(string vhdxPath, bool force = false, string? originalMountedFolder = null)
    {
        try
        {
            _logger.LogInformation("Dismounting VHDX: {VhdxPath} (force={Force}, mountFolder={MountFolder})", vhdxPath, force, originalMountedFolder ?? "not specified");

            // This is the same back-end choice as MountAsync, so a disk is dismounted through the
            // path that mounted it as long as configuration and OS are unchanged.
            var useCrossPlatform = _useCrossPlatformMount || 
                                  (!OperatingSystem.IsWindows() && _preferCrossPlatformOnLinux);

            return await Task.Run(() =>
            {
                try
                {
                    if (useCrossPlatform)
                    {
                        _logger.LogInformation("Using cross-platform dismount (qemu-nbd)");
                        // originalMountedFolder may be null; it is passed through to let VirtualDiskUtils
                        // locate the mount itself.
                        _virtualDiskUtils.DismountVirtualDiskCrossPlatform(vhdxPath, originalMountedFolder);
                    }
                    else
                    {
                        _logger.LogInformation("Using Windows PowerShell dismount");
                        _virtualDiskUtils.DismountVirtualDisk(vhdxPath, originalMountedFolder);
                    }
                    // Success means only that the dismount call did not throw.
                    return true;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error dismounting VHDX via VirtualDiskUtils");
                    return false;
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error dismounting VHDX: {VhdxPath}", vhdxPath);
            throw;
        }
    }

    /// <summary>
    /// Gets the mount folder for a mounted VHDX file.
    /// </summary>
    public async Task<string?> GetMountedFolderAsync(string vhdxPath)
    {
        try
        {
            _logger.LogInformation("Getting mounted folder for VHDX: {VhdxPath}", vhdxPath);

            // As in IsMountedAsync, the non-Windows lookup runs synchronously, and its exceptions
            // are logged and rethrown by the outer catch.
            if (!OperatingSystem.IsWindows())
            {
                var folder = _virtualDiskUtils.GetMountFolderCrossPlatform(vhdxPath);
                _logger.LogInformation("VHDX {VhdxPath} mount folder (qemu-nbd) = {Folder}", vhdxPath, folder ?? "<none>");
                return folder;
            }

            return await Task.Run(() =>
            {
                try
                {
                    var escapedPath = vhdxPath?.Replace("'", "''");
                    // The script keeps the first access path of a non-reserved partition that is
                    // neither a volume GUID path nor a bare drive root. It strips any \\?\ prefix
                    // and trailing backslash and prints the result; every other outcome prints an
                    // empty line. For example, \\?\C:\Mounts\Data\ becomes C:\Mounts\Data.
                    var powershellScript = $@"
try {{
    $ErrorActionPreference = 'Stop'
    $vhd = Get-VHD -Path '{escapedPath}' -ErrorAction SilentlyContinue
    if ($vhd -and $vhd.Attached) {{
        $disk = Get-Disk | Where-Object {{$_.Location -eq $vhd.Path}}
        if ($disk) {{
            $partition = $disk | Get-Partition | Where-Object {{$_.Type -ne 'Reserved'}}
            if ($partition) {{
                # Filter out Volume GUID paths and drive letters, keeping only folder mount points
                $accessPath = $partition.AccessPaths | Where-Object {{
                    $_ -notmatch '^\\\\\?\\Volume\{{' -and    # Exclude Volume paths with extended prefix
                    $_ -notmatch '^[A-Z]:\\$'                  # Exclude drive letters (C:\, D:\, etc.)
                }} | Select-Object -First 1
                if ($accessPath) {{
                    # Clean the path by removing extended path prefix and trailing backslash
                    $cleanPath = $accessPath -replace '^\\\\\?\\', ''
                    Write-Output $cleanPath.TrimEnd('\')
                    exit 0
                }}
            }}
        }}
    }}
    Write-Output ''
    exit 0
}} catch {{
    Write-Output ''
    exit 0
}}";

                    var processInfo = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = OperatingSystem.IsWindows() ? "powershell.exe" : "pwsh",
                        Arguments = $"-NoProfile -Command \"{powershellScript.Replace("\"", "\"\"")}\"",
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };

                    using var process = System.Diagnostics.Process.Start(processInfo);
                    if (process == null) return null;

                    var output = process.StandardOutput.ReadToEnd();
                    // The folder lookup allows 10 seconds after output ends, twice the wait of the
                    // status check.
                    process.WaitForExit(10000);

                    var trimmedOutput = output.Trim();
                    // Empty output maps to null, so callers see null both for an unmounted disk
                    // and for a script failure.
                    return string.IsNullOrEmpty(trimmedOutput) ? null : trimmedOutput;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Error getting mounted folder via PowerShell");
                    return null;
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting mounted folder for VHDX: {VhdxPath}", vhdxPath);
            throw;
        }
    }

} 
