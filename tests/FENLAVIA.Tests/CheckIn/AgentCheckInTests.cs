using System.Net;
using System.Text.Json;
using FENLAVIA.Agent.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace FENLAVIA.Tests.CheckIn;

/// <summary>
/// Enrollment, check-in and the clone-audit request as Program wires them, with a test handler in
/// place of the management server.
/// </summary>
public class AgentCheckInTests : IClassFixture<AgentFactory>
{
    /// <summary>
    /// The settings file the agent host reads from the test output folder.
    /// </summary>
    private static readonly string SettingsPath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
    /// <summary>
    /// A successful check-in reply carrying agent id 7.
    /// </summary>
    private const string CheckedIn = """{"success":true,"agentId":7}""";
    private readonly AgentFactory _factory;

    public AgentCheckInTests(AgentFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Records each request and answers it with the reply for its number, counted from 1.
    /// </summary>
    private sealed class Server(Func<int, HttpResponseMessage> reply) : HttpMessageHandler
    {
        /// <summary>
        /// Paths and bodies in arrival order; the asserts index into them.
        /// </summary>
        public List<(string Path, string Body)> Requests { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add((request.RequestUri!.AbsolutePath, request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken)));
            // Count is read after the add, so the first request gets number 1.
            return reply(Requests.Count);
        }
    }

    private static HttpResponseMessage Reply(HttpStatusCode status, string body) => new(status) { Content = new StringContent(body) };

    /// <summary>
    /// Builds the service from the shared host with the test handler and a 1 ms delay between
    /// attempts. Arguments passed here take the place of what the container would resolve.
    /// </summary>
    private AgentCheckInService Create(Server server, params object[] services) =>
        ActivatorUtilities.CreateInstance<AgentCheckInService>(_factory.Services, [new HttpClient(server), TimeSpan.FromMilliseconds(1), .. services]);
    [Fact]
    public async Task AtStartTheAgentEnrollsChecksInWithTheIssuedKeyAndRequestsACloneAudit()
    {
        // Program reads this file, and enrollment rewrites it; it is restored the same way, in one move.
        var original = File.ReadAllText(SettingsPath);
        // Reply 1 is enrollment, issuing the key and the server thumbprint. Reply 2 is check-in.
        // Later requests, such as the audit, get empty OK replies.
        var server = new Server(n => n switch
        {
            1 => Reply(HttpStatusCode.OK, """{"agentId":7,"apiKey":"issued-key","serverThumbprint":"AB12"}"""),
            2 => Reply(HttpStatusCode.OK, CheckedIn),
            _ => Reply(HttpStatusCode.OK, ""),
        });
        JsonElement persisted;
        string thumbprint;
        try
        {
            // A host of its own, since enrollment runs at startup; every HttpClient in it goes
            // through the test handler.
            using var agent = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b
                .UseSetting("Agent:UseHttps", "true")
                .ConfigureTestServices(s => s.ConfigureHttpClientDefaults(c => c.ConfigurePrimaryHttpMessageHandler(() => server))));
            // The certificate the agent presents; enrollment must send this thumbprint.
            thumbprint = agent.Services.GetRequiredService<IAgentCertificateProvider>().Thumbprint;
            // Waits up to about 10 s for the three startup requests.
            for (var i = 0; i < 100 && server.Requests.Count < 3; i++)
            {
                await Task.Delay(100);
            }
            persisted = JsonDocument.Parse(File.ReadAllText(SettingsPath)).RootElement;
        }
        finally
        {
            File.WriteAllText(SettingsPath + ".restore", original);
            File.Move(SettingsPath + ".restore", SettingsPath, overwrite: true);
        }

        Assert.Equal(["/api/agents/enroll", "/api/agents/checkin", "/api/server/agent/7/audit-clones"], server.Requests.Select(r => r.Path));
        Assert.Equal(thumbprint, JsonDocument.Parse(server.Requests[0].Body).RootElement.GetProperty("ClientThumbprint").GetString());
        Assert.Equal("issued-key", JsonDocument.Parse(server.Requests[1].Body).RootElement.GetProperty("ApiKey").GetString());
        Assert.Equal("issued-key", persisted.GetProperty("ApiAuth").GetProperty("ApiKey").GetString());
        Assert.Equal("AB12", persisted.GetProperty("Agent").GetProperty("ServerThumbprint").GetString());
        // After enrollment the token is cleared in the file.
        Assert.Equal("", persisted.GetProperty("Agent").GetProperty("EnrollmentToken").GetString());
    }

    [Theory]
    [InlineData("""{"agentId":7,"serverThumbprint":"AB12"}""")]
    [InlineData("""{"agentId":7,"apiKey":"issued-key"}""")]
    [InlineData("not json")]
    public async Task AMalformedEnrollmentReplyLeavesTheAgentUnenrolled(string reply)
    {
        // The settings file must stay unchanged byte for byte when enrollment fails.
        var before = File.ReadAllText(SettingsPath);
        var certificate = _factory.Services.GetRequiredService<ICertificateService>().GetOrCreateCertificate();

        // Settings of its own: the shared host may still hold the key another test had the file hold.
        var unenrolled = new ConfigurationBuilder().Build();

        var enrolled = await Create(new Server(_ => Reply(HttpStatusCode.OK, reply)), new AgentCertificateProvider(certificate), unenrolled).EnrollIfNeededAsync();

        Assert.False(enrolled);
        Assert.Equal(before, File.ReadAllText(SettingsPath));
    }

    /// <summary>
    /// With 3 failures, the 4th request succeeds with id 7. With 10 failures, all ten attempts are
    /// used and the result is null.
    /// </summary>
    [Theory]
    [InlineData(3, 7, 4)]
    [InlineData(10, null, 10)]
    public async Task CheckInRetriesFailuresAndGivesUpAfterTheTenth(int failures, int? expectedId, int expectedRequests)
    {
        // Failures alternate between 500 replies on odd requests and thrown exceptions on even
        // ones, and both kinds count toward the ten.
        var server = new Server(n => n > failures ? Reply(HttpStatusCode.OK, CheckedIn)
            : n % 2 == 0 ? throw new HttpRequestException("connection refused")
            : Reply(HttpStatusCode.InternalServerError, "error"));

        Assert.Equal(expectedId, await Create(server).CheckInWithServerAsync());
        Assert.Equal(expectedRequests, server.Requests.Count);
    }

    /// <summary>
    /// Licence refusals (402, 403 with licence text, 503 pending) do not count as attempts: 12
    /// refusals, then success on the 13th. A plain 403 does count, so it stops at 10.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.PaymentRequired, "", 7, 13)]
    [InlineData(HttpStatusCode.Forbidden, "Server licence required", 7, 13)]
    [InlineData(HttpStatusCode.ServiceUnavailable, "License check pending", 7, 13)]
    [InlineData(HttpStatusCode.Forbidden, "Forbidden", null, 10)]
    public async Task CheckInWaitsWithoutGivingUpWhileTheServerRefusesForItsLicence(HttpStatusCode status, string body, int? expectedId, int expectedRequests)
    {
        // Its 1 ms interval keeps the twelve waits short.
        var monitor = new ServerLicenseMonitor(NullLogger<ServerLicenseMonitor>.Instance, TimeSpan.FromMilliseconds(1));
        var server = new Server(n => n <= 12 ? Reply(status, body) : Reply(HttpStatusCode.OK, CheckedIn));

        Assert.Equal(expectedId, await Create(server, monitor).CheckInWithServerAsync());
        Assert.Equal(expectedRequests, server.Requests.Count);
        // The monitor is never left flagging the server unlicensed once check-in ends.
        Assert.False(monitor.IsServerUnlicensed);
    }
}
