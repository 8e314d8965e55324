/*
 * Pins down the rules that ShadowCopyService and the image format services rest on, using services
 * from the AgentFactory container. These cover how image names are built from prefix, UTC time and
 * extension, and which files retention deletes. They also cover which format each platform and
 * snapshot method maps to, and whether each format service accepts images that qemu-img creates.
 * The last test needs qemu-img on the PATH.
 */
using System.Diagnostics;
using FENLAVIA.Agent.Services;
using FENLAVIA.Data.Models;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace FENLAVIA.Tests.ShadowCopy;

/// <summary>
/// The rules a shadow copy rests on: image naming and retention, the format per platform, and the
/// image services' checks against images that qemu-img makes.
/// </summary>
public class ShadowCopyRuleTests : IClassFixture<AgentFactory>
{
    private readonly ImageFormatServiceFactory _formats;
    private readonly IHostOsService _hostOs;

    public ShadowCopyRuleTests(AgentFactory factory)
    {
        _formats = factory.Services.GetRequiredService<ImageFormatServiceFactory>();
        _hostOs = factory.Services.GetRequiredService<IHostOsService>();
    }

    [Fact]
    public async Task ImagesAreNamedByPrefixAndUtcTimeAndOnlyTheirOwnExpire()
    {
        var qcow = _formats.GetService("QCOW2");
        var now = new DateTime(2025, 3, 10, 12, 0, 0, DateTimeKind.Utc);
        // The name is prefix, then yyyyMMdd_HHmmss, then the extension: 2025-03-10 12:00:00 UTC
        // gives sales_20250310_120000.qcow2.
        Assert.Equal("sales_20250310_120000.qcow2", ShadowCopyService.GetImageFileName("sales_", now, qcow));

        var folder = Directory.CreateTempSubdirectory().FullName;
        var expired = ShadowCopyService.GetImageFileName("sales_", now.AddDays(-8), qcow);
        // Each kept file escapes deletion for its own reason. Six days old is inside the seven-day
        // window. sales_eu_ is another prefix even though it begins with sales_. The RAW extension
        // is not the QCOW2 service's. sales_notes carries no timestamp.
        var kept = new[]
        {
            ShadowCopyService.GetImageFileName("sales_", now.AddDays(-6), qcow),
            ShadowCopyService.GetImageFileName("sales_eu_", now.AddDays(-8), qcow),
            ShadowCopyService.GetImageFileName("sales_", now.AddDays(-8), _formats.GetService("RAW")),
            "sales_notes.qcow2"
        };
        foreach (var name in kept.Append(expired))
        {
            File.WriteAllText(Path.Combine(folder, name), "x");
        }

        // A retention of zero days deletes nothing, so zero turns cleanup off.
        Assert.Equal(0, await ShadowCopyService.DeleteExpiredImagesAsync(folder, "sales_", 0, qcow, now, default));
        // With seven days, only the eight-day-old .qcow2 file with exactly this prefix is deleted,
        // giving a count of 1.
        Assert.Equal(1, await ShadowCopyService.DeleteExpiredImagesAsync(folder, "sales_", 7, qcow, now, default));
        Assert.Equal(kept.Order(), Directory.GetFiles(folder).Select(Path.GetFileName).Order());
        Directory.Delete(folder, true);
    }

    [Fact]
    public void TheImageFormatFollowsThePlatformsSnapshotMethod()
    {
        // Windows maps to VHDX, Linux to QCOW2 and any other platform to RAW, matching VSS to
        // .vhdx and LVM to .qcow2 below.
        var expected = OperatingSystem.IsWindows() ? "VHDX" : OperatingSystem.IsLinux() ? "QCOW2" : "RAW";
        Assert.Equal(expected, _formats.GetService(_hostOs.GetPreferredImageFormat()).Format);
        Assert.Equal(".vhdx", _formats.GetServiceForSnapshotMethod(SnapshotMethod.VSS).FileExtension);
        Assert.Equal(".qcow2", _formats.GetServiceForSnapshotMethod(SnapshotMethod.LVM).FileExtension);
        // An unknown format name falls back to the RAW service.
        Assert.Equal("RAW", _formats.GetService("unknown").Format);
    }

    [Theory]
    [InlineData("qcow2", "QCOW2", "1048576")]
    [InlineData("raw", "RAW", "1048576")]
    [InlineData("vhdx", "VHDX", "1048576")]
    [InlineData("vpc", "VHDX", "1079296")]
    public async Task ImageServicesCheckImagesThatQemuImgMakes(string qemuFormat, string format, string? virtualSize)
    {
        var service = _formats.GetService(format);
        var folder = Directory.CreateTempSubdirectory().FullName;
        var image = Path.Combine(folder, "disk" + service.FileExtension);
        using (var qemuImg = Process.Start("qemu-img", new[] { "create", "-q", "-f", qemuFormat, image, "1M" }))
        {
            await qemuImg.WaitForExitAsync();
            Assert.Equal(0, qemuImg.ExitCode);
        }
        var notAnImage = Path.Combine(folder, "other" + service.FileExtension);
        // A file of 1000 zero bytes with the right extension must fail validation, so the check
        // reads the contents, not just the name.
        File.WriteAllBytes(notAnImage, new byte[1000]);

        Assert.True(await service.ValidateImageAsync(image));
        Assert.False(await service.ValidateImageAsync(notAnImage));
        // The reported size is the file's length on disk, not the virtual size.
        Assert.Equal(new FileInfo(image).Length, await service.GetImageSizeAsync(image));
        if (virtualSize != null)
        {
            Assert.Equal(virtualSize, (await service.GetImageMetadataAsync(image))["VirtualSize"]);
        }

        await service.DeleteImageAsync(image);
        Assert.False(File.Exists(image));
        // Once the image is deleted, the size comes back null rather than zero or an exception.
        Assert.Null(await service.GetImageSizeAsync(image));
        Directory.Delete(folder, true);
    }
}
