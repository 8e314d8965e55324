namespace FENLAVIA.Agent.Services.LiveImport.Sinks;

/// <summary>
/// The completion a sink hands to <see cref="IBackupSink.WaitForCompletionAsync"/>. A result that
/// an earlier wait already received belongs to that attempt, so the next wait (a retry) or the next
/// upload starts a new one.
/// </summary>
internal sealed class SinkCompletionSignal
{
    private readonly object _sync = new();
    private TaskCompletionSource<SinkCompletionResult> _completion = New();
    private bool _waitedOn;

    /// <summary>Called when an upload starts: a finished earlier attempt gives way to this one.</summary>
    public void Begin()
    {
        lock (_sync)
        {
            if (_completion.Task.IsCompleted)
            {
                _completion = New();
                _waitedOn = false;
            }
        }
    }

    public void Set(SinkCompletionResult result)
    {
        lock (_sync) { _completion.TrySetResult(result); }
    }

    public Task<SinkCompletionResult> WaitAsync(CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            if (_waitedOn && _completion.Task.IsCompleted)
            {
                _completion = New();
            }
            _waitedOn = true;
            return _completion.Task.WaitAsync(cancellationToken);
        }
    }

    private static TaskCompletionSource<SinkCompletionResult> New()
        => new(TaskCreationOptions.RunContinuationsAsynchronously);
}
