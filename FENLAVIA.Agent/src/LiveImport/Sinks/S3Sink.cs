/*
 * Receives one SQL Server backup as an S3 multipart upload and writes the joined parts to a local
 * file. OpenAsync makes the certificate and per-session keys, starts the listener, and returns the
 * device URL and the CREATE CREDENTIAL text that the source server must run. Every request then
 * goes to HandleAsync, which checks its signature and moves a shared upload session through
 * initiate, parts, complete or abort. The session, byte count and completion signal are shared by
 * concurrent requests and are swapped with Interlocked. Callers await WaitForCompletionAsync and
 * call AbortAsync or DisposeAsync to stop the listener.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using FENLAVIA.Agent.Services.LiveImport.Tls;

namespace FENLAVIA.Agent.Services.LiveImport.Sinks;

/// <summary>
/// S3-API sink for SQL Server's BACKUP TO URL: an in-process Kestrel HTTPS listener on an ephemeral
/// port that takes one object through the multipart routes (create, upload part, complete, abort)
/// and writes it to the backing file. Every request must be signed with the per-session keys.
/// </summary>
public sealed class S3Sink : IBackupSink
{
    private const string Bucket = "live-import";
    private static readonly XNamespace S3 = "http://s3.amazonaws.com/doc/2006-03-01/";

    private readonly IAgentCertificateAuthority _ca;
    private readonly S3SinkOptions _options;
    private readonly ILogger<S3Sink> _logger;
    private readonly SinkCompletionSignal _completion = new();
    private WebApplication? _listener;
    private SigV4Verifier? _verifier;
    /// <summary>
    /// The upload in progress. It is null until a POST ?uploads arrives, and again after an abort
    /// or dispose; each initiate replaces it, so only the newest uploadId is accepted.
    /// </summary>
    private MultipartUploadSession? _session;
    private string _backingFilePath = string.Empty;
    private DateTime _openedUtc;
    /// <summary>
    /// Bytes in the parts accepted for the current upload; each initiate resets it to zero.
    /// </summary>
    private long _bytesReceived;

    public S3Sink(IAgentCertificateAuthority ca, S3SinkOptions options, ILogger<S3Sink> logger)
    {
        _ca = ca;
        _options = options;
        _logger = logger;
    }

    public long BytesReceived => Interlocked.Read(ref _bytesReceived);

    public event EventHandler<SinkThroughputSample>? ThroughputSample;

    /// <summary>
    /// Must finish before any request arrives, because HandleAsync uses _verifier and
    /// _backingFilePath without checks. Only the file's folder is created here; the file itself is
    /// written on complete.
    /// </summary>
    public async Task<SinkConnectionInfo> OpenAsync(SinkOpenRequest request, CancellationToken cancellationToken)
    {
        _backingFilePath = request.BackingFilePath;
        var dir = Path.GetDirectoryName(_backingFilePath);
        if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);

        // The host in the URL must be in the certificate's SAN and reachable from the source.
        var host = LocalAddressTowards(request.SourceServer);
        var dnsNames = new[] { Dns.GetHostName() };
        // The SAN holds the machine name and the chosen address. A CA-issued leaf lasts seven
        // days; in BYO mode a configured certificate is checked against the same names.
        var certificate = _options.UseByoCert
            ? ByoCertLoader.LoadAndValidate(_options, dnsNames, new[] { host })
            : _ca.IssueLeaf(dnsNames, new[] { host }, TimeSpan.FromDays(7)).WithPrivateKey;

        // The secret is hex, so it never holds the ':' that separates it from the key in the credential.
        var accessKey = "AK" + Convert.ToHexString(RandomNumberGenerator.GetBytes(9));
        // The access key is "AK" plus 18 hex digits and the secret is 40 hex digits. Both are new
        // on each OpenAsync, so keys from an earlier session fail verification.
        var secretKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(20));
        _verifier = new SigV4Verifier(accessKey, secretKey);

        var builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions());
        // Port 0 lets the OS pick a free port, which is read back from Urls once StartAsync has
        // run.
        builder.WebHost.UseKestrelCore().ConfigureKestrel(kestrel =>
            kestrel.Listen(host, 0, listen => listen.UseHttps(certificate)));
        _listener = builder.Build();
        // The single terminal handler, so every method and path reaches HandleAsync; it is
        // registered before StartAsync.
        _listener.Run(HandleAsync);
        await _listener.StartAsync(cancellationToken);
        var port = new Uri(_listener.Urls.First()).Port;
        _openedUtc = DateTime.UtcNow;

        var bucketUrl = $"s3://{host}:{port}/{Bucket}";
        _logger.LogInformation("S3 sink listening at {Url} for {Path}", bucketUrl, _backingFilePath);
        // The credential name is the bucket URL that prefixes the device target. With its
        // bracketed name and quoted values blanked, this text matches LiveImportSafetyGuard's
        // CreateCredential pattern.
        return new SinkConnectionInfo(
            DeviceTarget: $"{bucketUrl}/{Uri.EscapeDataString(request.ImportId)}.bak",
            AccessKeyOrUsername: accessKey,
            SecretKeyOrPassword: secretKey,
            CredentialSetupTSql: $"CREATE CREDENTIAL [{bucketUrl}] WITH IDENTITY = 'S3 Access Key', SECRET = '{accessKey}:{secretKey}'");
    }

    public Task<SinkCompletionResult> WaitForCompletionAsync(CancellationToken cancellationToken)
        => _completion.WaitAsync(cancellationToken);

    /// <summary>
    /// The listener and session are released before the backing file is deleted. Set only counts if
    /// no result was set before, because the signal uses TrySetResult.
    /// </summary>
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

    /// <summary>
    /// Each field is swapped to null before it is disposed, so repeated calls dispose each object
    /// once.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        var listener = Interlocked.Exchange(ref _listener, null);
        if (listener is not null)
        {
            await listener.StopAsync();
            await listener.DisposeAsync();
        }
        var session = Interlocked.Exchange(ref _session, null);
        if (session is not null) await session.DisposeAsync();
    }

    /// <summary>
    /// The body is read fully into memory because Verify takes the bytes. A failed check gets a 403
    /// and leaves the session untouched.
    /// </summary>
    private async Task HandleAsync(HttpContext ctx)
    {
        using var buffer = new MemoryStream();
        await ctx.Request.Body.CopyToAsync(buffer, ctx.RequestAborted);
        var body = buffer.ToArray();

        var verification = _verifier!.Verify(ctx, body);
        if (!verification.IsValid)
        {
            _logger.LogWarning("S3 sink refused {Method} {Path}: {Reason}", ctx.Request.Method, ctx.Request.Path, verification.FailureReason);
            await WriteErrorAsync(ctx, StatusCodes.Status403Forbidden, "SignatureDoesNotMatch", "The request signature does not match.");
            return;
        }

        var query = ctx.Request.Query;
        var key = ctx.Request.Path.Value!.TrimStart('/');
        // Drops the first path segment without checking it: "live-import/x.bak" becomes "x.bak".
        // With no slash, IndexOf gives -1, so the slice starts at 0 and the key stays whole.
        key = key[(key.IndexOf('/') + 1)..];
        // Read once into a local, so the request keeps using the same session even if another
        // request swaps _session meanwhile.
        var session = _session;
        var isSession = session is not null && query["uploadId"] == session.UploadId;
        try
        {
            switch (ctx.Request.Method)
            {
                // Checked first, so a POST with ?uploads always starts over. It disposes the
                // previous session, resets the count and calls Begin. The id has 32 hex digits.
                case "POST" when query.ContainsKey("uploads"):
                    var uploadId = Guid.NewGuid().ToString("N");
                    var previous = Interlocked.Exchange(ref _session, new MultipartUploadSession(uploadId, $"{_backingFilePath}.{uploadId}.parts"));
                    if (previous is not null) await previous.DisposeAsync();
                    Interlocked.Exchange(ref _bytesReceived, 0);
                    _completion.Begin();
                    await WriteXmlAsync(ctx, new XElement(S3 + "InitiateMultipartUploadResult",
                        new XElement(S3 + "Bucket", Bucket), new XElement(S3 + "Key", key), new XElement(S3 + "UploadId", uploadId)));
                    break;

                // If partNumber does not parse, the request falls through to the uploadId case
                // below and gets a 404. The quoted ETag must come back in the complete request.
                case "PUT" when isSession && int.TryParse(query["partNumber"], out var partNumber):
                    var part = await session!.WritePartAsync(partNumber, new MemoryStream(body), ctx.RequestAborted);
                    var total = Interlocked.Add(ref _bytesReceived, part.Length);
                    ctx.Response.Headers.ETag = $"\"{part.ETag}\"";
                    // The rate is MiB/s since OpenAsync, not since the upload began. For example,
                    // 104857600 bytes after 50 s gives 2.0; with zero elapsed time the rate is 0.
                    var elapsed = (DateTime.UtcNow - _openedUtc).TotalSeconds;
                    ThroughputSample?.Invoke(this, new SinkThroughputSample(DateTime.UtcNow, total,
                        elapsed > 0 ? total / 1024.0 / 1024.0 / elapsed : 0.0));
                    break;

                case "POST" when isSession:
                    // Part elements are matched by local name, so any namespace works. A missing
                    // element throws InvalidOperationException and a bad number throws
                    // FormatException; the catch below answers both.
                    var parts = XDocument.Parse(Encoding.UTF8.GetString(body)).Descendants()
                        .Where(e => e.Name.LocalName == "Part")
                        .Select(p => new RequestedPart(
                            int.Parse(p.Elements().First(e => e.Name.LocalName == "PartNumber").Value),
                            p.Elements().First(e => e.Name.LocalName == "ETag").Value))
                        .ToList();
                    MultipartCompletionResult result;
                    // FileMode.Create truncates an earlier backing file. The stream closes before
                    // the response is sent and the completion is set.
                    await using (var file = new FileStream(_backingFilePath, FileMode.Create, FileAccess.Write, FileShare.Read))
                    {
                        result = await session!.CompleteAsync(parts, file, ctx.RequestAborted);
                    }
                    await WriteXmlAsync(ctx, new XElement(S3 + "CompleteMultipartUploadResult",
                        new XElement(S3 + "Location", $"/{Bucket}/{key}"), new XElement(S3 + "Bucket", Bucket),
                        new XElement(S3 + "Key", key), new XElement(S3 + "ETag", $"\"{result.ETag}\"")));
                    _logger.LogInformation("S3 sink completed {Parts} parts, {Bytes} bytes into {Path}", result.PartCount, result.TotalBytes, _backingFilePath);
                    _completion.Set(new SinkCompletionResult(true, result.TotalBytes, null));
                    break;

                case "DELETE" when isSession:
                    // Clears _session only if it still holds this session, so a newer upload
                    // started meanwhile is kept.
                    Interlocked.CompareExchange(ref _session, null, session);
                    await session!.DisposeAsync();
                    ctx.Response.StatusCode = StatusCodes.Status204NoContent;
                    _completion.Set(new SinkCompletionResult(false, BytesReceived, "The client aborted the multipart upload."));
                    break;

                case "PUT" or "POST" or "DELETE" when query.ContainsKey("uploadId"):
                    await WriteErrorAsync(ctx, StatusCodes.Status404NotFound, "NoSuchUpload", "The upload does not exist.");
                    break;

                default:
                    _logger.LogWarning("S3 sink does not implement {Method} {Target}", ctx.Request.Method, ctx.Request.Path + ctx.Request.QueryString);
                    await WriteErrorAsync(ctx, StatusCodes.Status501NotImplemented, "NotImplemented", "Only multipart uploads are supported.");
                    break;
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException or System.Xml.XmlException)
        {
            // These three exception types become a 400 and fail the completion; other types are
            // not caught here.
            _logger.LogWarning(ex, "S3 sink could not complete the upload");
            await WriteErrorAsync(ctx, StatusCodes.Status400BadRequest, "InvalidPart", ex.Message);
            _completion.Set(new SinkCompletionResult(false, BytesReceived, ex.Message));
        }
    }

    /// <summary>
    /// The address of the local interface that routes to the source server; connecting a UDP socket
    /// only picks the route and sends nothing. Falls back to loopback when the server does not resolve.
    /// </summary>
    private static IPAddress LocalAddressTowards(string? server)
    {
        // A null server, a name without an IPv4 address, or a failed connect all give loopback.
        try
        {
            // Drops the instance name: "host\INST1" becomes "host".
            var name = server!.Split('\\')[0];
            var target = IPAddress.TryParse(name, out var ip)
                ? ip
                : Dns.GetHostAddresses(name).First(a => a.AddressFamily == AddressFamily.InterNetwork);
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Connect(target, 1433);
            return ((IPEndPoint)socket.LocalEndPoint!).Address;
        }
        catch (Exception)
        {
            return IPAddress.Loopback;
        }
    }

    private static Task WriteXmlAsync(HttpContext ctx, XElement element)
    {
        ctx.Response.ContentType = "application/xml";
        return ctx.Response.WriteAsync(element.ToString(SaveOptions.DisableFormatting));
    }

    private static Task WriteErrorAsync(HttpContext ctx, int status, string code, string message)
    {
        ctx.Response.StatusCode = status;
        return WriteXmlAsync(ctx, new XElement("Error", new XElement("Code", code), new XElement("Message", message)));
    }
}
