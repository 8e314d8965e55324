/*
 * Exposes a local backing file as the only file in a one-share SMB server, so that SQL Server can
 * back up to a UNC path. OpenAsync creates the file and fresh share, user and password names,
 * starts the server, and returns the UNC target and login. BackingFileStore calls OnBytesWritten
 * for each write and OnFileClosed on close. Together these keep the byte count, publish throughput
 * and set the completion that WaitForCompletionAsync returns.
 */
using System.Net;
using System.Security.Cryptography;
using SMBLibrary;
using SMBLibrary.Authentication.GSSAPI;
using SMBLibrary.Authentication.NTLM;
using SMBLibrary.Server;

namespace FENLAVIA.Agent.Services.LiveImport.Sinks;

/// <summary>
/// SMB sink for BACKUP TO DISK = '\\host\share\file': an SMB2/3 server on the given port with one
/// share over the backing file and a per-session NTLM user. The upload counts as complete when the
/// backup file is closed after being written.
/// </summary>
public sealed class SmbSink : IBackupSink
{
    private readonly int _port;
    private readonly ILogger<SmbSink> _logger;
    private readonly SinkCompletionSignal _completion = new();
    private PortSmbServer? _server;
    private FileStream? _backing;
    private string _backingFilePath = string.Empty;
    private DateTime _openedUtc;
    private long _bytesReceived;
    /// <summary>
    /// A 0/1 flag meaning written since the last close. It lets a close with no writes pass without
    /// completing.
    /// </summary>
    private int _writtenSinceClose;

    public SmbSink(int port, ILogger<SmbSink> logger)
    {
        _port = port;
        _logger = logger;
    }

    public int Port => _port;

    public long BytesReceived => Interlocked.Read(ref _bytesReceived);

    public event EventHandler<SinkThroughputSample>? ThroughputSample;

    public Task<SinkConnectionInfo> OpenAsync(SinkOpenRequest request, CancellationToken cancellationToken)
    {
        _backingFilePath = request.BackingFilePath;
        var dir = Path.GetDirectoryName(_backingFilePath);
        if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
        // Created and truncated here, and kept open until DisposeAsync; readers may share it.
        _backing = new FileStream(_backingFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);

        var fileName = Path.GetFileName(_backingFilePath);
        // The share name is "import" plus 8 hex digits, the user is "import" plus 12, and the
        // password is 32. All are new on each open.
        var share = "import" + Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
        var user = "import" + Convert.ToHexString(RandomNumberGenerator.GetBytes(6));
        var password = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        var store = new BackingFileStore(fileName, _backing, OnBytesWritten, OnFileClosed);
        var authentication = new GSSProvider(new IndependentNTLMAuthenticationProvider(
            name => string.Equals(name, user, StringComparison.OrdinalIgnoreCase) ? password : null));

        _server = new PortSmbServer(new SMBShareCollection { new FileSystemShare(share, store) }, authentication);
        _server.Start(IPAddress.Any, _port);
        _openedUtc = DateTime.UtcNow;
        _logger.LogInformation("SMB sink listening on port {Port}, share {Share}, for {Path}", _port, share, _backingFilePath);

        // The target uses the machine name. CredentialSetupTSql stays empty because disk backups
        // need no credential.
        return Task.FromResult(new SinkConnectionInfo(
            DeviceTarget: $@"\\{Environment.MachineName}\{share}\{fileName}",
            AccessKeyOrUsername: user,
            SecretKeyOrPassword: password,
            CredentialSetupTSql: string.Empty));
    }

    public Task<SinkCompletionResult> WaitForCompletionAsync(CancellationToken cancellationToken)
        => _completion.WaitAsync(cancellationToken);

    public async Task AbortAsync(CancellationToken cancellationToken)
    {
        await DisposeAsync();
        try
        {
            if (File.Exists(_backingFilePath)) File.Delete(_backingFilePath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to remove partial backup file at {Path}", _backingFilePath);
        }
        _completion.Set(new SinkCompletionResult(false, BytesReceived, "Aborted by agent."));
    }

    public async ValueTask DisposeAsync()
    {
        // Stops the server and closes the backing file once each; the file is left on disk.
        Interlocked.Exchange(ref _server, null)?.Stop();
        var backing = Interlocked.Exchange(ref _backing, null);
        if (backing is not null) await backing.DisposeAsync();
    }

    /// <summary>
    /// Begin lets a write after a finished attempt start a new completion. The count covers all
    /// writes since OpenAsync.
    /// </summary>
    private void OnBytesWritten(int count)
    {
        var total = Interlocked.Add(ref _bytesReceived, count);
        Volatile.Write(ref _writtenSinceClose, 1);
        _completion.Begin();
        var elapsed = (DateTime.UtcNow - _openedUtc).TotalSeconds;
        ThroughputSample?.Invoke(this, new SinkThroughputSample(DateTime.UtcNow, total,
            elapsed > 0 ? total / 1024.0 / 1024.0 / elapsed : 0.0));
    }

    private void OnFileClosed()
    {
        // Exchange clears the flag and reports it at once. For example, three writes and then a
        // close give one success; a second close with no writes sets nothing.
        if (Interlocked.Exchange(ref _writtenSinceClose, 0) == 1)
        {
            _logger.LogInformation("SMB sink received {Bytes} bytes into {Path}", BytesReceived, _backingFilePath);
            _completion.Set(new SinkCompletionResult(true, BytesReceived, null));
        }
    }

    /// <summary>SMBLibrary keeps the Start overload that takes a port protected.</summary>
    private sealed class PortSmbServer(SMBShareCollection shares, GSSProvider securityProvider)
        : SMBServer(shares, securityProvider)
    {
        public void Start(IPAddress address, int port)
            => Start(address, SMBTransportType.DirectTCPTransport, port, false, true, true, null);
    }
}
