/*
 * Exposes one POST endpoint that runs a one-off shadow copy synchronously. It validates the model,
 * copies the request fields into a new ShadowCopyJob with Status "Pending", passes the job to the
 * shadow copy service, and returns the job the service hands back. Any exception is logged and
 * answered with 500.
 */
using FENLAVIA.Agent.Services;
using Microsoft.AspNetCore.Mvc;

namespace FENLAVIA.Agent.Controllers;

/// <summary>
/// Controller for on-demand (one-off) shadow copies.
/// </summary>
[ApiController]
[Route("api/[controller]")]
public class ShadowCopyController : ControllerBase
{
    private readonly IShadowCopyService _shadowCopyService;
    private readonly ILogger<ShadowCopyController> _logger;

    public ShadowCopyController(
        IShadowCopyService shadowCopyService,
        ILogger<ShadowCopyController> logger)
    {
        _shadowCopyService = shadowCopyService;
        _logger = logger;
    }

    /// <summary>
    /// Request a one-off shadow copy. Executes synchronously and returns the result.
    /// </summary>
    [HttpPost("request")]
    public async Task<ActionResult<ShadowCopyJobResponse>> RequestShadowCopyAsync(
        [FromBody] CreateShadowCopyJobRequest request,
        CancellationToken cancellationToken)
    {
        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        // The job is built only from the request and is not loaded from anywhere, so each call is
        // its own one-off job.
        var job = new Data.Models.ShadowCopyJob
        {
            AgentId = request.AgentId,
            SourceServer = request.SourceServer,
            DatabaseName = request.DatabaseName,
            CredentialType = request.CredentialType,
            SqlUsername = request.SqlUsername,
            SqlPasswordEncrypted = request.SqlPassword,
            WindowsDomain = request.WindowsDomain,
            WindowsUsernameEncrypted = request.WindowsUsername,
            WindowsPasswordEncrypted = request.WindowsPassword,
            OutputImagePath = request.OutputImagePath,
            OutputImagePrefix = request.OutputImagePrefix,
            RetentionDays = request.RetentionDays,
            Status = "Pending"
        };

        try
        {
            // The token is the request's cancellation token, so an aborted request can cancel the
            // copy.
            var completedJob = await _shadowCopyService.ExecuteShadowCopyAsync(job, cancellationToken);
            return Ok(new ShadowCopyJobResponse(completedJob));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "One-off shadow copy failed for {Database} on {Server}", request.DatabaseName, request.SourceServer);
            // The error body wraps the job object built in this method, and the exception message
            // goes only to the log.
            return StatusCode(StatusCodes.Status500InternalServerError, new ShadowCopyJobResponse(job));
        }
    }
}
