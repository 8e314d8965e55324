// A stand-in for the management server, not the server itself: it answers the three calls the
// agent makes at start so the agent can be run here. POST /api/agents/enroll issues a new API key
// and a server thumbprint, POST /api/agents/checkin answers success with an agent id, and
// POST /api/server/agent/{id}/audit-clones answers 200. Every call is logged. It never answers
// as unlicensed. Listens on http://localhost:<Port>, 5077 unless --Port says otherwise.
using System.Security.Cryptography;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var port = builder.Configuration.GetValue("Port", 5077);
var app = builder.Build();

const int agentId = 7;
var serverThumbprint = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

app.MapPost("/api/agents/enroll", (JsonElement body) =>
{
    var apiKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    app.Logger.LogInformation("Enroll {Body}: issuing API key {ApiKey}", body, apiKey);
    return Results.Ok(new { agentId, apiKey, serverThumbprint });
});

app.MapPost("/api/agents/checkin", (JsonElement body) =>
{
    app.Logger.LogInformation("Check-in {Body}", body);
    return Results.Ok(new { success = true, agentId, agentName = body.GetProperty("AgentName").GetString(), message = "Checked in" });
});

app.MapPost("/api/server/agent/{id:int}/audit-clones", (int id) =>
{
    app.Logger.LogInformation("Clone audit requested for agent {AgentId}", id);
    return Results.Ok(new { message = "Clone audit requested" });
});

app.Run($"http://localhost:{port}");
