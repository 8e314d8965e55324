using Microsoft.AspNetCore.Mvc.Testing;
using FENLAVIA.Tests.Agent;

namespace FENLAVIA.Tests.ShadowCopy;

/// <summary>
/// The "shadow-copy" operation through /api/operations.
/// </summary>
public class ShadowCopyOperationTests : IClassFixture<AgentFactory>
{
    private readonly HttpClient _client;

    public ShadowCopyOperationTests(AgentFactory factory)
    {
        _client = factory.CreateClient();
    }

    [Fact]
    public async Task TheOperationFailsOnInvalidParametersAndWithTheConnectionError()
    {
        var invalid = await AgentHostingTests.RunOperationAsync(_client, "shadow-copy", new { databaseName = "Sales" });
        Assert.Equal("failed", invalid.GetProperty("status").GetString());
        Assert.Contains("SourceServer field is required", invalid.GetProperty("errorMessage").GetString());

        var operation = await AgentHostingTests.RunOperationAsync(_client, "shadow-copy", ShadowCopyRequestTests.ValidRequest);
        Assert.Equal("failed", operation.GetProperty("status").GetString());
        Assert.Contains("connection to SQL Server", operation.GetProperty("errorMessage").GetString());
        Assert.Equal(100, operation.GetProperty("progress").GetProperty("percentComplete").GetDouble());
    }
}
