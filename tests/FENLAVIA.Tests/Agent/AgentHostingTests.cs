/*
 * Drives the agent's HTTP API in-process through the test server built by AgentFactory.
 * RunOperationAsync starts a named operation, takes its operationId and polls the operation until
 * it reaches succeeded or failed. The tests use it to check operation results and progress, the
 * status listing, and the folder disk-space and permission endpoints.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;

namespace FENLAVIA.Tests.Agent;

/// <summary>
/// The agent as Program builds it: operation queue and polling, status, folder endpoints.
/// </summary>
public class AgentHostingTests : IClassFixture<AgentFactory>
{
    private readonly HttpClient _client;

    public AgentHostingTests(AgentFactory factory)
    {
        // The factory is a class fixture, so one agent serves every test in this class and
        // operations started by one test stay visible to the others.
        _client = factory.CreateClient();
    }

    /// <summary>
    /// Polls up to 600 times with 100 ms pauses, about a minute plus request time, before throwing
    /// TimeoutException; any status other than succeeded or failed keeps it polling. Being internal
    /// static, other test classes can reuse it.
    /// </summary>
    internal static async Task<JsonElement> RunOperationAsync(HttpClient client, string name, object? parameters = null)
    {
        var start = await client.PostAsJsonAsync("/api/operations/start", new { operationName = name, parameters });
        start.EnsureSuccessStatusCode();
        // The start response only carries the id; the final result is read from GET
        // /api/operations/{id}.
        var id = (await start.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("operationId").GetInt32();

        for (var i = 0; i < 600; i++)
        {
            var operation = await client.GetFromJsonAsync<JsonElement>($"/api/operations/{id}");
            var status = operation.GetProperty("status").GetString();
            if (status is "succeeded" or "failed")
            {
                return operation;
            }
            await Task.Delay(100);
        }
        throw new TimeoutException($"Operation {name} did not finish");
    }

    [Fact]
    public async Task OperationsRunInTheBackgroundAndArePolledById()
    {
        var hello = await RunOperationAsync(_client, "hello");
        Assert.Equal("succeeded", hello.GetProperty("status").GetString());
        Assert.Equal("Hello from Agent", hello.GetProperty("result").GetProperty("message").GetString());

        // The finished operation's id also keys the progress endpoint, which must report exactly
        // 100 percent once the operation has succeeded.
        var progress = await _client.GetFromJsonAsync<JsonElement>($"/api/progress/{hello.GetProperty("id").GetInt32()}");
        Assert.Equal(100, progress.GetProperty("progress").GetProperty("percentComplete").GetDouble());

        // An unknown name still passes the start call's success check and only fails in the
        // background, so the failure is seen through polling rather than as an HTTP error.
        var unknown = await RunOperationAsync(_client, "no-such-operation");
        Assert.Equal("failed", unknown.GetProperty("status").GetString());
        Assert.Contains("Unknown operation", unknown.GetProperty("errorMessage").GetString());

        // An empty name is rejected up front with 400, while an id that was never issued gives
        // 404.
        Assert.Equal(HttpStatusCode.BadRequest, (await _client.PostAsJsonAsync("/api/operations/start", new { operationName = "" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("/api/operations/999999")).StatusCode);
    }

    [Fact]
    public async Task StatusListsOperationsAndWarnings()
    {
        // Runs one operation first so the status listing is sure to contain an entry named time.
        await RunOperationAsync(_client, "time");

        var status = await _client.GetFromJsonAsync<JsonElement>("/status");

        Assert.True(status.GetProperty("isAlive").GetBoolean());
        Assert.Contains(status.GetProperty("operations").EnumerateArray(), o => o.GetProperty("name").GetString() == "time");
        Assert.Equal(JsonValueKind.Array, status.GetProperty("warnings").ValueKind);
    }

    [Fact]
    public async Task DiskSpaceIsMeasuredOnTheNearestExistingFolder()
    {
        // The path lies below the temp folder in folders that do not exist, so the endpoint must
        // walk up to an existing ancestor to report space.
        var space = await _client.GetFromJsonAsync<JsonElement>("/api/folders/diskspace?path=" + Uri.EscapeDataString(Path.Combine(Path.GetTempPath(), "not", "yet", "there")));

        Assert.True(space.GetProperty("freeBytes").GetInt64() > 0);
        Assert.True(space.GetProperty("totalBytes").GetInt64() >= space.GetProperty("freeBytes").GetInt64());
    }

    [Fact]
    public async Task PermissionsAreProbedForExistingFoldersOnly()
    {
        // The temp folder is expected to exist and be writable and deletable by the test process.
        var existing = await (await _client.PostAsJsonAsync("/api/folders/check-permissions", new { path = Path.GetTempPath() })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(existing.GetProperty("exists").GetBoolean());
        Assert.True(existing.GetProperty("canWrite").GetBoolean());
        Assert.True(existing.GetProperty("canDelete").GetBoolean());

        // For a missing folder, exists is false and an error text is returned instead of write and
        // delete results.
        var missing = await (await _client.PostAsJsonAsync("/api/folders/check-permissions", new { path = "/no/such/folder" })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.False(missing.GetProperty("exists").GetBoolean());
        Assert.Equal("Folder does not exist", missing.GetProperty("error").GetString());
    }
}
