/*
 * Pairs an X509Certificate2 with a SHA-256 fingerprint string in one immutable record.
 */
using System.Security.Cryptography.X509Certificates;

namespace FENLAVIA.Agent.Services.LiveImport.Tls
{
    public sealed record LeafCertificate(
        X509Certificate2 WithPrivateKey,
        string Sha256Fingerprint);
}
