using System.Security.Cryptography.X509Certificates;

namespace FENLAVIA.Agent.Services;

/// <summary>
/// The certificate this agent serves HTTPS with; registered only when HTTPS is on.
/// </summary>
public interface IAgentCertificateProvider
{
    X509Certificate2 Certificate { get; }
    string Thumbprint { get; }
}

/// <summary>
/// Makes the agent's self-signed HTTPS certificate.
/// </summary>
public interface ICertificateService
{
    X509Certificate2 GetOrCreateCertificate();
    X509Certificate2 GetOrCreateCertificate(string hostname);
}
