/*
 * Builds the host's capability warnings: one when the platform is unsupported or offers no
 * snapshot method, and one for each external virtual-disk tool that no PATH folder contains. A
 * host that has everything gets an empty list.
 */
using FENLAVIA.Utilities;

namespace FENLAVIA.Agent.Services;

/// <summary>
/// Warns when the host cannot snapshot or lacks a program that the virtual-disk code runs.
/// </summary>
public class AgentCapabilityService : IAgentCapabilityService
{
    private readonly IHostOsService _hostOsService;

    public AgentCapabilityService(IHostOsService hostOsService)
    {
        _hostOsService = hostOsService;
    }

    public Task<List<string>> GetCapabilityWarningsAsync()
    {
        var warnings = new List<string>();

        if (_hostOsService.DetectedPlatform == PlatformType.Unsupported
            || _hostOsService.GetPreferredSnapshotMethod() == SnapshotMethodPreference.None)
        {
            warnings.Add($"Platform {_hostOsService.DetectedPlatform} ({_hostOsService.CurrentOS}) has no supported snapshot method; shadow copies are unavailable.");
        }

        foreach (var tool in VirtualDiskUtils.ExternalTools)
        {
            if (FindOnPath(tool) == null)
            {
                warnings.Add($"'{tool}' was not found on PATH; virtual-disk operations that need it will fail.");
            }
        }

        return Task.FromResult(warnings);
    }

    internal static string? FindOnPath(string program)
    {
        // On Windows a bare name is tried with each PATHEXT suffix, or only ".EXE" when PATHEXT is
        // unset, so "tool" becomes "tool.EXE". Elsewhere, or when the name already has an
        // extension, only the name itself is tried.
        var extensions = OperatingSystem.IsWindows() && !Path.HasExtension(program)
            ? (Environment.GetEnvironmentVariable("PATHEXT") ?? ".EXE").Split(';')
            : new[] { string.Empty };
        var folders = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);

        // Folders are searched in PATH order and, within each folder, suffixes in PATHEXT order.
        // The first existing file wins, and null means the tool is on no PATH folder.
        return folders
            .SelectMany(folder => extensions.Select(ext => Path.Combine(folder, program + ext)))
            .FirstOrDefault(File.Exists);
    }
}
