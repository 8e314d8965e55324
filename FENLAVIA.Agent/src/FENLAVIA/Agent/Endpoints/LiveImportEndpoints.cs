using FENLAVIA.Agent.Hosting;
using FENLAVIA.Agent.Services.LiveImport.Probe;
using Microsoft.AspNetCore.Mvc;

namespace FENLAVIA.Agent.Endpoints;

/// <summary>
/// Endpoints for importing data from a live source server.
/// </summary>
internal static class LiveImportEndpoints
{
    internal static void MapLiveImportEndpoints(this IEndpointRouteBuilder app)
    {
        // ---- POST /api/live-import/probe ---------------------------------
        // Body:    LiveImportProbeRequest
        // Returns: ProbeResult
        //
        // Verifies that the source SQL Server instance is reachable from this
        // agent with the supplied credentials.
        app.MapPost(
            "/api/live-import/probe",
            async (LiveImportProbeRequest request, ILiveSourceProbeService probe, CancellationToken ct) =>
            {
                // Both short and long spellings are accepted and matched case-sensitively;
                // anything else, including null, maps to null.
                var authMode = request.AuthMode switch
                {
                    "Sql" or "SqlAuthentication" => LiveSourceAuthMode.SqlAuthentication,
                    "Windows" or "WindowsAuthentication" => LiveSourceAuthMode.WindowsAuthentication,
                    _ => (LiveSourceAuthMode?)null
                };

                // Rejected before the server check, so a bad AuthMode is reported even when Server
                // is also missing.
                if (authMode is null)
                {
                    return Results.BadRequest(new
                    {
                        error = $"Unknown AuthMode '{request.AuthMode}'"
                    });
                }

                if (string.IsNullOrWhiteSpace(request.Server) || string.IsNullOrWhiteSpace(request.DatabaseName))
                {
                    return Results.BadRequest(new
                    {
                        error = "Server and DatabaseName are required."
                    });
                }

                // Username and Password pass through unchecked for either mode; an omitted Port is 1433.
                var details = new LiveSourceConnectionDetails(
                    Server: request.Server,
                    Port: request.Port,
                    DatabaseName: request.DatabaseName,
                    AuthMode: authMode.Value,
                    Username: request.Username,
                    Password: request.Password);

                // The request's cancellation token is passed on so an abandoned call can stop a
                // slow connection attempt.
                var result = await probe.ProbeAsync(details, ct);
                return Results.Ok(result);
            });
    }
}
