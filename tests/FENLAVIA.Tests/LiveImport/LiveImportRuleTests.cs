using System.Security.Cryptography;
using FENLAVIA.Agent.Services.LiveImport.Safety;
using FENLAVIA.Agent.Services.LiveImport.Sinks;
using FENLAVIA.Agent.Services.LiveImport.TSql;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;

namespace FENLAVIA.Tests.LiveImport;

/// <summary>
/// The rules the live-import jobs rest on: the safety guard, SigV4 checks, multipart completion and
/// the BACKUP statement per transport and version.
/// </summary>
public class LiveImportRuleTests
{
    [Theory]
    [InlineData("SELECT @@VERSION", true)]
    [InlineData("SELECT HAS_PERMS_BY_NAME(@db, 'DATABASE', 'BACKUP DATABASE')", true)]
    [InlineData("SELECT SUM(CAST(size AS bigint)) * 8 * 1024 FROM sys.database_files", true)]
    [InlineData("CREATE CREDENTIAL [s3://agent01:5000/live-import] WITH IDENTITY = 'S3 Access Key', SECRET = 'AK1:S2'", true)]
    [InlineData("BACKUP DATABASE [O'Brien] TO DISK = N'/b/x.bak' WITH COPY_ONLY, FORMAT, STATS = 10", true)]
    [InlineData("SELECT name INTO copy FROM sys.databases", false)]
    [InlineData("SELECT 1; DROP TABLE t", false)]
    [InlineData("SELECT 1 -- note", false)]
    [InlineData("EXEC xp_cmdshell 'dir'", false)]
    [InlineData("BACKUP LOG [Sales] TO DISK = N'x' WITH FORMAT", false)]
    [InlineData("CREATE LOGIN x WITH PASSWORD = 'p'", false)]
    [InlineData("CREATE CREDENTIAL [c] WITH IDENTITY = 'a', SECRET = 'b' ALTER LOGIN sa ENABLE", false)]
    public void SafetyGuardAllowsOnlyProbeSelectsBackupsAndTheS3Credential(string tsql, bool allowed)
    {
        var guard = new LiveImportSafetyGuard();
        if (allowed)
        {
            guard.EnsureSafe(tsql);
        }
        else
        {
            Assert.Throws<LiveImportSafetyViolationException>(() => guard.EnsureSafe(tsql));
        }
    }

    [Theory]
    [InlineData(BackupTransport.S3, 17, true, true, "TO URL = N's3://agent01:5000/live-import/k.bak' WITH COPY_ONLY, FORMAT, STATS = 10, COMPRESSION (ALGORITHM = ZSTD), MAXTRANSFERSIZE = 20971520")]
    [InlineData(BackupTransport.S3, 16, true, true, "TO URL = N's3://agent01:5000/live-import/k.bak' WITH COPY_ONLY, FORMAT, STATS = 10, COMPRESSION, MAXTRANSFERSIZE = 20971520")]
    [InlineData(BackupTransport.Smb, 17, false, true, @"TO DISK = N'\\agent01\share\k.bak' WITH COPY_ONLY, FORMAT, STATS = 10, COMPRESSION")]
    [InlineData(BackupTransport.Disk, 15, false, false, "TO DISK = N'/b/it''s.bak' WITH COPY_ONLY, FORMAT, STATS = 10")]
    public void BackupStatementsFollowTransportAndVersionAndPassTheGuard(BackupTransport transport, int major, bool zstd, bool compression, string expected)
    {
        var target = transport switch { BackupTransport.S3 => "s3://agent01:5000/live-import/k.bak", BackupTransport.Smb => @"\\agent01\share\k.bak", _ => "/b/it's.bak" };
        var sql = BackupStatementBuilder.Build(new BackupStatementRequest("Sa]les", major, SourceOs.Windows, transport, target, zstd, compression));

        Assert.Equal("BACKUP DATABASE [Sa]]les] " + expected, sql);
        new LiveImportSafetyGuard().EnsureSafe(sql);
    }

    // The GET Object example of AWS's SigV4 documentation, with its published signature.
    [Theory]
    [InlineData("", null)]
    [InlineData("secret", "Signature mismatch")]
    [InlineData("key", "Access key mismatch")]
    [InlineData("clock", "clock skew")]
    [InlineData("body", "does not match SHA-256")]
    [InlineData("streaming", "Streaming")]
    [InlineData("unsigned", "Authorization header is missing")]
    public void SigV4ChecksKeySignatureTimeAndPayload(string change, string? failure)
    {
        var ctx = new DefaultHttpContext();
        ctx.Request.Method = "GET";
        ctx.Request.Host = new HostString("examplebucket.s3.amazonaws.com");
        ctx.Features.Get<IHttpRequestFeature>()!.RawTarget = "/test.txt";
        if (change != "unsigned")
        {
            ctx.Request.Headers.Authorization = "AWS4-HMAC-SHA256 Credential=AKIAIOSFODNN7EXAMPLE/20130524/us-east-1/s3/aws4_request,SignedHeaders=host;range;x-amz-content-sha256;x-amz-date,Signature=f0e8bdb87c964420e857bd35b5d6ed310bd44f0170aba48dd91039c6036bdb41";
        }
        ctx.Request.Headers.Range = "bytes=0-9";
        ctx.Request.Headers["x-amz-date"] = "20130524T000000Z";
        ctx.Request.Headers["x-amz-content-sha256"] = change == "streaming" ? "STREAMING-UNSIGNED-PAYLOAD-TRAILER" : "e3b0c44298fc1c149afbf4c8996fb92427ae41e4649b934ca495991b7852b855";
        var verifier = new SigV4Verifier(change == "key" ? "AKOTHER" : "AKIAIOSFODNN7EXAMPLE",
            change == "secret" ? "other" : "wJalrXUtnFEMI/K7MDENG/bPxRfiCYEXAMPLEKEY",
            change == "clock" ? null : TimeSpan.FromDays(100 * 365));

        var result = verifier.Verify(ctx, change == "body" ? "x"u8.ToArray() : []);

        Assert.Equal(failure is null, result.IsValid);
        Assert.Contains(failure ?? "", result.FailureReason ?? "");
    }

    [Theory]
    [InlineData("2,1", false, null)]
    [InlineData("2,3", false, "not contiguous")]
    [InlineData("1,2,3", false, "never uploaded")]
    [InlineData("1,2", true, "ETag mismatch")]
    [InlineData("1,2", false, "never uploaded", true)]
    public async Task MultipartCompletionJoinsContiguousMatchingParts(string requested, bool wrongETag, string? failure, bool cancelledRetry = false)
    {
        var parts = new[] { "abc"u8.ToArray(), "def"u8.ToArray() };
        var etags = parts.Select(p => Convert.ToHexString(MD5.HashData(p)).ToLowerInvariant()).ToArray();
        await using var session = new MultipartUploadSession("u1", Directory.CreateTempSubdirectory().FullName);
        for (var i = 0; i < parts.Length; i++)
        {
            await session.WritePartAsync(i + 1, new MemoryStream(parts[i]), default);
        }
        if (cancelledRetry)
        {
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => session.WritePartAsync(2, new MemoryStream(parts[1]), new CancellationToken(true)));
        }
        var list = requested.Split(',').Select(int.Parse)
            .Select(n => new RequestedPart(n, wrongETag ? "00" : $"\"{etags.ElementAtOrDefault(n - 1)}\"")).ToList();
        using var destination = new MemoryStream();

        if (failure is not null)
        {
            Assert.Contains(failure, (await Assert.ThrowsAsync<InvalidOperationException>(() => session.CompleteAsync(list, destination, default))).Message);
            return;
        }
        var result = await session.CompleteAsync(list, destination, default);
        Assert.Equal("abcdef"u8.ToArray(), destination.ToArray());
        Assert.Equal(Convert.ToHexString(MD5.HashData(etags.SelectMany(Convert.FromHexString).ToArray())).ToLowerInvariant() + "-2", result.ETag);
    }
}
