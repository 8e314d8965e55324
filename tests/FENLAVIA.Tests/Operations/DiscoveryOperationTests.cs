/*
 * Exercises the diagnostic operations (echo, delay, verify-file-exists), the SQL Server and
 * multi-type discovery operations, and the /api/sql-discovery endpoints through the shared
 * AgentFactory host. Most tests share one HttpClient. The port-scan test builds its own client
 * from WithWebHostBuilder, so its configuration overrides reach only that host. ClosedPort returns
 * a loopback port with nothing listening, and VirtualDiskJobTests also uses it to make a SQL
 * connection fail.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using FENLAVIA.Agent.Services.Discovery;
using static FENLAVIA.Tests.Agent.AgentHostingTests;

namespace FENLAVIA.Tests.Operations;

/// <summary>
/// Diagnostic and discovery operations, and the SQL discovery endpoints. The discovery of all types
/// needs MariaDB and PostgreSQL running on this machine (.ci/run starts them).
/// </summary>
public class DiscoveryOperationTests : IClassFixture<AgentFactory>
{
    private readonly AgentFactory _factory;
    private readonly HttpClient _client;

    public DiscoveryOperationTests(AgentFactory factory)
    {
        _factory = factory;
        _client = factory.CreateClient();
    }

    internal static int ClosedPort()
    {
        // Binding to port 0 lets the OS pick a free port. Stopping the listener at once leaves
        // that port with nothing listening, so connections to it are refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task EchoReturnsItsParameters()
    {
        var echo = await RunOperationAsync(_client, "echo", new { text = "hi" });
        Assert.Equal("hi", echo.GetProperty("result").GetProperty("echo").GetProperty("text").GetString());
    }

    [Fact]
    public async Task DelayTakesABareNumber()
    {
        // The parameter is a bare number rather than an object, and the result text echoes it back
        // in milliseconds.
        var delay = await RunOperationAsync(_client, "delay", 30);
        Assert.Equal("Delayed for 30ms", delay.GetProperty("result").GetProperty("delayed").GetString());
    }

    [Fact]
    public async Task VerifyFileExistsChecksThePath()
    {
        // GetTempFileName creates an empty file, so this path exists.
        var file = Path.GetTempFileName();
        var found = await RunOperationAsync(_client, "verify-file-exists", new { filePath = file });
        // This call names the parameter path instead of filePath, so both spellings are read. The
        // .missing suffix gives a path that does not exist.
        var missing = await RunOperationAsync(_client, "verify-file-exists", new { path = file + ".missing" });

        Assert.True(found.GetProperty("result").GetProperty("exists").GetBoolean());
        Assert.False(missing.GetProperty("result").GetProperty("exists").GetBoolean());
    }

    [Fact]
    public async Task SqlInstancesAreFoundOnConfiguredPorts()
    {
        // A live listener makes the chosen port answer the TCP probe without speaking SQL.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The first setting puts the port at index 0 of the SQL Server scan list. The one-second
        // SQL timeout keeps the failing query on that port short.
        var client = _factory.WithWebHostBuilder(b => b
            .UseSetting("DatabaseDiscovery:SqlServer:TestPorts:0", port.ToString())
            .UseSetting("DatabaseDiscovery:SqlServer:SqlTimeoutSeconds", "1")).CreateClient();

        var result = (await RunOperationAsync(client, "discover-sql-instances")).GetProperty("result");
        // The listener stays open until discovery returns, so the probe finds the port open.
        listener.Stop();

        // Other instances may also be listed, so the test selects the one on its own port, and
        // Single requires exactly one such entry.
        var instance = Assert.Single(result.GetProperty("instances").EnumerateArray(), i => i.GetProperty("port").GetInt32() == port);
        Assert.Equal("Port Scan", instance.GetProperty("detectionMethod").GetString());
        // Found by port alone, with no SQL answer, the instance's version stays Unknown.
        Assert.Equal("Unknown", instance.GetProperty("friendlyVersion").GetString());
    }

    [Fact]
    public async Task AllDiscoveryListsMariaDbAndPostgreSql()
    {
        var result = (await RunOperationAsync(_client, "discover-all-database-instances")).GetProperty("result");

        Assert.True(result.GetProperty("instancesByType").TryGetProperty("MySQL", out _));
        Assert.True(result.GetProperty("instancesByType").TryGetProperty("PostgreSQL", out _));
        Assert.Contains("SqlServer", result.GetProperty("supportedTypes").EnumerateArray().Select(t => t.GetString()));
        foreach (var type in new[] { "MySQL", "PostgreSQL" })
        {
            var ports = result.GetProperty("instancesByType").GetProperty(type).EnumerateArray().Select(i => i.GetProperty("port").GetInt32()).ToList();
            // For each type, equal counts before and after Distinct mean no port is listed twice.
            Assert.Equal(ports.Distinct().Count(), ports.Count);
        }
    }

    [Fact]
    public void ServiceNamesOfTheDefaultInstallersGiveNoPortOrArchitecture()
    {
        // The default MySQL service name carries no port, so null comes back. The PostgreSQL names
        // given yield the version "16".
        Assert.Null(MySqlDiscoveryService.GetPortFromMySqlService("MySQL80"));
        Assert.Equal("16", PostgreSqlDiscoveryService.GetVersionFromServiceName("postgresql-x64-16", "postgresql-x64-16 - PostgreSQL Server 16"));
    }

    [Theory]
    [InlineData("postgresql", "PostgreSQL")]
    [InlineData("MYSQL", "MySQL")]
    [InlineData("Weird", null)]
    [InlineData("", null)]
    public async Task DiscoveryByTypeParsesTheTypeName(string databaseType, string? expected)
    {
        var run = await RunOperationAsync(_client, "discover-database-instances-by-type", new { databaseType });

        if (expected == null)
        {
            Assert.Equal("failed", run.GetProperty("status").GetString());
            Assert.StartsWith("Valid databaseType parameter is required", run.GetProperty("errorMessage").GetString());
            return;
        }
        var result = run.GetProperty("result");
        Assert.Equal(expected, result.GetProperty("databaseType").GetString());
        // A nonzero count requires at least one running instance of the parsed type on this
        // machine.
        Assert.NotEqual(0, result.GetProperty("count").GetInt32());
    }

    [Fact]
    public async Task SqlDiscoveryEndpointsAnswer()
    {
        var instances = await _client.GetFromJsonAsync<JsonElement>("/api/sql-discovery/instances");
        Assert.Equal(JsonValueKind.Array, instances.ValueKind);

        // Without query parameters the request is refused with 400, before any connection is
        // tried.
        Assert.Equal(HttpStatusCode.BadRequest, (await _client.GetAsync("/api/sql-discovery/databases")).StatusCode);
        // The closed port makes the connection attempt fail. The endpoint answers 500 and includes
        // the connection error text in the body.
        var databases = await _client.GetAsync($"/api/sql-discovery/databases?server=localhost,{ClosedPort()}&username=sa&password=x");
        Assert.Equal(HttpStatusCode.InternalServerError, databases.StatusCode);
        Assert.Contains("error occurred while establishing a connection", await databases.Content.ReadAsStringAsync());
    }
}
