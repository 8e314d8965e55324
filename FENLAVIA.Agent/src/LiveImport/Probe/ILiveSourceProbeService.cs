/*
 * Declares a cancellable probe that turns live source connection details into a result, a factory
 * that builds SQL connections from connection strings, and two authentication modes.
 */
namespace FENLAVIA.Agent.Services.LiveImport.Probe;

public interface ILiveSourceProbeService
{
    Task<ProbeResult> ProbeAsync(LiveSourceConnectionDetails details, CancellationToken cancellationToken);
}

public interface ISqlConnectionFactory
{
    Microsoft.Data.SqlClient.SqlConnection Create(string connectionString);
}

public enum LiveSourceAuthMode
{
    SqlAuthentication,
    WindowsAuthentication
}
