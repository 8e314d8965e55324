using FENLAVIA.Agent.Services.LiveImport.Tls;
namespace FENLAVIA.Agent.Services.LiveImport.Sinks;

public sealed class S3Sink : IBackupSink
{
    private const string Pending = "Live import: the probe endpoint, the S3 and SMB sinks, and fetch_remote_artifact";

    public S3Sink(IAgentCertificateAuthority ca, S3SinkOptions options, ILogger<S3Sink> logger)
    {
    }

    public long BytesReceived => 0;

    public event EventHandler<SinkThroughputSample>? ThroughputSample;

    public Task<SinkConnectionInfo> OpenAsync(SinkOpenRequest request, CancellationToken cancellationToken) => throw new NotImplementedException(Pending);

    public Task<SinkCompletionResult> WaitForCompletionAsync(CancellationToken cancellationToken) => throw new NotImplementedException(Pending);

    public Task AbortAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
