using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace FENLAVIA.Agent.Services.LiveImport.Sinks;

/// <summary>
/// Bring-your-own TLS cert for the S3 sink.  When
/// <see cref="S3SinkOptions.UseByoCert"/> is true, loads a PEM cert + key
/// pair and validates that its SAN (Subject Alternative Name) covers the
/// sink's expected hostnames and IPs.
///
/// Why validate at load time rather than at connection time?
///
///   If the cert is malformed, out of its validity window, or the SAN
///   doesn't cover the host's addresses, loading fails with a descriptive
///   error instead of clients later failing at TLS handshake time with
///   no clear pointer at the cause.
/// </summary>
public static class ByoCertLoader
{
    /// <summary>
    /// Throws InvalidOperationException on any failure, so a caller at startup refuses to run with
    /// an unusable cert. Passing is enough if one DNS name or one IP matches.
    /// </summary>
    public static X509Certificate2 LoadAndValidate(
        S3SinkOptions options,
        IReadOnlyList<string> expectedDnsNames,
        IReadOnlyList<IPAddress> expectedIps)
    {
        // Whitespace-only paths count as unset, so File.Exists is never reached with a blank path.
        if (string.IsNullOrWhiteSpace(options.CertPath))
            throw new InvalidOperationException(
                "S3 sink BYO cert: LiveImport:Sinks:S3:CertPath is not configured.");
        if (string.IsNullOrWhiteSpace(options.KeyPath))
            throw new InvalidOperationException(
                "S3 sink BYO cert: LiveImport:Sinks:S3:KeyPath is not configured.");
        if (!File.Exists(options.CertPath))
            throw new InvalidOperationException(
                $"S3 sink BYO cert: certificate file not found at '{options.CertPath}'.");
        if (!File.Exists(options.KeyPath))
            throw new InvalidOperationException(
                $"S3 sink BYO cert: private-key file not found at '{options.KeyPath}'.");

        // Reads the PEM, parses it as both cert + key, returns a combined
        // X509Certificate2 with the private key attached.
        X509Certificate2 cert;
        try
        {
            // The key file is read separately from the cert file, so the two paths may point at
            // the same combined PEM or at two files.
            cert = X509Certificate2.CreateFromPemFile(options.CertPath, options.KeyPath);
        }
        catch (Exception ex)
        {
            // The inner exception is kept and its message is copied into the text, so a startup
            // log shows the parse cause without unwrapping.
            throw new InvalidOperationException(
                $"S3 sink BYO cert: failed to load cert + key from '{options.CertPath}' / '{options.KeyPath}': {ex.Message}",
                ex);
        }

        // Loading can produce a cert without a key; Kestrel could not complete a handshake with
        // it, so this is checked explicitly.
        if (!cert.HasPrivateKey)
            throw new InvalidOperationException(
                "S3 sink BYO cert: loaded certificate has no private key. Check that KeyPath matches CertPath.");

        // Both bounds are compared in UTC, since NotAfter and NotBefore come back in local time.
        // The check only holds at load, so a cert that expires while running is not caught here.
        var now = DateTime.UtcNow;
        if (cert.NotAfter.ToUniversalTime() < now)
            throw new InvalidOperationException(
                $"S3 sink BYO cert: certificate expired on {cert.NotAfter:o}.");
        if (cert.NotBefore.ToUniversalTime() > now)
            throw new InvalidOperationException(
                $"S3 sink BYO cert: certificate is not yet valid (NotBefore = {cert.NotBefore:o}).");

        // Walk the cert's SAN extension and collect every DNS name + IP that
        // it lists.  At least one of these has to intersect the names + IPs
        // the agent will be reachable as, otherwise clients will reject the
        // cert at handshake time with a "host mismatch" error.
        var sanDns = new List<string>();
        var sanIps = new List<IPAddress>();
        foreach (var ext in cert.Extensions)
        {
            // A cert may carry more than one SAN extension; all are merged. Subject CN is not
            // consulted, so a cert with no SAN always fails the match below.
            if (ext is X509SubjectAlternativeNameExtension san)
            {
                sanDns.AddRange(san.EnumerateDnsNames());
                sanIps.AddRange(san.EnumerateIPAddresses());
            }
        }

        // DNS names match case-insensitively and exactly. A wildcard SAN such as *.example.com
        // does not match host.example.com here.
        var dnsHit = expectedDnsNames.Any(d =>
            sanDns.Any(s => string.Equals(s, d, StringComparison.OrdinalIgnoreCase)));
        var ipHit = expectedIps.Any(ip =>
            sanIps.Any(s => s.Equals(ip)));

        // An empty expected list on one side still passes if the other side matches. If both lists
        // are empty, this always throws.
        if (!dnsHit && !ipHit)
        {
            throw new InvalidOperationException(
                $"S3 sink BYO cert: certificate's SAN does not cover any of the agent's expected hostnames " +
                $"({string.Join(", ", expectedDnsNames)}) or IPs ({string.Join(", ", expectedIps.Select(i => i.ToString()))}). " +
                $"Found SAN DNS: [{string.Join(", ", sanDns)}], SAN IPs: [{string.Join(", ", sanIps.Select(i => i.ToString()))}].");
        }

        return cert;
    }
}
