namespace FENLAVIA.Agent.Services.LiveImport.Sinks;

/// <summary>
/// Backup-stream receiver. Takes the backup that the source SQL Server writes
/// (over S3, SMB or to disk) into the backing file.
///
/// Implementations must be disposable and must not leave a listening port
/// behind after Dispose or after a cancel.
/// </summary>
public interface IBackupSink : IAsyncDisposable
{
    /// <summary>
    /// Open the listener. Returns the connection info
    /// (port + cert fingerprint + unique backup device name) that the TSQL
    /// generator needs to emit the BACKUP DATABASE statement.
    /// </summary>
    Task<SinkConnectionInfo> OpenAsync(SinkOpenRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Wait for the source to finish writing the backup stream. Resolves when
    /// the writer has flushed and the connection has closed cleanly, or with
    /// Success = false on an upstream error (aborted upload, bad part, etc.).
    /// A later call after a result waits for the next attempt.
    /// </summary>
    Task<SinkCompletionResult> WaitForCompletionAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Running total of bytes received so far. Used by the orchestrator for
    /// the bytes-transferred total.
    /// </summary>
    long BytesReceived { get; }

    /// <summary>
    /// Periodic throughput sample pushed by the sink implementation.
    /// Subscribers should be cheap (no I/O, no long awaits).
    /// </summary>
    event EventHandler<SinkThroughputSample>? ThroughputSample;

    /// <summary>
    /// Cancel path. Aborts the listener, drops any in-flight connection, and
    /// removes the partial backup file. Safe to call when <see cref="OpenAsync"/> has
    /// not succeeded or has already been closed.
    /// </summary>
    Task AbortAsync(CancellationToken cancellationToken);
}
