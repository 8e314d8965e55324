using FENLAVIA.Data;
using FENLAVIA.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Xunit;

namespace FENLAVIA.Tests.Data;

/// <summary>
/// Checks the data model and migrations without a database server.
/// </summary>
public class AgentDbContextTests
{
    /// <summary>
    /// A SQL Server provider with a placeholder connection string; building the model and the
    /// scripts never opens a connection.
    /// </summary>
    private static AgentDbContext CreateContext() =>
        new(new DbContextOptionsBuilder<AgentDbContext>()
            .UseSqlServer("Server=none;Database=x;Trusted_Connection=True")
            .Options);

    [Fact]
    public void Model_Builds_WithShadowCopyJobToAgentForeignKey()
    {
        using var context = CreateContext();
        // Qualified: inside namespace FENLAVIA, a bare Agent resolves to namespace FENLAVIA.Agent.
        var agentType = typeof(FENLAVIA.Data.Models.Agent);

        Assert.NotNull(context.Model.FindEntityType(agentType));
        var job = context.Model.FindEntityType(typeof(ShadowCopyJob));
        Assert.NotNull(job);
        Assert.Contains(job.GetForeignKeys(), fk => fk.PrincipalEntityType.ClrType == agentType);
    }

    [Fact]
    public void Migrations_GenerateScript_InOrder()
    {
        using var context = CreateContext();

        // With no arguments, the script covers every migration from an empty database to the
        // latest.
        var script = context.GetService<IMigrator>().GenerateScript();

        Assert.Contains("CREATE TABLE [Users]", script);
        Assert.Contains("CREATE TABLE [ShadowCopyJobs]", script);
        // Authentication must be applied before the shadow-copy tables; the ids are located in the
        // script text.
        var auth = script.IndexOf("20260410120000_AddAuthentication", StringComparison.Ordinal);
        var shadow = script.IndexOf("20260522103218_AddShadowCopyTables", StringComparison.Ordinal);
        Assert.True(auth >= 0 && auth < shadow);
    }
}
