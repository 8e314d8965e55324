using System.Security.Cryptography;
using System.Text;
using FENLAVIA.Agent.Services;

namespace FENLAVIA.Agent.Endpoints;

/// <summary>
/// Serves files to peer agents running fetch_remote_artifact; only a caller that presents this
/// agent's API key gets one.
/// </summary>
internal static class ImportArtifactEndpoints
{
    internal static void MapImportArtifactEndpoints(this IEndpointRouteBuilder app)
    {
        // An agent without an API key (configured or issued at enrollment) serves nothing.
        app.MapGet("/api/files/import-artifact", (string? path, HttpRequest request, IAgentApiKeyProvider apiKeyProvider) =>
        {
            var apiKey = apiKeyProvider.ApiKey;
            if (string.IsNullOrEmpty(apiKey) || !CryptographicOperations.FixedTimeEquals(
                    Encoding.UTF8.GetBytes(request.Headers["X-Api-Key"].ToString()), Encoding.UTF8.GetBytes(apiKey)))
            {
                return Results.Unauthorized();
            }
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return Results.NotFound(new { error = "File not found" });
            }
            return Results.File(Path.GetFullPath(path), "application/octet-stream");
        });
    }
}
