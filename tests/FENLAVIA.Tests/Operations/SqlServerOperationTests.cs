using Microsoft.AspNetCore.Mvc.Testing;
using static FENLAVIA.Tests.Agent.AgentHostingTests;

namespace FENLAVIA.Tests.Operations;

/// <summary>
/// The operations that need SQL Server run against a closed local port and fail with the
/// connection error.
/// </summary>
public class SqlServerOperationTests : IClassFixture<AgentFactory>
{
    private readonly HttpClient _client;

    public SqlServerOperationTests(AgentFactory factory)
    {
        _client = factory.CreateClient();
    }

    [Fact]
    public async Task SqlServerOperationsFailWithTheConnectionError()
    {
        var serverName = $"localhost,{DiscoveryOperationTests.ClosedPort()}";
        var destinationPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        var runs = await Task.WhenAll(
            RunOperationAsync(_client, "list-databases-on-server", new { serverName }),
            RunOperationAsync(_client, "backup-database-to-folder", new { serverName, databaseName = "Sales", destinationPath, backupType = "Log" }),
            RunOperationAsync(_client, "apply-data-masking", new { serverName, databaseName = "Sales" }),
            RunOperationAsync(_client, "execute_sql_script", new { serverName, databaseName = "Sales", sqlScript = "SELECT 1" }));

        foreach (var run in runs[..3])
        {
            Assert.Equal("failed", run.GetProperty("status").GetString());
            Assert.Contains("error occurred while establishing a connection", run.GetProperty("errorMessage").GetString());
        }
        // The backup is named database_type_timestamp, .trn for a log, in a folder made on the agent.
        Assert.Matches(@"/Sales_Log_\d{8}_\d{9}\.trn$", runs[1].GetProperty("progress").GetProperty("statusMessage").GetString());
        Assert.True(Directory.Exists(destinationPath));
        // The script operation reports its failure inside its result.
        var script = runs[3].GetProperty("result");
        Assert.False(script.GetProperty("success").GetBoolean());
        Assert.Contains("Failed to connect", script.GetProperty("message").GetString());
    }
}
