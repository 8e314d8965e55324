using System.Net;

namespace FENLAVIA.Agent.Services;

/// <summary>
/// Reads the management server's licence refusals from its replies. The convention: the server
/// refuses for want of a licence with 402 Payment Required, or with 403 Forbidden whose body names
/// the licence ("license" or "licence"); while its own licence check has not finished it answers
/// 503 Service Unavailable whose body names the licence. Any other reply is neither.
/// </summary>
public static class ServerLicenseResponse
{
    public static bool IsUnlicensed(HttpStatusCode statusCode, string responseBody) =>
        statusCode == HttpStatusCode.PaymentRequired
        || (statusCode == HttpStatusCode.Forbidden && NamesLicence(responseBody));

    public static bool IsLicenseCheckPending(HttpStatusCode statusCode, string responseBody) =>
        statusCode == HttpStatusCode.ServiceUnavailable && NamesLicence(responseBody);

    private static bool NamesLicence(string responseBody) =>
        responseBody.Contains("licen", StringComparison.OrdinalIgnoreCase);
}
