namespace FENLAVIA.Agent.Options;

/// <summary>
/// The management server, bound from the "Server" section.
/// </summary>
public class ServerOptions
{
    public const string SectionName = "Server";

    public string Hostname { get; set; } = "localhost";
    public int Port { get; set; }
    public bool UseHttps { get; set; }

    /// <summary>
    /// Base URL without a trailing slash, e.g. "http://mgmt:5077".
    /// </summary>
    public string GetUrl() => $"{(UseHttps ? "https" : "http")}://{Hostname}:{Port}";
}
