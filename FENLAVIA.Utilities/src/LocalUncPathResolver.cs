using System.Diagnostics;

namespace FENLAVIA.Utilities;

/// <summary>
/// Turns a UNC path to a share of this host into the share's local folder, so this host's SQL
/// Server can use files that the server named by their network path.
/// </summary>
public static class LocalUncPathResolver
{
    /// <summary>
    /// \\thishost\share\rest becomes the share's folder plus rest; any other path comes back
    /// unchanged.
    /// </summary>
    public static string ResolveToLocalPath(string path)
    {
        if (string.IsNullOrEmpty(path) || !(path.StartsWith(@"\\") || path.StartsWith("//")))
        {
            return path;
        }

        var parts = path.TrimStart('\\', '/').Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2 || !IsThisHost(parts[0]))
        {
            return path;
        }

        var shareFolder = GetShareFolder(parts[1]);
        if (shareFolder == null)
        {
            return path;
        }

        return parts.Length == 2 ? shareFolder : Path.Combine(new[] { shareFolder }.Concat(parts.Skip(2)).ToArray());
    }

    internal static bool IsThisHost(string host)
    {
        var name = host.Split('.')[0];
        return name.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
            || name.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || host == "127.0.0.1" || host == "::1";
    }

    /// <summary>
    /// The local folder of a share on this host: on Windows the administrative shares (C$, D$, ...) directly;
    /// other shares from the Windows share list or, elsewhere, from Samba's configuration.
    /// </summary>
    internal static string? GetShareFolder(string share)
    {
        if (OperatingSystem.IsWindows() && share.Length == 2 && share[1] == '$' && char.IsLetter(share[0]))
        {
            return share[0] + @":\";
        }

        return OperatingSystem.IsWindows() ? GetWindowsShareFolder(share) : GetSambaShareFolder(share, "/etc/samba/smb.conf");
    }

    private static string? GetWindowsShareFolder(string share)
    {
        try
        {
            var psi = new ProcessStartInfo("net", $"share \"{share}\"")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var process = Process.Start(psi);
            if (process == null) return null;
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit(5000);
            // "Path   C:\Data" is the line that names the folder.
            var line = output.Split('\n').FirstOrDefault(l => l.TrimStart().StartsWith("Path", StringComparison.OrdinalIgnoreCase));
            var folder = line?.Trim().Substring(4).Trim();
            return string.IsNullOrEmpty(folder) ? null : folder;
        }
        catch
        {
            return null;
        }
    }

    internal static string? GetSambaShareFolder(string share, string configPath)
    {
        if (!File.Exists(configPath)) return null;

        string? section = null;
        foreach (var raw in File.ReadLines(configPath))
        {
            var line = raw.Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                section = line[1..^1].Trim();
            }
            else if (section != null && section.Equals(share, StringComparison.OrdinalIgnoreCase))
            {
                var eq = line.IndexOf('=');
                if (eq > 0 && line[..eq].Trim().Equals("path", StringComparison.OrdinalIgnoreCase))
                {
                    return line[(eq + 1)..].Trim();
                }
            }
        }
        return null;
    }
}
