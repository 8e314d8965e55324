/*
 * Maps the agent's liveness endpoint, which combines capability warnings with a snapshot of every
 * operation the service reports. Also maps a root endpoint that describes the API.
 */
using FENLAVIA.Agent.Services;

namespace FENLAVIA.Agent.Endpoints;

internal static class StatusEndpoints
{
    internal static void MapStatusEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/status", async (IAgentOperationService operationService, IAgentCapabilityService capabilityService) =>
        {
            var warnings = await capabilityService.GetCapabilityWarningsAsync();
            // IsAlive is always true because answering at all is the liveness signal. The
            // timestamp is taken after the warnings have been awaited.
            var status = new FENLAVIA.Agent.Models.StatusResponse
            {
                Timestamp = DateTime.UtcNow,
                IsAlive = true,
                Operations = operationService.GetAllOperations(),
                Warnings = warnings
            };
            return Results.Ok(status);
        });

        // The endpoint list is a fixed array, so routes added or removed elsewhere must be updated
        // here by hand.
        app.MapGet("/", () => Results.Ok(new
        {
            name = "GARRAVEX Agent API",
            version = "v1",
            documentation = "/swagger",
            endpoints = new[] { "/status", "/api/operations/start", "/api/operations/{id}", "/api/progress/{id}", "/api/disk-space/check", "/api/folders/diskspace", "/api/folders/check-permissions", "/api/sql-discovery/instances", "/api/sql-discovery/databases", "/api/live-import/probe" }
        }));
    }
}
