/*
 * Enrolls this agent with its management server and then checks in, exchanging JSON over the
 * injected HttpClient. Enrollment sends either a configured one-time token or the agent
 * certificate's thumbprint, writes the returned API key and server thumbprint into the
 * appsettings.json beside the executable, and keeps the key in memory. A later check-in on the
 * same instance sends that in-memory key in preference to the configured one. Both loops share the
 * license monitor. While the monitor reports the server as unlicensed, responses and transport
 * errors are retried on its interval instead of failing. Only check-in has a bounded budget, which
 * counts ordinary failures.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using FENLAVIA.Agent.Options;
using Microsoft.Extensions.Options;

namespace FENLAVIA.Agent.Services;

public class AgentCheckInService : IAgentCheckInService
{
    private readonly HttpClient _httpClient;
    private readonly IConfiguration _configuration;
    private readonly ILogger<AgentCheckInService> _logger;
    private readonly AgentOptions _agentOptions;
    private readonly ServerOptions _serverOptions;
    /// <summary>
    /// Null when no certificate provider was injected; enrollment then refuses to run because it
    /// has no thumbprint to send.
    /// </summary>
    private readonly IAgentCertificateProvider? _certificateProvider;
    private readonly IAgentApiKeyProvider _apiKeyProvider;
    private readonly IServerLicenseMonitor _licenseMonitor;
    /// <summary>
    /// Counts only ordinary failures; license-related responses and errors while parked do not
    /// consume it.
    /// </summary>
    private const int RetryAttempts = 10;
    private const int RetryIntervalSeconds = 5;
    /// <summary>
    /// Defaults to five seconds; a caller can pass a shorter delay through the constructor.
    /// </summary>
    private readonly TimeSpan _transientRetryDelay;
    /// <summary>
    /// Set only after a successful enrollment, so the check-in payload prefers it over the key read
    /// from configuration.
    /// </summary>
    private string? _justIssuedApiKey;

    public AgentCheckInService(
        HttpClient httpClient,
        IConfiguration configuration,
        ILogger<AgentCheckInService> logger,
        IOptions<AgentOptions> agentOptions,
        IOptions<ServerOptions> serverOptions,
        IAgentApiKeyProvider apiKeyProvider,
        IServerLicenseMonitor licenseMonitor,
        IAgentCertificateProvider? certificateProvider = null,
        TimeSpan? transientRetryDelay = null)
    {
        _httpClient = httpClient;
        _configuration = configuration;
        _logger = logger;
        _agentOptions = agentOptions.Value;
        _serverOptions = serverOptions.Value;
        _apiKeyProvider = apiKeyProvider;
        _licenseMonitor = licenseMonitor;
        _certificateProvider = certificateProvider;
        _transientRetryDelay = transientRetryDelay ?? TimeSpan.FromSeconds(RetryIntervalSeconds);
    }

    /// <summary>
    /// First-start enrollment. Idempotent: no-op if <c>ApiAuth:ApiKey</c> is set. Otherwise posts to the server's enroll
    /// endpoint with either the one-time operator token (preferred when configured) or our cert thumbprint (auto-enroll). On success
    /// the returned thumbprint and API key replace whatever was in <c>appsettings.json</c> atomically.
    /// </summary>
    public async Task<bool> EnrollIfNeededAsync(CancellationToken cancellationToken = default)
    {
        // The token is read before the early return but is only used once no key exists.
        var existingApiKey = _configuration.GetValue<string>("ApiAuth:ApiKey");
        var enrollmentToken = _configuration.GetValue<string>("Agent:EnrollmentToken");
        // Any non-blank existing key counts as already enrolled, and no request is sent.
        if (!string.IsNullOrWhiteSpace(existingApiKey))
        {
            return true;
        }

        if (_certificateProvider is null)
        {
            _logger.LogError("Enrollment skipped: HTTPS is not enabled on this agent (no IAgentCertificateProvider).");
            return false;
        }

        var hasToken = !string.IsNullOrWhiteSpace(enrollmentToken);
        // A missing Agent:Id is sent as 0.
        var preexistingAgentId = _configuration.GetValue<int?>("Agent:Id") ?? 0;

        var enrollUrl = $"{_serverOptions.GetUrl()}/api/agents/enroll";
        var payload = new
        {
            AgentId = preexistingAgentId,
            EnrollmentToken = enrollmentToken ?? string.Empty,
            ClientThumbprint = _certificateProvider.Thumbprint,
            Hostname = _agentOptions.Hostname,
            Port = _agentOptions.Port,
            Name = _agentOptions.Name,
            UseHttps = _agentOptions.UseHttps,
            IsPollingAgent = _agentOptions.IsPollingAgent
        };
        // Serialized once; each pass builds fresh StringContent from it because the using
        // declaration disposes the content at the end of the iteration.
        var payloadJson = JsonSerializer.Serialize(payload);

        // Enrollment must not give up while Server Management is missing a license: the sysadmin might be standing right there
        // about to paste a new key. Keep retrying the post on the license retry interval until it lands or the agent is cancelled.
        while (true)
        {
            using var content = new StringContent(payloadJson, Encoding.UTF8, "application/json");
            try
            {
                // Raised to Information while parked, so each slow probe stays visible in normal
                // logs.
                _logger.Log(
                    _licenseMonitor.IsServerUnlicensed ? LogLevel.Information : LogLevel.Debug,
                    "Enrolling agent {AgentName} ({Mode}) with server {Url}, pinned thumbprint {Thumbprint}",
                    _agentOptions.Name, hasToken ? "token" : "auto", enrollUrl, _certificateProvider.Thumbprint);

                var response = await _httpClient.PostAsync(enrollUrl, content, cancellationToken);
                var json = await response.Content.ReadAsStringAsync(cancellationToken);

                // Checked before the success test. The delay throws on cancellation, and that
                // exception is caught below, so a parked enrollment returns false on shutdown.
                if (ServerLicenseResponse.IsUnlicensed(response.StatusCode, json))
                {
                    _licenseMonitor.ReportUnlicensedResponse("agent enrollment");
                    await Task.Delay(_licenseMonitor.UnlicensedRetryInterval, cancellationToken);
                    continue;
                }

                // Any other error status ends enrollment at once, without a retry.
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogError("Enrollment failed: {StatusCode} {Body}", response.StatusCode, json);
                    return false;
                }

                var parsed = JsonSerializer.Deserialize<EnrollResponse>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
                // Both the key and the server thumbprint are required; the AgentId in the response
                // is not used.
                if (parsed is null || string.IsNullOrEmpty(parsed.ApiKey) || string.IsNullOrEmpty(parsed.ServerThumbprint))
                {
                    _logger.LogError(
                        "Enrollment response was malformed: ApiKey present {HasApiKey}, ServerThumbprint present {HasThumbprint}",
                        !string.IsNullOrEmpty(parsed?.ApiKey), !string.IsNullOrEmpty(parsed?.ServerThumbprint));
                    return false;
                }

                // The file is written before memory is updated. An exception from the write falls
                // into the general catch, which retries only while the server is parked and
                // otherwise returns false.
                PersistEnrollmentResult(parsed.ApiKey, parsed.ServerThumbprint);
                _justIssuedApiKey = parsed.ApiKey;
                // Hands the key to the provider so it can be used without rereading configuration.
                _apiKeyProvider.Set(parsed.ApiKey);
                _licenseMonitor.ReportServerOk();

                _logger.LogInformation("Enrollment succeeded; ApiKey persisted to appsettings.json");
                return true;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                _logger.LogInformation("Enrollment cancelled during shutdown.");
                return false;
            }
            catch (Exception ex)
            {
                // Transport failures are retried only while the monitor already considers the
                // server unlicensed; otherwise the first failure is final.
                if (_licenseMonitor.IsServerUnlicensed)
                {
                    _logger.LogWarning(
                        ex,
                        "Server unreachable while parked awaiting license activation; retrying enrollment in {Interval}.",
                        _licenseMonitor.UnlicensedRetryInterval);
                    try
                    {
                        await Task.Delay(_licenseMonitor.UnlicensedRetryInterval, cancellationToken);
                    }
                    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                    {
                        _logger.LogInformation("Enrollment cancelled during shutdown.");
                        return false;
                    }

                    continue;
                }

                _logger.LogError(ex, "Enrollment request failed: {Message}", ex.Message);
                return false;
            }
        }
    }

    /// <summary>
    /// Writes <c>ApiAuth:ApiKey</c>, <c>Agent:ServerThumbprint</c>; clears the one-time <c>Agent:EnrollmentToken</c>. Uses a temp-file + atomic move
    /// so a crash mid-write can't leave a half-written file on disk.
    /// </summary>
    private void PersistEnrollmentResult(string apiKey, string serverThumbprint)
    {
        // Resolved against the application base directory rather than the current working
        // directory.
        var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        JsonObject root;
        if (File.Exists(path))
        {
            var text = File.ReadAllText(path);
            // Comments and trailing commas are tolerated on read but are not written back. A root
            // that is not a JSON object is replaced by an empty object, so its old content is
            // dropped.
            root = (JsonNode.Parse(text, documentOptions: new JsonDocumentOptions
                   {
                       CommentHandling = JsonCommentHandling.Skip,
                       AllowTrailingCommas = true
                   }) as JsonObject)
                ?? new JsonObject();
        }
        else
        {
            root = new JsonObject();
        }

        // A missing or non-object ApiAuth section is replaced by a new object; other keys in an
        // existing section are kept.
        if (root["ApiAuth"] is not JsonObject apiAuth)
        {
            apiAuth = new JsonObject();
        }

        apiAuth["ApiKey"] = apiKey;
        // Reassignment attaches the section to the root when it was newly created.
        root["ApiAuth"] = apiAuth;

        if (root["Agent"] is not JsonObject agentSection)
        {
            agentSection = new JsonObject();
        }

        agentSection["ServerThumbprint"] = serverThumbprint;
        // Blanked rather than removed, so the key stays present in the file.
        agentSection["EnrollmentToken"] = string.Empty;
        root["Agent"] = agentSection;

        var json = root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        // The full document goes to a sibling temp file first, and the move then replaces the
        // original in one step.
        var tmp = path + ".enrolltmp";
        File.WriteAllText(tmp, json);
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// Posts to <c>/api/agents/checkin</c> until it succeeds or <see cref="RetryAttempts"/> transient failures have
    /// accumulated. While the server reports that it is unlicensed, the agent parks here and probes on the license retry
    /// interval without consuming the transient retry budget; transport errors follow the same rule once the server is
    /// known to be license-parked, so only an explicit stop breaks the loop.
    /// </summary>
    public async Task<int?> CheckInWithServerAsync(CancellationToken cancellationToken = default)
    {
        var url = $"{_serverOptions.GetUrl()}/api/agents/checkin";
        // Counts ordinary failures only; the license branches leave it unchanged or reset it.
        int attempt = 0;

        var payload = new
        {
            AgentName = _agentOptions.Name,
            PrimaryFqdn = _serverOptions.Hostname,
            PrimaryPort = _serverOptions.Port,
            AgentHostname = _agentOptions.Hostname,
            AgentPort = _agentOptions.Port,
            ApiKey = _justIssuedApiKey ?? _configuration.GetValue<string>("ApiAuth:ApiKey"),
            UseHttps = _agentOptions.UseHttps,
            IsPollingAgent = _agentOptions.IsPollingAgent
        };
        var payloadJson = JsonSerializer.Serialize(payload);

        while (attempt < RetryAttempts)
        {
            using var content = new StringContent(payloadJson, Encoding.UTF8, "application/json");
            try
            {
                _logger.Log(
                    _licenseMonitor.IsServerUnlicensed ? LogLevel.Information : LogLevel.Debug,
                    "Check-in attempt ({Failures}/{MaxAttempts} transient failures so far) to {Url}",
                    attempt, RetryAttempts, url);

                var response = await _httpClient.PostAsync(url, content, cancellationToken);
                // Any success status ends the loop, even if the body lacks an AgentId.
                if (response.IsSuccessStatusCode)
                {
                    var body = await response.Content.ReadAsStringAsync(cancellationToken);
                    _licenseMonitor.ReportServerOk();
                    _logger.LogInformation("Agent check-in successful: {Response}", body);
                    try
                    {
                        // A parse failure or missing AgentId still counts as a successful check-in
                        // but yields null.
                        var parsed = JsonSerializer.Deserialize<CheckInResponse>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        if (parsed?.AgentId is not null)
                        {
                            _logger.LogInformation("Agent ID from check-in: {AgentId}", parsed.AgentId);
                            return parsed.AgentId;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to parse agent ID from check-in response");
                    }
                    return null;
                }

                var errorContent = await response.Content.ReadAsStringAsync(cancellationToken);
                // Resetting gives a full budget once the server is licensed again. For example,
                // after three failures an unlicensed reply sets attempt back to 0, and ten new
                // failures are needed before giving up.
                if (ServerLicenseResponse.IsUnlicensed(response.StatusCode, errorContent))
                {
                    // Server is up but parked: don't burn the retry budget on a server that refuses to serve us because its
                    // license is missing. Sit here on the license retry interval until it comes back licensed.
                    attempt = 0;
                    _licenseMonitor.ReportUnlicensedResponse("agent check-in");
                    // Cancellation during this delay, or the delays below inside the try, is
                    // caught by the cancellation handler and returns null.
                    await Task.Delay(_licenseMonitor.UnlicensedRetryInterval, cancellationToken);
                    continue;
                }

                if (ServerLicenseResponse.IsLicenseCheckPending(response.StatusCode, errorContent))
                {
                    // The server's license check is still pending: retry shortly without consuming the transient retry budget.
                    _logger.LogDebug("Server license check still pending; retrying check-in shortly.");
                    // Uses the short transient delay, and attempt keeps its value.
                    await Task.Delay(_transientRetryDelay, cancellationToken);
                    continue;
                }

                // Any other error status while parked is treated like the unlicensed case and is
                // not counted.
                if (_licenseMonitor.IsServerUnlicensed)
                {
                    // Stay parked until the server is licensed or the agent stops; do not consume the transient retry budget.
                    _logger.LogDebug(
                        "Check-in got {StatusCode} while parked awaiting license activation; continuing one-minute probes.",
                        response.StatusCode);
                    await Task.Delay(_licenseMonitor.UnlicensedRetryInterval, cancellationToken);
                    continue;
                }

                // The increment happens inside the log call, so the logged number is the new
                // failure count.
                _logger.LogWarning(
                    "Check-in attempt {Attempt} failed with status {StatusCode}: {Error}",
                    ++attempt, response.StatusCode, errorContent);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                _logger.LogInformation("Agent check-in cancelled during shutdown.");
                return null;
            }
            catch (Exception ex)
            {
                // Same parking rule as enrollment: while unlicensed, exceptions wait on the
                // license interval instead of counting.
                if (_licenseMonitor.IsServerUnlicensed)
                {
                    _logger.LogWarning(
                        ex,
                        "Server unreachable while parked awaiting license activation; retrying in {Interval}.",
                        _licenseMonitor.UnlicensedRetryInterval);
                    try
                    {
                        await Task.Delay(_licenseMonitor.UnlicensedRetryInterval, cancellationToken);
                    }
                    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                    {
                        _logger.LogInformation("Agent check-in cancelled during shutdown.");
                        return null;
                    }
                    continue;
                }

                _logger.LogWarning(
                    ex,
                    "Check-in attempt {Attempt} failed with exception: {Message}",
                    ++attempt, ex.Message);
            }

            // Skipped after the continue paths, which already waited. It is also skipped after the
            // tenth failure, so for example attempt reaching 10 leaves the loop at once without a
            // final delay.
            if (attempt > 0 && attempt < RetryAttempts)
            {
                _logger.LogInformation("Waiting {Delay} before next retry...", _transientRetryDelay);
                try
                {
                    await Task.Delay(_transientRetryDelay, cancellationToken);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    _logger.LogInformation("Agent check-in cancelled during shutdown.");
                    return null;
                }
            }
        }

        // Reached only after RetryAttempts counted failures; the null result is the same as on
        // cancellation or an unparsable success.
        _logger.LogError("Agent check-in failed after {Attempts} attempts. Agent will stop.", RetryAttempts);
        return null;
    }

    /// <summary>
    /// Posts with no body and no cancellation token. An error status returns false, but an
    /// exception returns true.
    /// </summary>
    public async Task<bool> RequestCloneAuditAsync(int agentId)
    {
        var url = $"{_serverOptions.GetUrl()}/api/server/agent/{agentId}/audit-clones";
        try
        {
            _logger.LogInformation("Sending clone audit request to {Url}", url);
            // Null content sends the POST with an empty body.
            var response = await _httpClient.PostAsync(url, null);
            if (response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync();
                _logger.LogInformation("Clone audit request successful: {Response}", content);
                return true;
            }
            else
            {
                // The error body is read only so it can be logged.
                var error = await response.Content.ReadAsStringAsync();
                _logger.LogWarning("Clone audit request failed with status {StatusCode}: {Error}", response.StatusCode, error);
                return false;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Clone audit request failed with exception: {Message}", ex.Message);
            // Return true to allow agent to start even if audit fails
            return true;
        }
    }

    /// <summary>
    /// Deserialized case-insensitively; enrollment reads only ApiKey and ServerThumbprint.
    /// </summary>
    private record EnrollResponse(int AgentId, string ApiKey, string ServerThumbprint);
}

/// <summary>
/// Check-in reads only AgentId from this type; the other properties are bound but unused here.
/// </summary>
public class CheckInResponse
{
    public bool Success { get; set; }
    public int? AgentId { get; set; }
    public string? AgentName { get; set; }
    public string? Message { get; set; }
}
