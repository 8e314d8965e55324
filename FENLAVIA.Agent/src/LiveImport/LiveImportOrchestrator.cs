/*
 * Runs one live import of a SQL Server database toward a destination VHDX path. It probes the
 * source with the supplied credentials and checks that the login's BACKUP permission matches the
 * chosen mode. It then opens a transport sink and either executes the generated BACKUP DATABASE
 * statement itself or hands it to the operator through the progress channel. Sink throughput
 * events become percent and rate updates, and a bounded loop repeats the backup and the wait for
 * the sink. Each outcome carries an audit entry, which is screened for credential-shaped fields
 * before the successful path returns it.
 */
using System.Data.Common;
using FENLAVIA.Agent.Services.LiveImport.Audit;
using FENLAVIA.Agent.Services.LiveImport.Policy;
using FENLAVIA.Agent.Services.LiveImport.Probe;
using FENLAVIA.Agent.Services.LiveImport.Safety;
using FENLAVIA.Agent.Services.LiveImport.Sinks;
using FENLAVIA.Agent.Services.LiveImport.Tls;
using FENLAVIA.Agent.Services.LiveImport.TSql;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Data.SqlClient;

namespace FENLAVIA.Agent.Services.LiveImport;

/// <summary>
/// Drives the live-import state machine. Pluggable sink (SMB, S3 or disk)
/// hides transport specifics from this orchestrator; the probe runs first,
/// then the chosen sink opens, then the BACKUP DATABASE statement is issued
/// (auto mode) or the operator is asked to run it (manual mode), then the
/// orchestrator waits for the sink to complete and builds the audit record.
/// </summary>
public sealed class LiveImportOrchestrator : ILiveImportOrchestrator
{
    private readonly ILiveSourceProbeService _probe;
    private readonly ILiveImportSafetyGuard _guard;
    private readonly IAgentCertificateAuthority _ca;
    private readonly AdaptiveRetryPolicy _retryPolicy;
    private readonly S3SinkOptions _s3Options;
    private readonly ILogger<LiveImportOrchestrator> _logger;
    /// <summary>
    /// Set once the sink's credential-setup T-SQL has run on this instance, so later automatic
    /// BACKUP attempts skip re-creating the credential.
    /// </summary>
    private bool _credentialCreated;

    public LiveImportOrchestrator(
        ILiveSourceProbeService probe,
        ILiveImportSafetyGuard guard,
        IAgentCertificateAuthority ca,
        AdaptiveRetryPolicy retryPolicy,
        IOptions<S3SinkOptions> s3Options,
        ILogger<LiveImportOrchestrator> logger)
    {
        _probe = probe;
        _guard = guard;
        _ca = ca;
        _retryPolicy = retryPolicy;
        // Falls back to default S3 options when the options container holds null, so CreateSink
        // always passes a non-null options object to S3Sink.
        _s3Options = s3Options.Value ?? new S3SinkOptions();
        _logger = logger;
    }

    /// <summary>
    /// Probe and permission problems come back as failed outcomes rather than exceptions.
    /// Exceptions from opening the sink or waiting on it propagate after the sink is disposed.
    /// Progress reports 5 while probing, 10 to 80 during transfer and 100 on success.
    /// </summary>
    public async Task<LiveImportOutcome> ExecuteAsync(
        LiveImportRequest request,
        string destinationVhdxPath,
        IProgress<LiveImportProgressUpdate>? progress,
        CancellationToken cancellationToken)
    {
        var startedUtc = DateTime.UtcNow;
        // Created per run and captured by the throughput handler below, so each import's rate and
        // remaining-time estimates start fresh.
        var sampler = new ThroughputSampler();
        progress?.Report(new LiveImportProgressUpdate("Probing source", 5, null, null));

        // 1. Probe — also exercises the credentials.
        var probeDetails = new LiveSourceConnectionDetails(request.Server, request.Port, request.DatabaseName,
            request.AuthMode, request.Username, request.Password);
        var probeResult = await _probe.ProbeAsync(probeDetails, cancellationToken);
        if (!probeResult.Success)
        {
            return FailedOutcome(request, startedUtc, 0,
                $"Probe failed: {probeResult.ErrorMessage}",
                "?",
                null);
        }
        // A null HasBackupPermission counts as no permission, so auto mode stops here while manual
        // mode continues.
        if (!(probeResult.HasBackupPermission ?? false) && !request.ManualBackupMode)
        {
            return FailedOutcome(request, startedUtc, 0,
                "Source login lacks BACKUP DATABASE permission.",
                probeResult.HostPlatform ?? "?",
                probeResult.ProductMajorVersion);
        }
        // Only a definite true trips this check; a null permission result lets manual mode
        // proceed.
        if ((probeResult.HasBackupPermission ?? false) && request.ManualBackupMode)
        {
            // Refuse if the credentials are too powerful.
            return FailedOutcome(request, startedUtc, 0,
                "Manual-mode credentials must NOT have BACKUP DATABASE permission. Either switch to auto mode or use a read-only login for the probe.",
                probeResult.HostPlatform ?? "?",
                probeResult.ProductMajorVersion);
        }

        // 2. Open the sink (transport-specific).
        var sink = CreateSink(request.Transport);
        try
        {
            // The size hint prefers the caller's estimate and falls back to the probe's estimate;
            // either may be null.
            var sinkInfo = await sink.OpenAsync(new SinkOpenRequest(
                destinationVhdxPath,
                request.EstimatedSourceSizeBytes ?? probeResult.EstimatedDatabaseSizeBytes,
                request.ImportId,
                request.Server), cancellationToken);

            sink.ThroughputSample += (_, sample) =>
            {
                var snap = sampler.Sample(sample.UtcTimestamp, sample.BytesReceivedTotal,
                    request.EstimatedSourceSizeBytes ?? probeResult.EstimatedDatabaseSizeBytes);
                // Transfer progress is held within 10–80 so it sits between the probe (5) and
                // completion (100) stages. For example, 250 MB of an estimated 1,000 MB gives 25,
                // while 50 MB gives 5 and is raised to 10; bytes beyond the estimate cap at 80.
                // With no positive estimate, a fixed 50 is reported.
                int percent = snap.EstimatedTotalBytes is > 0
                    ? (int)Math.Clamp(snap.BytesReceived * 100.0 / snap.EstimatedTotalBytes.Value, 10, 80)
                    : 50;
                progress?.Report(new LiveImportProgressUpdate(
                    "Backing up",
                    percent,
                    snap.MegabytesPerSecond,
                    snap.EstimatedTimeRemaining));
            };

            // Retry loop — only applies to transport-side failures, not to
            // BACKUP semantics (the source can retry the BACKUP itself if
            // it wants).
            int maxAttempts = request.MaxRetries + 1;
            // Counts only attempts after the first, so it equals the retries actually used and
            // feeds both the outcome and the audit entry.
            int retriesConsumed = 0;
            SinkCompletionResult? completion = null;
            string? lastError = null;

            // With MaxRetries 2 the loop makes up to three attempts. Each attempt ends either with
            // a thrown BACKUP statement, which skips the sink wait, or with the sink's completion
            // result.
            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                if (attempt > 0)
                {
                    retriesConsumed++;
                    progress?.Report(new LiveImportProgressUpdate(
                        $"Retrying (attempt {attempt + 1} of {maxAttempts})", 10, null, null));
                    // Backoff is indexed from zero for the first retry, so attempt 1 waits
                    // BackoffFor(0). A cancellation during the delay throws out of ExecuteAsync
                    // after the sink is disposed.
                    await Task.Delay(AdaptiveRetryPolicy.BackoffFor(attempt - 1), cancellationToken);
                }

                // In auto mode the statement is executed before waiting on the sink; in manual
                // mode the sink wait stands in for the operator running it.
                if (!request.ManualBackupMode)
                {
                    try
                    {
                        await IssueBackupStatementAsync(request, probeResult, sinkInfo, cancellationToken);
                    }
                    catch (Exception ex)
                    {
                        // The exception message becomes the candidate final error. If this was the
                        // last attempt, completion is either null or a previous failed result, so
                        // the run reports failure with this message.
                        lastError = ex.Message;
                        _logger.LogWarning(ex, "BACKUP statement failed on attempt {Attempt}: {Message}",
                            attempt + 1, ex.Message);
                        continue; // retry
                    }
                }
                else
                {
                    // Manual mode — we return the T-SQL to the operator via
                    // the progress channel; the sink's wait will block until
                    // the operator runs it.
                    var sql = BackupStatementBuilder.Build(new BackupStatementRequest(
                        request.DatabaseName,
                        probeResult.ProductMajorVersion ?? 0,
                        (probeResult.HostPlatform ?? "").Equals("Windows", StringComparison.OrdinalIgnoreCase)
                            ? SourceOs.Windows : SourceOs.Linux,
                        request.Transport,
                        sinkInfo.DeviceTarget,
                        request.UseZstdCompression,
                        SupportsCompression: !IsExpressEdition(probeResult.Edition)));
                    // The generated statement passes the same safety check that auto mode applies
                    // before executing it.
                    _guard.EnsureSafe(sql);
                    // BACKUP TO URL needs the sink's credential, so its statement is shown first.
                    if (!string.IsNullOrEmpty(sinkInfo.CredentialSetupTSql))
                    {
                        _guard.EnsureSafe(sinkInfo.CredentialSetupTSql);
                        // Credential setup is prepended on every manual attempt, whereas auto mode
                        // skips it after the first successful creation.
                        sql = sinkInfo.CredentialSetupTSql + Environment.NewLine + sql;
                    }
                    // T-SQL cannot carry the SMB share's logon, so it is shown beside the statement.
                    var waiting = "Waiting for manual BACKUP. Run the displayed T-SQL on the source SQL Server.";
                    if (sink is SmbSink smb)
                    {
                        waiting += $" Its service account logs on to the SMB share on port {smb.Port} as {sinkInfo.AccessKeyOrUsername} with password {sinkInfo.SecretKeyOrPassword}.";
                    }
                    progress?.Report(new LiveImportProgressUpdate(
                        waiting,
                        15, null, null,
                        ManualBackupTsql: sql));
                }

                // Clears any earlier attempt's error so that a later failure without its own
                // message does not report a stale one.
                lastError = null;
                completion = await sink.WaitForCompletionAsync(cancellationToken);
                if (completion.Success) break;

                // The sink may have populated its own error (e.g. handshake
                // timeout). Don't lose the message when we retry.
                if (!string.IsNullOrWhiteSpace(completion.ErrorMessage))
                    lastError = completion.ErrorMessage;

                _logger.LogWarning("Sink completed with failure: {Error}", completion.ErrorMessage);
                // Loop will retry if attempts remain.
            }

            // completion is null when no attempt reached the sink wait, and that counts as
            // failure.
            bool success = completion?.Success ?? false;
            long totalBytes = sink.BytesReceived;
            var sinkError = completion?.ErrorMessage;
            // Prefer the most recent in-loop error over the sink's final message.
            var finalError = lastError ?? (string.IsNullOrWhiteSpace(sinkError) ? null : sinkError);
            // For example, a sink failure with a blank message and no in-loop error yields the
            // status "Failed: unknown".
            string status = success ? "Completed" : $"Failed: {finalError ?? "unknown"}";
            if (success) progress?.Report(new LiveImportProgressUpdate("Backup complete", 100, null, null));

            // Derived from the sink's runtime type rather than from request.Transport, and
            // anything other than S3Sink or SmbSink is recorded as "Disk".
            var transportName = sink switch { S3Sink => "S3", SmbSink => "SMB", _ => "Disk" };
            var audit = BuildAuditEntry(request, probeResult, sinkInfo, startedUtc, status,
                retriesConsumed, totalBytes, transportName);

            // Belt-and-braces: refuse to persist the entry if guards tripped
            // (someone forgot to scrub a field).
            var leaky = LiveImportAuditGuards.FindForbiddenPopulatedFields(audit);
            // When any field is flagged, the outcome is a failure even if the backup succeeded,
            // with bytes and retries still reported beside the rejected entry.
            if (leaky.Count > 0)
            {
                _logger.LogError("Audit entry leaked credential-shaped fields: {Fields}. Aborting write.",
                    string.Join(",", leaky));
                return new LiveImportOutcome(false, totalBytes, retriesConsumed,
                    "Audit safety guard tripped — refusing to persist potentially leaky audit entry.", audit);
            }

            return new LiveImportOutcome(success, totalBytes, retriesConsumed,
                success ? null : finalError, audit);
        }
        finally
        {
            // Runs on every exit after the sink is created, including exceptions and the
            // audit-guard return.
            if (sink is not null) await sink.DisposeAsync();
        }
    }

    /// <summary>
    /// Builds a fresh sink for each run, and the SMB sink is given port 4445. When the
    /// orchestrator's logger is not already typed for the sink, TypedLogger wraps it so output
    /// reaches the same underlying logger. An unknown transport throws before the try block, so
    /// there is nothing to dispose.
    /// </summary>
    private IBackupSink CreateSink(BackupTransport transport) => transport switch
    {
        BackupTransport.S3 => new S3Sink(_ca, _s3Options,
            _logger as ILogger<S3Sink> ?? new TypedLogger<S3Sink>(_logger)),
        BackupTransport.Smb => new SmbSink(port: 4445,
            logger: _logger as ILogger<SmbSink>
                ?? new TypedLogger<SmbSink>(_logger)),
        BackupTransport.Disk => new DiskSink(
            logger: _logger as ILogger<DiskSink>
                ?? new TypedLogger<DiskSink>(_logger)),
        _ => throw new ArgumentOutOfRangeException(nameof(transport), transport, "Unknown transport"),
    };

    /// <summary>
    /// Express editions cannot compress a backup. A null edition counts as not Express, so
    /// COMPRESSION is requested.
    /// </summary>
    private static bool IsExpressEdition(string? edition)
        => edition != null && edition.Contains("Express", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Connects via SqlClient on the agent's behalf and issues the BACKUP
    /// DATABASE statement. The orchestrator deliberately uses a fresh
    /// connection rather than the probe connection.
    /// </summary>
    private async Task IssueBackupStatementAsync(LiveImportRequest request, ProbeResult probe,
        SinkConnectionInfo sinkInfo, CancellationToken ct)
    {
        // Built the same way as the manual-mode statement. An unknown major version is passed as
        // 0, and any host platform other than Windows, including null, is treated as Linux.
        var sql = BackupStatementBuilder.Build(new BackupStatementRequest(
            request.DatabaseName,
            probe.ProductMajorVersion ?? 0,
            (probe.HostPlatform ?? "").Equals("Windows", StringComparison.OrdinalIgnoreCase)
                ? SourceOs.Windows : SourceOs.Linux,
            request.Transport,
            sinkInfo.DeviceTarget,
            request.UseZstdCompression,
            SupportsCompression: !IsExpressEdition(probe.Edition)));
        _guard.EnsureSafe(sql);
        // Once a credential has been created on this instance, retries skip the setup T-SQL. Both
        // statements are guard-checked before any connection is opened.
        var credentialSql = _credentialCreated ? null : sinkInfo.CredentialSetupTSql;
        if (!string.IsNullOrEmpty(credentialSql)) _guard.EnsureSafe(credentialSql);

        // Opens a new connection each attempt with mandatory encryption and server-certificate
        // validation. A CommandTimeout of 0 removes the client-side time limit, so long backups
        // are not cut off.
        var b = new SqlConnectionStringBuilder
        {
            DataSource = $"{request.Server},{request.Port}",
            InitialCatalog = request.DatabaseName,
            Encrypt = SqlConnectionEncryptOption.Mandatory,
            TrustServerCertificate = false,
            CommandTimeout = 0,
        };
        // SQL authentication uses the request's username and password; any other mode uses
        // integrated security under the agent process's identity.
        if (request.AuthMode == LiveSourceAuthMode.SqlAuthentication)
        {
            b.UserID = request.Username;
            b.Password = request.Password;
        }
        else
        {
            b.IntegratedSecurity = true;
        }

        await using var conn = new SqlConnection(b.ConnectionString);
        await conn.OpenAsync(ct);
        // BACKUP TO URL authenticates with the sink's credential; it is created once per run, and a
        // retried BACKUP reuses it.
        if (!string.IsNullOrEmpty(credentialSql))
        {
            await using var credential = new SqlCommand(credentialSql, conn);
            await credential.ExecuteNonQueryAsync(ct);
            // Set only after the setup statement succeeds, so a failure there leaves the flag
            // false and the next attempt runs the setup again.
            _credentialCreated = true;
        }
        // Runs on the same connection as the credential setup. The call returns only when the
        // server finishes or fails the BACKUP.
        await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 0 };
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Used for failures before a sink exists: the sink host and resource are blank, retries
    /// consumed is 0, and the status prefixes "Failed: " to the error. The executor is "operator"
    /// in manual mode and "agent" otherwise.
    /// </summary>
    private static LiveImportOutcome FailedOutcome(LiveImportRequest request, DateTime startedUtc,
        long bytes, string error, string hostPlatform, int? major)
    {
        var audit = new LiveImportAuditEntry(
            request.ImportId, startedUtc, DateTime.UtcNow,
            "Failed: " + error,
            request.Server, request.Port, request.DatabaseName,
            null, major, null, hostPlatform,
            request.Transport.ToString(),
            "", "", null,
            request.ManualBackupMode ? "operator" : "agent",
            request.MaxRetries, 0, bytes,
            ImportedByUser: "");
        return new LiveImportOutcome(false, bytes, 0, error, audit);
    }

    /// <summary>
    /// Records the sink's full device target as the host and derives the resource name from it.
    /// ImportedByUser is left empty, as in FailedOutcome.
    /// </summary>
    private static LiveImportAuditEntry BuildAuditEntry(LiveImportRequest request, ProbeResult probe,
        SinkConnectionInfo sinkInfo, DateTime startedUtc, string status, int retriesConsumed, long bytes,
        string transportName)
    {
        var host = sinkInfo.DeviceTarget;
        var resourceName = ExtractResourceName(sinkInfo.DeviceTarget);
        return new LiveImportAuditEntry(
            request.ImportId, startedUtc, DateTime.UtcNow,
            status,
            request.Server, request.Port, request.DatabaseName,
            probe.Version, probe.ProductMajorVersion, probe.Edition, probe.HostPlatform,
            transportName,
            host, resourceName, null,
            request.ManualBackupMode ? "operator" : "agent",
            request.MaxRetries, retriesConsumed, bytes,
            ImportedByUser: "");
    }

    private static string ExtractResourceName(string deviceTarget)
    {
        var parts = deviceTarget.Split('/', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 2 ? parts[^2] : "?";
    }

    /// <summary>Adapter so we can pass our existing ILogger{LiveImportOrchestrator} where a sink's typed logger is required.</summary>
    private sealed class TypedLogger<T>(ILogger inner) : ILogger<T>
    {
        /// <summary>
        /// Forwards every call unchanged, so scopes, level filtering and formatting all follow the
        /// wrapped logger.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => inner.BeginScope(state);
        public bool IsEnabled(LogLevel logLevel) => inner.IsEnabled(logLevel);
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
            => inner.Log(logLevel, eventId, state, exception, formatter);
    }
}
