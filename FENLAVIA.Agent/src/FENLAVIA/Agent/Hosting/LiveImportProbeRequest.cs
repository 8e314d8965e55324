namespace FENLAVIA.Agent.Hosting;

/// <summary>
/// Body of POST /api/live-import/probe. An omitted Port is SQL Server's default, 1433.
/// </summary>
public class LiveImportProbeRequest
{
    public string Server { get; set; } = string.Empty;
    public int Port { get; set; } = 1433;
    public string DatabaseName { get; set; } = string.Empty;
    public string AuthMode { get; set; } = string.Empty;
    public string? Username { get; set; }
    public string? Password { get; set; }
}
