/*
 * Exposes a certificate authority's public certificate, SHA-256 fingerprint and expiry, and issues
 * leaf certificates for given DNS names and IP addresses with a chosen validity.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace FENLAVIA.Agent.Services.LiveImport.Tls;

public interface IAgentCertificateAuthority
{
    X509Certificate2 CaPublicCertificate { get; }
    string CaSha256Fingerprint { get; }
    DateTimeOffset CaNotAfter { get; }

    LeafCertificate IssueLeaf(IReadOnlyList<string> dnsNames, IReadOnlyList<IPAddress> ipAddresses, TimeSpan validity);
}
