/*
 * Drives the virtual-disk operations and the clone, reset and disk-space endpoints against real
 * images. Each test gets its own temp folder _dir. P builds paths inside it, and Run calls an
 * operation, requires status succeeded and returns its result. A result can still report success
 * false inside a succeeded run, so tests check that flag separately. Dispose dismounts every .vhdx
 * left in _dir and deletes the folder. NewImageWithFile prepares the parent image that the clone
 * and reset tests derive from.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using FENLAVIA.Tests.Agent;
using FENLAVIA.Utilities;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace FENLAVIA.Tests.VirtualDisks;

/// <summary>
/// The virtual-disk jobs as Program joins them, mounting real images (qemu-nbd, nbdfuse, loop, ext4 on Linux).
/// </summary>
public class VirtualDiskJobTests : IClassFixture<AgentFactory>, IDisposable
{
    private readonly HttpClient _client;
    private readonly VirtualDiskUtils _disks;
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("vdisk").FullName;

    public VirtualDiskJobTests(AgentFactory factory)
    {
        _client = factory.CreateClient();
        _disks = factory.Services.GetRequiredService<VirtualDiskUtils>();
    }

    public void Dispose()
    {
        // Images are dismounted first, so Directory.Delete does not run into folders that are
        // still mounted.
        foreach (var image in Directory.GetFiles(_dir, "*.vhdx")) _disks.DismountVirtualDisk(image);
        Directory.Delete(_dir, true);
    }

    private string P(string name) => Path.Combine(_dir, name);

    private async Task<JsonElement> Run(string name, object parameters)
    {
        var operation = await AgentHostingTests.RunOperationAsync(_client, name, parameters);
        // This status only says the operation ran. Its own outcome sits in the result, which
        // callers check.
        Assert.Equal("succeeded", operation.GetProperty("status").GetString());
        return operation.GetProperty("result");
    }

    /// <summary>A new image holding parent.txt, not mounted.</summary>
    private string NewImageWithFile()
    {
        // 1L << 30 is 1073741824 bytes, one GiB.
        _disks.CreateVhdx(P("base.vhdx"), 1L << 30);
        // The image is mounted to write parent.txt and dismounted again, so the file is stored in
        // the image and the image is free to serve as a parent.
        _disks.MountVirtualDiskToFolder(P("base.vhdx"), P("setup"));
        File.WriteAllText(P("setup/parent.txt"), "parent");
        _disks.DismountVirtualDisk(P("base.vhdx"));
        return P("base.vhdx");
    }

    [Fact]
    public async Task VdiskJobsMountRemountCloneAndDelete()
    {
        _disks.CreateVhdx(P("base.vhdx"), 1L << 30);
        var disk = new { diskPath = P("base.vhdx"), folderPath = P("m") };

        Assert.True((await Run("mount_vdisk", disk)).GetProperty("success").GetBoolean());
        File.WriteAllText(P("m/parent.txt"), "parent");
        await Run("unmount_vdisk", disk);
        // After the unmount the file lives only inside the image, so the folder no longer shows
        // it. The next mount brings it back.
        Assert.False(File.Exists(P("m/parent.txt")));
        await Run("mount_vdisk", disk);
        Assert.Equal("parent", File.ReadAllText(P("m/parent.txt")));
        await Run("unmount_vdisk", disk);

        // The clone is mounted at cm and shows parent.txt from its source image. Files written
        // there go to the clone.
        var clone = await Run("create_database_clone", new { sourceVhdxPath = P("base.vhdx"), cloneVhdxPath = P("clone.vhdx"), cloneDatabaseName = "c", mountPath = P("cm") });
        Assert.True(clone.GetProperty("success").GetBoolean());
        Assert.Equal("parent", File.ReadAllText(P("cm/parent.txt")));
        File.WriteAllText(P("cm/clone.txt"), "clone");
        // delete-clone removes the clone image, which the following assertion checks on disk.
        Assert.True((await Run("delete-clone", new { cloneDatabaseName = "c", vhdxPath = P("clone.vhdx"), mountedFolder = P("cm") })).GetProperty("allStepsSucceeded").GetBoolean());
        Assert.False(File.Exists(P("clone.vhdx")));

        await Run("mount_vdisk", disk);
        // The base image lacks clone.txt, so writes made through the clone did not reach their
        // source.
        Assert.False(File.Exists(P("m/clone.txt")));
        Assert.True((await Run("dismount_database_image", new { diskPath = P("base.vhdx"), mountPath = P("m") })).GetProperty("success").GetBoolean());
        Assert.False(_disks.IsVirtualDiskMounted(P("base.vhdx")));
        // A database that the server does not list (none answers here) still lets the image be dismounted.
        await Run("mount_vdisk", disk);
        // Nothing listens on the closed port, so no SQL server answers, and the image is still
        // dismounted.
        await Run("dismount_database_image", new { diskPath = P("base.vhdx"), mountPath = P("m"), databaseName = "db", sqlServerInstance = $"localhost,{FENLAVIA.Tests.Operations.DiscoveryOperationTests.ClosedPort()}" });
        Assert.False(_disks.IsVirtualDiskMounted(P("base.vhdx")));
        await Run("delete_vhdx", new { diskPath = P("base.vhdx") });
        Assert.False(File.Exists(P("base.vhdx")));
    }

    [Fact]
    public async Task AuditMountsDismountsMovesAndReportsEachClone()
    {
        var parent = NewImageWithFile();
        // a, b and c are differencing children of base. b is mounted though it should not be, c is
        // mounted in the wrong folder, a is not mounted, and missing has no image.
        foreach (var name in new[] { "a", "b", "c" }) _disks.CreateDifferencingVhdx(parent, P(name + ".vhdx"));
        _disks.MountVirtualDiskToFolder(P("b.vhdx"), P("bm"));
        _disks.MountVirtualDiskToFolder(P("c.vhdx"), P("elsewhere"));
        object Clone(string name, bool mounted) => new { cloneId = Guid.NewGuid(), cloneName = name, databaseName = name, vhdxPath = P(name + ".vhdx"), mountedFolder = P(name + "m"), shouldBeMounted = mounted };

        var response = await _client.PostAsJsonAsync("/api/agent/clone/audit", new { taskId = Guid.NewGuid(), clones = new[] { Clone("a", true), Clone("b", false), Clone("c", true), Clone("missing", true) } });
        var results = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("results").EnumerateArray().ToList();

        // Results follow the request order: a ends mounted at am, b dismounted, c moved to cm, and
        // missing fails.
        Assert.Equal(new[] { true, false, true, false }, results.Select(r => r.GetProperty("isMountedAfter").GetBoolean()));
        Assert.Equal("parent", File.ReadAllText(P("am/parent.txt")));
        Assert.Equal(P("cm"), _disks.GetMountFolderCrossPlatform(P("c.vhdx")));
        Assert.False(_disks.IsVirtualDiskMounted(P("b.vhdx")));
        // The missing clone has no image file, so its error reports a failed mount.
        Assert.Contains("Failed to mount", results[3].GetProperty("error").GetString());
    }

    [Fact]
    public async Task ResetRecreatesTheCloneFromItsSource()
    {
        var parent = NewImageWithFile();
        _disks.CreateDifferencingVhdx(parent, P("a.vhdx"));
        _disks.MountVirtualDiskToFolder(P("a.vhdx"), P("am"));
        File.WriteAllText(P("am/mine.txt"), "changed");

        // Reset is given the parent as sourceVhdxPath. It replaces a.vhdx and mounts the new clone
        // at am.
        var response = await _client.PostAsJsonAsync("/api/agent/clone/reset", new { taskId = Guid.NewGuid(), sourceVhdxPath = parent, clone = new { cloneId = Guid.NewGuid(), cloneName = "a", databaseName = "a", vhdxPath = P("a.vhdx"), mountedFolder = P("am") } });
        var result = await response.Content.ReadFromJsonAsync<JsonElement>();

        Assert.True(result.GetProperty("success").GetBoolean());
        Assert.True(result.GetProperty("oldVhdxDeleted").GetBoolean());
        // mine.txt lived only in the old image, so it is gone after the reset, while parent.txt
        // remains from the source.
        Assert.False(File.Exists(P("am/mine.txt")));
        Assert.Equal("parent", File.ReadAllText(P("am/parent.txt")));
    }

    [Fact]
    public async Task RestoreToVhdxRefusesBadNamesAndCleansUpWhenTheServerIsMissing()
    {
        // The backup is plain text, and no SQL Server answers here, so the restore cannot succeed.
        File.WriteAllText(P("db.bak"), "not a real backup");
        object Restore(string image) => new { backupFilePath = P("db.bak"), vhdxPath = P(image), mountFolder = P("rm"), databaseName = "db" };

        // The pipe character makes the name invalid. The run still ends with status succeeded and
        // carries the error in its result.
        var refused = await Run("restore_database_to_vhdx", Restore("bad|name.vhdx"));
        Assert.StartsWith("Invalid filename", refused.GetProperty("error").GetString());

        var failed = await Run("restore_database_to_vhdx", Restore("db.vhdx"));
        Assert.False(failed.GetProperty("success").GetBoolean());
        Assert.Contains("Failed to connect", failed.GetProperty("error").GetString());
        // The image was already created before the connection failed. It stays on disk but is left
        // dismounted.
        Assert.True(File.Exists(P("db.vhdx")));
        Assert.False(_disks.IsVirtualDiskMounted(P("db.vhdx")));
    }

    [Fact]
    public async Task DiskSpaceCheckAppliesTheShortageRule()
    {
        async Task<JsonElement> Check(long bytes) => await (await _client.PostAsJsonAsync("/api/disk-space/check", new { vhdxPath = P("new/x.vhdx"), requiredSizeBytes = bytes })).Content.ReadFromJsonAsync<JsonElement>();
        // Free space is read on the temp folder's drive, where new/x.vhdx would be created. The
        // new folder does not have to exist.
        var available = new DriveInfo(_dir).AvailableFreeSpace;

        var enough = await Check(1000);
        Assert.True(enough.GetProperty("hasEnoughSpace").GetBoolean());
        Assert.Equal(0, enough.GetProperty("shortageBytes").GetInt64());
        // Asking for twice the free space leaves a shortage close to the free space itself. With
        // 100 GB free, 200 GB requested gives about 100 GB short, and the range from half to one
        // and a half times allows free space to drift between the two reads.
        var tooMuch = await Check(available * 2);
        Assert.False(tooMuch.GetProperty("hasEnoughSpace").GetBoolean());
        Assert.InRange(tooMuch.GetProperty("shortageBytes").GetInt64(), available / 2, available * 3 / 2);

        // Without vhdxPath the request is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await _client.PostAsJsonAsync("/api/disk-space/check", new { requiredSizeBytes = 1000 })).StatusCode);
    }
}
