/*
 * Tests the backup scan operation, the header validator behind it and the BACKUP statement
 * builder. WriteFile makes files whose header is an ASCII signature plus an optional UTF-16 name
 * at offset 132. The scan test runs the operation over HTTP through RunOperationAsync from
 * AgentHostingTests. The validator test takes ISqlBackupHeaderValidator straight from the
 * factory's service provider, and the statement test calls the static builder with no host at all.
 */
using System.Text;
using FENLAVIA.Agent.Services;
using FENLAVIA.Agent.Services.Operations;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using static FENLAVIA.Tests.Agent.AgentHostingTests;

namespace FENLAVIA.Tests.Operations;

/// <summary>
/// scan-backup-files and the rules behind it and backup-database-to-folder.
/// </summary>
public class BackupOperationTests : IClassFixture<AgentFactory>
{
    private readonly AgentFactory _factory;

    public BackupOperationTests(AgentFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// A file of the given length that starts with the signature and holds a UTF-16 name at 132.
    /// </summary>
    private static string WriteFile(string path, string signature, int length = 1024, string name = "")
    {
        // The buffer starts zero-filled, so every byte past the signature and the name stays zero.
        // The length must be at least 132 plus two bytes per name character, or CopyTo throws:
        // "Db1" takes bytes 132 to 137.
        var bytes = new byte[length];
        Encoding.ASCII.GetBytes(signature).CopyTo(bytes, 0);
        // Encoding.Unicode is little-endian UTF-16, so each character takes two bytes.
        Encoding.Unicode.GetBytes(name).CopyTo(bytes, 132);
        // The null-forgiving operator is fine here because every path passed in has a directory
        // part.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public async Task ScanListsTheBackupsOnly()
    {
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        // The five files cover each scan rule: a valid .bak with a name, a valid .trn in a
        // subfolder (so the scan recurses), a .bak with the wrong signature, the right signature
        // under a .txt extension, and a valid .bak under node_modules, which is skipped.
        WriteFile(Path.Combine(folder, "sales.bak"), "TAPE", name: "Sales");
        WriteFile(Path.Combine(folder, "logs", "sales.trn"), "TAPE");
        WriteFile(Path.Combine(folder, "fake.bak"), "NOPE");
        WriteFile(Path.Combine(folder, "tape.txt"), "TAPE");
        WriteFile(Path.Combine(folder, "node_modules", "skipped.bak"), "TAPE");

        var result = (await RunOperationAsync(_factory.CreateClient(), "scan-backup-files", new { folderPath = folder })).GetProperty("result");

        var files = result.GetProperty("backupFiles").EnumerateArray().ToList();
        // Order() makes the comparison independent of the order in which the scan returns files.
        Assert.Equal(["sales.bak", "sales.trn"], files.Select(f => f.GetProperty("name").GetString()).Order());
        Assert.Equal("Sales", files.Single(f => f.GetProperty("name").GetString() == "sales.bak").GetProperty("databaseName").GetString());

        // The second call passes the folder as a bare string rather than an object, and it must
        // find the same two files.
        var bare = (await RunOperationAsync(_factory.CreateClient(), "scan-backup-files", folder)).GetProperty("result");
        Assert.Equal(2, bare.GetProperty("totalFiles").GetInt32());
    }

    [Theory]
    [InlineData("TAPE", 512, "Db1", true, "Db1")]
    [InlineData("TAPE", 1024, "", true, null)]
    [InlineData("TAPE", 511, "Db1", false, null)]
    [InlineData("tape", 1024, "Db1", false, null)]
    public void BackupFilesAreRecognisedByTheirHeader(string signature, int length, string name, bool valid, string? databaseName)
    {
        var validator = _factory.Services.GetRequiredService<ISqlBackupHeaderValidator>();
        var path = WriteFile(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "x.bak"), signature, length, name);

        Assert.Equal(valid, validator.IsValidSqlServerBackup(path));
        // The null-conditional lets both cases compare as null: a null header info, and a header
        // whose DatabaseName is null.
        Assert.Equal(databaseName, validator.GetBackupHeaderInfo(path)?.DatabaseName);
    }

    [Theory]
    [InlineData("Full", "BACKUP DATABASE [a]]b] TO DISK = N'/x/O''Neil.bak' WITH NOFORMAT, INIT, SKIP, STATS = 10")]
    [InlineData("differential", "BACKUP DATABASE [a]]b] TO DISK = N'/x/O''Neil.bak' WITH DIFFERENTIAL, NOFORMAT, INIT, SKIP, STATS = 10")]
    [InlineData("Log", "BACKUP LOG [a]]b] TO DISK = N'/x/O''Neil.bak' WITH NOFORMAT, INIT, SKIP, STATS = 10")]
    [InlineData("Weird", "BACKUP DATABASE [a]]b] TO DISK = N'/x/O''Neil.bak' WITH NOFORMAT, INIT, SKIP, STATS = 10")]
    public void BackupStatementFollowsTheBackupType(string backupType, string expected)
    {
        Assert.Equal(expected, BackupOperationExecutor.BuildBackupSql(backupType, "a]b", "/x/O'Neil.bak"));
    }
}
