using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using FENLAVIA.Agent.Models;
using FENLAVIA.Data.Models;

namespace FENLAVIA.Agent.Services;

/// <summary>
/// Runs the "shadow-copy" operation.
/// </summary>
public class ShadowCopyJobHandler
{
    private readonly IShadowCopyService _shadowCopyService;
    private readonly IAgentOperationProgressReporter _progressReporter;
    private readonly ILogger<ShadowCopyJobHandler> _logger;

    public ShadowCopyJobHandler(
        IShadowCopyService shadowCopyService,
        IAgentOperationProgressReporter progressReporter,
        ILogger<ShadowCopyJobHandler> logger)
    {
        _shadowCopyService = shadowCopyService;
        _progressReporter = progressReporter;
        _logger = logger;
    }

    /// <summary>
    /// Reads a <see cref="CreateShadowCopyJobRequest"/> from the parameters (its property names,
    /// camel case) and runs it as a one-off job. A job that ends Failed fails the operation with
    /// the job's error; a completed one returns the job.
    /// </summary>
    public async Task<object?> ExecuteAsync(int operationId, object? parameters)
    {
        await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress
        {
            StatusMessage = "Shadow copy started",
            PercentComplete = 0
        });

        var request = parameters == null ? null
            : JsonSerializer.Deserialize<CreateShadowCopyJobRequest>(JsonSerializer.Serialize(parameters), JsonSerializerOptions.Web);
        var errors = new List<ValidationResult>();
        if (request == null || !Validator.TryValidateObject(request, new ValidationContext(request), errors, validateAllProperties: true))
        {
            throw new ArgumentException("Invalid shadow-copy parameters: " +
                (request == null ? "none given" : string.Join(" ", errors.Select(e => e.ErrorMessage))));
        }

        var job = await _shadowCopyService.ExecuteShadowCopyAsync(new ShadowCopyJob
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
        }, CancellationToken.None);

        await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress
        {
            StatusMessage = $"Shadow copy {job.Status}",
            PercentComplete = 100
        });

        if (job.Status != "Completed")
        {
            _logger.LogWarning("Shadow copy operation {OperationId} ended {Status}: {Error}", operationId, job.Status, job.ErrorMessage);
            throw new InvalidOperationException(job.ErrorMessage);
        }
        return new ShadowCopyJobResponse(job);
    }
}
