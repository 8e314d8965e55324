/*
 * Exposes the agent's operation service over HTTP. One endpoint starts a named background
 * operation and returns its numeric id, and two read endpoints look an operation up by that id.
 * Callers start an operation first, then poll either the full operation record or the narrower
 * progress view.
 */
using FENLAVIA.Agent.Services;
using FENLAVIA.Data.Models;

namespace FENLAVIA.Agent.Endpoints;

internal static class OperationEndpoints
{
    internal static void MapOperationEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapPost("/api/operations/start", async (ExecuteOperationRequest request, IAgentOperationService operationService) =>
        {
            if (string.IsNullOrWhiteSpace(request.OperationName))
            {
                return Results.BadRequest(new { error = "OperationName is required" });
            }

            try
            {
                // Parameters are passed through without validation. Any exception while starting
                // becomes a 500 problem response with the exception message.
                var operationId = await operationService.StartBackgroundOperationAsync(request.OperationName, request.Parameters);
                return Results.Ok(new { operationId, status = "started" });
            }
            catch (Exception ex)
            {
                return Results.Problem("Failed to start operation: " + ex.Message);
            }
        });

        // The :int constraint means a non-numeric id matches no route, so only numeric ids reach
        // the lookup.
        app.MapGet("/api/operations/{id:int}", (int id, IAgentOperationService operationService) =>
        {
            var operation = operationService.GetOperation(id);
            return operation == null ? Results.NotFound(new { error = $"Operation {id} not found" }) : Results.Ok(operation);
        });

        app.MapGet("/api/progress/{id:int}", (int id, IAgentOperationService operationService) =>
        {
            var operation = operationService.GetOperation(id);
            if (operation == null)
            {
                return Results.NotFound(new { error = $"Operation {id} not found" });
            }

            // When the operation has no progress yet, Progress is replaced by an empty
            // OperationProgress, so pollers always get a progress object and never null.
            var progressInfo = new
            {
                operation.Id,
                operation.Status,
                Progress = operation.Progress ?? new FENLAVIA.Agent.Models.OperationProgress(),
                operation.StartedUtc,
                operation.CompletedUtc,
                operation.ErrorMessage,
                operation.ErrorDetails,
                operation.Result
            };
            return Results.Ok(progressInfo);
        });
    }
}
