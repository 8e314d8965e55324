/*
 * Checks the helpers under the virtual-disk jobs without the agent host: format probing by leading
 * bytes, the mount-state lookup against a given mounts table, and UNC path resolution with Samba
 * config reading. It also covers image file-name validation and the restore manager's step order.
 * StepLog captures the first word of each Information message, so the restore test can compare the
 * steps the manager announced.
 */
using FENLAVIA.Agent.Services;
using FENLAVIA.Utilities;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace FENLAVIA.Tests.VirtualDisks;

/// <summary>
/// The rules under the virtual-disk jobs: format probing, the mount-state lookup, UNC resolution,
/// file-name validation and the restore manager's steps.
/// </summary>
public class VirtualDiskRuleTests
{
    [Theory]
    [InlineData("vhdxfile", "vhdx")]
    [InlineData("QFI\u00fb\0\0\0\u0003", "qcow2")]
    [InlineData("\0\0\0\0\0\0\0\0", "raw")]
    [InlineData("QF", "raw")]
    public void ImageFormatIsProbedByMagicBytes(string magic, string format)
    {
        var file = Path.GetTempFileName();
        File.WriteAllBytes(file, magic.Select(c => (byte)c).ToArray());
        Assert.Equal(format, VirtualDiskUtils.ProbeFormat(file));
        File.Delete(file);
    }

    [Fact]
    public void MountStateCountsOnlyWhileItsLoopDeviceIsMountedOnTheFolder()
    {
        var image = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".vhdx");
        // The state folder for the image holds a mount file whose lines give the folder, the loop
        // device and the image path.
        var state = Directory.CreateDirectory(VirtualDiskUtils.StateFolder(image)).FullName;
        File.WriteAllLines(Path.Combine(state, "mount"), new[] { "/mnt/clone a", "/dev/loop7", image });
        var mounts = Path.GetTempFileName();
        try
        {
            // \040 is the octal escape for a space in a mounts table, so "/mnt/clone\040a" reads
            // as "/mnt/clone a" and matches the recorded folder on loop7.
            File.WriteAllText(mounts, "/dev/loop7 /mnt/clone\\040a ext4 rw 0 0\n");
            Assert.Equal("/mnt/clone a", VirtualDiskUtils.GetMountFolder(image, mounts));
            // The folder now sits on loop3 and loop7 is mounted elsewhere, so the recorded pair no
            // longer matches and the lookup gives null.
            File.WriteAllText(mounts, "/dev/loop3 /mnt/clone\\040a ext4 rw 0 0\n/dev/loop7 /mnt/other ext4 rw 0 0\n");
            Assert.Null(VirtualDiskUtils.GetMountFolder(image, mounts));
            // An image with no state folder also gives null.
            Assert.Null(VirtualDiskUtils.GetMountFolder(image + ".other", mounts));
        }
        finally
        {
            Directory.Delete(state, true);
            File.Delete(mounts);
        }
    }

    [Theory]
    [InlineData("/data/x.mdf")]
    [InlineData(@"\\some-other-host\share\x.mdf")]
    [InlineData(@"\\localhost\no-such-share\x.mdf")]
    [InlineData(@"\\localhost\C$\x.mdf")]
    public void PathsThatAreNotSharesOfThisHostComeBackUnchanged(string path)
    {
        Assert.Equal(path, LocalUncPathResolver.ResolveToLocalPath(path));
    }

    [Fact]
    public void SambaShareIsReadFromItsSection()
    {
        var config = Path.GetTempFileName();
        // The section name matches regardless of case ("Clones" for "clones"). The path under
        // [global] is not taken, and the indented path line is read with its spaces trimmed.
        File.WriteAllText(config, "[global]\n path = /wrong\n[Clones]\n   comment = x\n   path = /srv/clones\n");
        Assert.Equal("/srv/clones", LocalUncPathResolver.GetSambaShareFolder("clones", config));
        Assert.Null(LocalUncPathResolver.GetSambaShareFolder("other", config));
        File.Delete(config);
    }

    [Theory]
    [InlineData("")]
    [InlineData("a/b.vhdx")]
    [InlineData(@"a\b.vhdx")]
    [InlineData("..vhdx")]
    [InlineData("db:1.vhdx")]
    [InlineData("db?.vhdx")]
    [InlineData("db\u0001.vhdx")]
    public void ImageFileNamesMustBePlainNames(string name)
    {
        Assert.Throws<ArgumentException>(() => new PathValidationService().ValidateFilename(name));
    }

    [Fact]
    public void RestoreCreatesMountsRestoresThenDismountsOnFailure()
    {
        var dir = Directory.CreateTempSubdirectory("restore").FullName;
        var backup = Path.Combine(dir, "db.bak");
        File.WriteAllText(backup, "not a real backup");
        var log = new StepLog();
        // The disk utilities and DatabaseManagement are real and log nowhere. Only the manager's
        // own log is captured.
        var disks = new VirtualDiskUtils(NullLogger<VirtualDiskUtils>.Instance);
        var manager = new DatabaseRestoreToVhdxManager(log, disks, new DatabaseManagement(NullLogger<DatabaseManagement>.Instance));

        // The backup is not real and no server answers, so the restore step fails and the manager
        // then dismounts.
        var result = manager.RestoreDatabaseToVhdx(backup, Path.Combine(dir, "db.vhdx"), Path.Combine(dir, "m"), "db");

        Assert.False(result.Success);
        Assert.NotNull(result.ErrorMessage);
        Assert.NotNull(result.FailedAt);
        // Dismounting is logged after the failed restore, so cleanup runs on the failure path too.
        Assert.Equal(new[] { "Creating", "Mounting", "Restoring", "Dismounting" }, log.Steps);
        Assert.False(disks.IsVirtualDiskMounted(Path.Combine(dir, "db.vhdx")));
        Directory.Delete(dir, true);
    }

    private sealed class StepLog : ILogger<DatabaseRestoreToVhdxManager>
    {
        public List<string> Steps { get; } = new();
        /// <summary>
        /// No scope is needed, so BeginScope returns null.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // Only Information messages are kept, cut to the first word of the rendered text:
            // "Creating ..." becomes "Creating".
            if (logLevel == LogLevel.Information) Steps.Add(formatter(state, exception).Split(' ')[0]);
        }
    }
}
