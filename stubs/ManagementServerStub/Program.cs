// A stand-in for the management server, not the server itself. The management server holds the
// product's licence; this stand-in holds none, so it answers as a server without a licence:
// POST /api/agents/enroll and POST /api/agents/checkin always get 402 Payment Required with a body
// naming the licence, which the agent reads as a licence refusal. Every call is logged. Listens on
// http://localhost:<Port>, 5077 unless --Port says otherwise.
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var port = builder.Configuration.GetValue("Port", 5077);
var app = builder.Build();

IResult Unlicensed(string call, JsonElement body)
{
    app.Logger.LogInformation("{Call} {Body}: refused, this server holds no licence", call, body);
    return Results.Json(new { message = "This management server has no license." }, statusCode: StatusCodes.Status402PaymentRequired);
}

app.MapPost("/api/agents/enroll", (JsonElement body) => Unlicensed("Enroll", body));
app.MapPost("/api/agents/checkin", (JsonElement body) => Unlicensed("Check-in", body));

app.Run($"http://localhost:{port}");
