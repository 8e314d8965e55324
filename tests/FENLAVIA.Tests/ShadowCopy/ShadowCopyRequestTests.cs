/*
 * Posts shadow-copy requests straight to the controller endpoint. ValidRequest holds every field a
 * valid request needs, and ShadowCopyOperationTests sends it through the operations route too.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;

namespace FENLAVIA.Tests.ShadowCopy;

/// <summary>
/// POST /api/ShadowCopy/request. No SQL Server runs here, so a valid job ends Failed at its first step.
/// </summary>
public class ShadowCopyRequestTests : IClassFixture<AgentFactory>
{
    /// <summary>
    /// The anonymous object serialises with these camelCase names. The output folder sits under the
    /// temp path.
    /// </summary>
    internal static readonly object ValidRequest = new
    {
        agentId = 1,
        sourceServer = "localhost",
        databaseName = "Sales",
        credentialType = "SqlCredential",
        sqlUsername = "sa",
        sqlPassword = "not-used",
        outputImagePath = Path.Combine(Path.GetTempPath(), "shadow-copy-tests"),
        outputImagePrefix = "sales_",
        retentionDays = 7
    };

    private readonly HttpClient _client;

    public ShadowCopyRequestTests(AgentFactory factory)
    {
        _client = factory.CreateClient();
    }

    [Fact]
    public async Task InvalidRequestsAreRefusedAndValidOnesEndFailedWithTheConnectionError()
    {
        var invalid = await _client.PostAsJsonAsync("/api/ShadowCopy/request", new { databaseName = "Sales" });
        // A request missing its required fields is refused with 400 here, whereas the operations
        // route accepts it and reports the run as failed.
        Assert.Equal(HttpStatusCode.BadRequest, invalid.StatusCode);

        var response = await _client.PostAsJsonAsync("/api/ShadowCopy/request", ValidRequest);
        var job = await response.Content.ReadFromJsonAsync<JsonElement>();

        // A valid request gets 200 even though the job failed. The failure is carried in the job's
        // status and errorMessage.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("Failed", job.GetProperty("status").GetString());
        Assert.Contains("connection to SQL Server", job.GetProperty("errorMessage").GetString());
        Assert.True(job.GetProperty("completedUtc").GetDateTime() >= job.GetProperty("startedUtc").GetDateTime());
        // No image was written, so outputImageFile is JSON null.
        Assert.Equal(JsonValueKind.Null, job.GetProperty("outputImageFile").ValueKind);
    }
}
