using System.Security.Cryptography.X509Certificates;

namespace FENLAVIA.Agent.Services
{
    /// <summary>
    /// The agent's HTTPS certificate, which Kestrel serves, and its thumbprint
    /// </summary>
    public class AgentCertificateProvider : IAgentCertificateProvider
    {
        public AgentCertificateProvider(X509Certificate2 certificate)
        {
            Certificate = certificate;
            // This is a SHA-256 hash of the certificate, not the 40-character SHA-1 form. Anything
            // that compares it to a SHA-1 thumbprint needs the same algorithm.
            Thumbprint = certificate.GetCertHashString(System.Security.Cryptography.HashAlgorithmName.SHA256);
        }

        /// <summary>
        /// The X.509 certificate used for agent identity
        /// </summary>
        public X509Certificate2 Certificate { get; }

        /// <summary>
        /// SHA-256 thumbprint of the certificate, sent to the server at enrollment
        /// </summary>
        public string Thumbprint { get; }
    }
}
