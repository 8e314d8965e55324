/*
 * Builds a callback in the shape HttpClientHandler.ServerCertificateCustomValidationCallback
 * expects. The pinned thumbprints are cleaned and collected once when Create runs; at each TLS
 * handshake the presented certificate's SHA-256 hash is looked up in that set. Chain and policy
 * errors are ignored, so acceptance depends only on the hash.
 */
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;

namespace FENLAVIA.Utilities;

/// <summary>
/// Certificate pinning for HttpClientHandler: the server's certificate is accepted when its
/// SHA-256 thumbprint is one of the pinned ones, whatever its chain.
/// </summary>
public static class PinnedThumbprintValidator
{
    public static Func<HttpRequestMessage, X509Certificate2?, X509Chain?, SslPolicyErrors, bool> Create(IEnumerable<string> thumbprints, ILogger logger)
    {
        // Blank entries are dropped and the rest normalized, so "ab:cd ef" and "ABCDEF" pin the
        // same value; if nothing remains, every certificate is rejected.
        var pinned = thumbprints
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Select(Normalize)
            .ToHashSet(StringComparer.Ordinal);

        return (request, certificate, _, _) =>
        {
            if (certificate == null)
            {
                logger.LogWarning("No server certificate presented by {Uri}", request.RequestUri);
                return false;
            }

            // GetCertHashString yields uppercase hex without separators, the same form Normalize
            // produces, which is why an ordinal set lookup is enough.
            var actual = certificate.GetCertHashString(HashAlgorithmName.SHA256);
            if (pinned.Contains(actual))
            {
                return true;
            }

            logger.LogWarning("Server certificate of {Uri} has thumbprint {Thumbprint}, which is not pinned", request.RequestUri, actual);
            return false;
        };
    }

    /// <summary>
    /// Keeps only hex digits and uppercases them, e.g. "aa bb:cc" becomes "AABBCC"; a 40-character
    /// SHA-1 thumbprint can never equal the 64-character SHA-256 hash compared above.
    /// </summary>
    private static string Normalize(string thumbprint) =>
        new string(thumbprint.Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
}
