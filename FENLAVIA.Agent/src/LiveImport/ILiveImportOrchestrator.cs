namespace FENLAVIA.Agent.Services.LiveImport;

/// <summary>
/// Top-level module for a live import. Owns the per-session TLS
/// cert, the backup-stream listener, the agent-issued TSQL, the progress
/// stream, and cancel-&gt;cleanup. Callers see one async/IProgress/CancellationToken
/// surface; the composed modules handle their own lifecycles.
/// </summary>
public interface ILiveImportOrchestrator
{
    /// <summary>
    /// Execute one live-import run end-to-end. Progress events are pushed to
    /// <paramref name="progress"/>; the completion outcome is returned at the
    /// end. Cancellation propagates into the sink and the outcome captures
    /// the correct cancel-path cleanup state.
    /// </summary>
    Task<LiveImportOutcome> ExecuteAsync(
        LiveImportRequest request,
        string destinationVhdxPath,
        IProgress<LiveImportProgressUpdate> progress,
        CancellationToken cancellationToken);
}
