/*
 * Watches a backup written straight to a local file path, reporting its progress from the file's
 * size on disk. `OpenAsync` must run first. It clears any old file, creates the completion source
 * and starts a background loop. Every two seconds the loop stores the file length in
 * `BytesReceived` and raises `ThroughputSample`. `WaitForCompletionAsync` records the final length
 * and settles immediately, while `AbortAsync` deletes the file and settles with a failure.
 * `DisposeAsync` stops the loop.
 */
using Microsoft.Extensions.Logging;

namespace FENLAVIA.Agent.Services.LiveImport.Sinks;

/// <summary>
/// Pure-filesystem sink. The "BytesReceived" metric is the file's length on disk,
/// sampled periodically.
/// </summary>
public sealed class DiskSink : IBackupSink, IAsyncDisposable
{
    private readonly ILogger<DiskSink> _logger;
    private string _backingFilePath;
    private long _bytesReceived;
    private DateTime _openedAtUtc;
    private CancellationTokenSource _samplingCts;
    private Task _samplingTask;
    private TaskCompletionSource<SinkCompletionResult> _completion;

    public DiskSink(ILogger<DiskSink> logger)
    {
        _logger = logger;
    }

    public long BytesReceived => Interlocked.Read(ref _bytesReceived);

    public event EventHandler<SinkThroughputSample> ThroughputSample;

    public Task<SinkConnectionInfo> OpenAsync(SinkOpenRequest request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.BackingFilePath))
            throw new ArgumentException("BackingFilePath is required.", nameof(request));

        var dir = Path.GetDirectoryName(request.BackingFilePath);
        if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);

        // A leftover file is removed so the size samples start from the new backup; if deletion
        // fails, it is logged and opening continues.
        if (File.Exists(request.BackingFilePath))
        {
            try { File.Delete(request.BackingFilePath); }
            catch (Exception ex) { _logger.LogWarning(ex, "Could not delete pre-existing backup file {Path}", request.BackingFilePath); }
        }

        _backingFilePath = request.BackingFilePath;
        _openedAtUtc = DateTime.UtcNow;
        // Continuations of callers awaiting the result then run separately instead of inline
        // inside `TrySetResult`.
        _completion = new TaskCompletionSource<SinkCompletionResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Linked to the caller's token, so cancelling either that token or `DisposeAsync` stops
        // the loop.
        _samplingCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _samplingTask = Task.Run(() => SamplerLoopAsync(_samplingCts.Token), _samplingCts.Token);

        _logger.LogInformation("Disk sink opened: target={Path}", _backingFilePath);

        // Only the target path is meaningful; the credential fields are null for this sink.
        return Task.FromResult(new SinkConnectionInfo(
            DeviceTarget: _backingFilePath,
            AccessKeyOrUsername: null!,
            SecretKeyOrPassword: null!,
            CredentialSetupTSql: null!));
    }

    private async Task SamplerLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested && _backingFilePath is not null)
            {
                // The delay comes first, so the first sample arrives two seconds after opening.
                await Task.Delay(TimeSpan.FromSeconds(2), ct);
                long length = 0;
                try
                {
                    if (File.Exists(_backingFilePath))
                        length = new FileInfo(_backingFilePath).Length;
                }
                catch { /* file may be briefly locked across ticks */ }

                Interlocked.Exchange(ref _bytesReceived, length);

                var handler = ThroughputSample;
                if (handler is not null)
                {
                    var now = DateTime.UtcNow;
                    var elapsedSec = (now - _openedAtUtc).TotalSeconds;
                    // An average over the whole time since opening, not per tick: 10 MiB after 5
                    // seconds gives 2.0.
                    var mbps = elapsedSec > 0 ? (length / 1024.0 / 1024.0) / elapsedSec : 0.0;
                    handler(this, new SinkThroughputSample(now, length, mbps));
                }
            }
        }
        catch (OperationCanceledException) { /* ignore */ }
    }

    /// <summary>
    /// Does not wait for writes to finish; it reads the current length and settles at once.
    /// </summary>
    public Task<SinkCompletionResult> WaitForCompletionAsync(CancellationToken cancellationToken)
    {
        if (_completion is null)
            throw new InvalidOperationException("Sink not opened.");

        try
        {
            long length = 0;
            if (_backingFilePath is not null && File.Exists(_backingFilePath))
                length = new FileInfo(_backingFilePath).Length;
            Interlocked.Exchange(ref _bytesReceived, length);
            // `TrySetResult` makes the first outcome win: after an abort, this call is ignored and
            // the aborted result is returned.
            _completion.TrySetResult(new SinkCompletionResult(true, length, null));
        }
        catch (Exception ex)
        {
            _completion.TrySetResult(new SinkCompletionResult(false, BytesReceived, ex.Message));
        }

        return _completion.Task;
    }

    public Task AbortAsync(CancellationToken cancellationToken)
    {
        try
        {
            if (_backingFilePath is not null && File.Exists(_backingFilePath))
                File.Delete(_backingFilePath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to remove partial backup file at {Path}", _backingFilePath);
        }
        // Safe before opening, since a missing completion source is skipped.
        _completion?.TrySetResult(new SinkCompletionResult(false, BytesReceived, "Aborted by agent."));
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            // Cancels and then awaits the loop, so it has finished before its token source is
            // disposed.
            _samplingCts?.Cancel();
            if (_samplingTask is not null)
            {
                try { await _samplingTask; }
                catch (OperationCanceledException) { /* expected */ }
            }
        }
        finally
        {
            _samplingCts?.Dispose();
        }
    }
}
