using FENLAVIA.Agent.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace FENLAVIA.Tests;

/// <summary>
/// The agent as Program builds it, without the check-in at start: there is no management server in
/// tests, and the agent would stop after its tenth failed check-in.
/// </summary>
public class AgentFactory : WebApplicationFactory<Program>
{
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.ConfigureTestServices(services =>
            services.Remove(services.Single(d => d.ImplementationType == typeof(AgentCheckInHostedService))));
    }
}
