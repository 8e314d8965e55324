using System;

namespace FENLAVIA.Utilities;

/// <summary>
/// Helper class to convert SQL Server version numbers to user-friendly names.
/// </summary>
public static class SqlServerVersionHelper
{
    /// <summary>
    /// Converts major version number to SQL Server version name.
    /// </summary>
    /// <param name="majorVersion">Major version number (e.g., 16)</param>
    /// <param name="minorVersion">Minor version number (optional, for disambiguation)</param>
    /// <returns>User-friendly version name (e.g., "SQL Server 2022")</returns>
    public static string GetVersionName(int majorVersion, int minorVersion = 0)
    {
        // Major 10 is split by minor version: 10.50 is 2008 R2 and every other minor is plain
        // 2008, for example 10.0 or 10.10.
        return majorVersion switch
        {
            17 => "SQL Server 2025",
            16 => "SQL Server 2022",
            15 => "SQL Server 2019",
            14 => "SQL Server 2017",
            13 => "SQL Server 2016",
            12 => "SQL Server 2014",
            11 => "SQL Server 2012",
            10 => minorVersion == 50 ? "SQL Server 2008 R2" : "SQL Server 2008",
            9 => "SQL Server 2005",
            8 => "SQL Server 2000",
            7 => "SQL Server 7.0",
            _ => "SQL Server (Unknown)"
        };
    }

    /// <summary>
    /// Converts version string (e.g., "16.0.4236") to SQL Server version name.
    /// </summary>
    /// <param name="versionString">Version string in format "major.minor.build"</param>
    /// <returns>User-friendly version name (e.g., "SQL Server 2022")</returns>
    public static string GetVersionNameFromString(string versionString)
    {
        if (string.IsNullOrEmpty(versionString))
            return "Unknown";

        var parts = versionString.Split('.');
        // A string whose first part is not numeric is returned unchanged, for example "vNext"
        // stays "vNext".
        if (parts.Length == 0 || !int.TryParse(parts[0], out var major))
            return versionString;

        var minor = 0;
        // An unparsable minor part leaves minor at 0, so "10.x.1600" maps to SQL Server 2008, not
        // R2.
        if (parts.Length > 1)
            int.TryParse(parts[1], out minor);

        return GetVersionName(major, minor);
    }

    /// <summary>
    /// Converts SQL Server year (e.g., 2022) to version number string (e.g., "16.0").
    /// </summary>
    /// <param name="year">SQL Server year</param>
    /// <returns>Version number string</returns>
    public static string ConvertYearToVersionNumber(int year)
    {
        // "F1" uses the current culture, so a comma-decimal culture formats 2022 as "16,0".
        return ConvertYearToVersionNumberAsDouble(year).ToString("F1");
    }

    /// <summary>
    /// Converts SQL Server year (e.g., 2022) to version number as double (e.g., 16.0).
    /// </summary>
    /// <param name="year">SQL Server year</param>
    /// <returns>Version number as double</returns>
    public static double ConvertYearToVersionNumberAsDouble(int year)
    {
        // Unknown years fall through as their own value, so 1999 yields 1999.0, not a version
        // number.
        return year switch
        {
            2025 => 17.0,
            2022 => 16.0,
            2019 => 15.0,
            2017 => 14.0,
            2016 => 13.0,
            2014 => 12.0,
            2012 => 11.0,
            2008 => 10.0,
            2005 => 9.0,
            2000 => 8.0,
            _ => year
        };
    }

    /// <summary>
    /// Converts version number to specific SQL Server release (e.g., "957" to "2022").
    /// </summary>
    /// <param name="versionNumber">Version number</param>
    /// <returns>Specific SQL Server release</returns>
    public static string ConvertVersionNumberToYear(string versionNumber)
    {
        // Keys are exact strings with no trimming or parsing, so "957 " or "0957" is returned as
        // is.
        return versionNumber switch
        {
            "965" or "961" => "2025",
            "957" => "2022",
            "904" or "895" => "2019",
            "869" => "2017",
            "854" => "2016 SP2",
            "853" => "2016 SP1",
            "852" => "2016",
            "784" => "2014 SP2",
            "783" => "2014 SP1",
            "782" => "2014",
            "710" => "2012 SP4",
            "709" => "2012 SP3",
            "708" => "2012 SP2",
            "707" => "2012 SP1",
            "706" or "705" => "2012",
            "687" => "2008 R2 SP3",
            "686" => "2008 R2 SP2",
            "685" => "2008 R2 SP1",
            "684" => "2008 R2",
            "665" => "2008 SP4",
            "664" => "2008 SP3",
            "663" => "2008 SP2",
            "662" => "2008 SP1",
            "661" => "2008",
            "704" => "2005 SP4",
            "703" => "2005 SP3",
            "702" => "2005 SP2",
            "701" => "2005 SP1",
            "700" => "2005",
            "622" => "2000 SP2",
            "612" => "2000 SP1",
            "611" => "2000",
            _ => versionNumber
        };
    }

    /// <summary>
    /// Converts major version number to SQL Server year.
    /// </summary>
    /// <param name="majorVersion">Major version number</param>
    /// <returns>SQL Server year</returns>
    public static string ConvertMajorVersionToYear(int majorVersion)
    {
        // Unlike GetVersionName, major 7 has no entry here and returns "7"; 10 never becomes "2008
        // R2" because minor is not considered.
        return majorVersion switch
        {
            17 => "2025",
            16 => "2022",
            15 => "2019",
            14 => "2017",
            13 => "2016",
            12 => "2014",
            11 => "2012",
            10 => "2008",
            9 => "2005",
            8 => "2000",
            _ => majorVersion.ToString()
        };
    }

    /// <summary>
    /// Formats version number in both numeric and friendly format.
    /// </summary>
    /// <param name="major">Major version</param>
    /// <param name="minor">Minor version</param>
    /// <param name="build">Build number</param>
    /// <returns>Formatted version string (e.g., "SQL Server 2022 (16.0.957)")</returns>
    public static string FormatVersionWithDetails(int major, int minor, int build)
    {
        var friendlyName = GetVersionName(major, minor);
        // Example: 16, 0, 4236 gives "SQL Server 2022 (16.0.4236)".
        return $"{friendlyName} ({major}.{minor}.{build})";
    }
}
