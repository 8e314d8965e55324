using System.Net;

namespace FENLAVIA.Agent.Services;

/// <summary>
/// Reads the management server's licence refusals from its replies.
/// </summary>
public static class ServerLicenseResponse
{
    public static bool IsUnlicensed(HttpStatusCode statusCode, string responseBody) => throw new NotImplementedException("Check-in with the management server: enrollment, check-in, clone-audit request, HTTPS, and a stand-in server");

    public static bool IsLicenseCheckPending(HttpStatusCode statusCode, string responseBody) => throw new NotImplementedException("Check-in with the management server: enrollment, check-in, clone-audit request, HTTPS, and a stand-in server");
}
