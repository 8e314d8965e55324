using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;
using FENLAVIA.Agent.Services;
using FENLAVIA.Agent.Services.LiveImport.Probe;
using FENLAVIA.Agent.Services.LiveImport.Tls;
using FENLAVIA.Tests.Agent;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using SMBLibrary;
using SMBLibrary.Client;

namespace FENLAVIA.Tests.LiveImport;

/// <summary>
/// The live-import jobs as Program joins them: the probe endpoint, an S3 import driven by boto3 as
/// BACKUP TO URL would, an SMB import driven by SMBLibrary's client, and fetch_remote_artifact.
/// </summary>
public class LiveImportJobTests
{
    // Uploads a file in 1 MiB parts through the multipart calls; exits non-zero on any refusal.
    // Newer botocore sends parts aws-chunked unless checksums are limited to when required (see RunAsync).
    private const string Boto3Upload = """
        import sys, boto3
        from botocore.config import Config
        endpoint, bucket, key, access, secret, ca, path = sys.argv[1:]
        s3 = boto3.client('s3', endpoint_url=endpoint, aws_access_key_id=access, aws_secret_access_key=secret, region_name='us-east-1', verify=ca,
            config=Config(s3={'addressing_style': 'path'}, retries={'max_attempts': 1}))
        data = open(path, 'rb').read()
        upload = s3.create_multipart_upload(Bucket=bucket, Key=key)['UploadId']
        parts = [{'PartNumber': n + 1, 'ETag': s3.upload_part(Bucket=bucket, Key=key, UploadId=upload, PartNumber=n + 1, Body=data[o:o + 1048576])['ETag']}
                 for n, o in enumerate(range(0, len(data), 1048576))]
        s3.complete_multipart_upload(Bucket=bucket, Key=key, UploadId=upload, MultipartUpload={'Parts': parts})
        """;

    [Fact]
    public async Task ProbeEndpointRejectsBadRequestsAndReportsAnUnreachableServer()
    {
        await using var factory = new AgentFactory();
        var client = factory.CreateClient();
        // Binds port 0 to get a free port, then closes it so nothing listens there.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();

        // Kerberos is refused as an auth mode, and a request without a server is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/live-import/probe", new { server = "db", databaseName = "Sales", authMode = "Kerberos" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/live-import/probe", new { databaseName = "Sales", authMode = "Sql" })).StatusCode);
        // A well-formed request to the closed port comes back as a result with success false and a
        // message.
        var probe = await (await client.PostAsJsonAsync("/api/live-import/probe",
            new { server = "127.0.0.1", port, databaseName = "Sales", authMode = "Sql", username = "u", password = "p" })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.False(probe.GetProperty("success").GetBoolean());
        Assert.NotEmpty(probe.GetProperty("errorMessage").GetString()!);
    }

    [Fact]
    public async Task ManualS3ImportTakesAMultipartUploadSignedWithTheShownCredential()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var source = Path.Combine(dir, "source.bak");
        var destination = Path.Combine(dir, "Sales.vhdx");
        // 2,500,000 bytes make three 1 MiB parts: two full ones and one of 402,848 bytes.
        File.WriteAllBytes(source, RandomNumberGenerator.GetBytes(2_500_000));
        await using var factory = new AgentFactory().WithWebHostBuilder(b =>
            b.ConfigureTestServices(s => s.AddSingleton<ILiveSourceProbeService, ReadOnlyLoginProbe>()));
        var client = factory.CreateClient();
        var ca = Path.Combine(dir, "ca.crt");
        // The agent's CA certificate lets boto3 verify the agent's TLS endpoint.
        File.WriteAllText(ca, factory.Services.GetRequiredService<IAgentCertificateAuthority>().CaPublicCertificate.ExportCertificatePem());

        var start = await client.PostAsJsonAsync("/api/operations/start", new
        {
            operationName = "restore_database_to_vhdx",
            parameters = new { vhdxPath = destination, liveSource = new { server = "127.0.0.1", databaseName = "Sales", transport = "S3", manualBackupMode = true } }
        });
        var id = (await start.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("operationId").GetInt32();
        // Waits until the agent publishes the T-SQL to be run by hand.
        var tsql = (await PollAsync(client, id, p => p.GetProperty("progress").GetProperty("manualBackupTsql").GetString() is not null))
            .GetProperty("progress").GetProperty("manualBackupTsql").GetString()!;

        // The groups are host, bucket and object key of the path-style S3 URL.
        var url = Regex.Match(tsql, @"TO URL = N's3://([^/]+)/([^/]+)/([^']+)'");
        // The credential is named after the URL prefix, and its secret holds the access key and
        // secret key as key:secret.
        var keys = Regex.Match(tsql, @"^CREATE CREDENTIAL \[s3://" + url.Groups[1].Value + "/" + url.Groups[2].Value + @"\] WITH IDENTITY = 'S3 Access Key', SECRET = '(\w+):(\w+)'");
        Assert.True(keys.Success, tsql);
        var endpoint = "https://" + url.Groups[1].Value;
        // A wrong secret must be refused with a signature error before the real upload is made.
        var refused = await RunAsync("python3", "-c", Boto3Upload, endpoint, url.Groups[2].Value, url.Groups[3].Value, keys.Groups[1].Value, "wrong", ca, source);
        Assert.Contains("SignatureDoesNotMatch", refused.Error);
        var upload = await RunAsync("python3", "-c", Boto3Upload, endpoint, url.Groups[2].Value, url.Groups[3].Value, keys.Groups[1].Value, keys.Groups[2].Value, ca, source);
        Assert.True(upload.ExitCode == 0, upload.Error);

        var result = (await PollAsync(client, id, p => p.GetProperty("status").GetString() == "succeeded")).GetProperty("result");
        Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
        Assert.Equal("S3", result.GetProperty("audit").GetProperty("transport").GetString());
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(destination));
    }

    [Fact]
    public async Task ManualSmbImportShowsTheShareLogonAndTakesTheFileWrittenThere()
    {
        var destination = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Sales.vhdx");
        // 3,000,000 bytes take several writes of MaxWriteSize each.
        var data = RandomNumberGenerator.GetBytes(3_000_000);
        await using var factory = new AgentFactory().WithWebHostBuilder(b =>
            b.ConfigureTestServices(s => s.AddSingleton<ILiveSourceProbeService, ReadOnlyLoginProbe>()));
        var client = factory.CreateClient();
        var start = await client.PostAsJsonAsync("/api/operations/start", new
        {
            operationName = "restore_database_to_vhdx",
            parameters = new { vhdxPath = destination, liveSource = new { server = "127.0.0.1", databaseName = "Sales", transport = "SMB", manualBackupMode = true } }
        });
        var id = (await start.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("operationId").GetInt32();
        var shown = (await PollAsync(client, id, p => p.GetProperty("progress").GetProperty("manualBackupTsql").GetString() is not null)).GetProperty("progress");
        // The groups are the share name and file name from the UNC path in the BACKUP TO DISK
        // line.
        var target = Regex.Match(shown.GetProperty("manualBackupTsql").GetString()!, @"^BACKUP DATABASE \[Sales\] TO DISK = N'\\\\[^\\]+\\(\w+)\\([\w.]+)'");
        // The status message gives the port, user and password for the share.
        var logon = Regex.Match(shown.GetProperty("statusMessage").GetString()!, @"on port (\d+) as (\w+) with password (\w+)\.");
        Assert.True(target.Success && logon.Success, shown.ToString());

        var smb = new PortSmbClient();
        // Direct TCP on the port from the message, not the standard SMB port.
        Assert.True(smb.Connect(int.Parse(logon.Groups[1].Value)));
        // A wrong password must be refused before the right one is tried.
        Assert.Equal(NTStatus.STATUS_LOGON_FAILURE, smb.Login("", logon.Groups[2].Value, "wrong"));
        Assert.Equal(NTStatus.STATUS_SUCCESS, smb.Login("", logon.Groups[2].Value, logon.Groups[3].Value));
        var share = smb.TreeConnect(target.Groups[1].Value, out var status);
        Assert.Equal(NTStatus.STATUS_SUCCESS, status);
        // A Windows client lists the share root with the id-both class.
        share.CreateFile(out var root, out _, "", AccessMask.GENERIC_READ, SMBLibrary.FileAttributes.Directory, ShareAccess.Read, CreateDisposition.FILE_OPEN, CreateOptions.FILE_DIRECTORY_FILE, null);
        // The listing ends in one call and holds only the expected backup file.
        Assert.Equal(NTStatus.STATUS_NO_MORE_FILES, share.QueryDirectory(out var listing, root, "*", FileInformationClass.FileIdBothDirectoryInformation));
        share.CloseFile(root);
        Assert.Equal(target.Groups[2].Value, Assert.IsType<FileIdBothDirectoryInformation>(Assert.Single(listing)).FileName);
        // Overwrite-if lets the file that is already listed be opened for writing.
        Assert.Equal(NTStatus.STATUS_SUCCESS, share.CreateFile(out var handle, out _, target.Groups[2].Value, AccessMask.GENERIC_WRITE | AccessMask.SYNCHRONIZE,
            SMBLibrary.FileAttributes.Normal, ShareAccess.None, CreateDisposition.FILE_OVERWRITE_IF, CreateOptions.FILE_NON_DIRECTORY_FILE | CreateOptions.FILE_SYNCHRONOUS_IO_ALERT, null));
        // Space reserved ahead of a smaller write is not part of the file.
        Assert.Equal(NTStatus.STATUS_SUCCESS, share.SetFileInformation(handle, new FileAllocationInformation { AllocationSize = 2 * data.Length }));
        // Writes in MaxWriteSize chunks; the last chunk is cut at the data length.
        for (var offset = 0; offset < data.Length; offset += (int)smb.MaxWriteSize)
        {
            share.WriteFile(out _, handle, offset, data[offset..Math.Min(data.Length, offset + (int)smb.MaxWriteSize)]);
        }
        share.CloseFile(handle);

        var result = (await PollAsync(client, id, p => p.GetProperty("status").GetString() == "succeeded")).GetProperty("result");
        smb.Disconnect();
        Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
        Assert.Equal("SMB", result.GetProperty("audit").GetProperty("transport").GetString());
        Assert.Equal(data, File.ReadAllBytes(destination));
    }

    [Fact]
    public async Task FetchRemoteArtifactCopiesFromAPeerAgentOnlyWithItsKeyAndPinnedCertificate()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var source = Path.Combine(dir, "artifact.bak");
        File.WriteAllBytes(source, RandomNumberGenerator.GetBytes(300_000));
        // A self-signed certificate for the peer, whose SHA-256 thumbprint the fetch pins.
        using var rsa = RSA.Create(2048);
        using var certificate = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        await using var factory = new AgentFactory().WithWebHostBuilder(b =>
            b.UseSetting("Agent:Port", "0").UseSetting("ApiAuth:ApiKey", "peer-key"));
        // A real Kestrel listener, since the fetch reaches the peer over the network rather than
        // through the test server.
        factory.UseKestrel(k => k.Listen(IPAddress.Loopback, 0, l => l.UseHttps(certificate)));
        factory.StartServer();
        // The bound https address, with the port picked at start.
        var peer = factory.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First(a => a.StartsWith("https:"));
        // This client does not check the self-signed certificate; only the fetch under test pins
        // it.
        using var client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator })
        {
            BaseAddress = new Uri(peer)
        };

        // Each call asks the agent to fetch from itself into dir under its own file name.
        async Task<JsonElement> FetchAsync(string key, string thumbprint, string destination) =>
            (await AgentHostingTests.RunOperationAsync(client, "fetch_remote_artifact", new
            {
                sourceAgentUrl = peer, sourceAgentApiKey = key, sourceAgentThumbprint = thumbprint,
                sourceFilePath = source, destinationFilePath = Path.Combine(dir, destination)
            })).GetProperty("result");

        Assert.True((await FetchAsync("peer-key", certificate.GetCertHashString(HashAlgorithmName.SHA256), "copy.bak")).GetProperty("success").GetBoolean());
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(Path.Combine(dir, "copy.bak")));
        // With the wrong key the peer answers 401, and the error text carries it.
        Assert.Contains("401", (await FetchAsync("other-key", certificate.GetCertHashString(HashAlgorithmName.SHA256), "a.bak")).GetProperty("error").GetString());
        // A thumbprint that is not the peer's fails the fetch.
        Assert.False((await FetchAsync("peer-key", new string('0', 64), "b.bak")).GetProperty("success").GetBoolean());
        // A key issued at enrollment replaces the configured one.
        factory.Services.GetRequiredService<IAgentApiKeyProvider>().Set("issued-key");
        Assert.True((await FetchAsync("issued-key", certificate.GetCertHashString(HashAlgorithmName.SHA256), "c.bak")).GetProperty("success").GetBoolean());
    }

    private static async Task<JsonElement> PollAsync(HttpClient client, int id, Func<JsonElement, bool> done)
    {
        // 300 polls at 100 ms each give about 30 s.
        for (var i = 0; i < 300; i++)
        {
            var progress = await client.GetFromJsonAsync<JsonElement>($"/api/progress/{id}");
            if (done(progress))
            {
                return progress;
            }
            await Task.Delay(100);
        }
        throw new TimeoutException($"Operation {id} did not reach the expected state");
    }

    private static async Task<(int ExitCode, string Error)> RunAsync(string program, params string[] args)
    {
        // Limits botocore checksums to when required, so parts go as plain bodies, not
        // aws-chunked.
        var start = new ProcessStartInfo(program) { RedirectStandardError = true, RedirectStandardOutput = true, Environment = { ["AWS_REQUEST_CHECKSUM_CALCULATION"] = "when_required" } };
        args.ToList().ForEach(start.ArgumentList.Add);
        using var process = Process.Start(start)!;
        // stderr is read while stdout drains, so neither pipe fills and blocks the child.
        var error = process.StandardError.ReadToEndAsync();
        await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        return (process.ExitCode, await error);
    }

    /// <summary>A source whose login may not back up: the manual-mode case.</summary>
    private sealed class ReadOnlyLoginProbe : ILiveSourceProbeService
    {
        public async Task<ProbeResult> ProbeAsync(LiveSourceConnectionDetails details, CancellationToken cancellationToken)
        {
            await Task.Delay(200, cancellationToken);
            return new ProbeResult(true, "Microsoft SQL Server 2022", 16, "Developer Edition", "Linux", false, 2_500_000, null);
        }
    }

    private sealed class PortSmbClient : SMB2Client
    {
        /// <summary>
        /// Connects over direct TCP to loopback on the given port.
        /// </summary>
        public bool Connect(int port) => Connect(IPAddress.Loopback, SMBTransportType.DirectTCPTransport, port);
    }
}
