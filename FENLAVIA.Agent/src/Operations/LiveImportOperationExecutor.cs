/*
 * Turns two manager operations into results: a live SQL Server import into a VHDX path and a
 * streamed file download from a peer agent. The import path reads request fields from the JSON
 * elements, builds a LiveImportRequest and runs it through an orchestrator resolved from a
 * per-call DI scope. The orchestrator's progress updates are forwarded to the progress reporter.
 * The fetch path reads its parameters by serialising them to JSON, then streams the HTTP body to
 * disk and sends throttled progress reports. Both methods end by returning an anonymous object
 * with a success flag, and most failures are returned as an error string rather than thrown.
 */
using System.Text.Json;
using FENLAVIA.Agent.Models;
using FENLAVIA.Agent.Services.LiveImport;
using FENLAVIA.Agent.Services.LiveImport.Probe;
using FENLAVIA.Agent.Services.LiveImport.TSql;
using FENLAVIA.Utilities;

namespace FENLAVIA.Agent.Services.Operations;

/// <summary>
/// Backs the two operations the manager calls in migrate-live-sql mode:
///   * live_import_branch        — runs the full pull-mode import on the destination agent
///   * fetch_remote_artifact     — HTTP fetch via PinnedThumbprintValidator
///
/// Progress reporting is fed through <see cref="IAgentOperationProgressReporter"/>, mapping the
/// orchestrator's <see cref="LiveImportProgressUpdate"/> stream onto <c>OperationProgress</c>.
/// </summary>
public class LiveImportOperationExecutor : ILiveImportOperationExecutor
{
    /// <summary>
    /// Shared by both operations: the import forwards orchestrator updates through it, and the
    /// fetch reports its own start, byte counts and completion.
    /// </summary>
    private readonly IAgentOperationProgressReporter _progressReporter;
    private readonly ILogger<LiveImportOperationExecutor> _logger;

    /// <summary>
    /// IServiceProvider is injected so we can create a fresh DI scope per
    /// branch execution. The scope is disposed once the operation has finished.
    /// </summary>
    private readonly System.IServiceProvider _serviceProvider;

    /// <summary>
    /// The singleton-like dependencies are stored as given; per-operation services are resolved
    /// later through the scope created in ExecuteLiveImportBranchAsync.
    /// </summary>
    public LiveImportOperationExecutor(
        IAgentOperationProgressReporter progressReporter,
        ILogger<LiveImportOperationExecutor> logger,
        System.IServiceProvider serviceProvider)
    {
        _progressReporter = progressReporter;
        _logger = logger;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Executes the <c>live_import_branch</c> operation. The manager packages a full
    /// <see cref="LiveImportRequest"/>-shaped JSON blob with <c>operation="live_import_branch"</c>;
    /// this method unpacks it, opens a fresh DI scope and resolves per-invocation
    /// <see cref="ILiveImportOrchestrator"/>, runs <see cref="ILiveImportOrchestrator.ExecuteAsync"/>,
    /// and translates the resulting <see cref="LiveImportOutcome"/> into a loose result object.
    /// </summary>
    public async Task<object> ExecuteLiveImportBranchAsync(int operationId, JsonElement root, JsonElement liveSource)
    {
        // A missing property and a JSON null both become an empty string, so both fail the
        // required check that follows.
        var vhdxPath = root.TryGetProperty("vhdxPath", out var v) ? v.GetString() ?? "" : "";
        if (string.IsNullOrWhiteSpace(vhdxPath))
        {
            return new { success = false, error = "vhdxPath is required for live import." };
        }

        var server = liveSource.TryGetProperty("server", out var s) ? s.GetString() ?? "" : "";
        // Port falls back to 1433 when the property is absent or not a JSON number, for example a
        // quoted "1433".
        var port = liveSource.TryGetProperty("port", out var p) && p.ValueKind == JsonValueKind.Number ? p.GetInt32() : 1433;
        var databaseName = liveSource.TryGetProperty("databaseName", out var db) ? db.GetString() ?? "" : "";
        // An absent or null authMode becomes "Sql", which the mapping below turns into
        // SqlAuthentication.
        var authModeRaw = liveSource.TryGetProperty("authMode", out var am) ? am.GetString() ?? "Sql" : "Sql";
        var username = liveSource.TryGetProperty("username", out var un) ? un.GetString() : null;
        var password = liveSource.TryGetProperty("password", out var pw) ? pw.GetString() : null;
        var transportRaw = liveSource.TryGetProperty("transport", out var tr) ? tr.GetString() ?? "S3" : "S3";
        // Boolean flags are true only for a literal JSON true; absent, false or a string "true"
        // all read as false.
        var manualMode = liveSource.TryGetProperty("manualBackupMode", out var mm) && mm.ValueKind == JsonValueKind.True;
        var useZstd = liveSource.TryGetProperty("useZstdCompression", out var zz) && zz.ValueKind == JsonValueKind.True;
        // MaxRetries defaults to 1 when the property is absent or not a number.
        var retries = liveSource.TryGetProperty("maxRetries", out var rr) && rr.ValueKind == JsonValueKind.Number ? rr.GetInt32() : 1;
        var saveProfile = liveSource.TryGetProperty("saveConnectionProfile", out var sp) && sp.ValueKind == JsonValueKind.True;
        // A missing or non-numeric size stays null rather than zero, so the request can tell
        // "unknown" apart from an empty source.
        var estimated = liveSource.TryGetProperty("estimatedSourceSizeBytes", out var eb) && eb.ValueKind == JsonValueKind.Number ? eb.GetInt64() : (long?)null;
        // A null or absent importId is replaced by a new GUID in "N" format: 32 hex digits without
        // hyphens.
        var importId = liveSource.TryGetProperty("importId", out var ii) ? (ii.GetString() ?? Guid.NewGuid().ToString("N")) : Guid.NewGuid().ToString("N");

        // This check runs only after all fields are read, so the vhdxPath error is the one
        // returned when several required fields are missing.
        if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(databaseName))
        {
            return new { success = false, error = "liveSource.server and liveSource.databaseName are required." };
        }

        // The comparison is exact and case-sensitive: "Windows" selects Windows authentication,
        // but "windows" or any other value falls through to SQL authentication.
        var authMode = authModeRaw == "Windows" || authModeRaw == "WindowsAuthentication"
            ? LiveSourceAuthMode.WindowsAuthentication
            : LiveSourceAuthMode.SqlAuthentication;

        // The match is case-insensitive, so "SMB" and "smb" both give Smb. An absent value
        // defaults to "S3", while any unrecognised value such as "azure" becomes Disk.
        var transport = transportRaw.ToLowerInvariant() switch
        {
            "smb" => BackupTransport.Smb,
            "s3" => BackupTransport.S3,
            _ => BackupTransport.Disk
        };

        var request = new LiveImportRequest(
            Server: server,
            Port: port,
            DatabaseName: databaseName,
            AuthMode: authMode,
            Username: username,
            Password: password,
            Transport: transport,
            ManualBackupMode: manualMode,
            UseZstdCompression: useZstd,
            MaxRetries: retries,
            SaveConnectionProfile: saveProfile,
            EstimatedSourceSizeBytes: estimated,
            ImportId: importId);

        // Per-invocation scope so the orchestrator and its dependencies are created fresh
        // and live exactly as long as this operation.
        using var scope = _serviceProvider.CreateScope();
        // This call sits before the try block, so a missing registration throws out of the method
        // instead of becoming an error result.
        var orchestrator = scope.ServiceProvider.GetRequiredService<ILiveImportOrchestrator>();

        // Progress<T> takes a synchronous Action, so this async lambda runs fire-and-forget.
        // Reporter calls are not awaited by the orchestrator and may overlap or finish out of
        // order. Their exceptions cannot reach the try block below, so they are caught and logged
        // here; one escaping an async void handler would end the process.
        var progress = new Progress<LiveImportProgressUpdate>(async upd =>
        {
            try
            {
                await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress
                {
                    PercentComplete = upd.PercentComplete,
                    CurrentPath = upd.Status,
                    StatusMessage = upd.Status,
                    CurrentMegabytesPerSecond = upd.CurrentMbps,
                    EstimatedTimeRemaining = upd.Eta,
                    ManualBackupTsql = upd.ManualBackupTsql,
                    LastUpdated = DateTime.UtcNow
                });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Live import progress update failed for operation {OperationId}", operationId);
            }
        });

        try
        {
            // CancellationToken.None means nothing in this method can stop the import early; it
            // ends only when the orchestrator returns or throws.
            var outcome = await orchestrator.ExecuteAsync(request, vhdxPath, progress, CancellationToken.None);

            // Projects the audit fields into an anonymous object whose property names match the
            // Audit members, so the serialised result carries the audit record on both the success
            // and failure paths.
            var auditRecord = new
            {
                outcome.Audit.ImportId,
                outcome.Audit.StartedUtc,
                outcome.Audit.CompletedUtc,
                outcome.Audit.OutcomeStatus,
                outcome.Audit.SourceServer,
                outcome.Audit.SourcePort,
                outcome.Audit.SourceDatabaseName,
                outcome.Audit.SourceVersion,
                outcome.Audit.SourceMajorVersion,
                outcome.Audit.SourceEdition,
                outcome.Audit.SourceHostPlatform,
                outcome.Audit.Transport,
                outcome.Audit.SinkEndpointHostPort,
                outcome.Audit.SinkResourceName,
                outcome.Audit.LeafCertSha256,
                outcome.Audit.BackupInitiatedBy,
                outcome.Audit.RetriesAllocated,
                outcome.Audit.RetriesConsumed,
                outcome.Audit.BytesTransferred,
                outcome.Audit.ImportedByUser
            };

            // On failure the byte and retry counts are still returned, and a null ErrorMessage is
            // replaced by a generic text.
            if (!outcome.Success)
            {
                _logger.LogWarning("Live import failed for {Server}:{Port}/{Db} after {Retries} retries: {Error}",
                    server, port, databaseName, outcome.RetriesConsumed, outcome.ErrorMessage);
                return new
                {
                    success = false,
                    error = outcome.ErrorMessage ?? "Live import failed.",
                    bytesTransferred = outcome.BytesTransferred,
                    retriesConsumed = outcome.RetriesConsumed,
                    audit = auditRecord
                };
            }

            _logger.LogInformation("Live import succeeded for {Server}:{Port}/{Db}: {Bytes} bytes, {Retries} retries used",
                server, port, databaseName, outcome.BytesTransferred, outcome.RetriesConsumed);

            // sizeBytes and bytesTransferred carry the same value, the orchestrator's transferred
            // byte count.
            return new
            {
                success = true,
                destinationPath = vhdxPath,
                sizeBytes = outcome.BytesTransferred,
                bytesTransferred = outcome.BytesTransferred,
                retriesConsumed = outcome.RetriesConsumed,
                sourceVersion = outcome.Audit.SourceVersion,
                sourceEdition = outcome.Audit.SourceEdition,
                audit = auditRecord
            };
        }
        catch (Exception ex)
        {
            // Catches orchestrator and result-building exceptions and returns only the message.
            // The scope is disposed as the method returns.
            _logger.LogError(ex, "Live import branch threw for {Server}:{Port}/{Db}", server, port, databaseName);
            return new { success = false, error = ex.Message };
        }
    }

    /// <summary>
    /// Executes the <c>fetch_remote_artifact</c> operation: streams a single file from a peer
    /// agent to a local path using <see cref="PinnedThumbprintValidator"/> for TLS pinning.
    /// </summary>
    /// <remarks>
    /// The fetch is bounded by a 6-hour timeout to accommodate large VHDXs while still
    /// eventually releasing the operation if the network path stalls.
    /// </remarks>
    public async Task<object> ExecuteFetchRemoteArtifactAsync(int operationId, object parameters)
    {
        try
        {
            // Serialising the parameters object and parsing it back lets the method read any
            // object shape through the same TryGetProperty pattern. The document lives until the
            // method ends.
            var json = JsonSerializer.Serialize(parameters);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            var sourceUrl = root.TryGetProperty("sourceAgentUrl", out var urlProp) ? urlProp.GetString() ?? "" : "";
            var apiKey = root.TryGetProperty("sourceAgentApiKey", out var apiKeyProp) ? apiKeyProp.GetString() ?? "" : "";
            // Unlike the four fields below, the thumbprint is not part of the required check;
            // whatever string is read, empty included, is passed on to the validator.
            var thumbprint = root.TryGetProperty("sourceAgentThumbprint", out var thumbprintProp) ? thumbprintProp.GetString() ?? "" : "";
            var sourceFilePath = root.TryGetProperty("sourceFilePath", out var sourcePathProp) ? sourcePathProp.GetString() ?? "" : "";
            var destinationPath = root.TryGetProperty("destinationFilePath", out var destinationProp) ? destinationProp.GetString() ?? "" : "";
            // Used only as a fallback total when the response has no Content-Length; 0 means the
            // size is unknown.
            var expectedSizeBytes = root.TryGetProperty("expectedSizeBytes", out var sz) && sz.ValueKind == JsonValueKind.Number ? sz.GetInt64() : 0L;

            if (string.IsNullOrWhiteSpace(sourceUrl) || string.IsNullOrWhiteSpace(apiKey) ||
                string.IsNullOrWhiteSpace(sourceFilePath) || string.IsNullOrWhiteSpace(destinationPath))
            {
                return new { success = false, error = "sourceAgentUrl, sourceAgentApiKey, sourceFilePath and destinationFilePath are required" };
            }

            // GetDirectoryName gives null or empty for a bare file name or a root path, and then
            // no directory is created. CreateDirectory also builds any missing parent folders.
            var dir = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Server certificate checks are delegated to the callback built from the thumbprint.
            // The handler is owned by the HttpClient below and disposed with it.
            var handler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback =
                    PinnedThumbprintValidator.Create(new[] { thumbprint }, _logger)
            };

            using var http = new System.Net.Http.HttpClient(handler) { Timeout = TimeSpan.FromHours(6) };
            // The API key goes on every request this client sends, which here is the single
            // download.
            http.DefaultRequestHeaders.Add("X-Api-Key", apiKey);

            var downloadUrl = sourceUrl.TrimEnd('/') + "/api/files/import-artifact?path=" + Uri.EscapeDataString(sourceFilePath);
            _logger.LogInformation("Fetching artefact from {Url} to {Local}", downloadUrl, destinationPath);

            // Reports 1% before the request starts so the operation shows activity while the
            // connection and headers are pending. Unlike the import's updates, this call is
            // awaited.
            await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress
            {
                PercentComplete = 1,
                CurrentPath = "__i18n:Agent_Progress_FetchingArtefact",
                StatusMessage = "__i18n:Agent_Progress_FetchingArtefact",
                LastUpdated = DateTime.UtcNow
            });

            // ResponseHeadersRead returns once the headers arrive, so the body is read from the
            // stream below instead of being buffered whole in memory.
            using var response = await http.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead);
            if (!response.IsSuccessStatusCode)
            {
                // The whole error body is read and placed in both the log and the returned error
                // text.
                var body = await response.Content.ReadAsStringAsync();
                _logger.LogWarning("Artefact fetch failed: {Status} {Body}", response.StatusCode, body);
                return new { success = false, error = $"Fetch failed ({(int)response.StatusCode}): {body}" };
            }

            // Content-Length takes priority over the caller's expected size; if both are missing,
            // the total is 0 and progress switches to the unknown-size form.
            var totalReported = response.Content.Headers.ContentLength ?? expectedSizeBytes;
            var bytesWritten = 0L;
            var buffer = new byte[64 * 1024];
            var lastProgressUtc = DateTime.UtcNow;

            await using var srcStream = await response.Content.ReadAsStreamAsync();
            // FileMode.Create truncates any existing file at the destination, and FileShare.None
            // keeps other handles off it during the write.
            await using var dstStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 65536, useAsync: true);

            int read;
            // Each chunk is written before the next read, and the loop ends when ReadAsync returns
            // 0 at end of stream.
            while ((read = await srcStream.ReadAsync(buffer.AsMemory(0, buffer.Length))) > 0)
            {
                await dstStream.WriteAsync(buffer.AsMemory(0, read));
                bytesWritten += read;

                var now = DateTime.UtcNow;
                // Throttles reporting to at most one update per second, however many chunks arrive
                // in between.
                if ((now - lastProgressUtc).TotalSeconds >= 1)
                {
                    // Example: 30,000,000 of 120,000,000 bytes gives 25. The clamp keeps
                    // mid-transfer values within 1–99 even when more bytes arrive than announced,
                    // leaving 100 for the final report. An unknown total shows a fixed 50.
                    var pct = totalReported > 0 ? (int)Math.Clamp((double)bytesWritten * 100 / totalReported, 1, 99) : 50;
                    await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress
                    {
                        PercentComplete = pct,
                        CurrentPath = $"{bytesWritten:N0} / {(totalReported > 0 ? totalReported.ToString("N0") : "?")} bytes",
                        StatusMessage = "__i18n:Agent_Progress_FetchingArtefact",
                        LastUpdated = now
                    });
                    lastProgressUtc = now;
                }
            }

            // Sent once the stream is exhausted and before the success result is returned, so 100%
            // appears only after all bytes are written.
            await _progressReporter.UpdateOperationProgressAsync(operationId, new OperationProgress
            {
                PercentComplete = 100,
                CurrentPath = $"{bytesWritten:N0} bytes",
                StatusMessage = "__i18n:Agent_Progress_FetchCompleted",
                LastUpdated = DateTime.UtcNow
            });

            _logger.LogInformation("Artefact fetch complete: {Bytes} bytes -> {Path}", bytesWritten, destinationPath);
            return new { success = true, bytesTransferred = bytesWritten, localPath = destinationPath };
        }
        catch (Exception ex)
        {
            // Any exception from parsing, directory creation, the HTTP call or the file write ends
            // up here and is returned as its message only.
            _logger.LogError(ex, "fetch_remote_artifact threw");
            return new { success = false, error = ex.Message };
        }
    }
}
