/*
 * Runs the shadow-copy operation through /api/operations and checks that an image built by
 * ShadowCopyService can be mounted by the mount_vdisk operation. The first test reuses
 * ShadowCopyRequestTests.ValidRequest. The second builds a QCOW2 image from two files and reads
 * them back through the mount. Its dismount sits in finally, so the image is released even when an
 * assertion fails.
 */
using FENLAVIA.Agent.Services;
using FENLAVIA.Tests.Agent;
using FENLAVIA.Utilities;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace FENLAVIA.Tests.ShadowCopy;

/// <summary>
/// The "shadow-copy" operation through /api/operations.
/// </summary>
public class ShadowCopyOperationTests : IClassFixture<AgentFactory>
{
    private readonly AgentFactory _factory;
    private readonly HttpClient _client;

    public ShadowCopyOperationTests(AgentFactory factory)
    {
        _factory = factory;
        _client = factory.CreateClient();
    }

    [Fact]
    public async Task TheOperationFailsOnInvalidParametersAndWithTheConnectionError()
    {
        var invalid = await AgentHostingTests.RunOperationAsync(_client, "shadow-copy", new { databaseName = "Sales" });
        Assert.Equal("failed", invalid.GetProperty("status").GetString());
        // Missing required fields fail validation before any work starts, and the message names
        // the SourceServer field.
        Assert.Contains("SourceServer field is required", invalid.GetProperty("errorMessage").GetString());

        var operation = await AgentHostingTests.RunOperationAsync(_client, "shadow-copy", ShadowCopyRequestTests.ValidRequest);
        Assert.Equal("failed", operation.GetProperty("status").GetString());
        Assert.Contains("connection to SQL Server", operation.GetProperty("errorMessage").GetString());
        // A failed run still reports 100 percent, so percentComplete marks the end of the run, not
        // success.
        Assert.Equal(100, operation.GetProperty("progress").GetProperty("percentComplete").GetDouble());
    }

    [Fact]
    public async Task AnImageBuiltOnLinuxMountsWithMountVdiskAndHoldsTheCopiedFiles()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "Sales.mdf"), "data");
        File.WriteAllText(Path.Combine(dir, "Sales_log.ldf"), "log");
        var image = Path.Combine(dir, "sales.qcow2");
        var qcow = _factory.Services.GetRequiredService<ImageFormatServiceFactory>().GetService("QCOW2");
        // The default argument is CancellationToken.None. The two files are expected to appear by
        // name at the root of the mounted file system, as the reads below assert.
        await ShadowCopyService.BuildExt4ImageAsync(new List<string> { Path.Combine(dir, "Sales.mdf"), Path.Combine(dir, "Sales_log.ldf") }, image, qcow, default);

        var disk = new { diskPath = image, folderPath = Path.Combine(dir, "m") };
        var mounted = await AgentHostingTests.RunOperationAsync(_client, "mount_vdisk", disk);
        try
        {
            // Passing mounted.ToString() as the message prints the whole response when the mount
            // fails.
            Assert.True(mounted.GetProperty("result").GetProperty("success").GetBoolean(), mounted.ToString());
            Assert.Equal("data", File.ReadAllText(Path.Combine(dir, "m", "Sales.mdf")));
            Assert.Equal("log", File.ReadAllText(Path.Combine(dir, "m", "Sales_log.ldf")));
        }
        finally
        {
            // Dismounting by image path here runs whatever the assertions did, so the mount does
            // not outlive the test.
            _factory.Services.GetRequiredService<VirtualDiskUtils>().DismountVirtualDisk(image);
        }
    }
}
