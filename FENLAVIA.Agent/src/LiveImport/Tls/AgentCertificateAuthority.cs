using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using FENLAVIA.Utilities;
using Microsoft.Extensions.Logging;

namespace FENLAVIA.Agent.Services.LiveImport.Tls;

/// <summary>
/// Owns the agent's per-machine, self-signed PKI. Generates a CA on
/// first run, persists it to disk encrypted with a passphrase, and
/// issues leaf certs for SQL Server (BACKUP TO URL sink) on demand.
/// </summary>
public sealed class AgentCertificateAuthority : IAgentCertificateAuthority, IDisposable
{
    private readonly X509Certificate2 _ca;
    private readonly RSA _caKey;
    private readonly ILogger<AgentCertificateAuthority> _logger;
    private bool _disposed;

    /// <summary>
    /// Each call exports and reloads, so every read yields a new object that the caller owns and
    /// must dispose; the CA's private key never leaves through this property.
    /// </summary>
    public X509Certificate2 CaPublicCertificate
    {
        // Returns a fresh public-only export. Callers should not retain
        // the returned object beyond one TLS handshake — export is
        // cheap and the lifetime of an X509Certificate2 wrapping a
        // public key is essentially zero.
        get => X509CertificateLoader.LoadCertificate(_ca.Export(X509ContentType.Cert));
    }

    public string CaSha256Fingerprint { get; }
    public DateTimeOffset CaNotAfter => _ca.NotAfter;

    public AgentCertificateAuthority(
        X509Certificate2 ca,
        RSA caKey,
        ILogger<AgentCertificateAuthority> logger)
    {
        _ca = ca;
        _caKey = caKey;
        _logger = logger;
        // Hashes the DER bytes, so the value is uppercase hex with no separators, 64 characters
        // for SHA-256.
        CaSha256Fingerprint = ComputeSha256Fingerprint(ca);
    }

    /// <summary>
    /// Loads the agent CA from disk if it exists, otherwise generates
    /// and persists a new one. Password-protected PFX file at
    /// <paramref name="caStoragePath"/>/pellevik-ca.pfx. Throws when
    /// the file exists but the password is wrong or the PFX carries
    /// no RSA private key.
    /// </summary>
    public static AgentCertificateAuthority CreateOrLoad(
        string caStoragePath,
        string caProtectionPassword,
        ILogger<AgentCertificateAuthority> logger)
    {
        var caFile = Path.Combine(caStoragePath, "pellevik-ca.pfx");
        Directory.CreateDirectory(caStoragePath);

        if (File.Exists(caFile))
        {
            logger.LogInformation("Loading existing agent CA from {Path}", caFile);
            var pfx = File.ReadAllBytes(caFile);
            // Exportable lets the key be used again by CopyWithPrivateKey-style operations; a
            // wrong password makes LoadPkcs12 throw before any trust file is touched.
            var ca = X509CertificateLoader.LoadPkcs12(
                data: pfx,
                password: caProtectionPassword,
                keyStorageFlags: X509KeyStorageFlags.Exportable);
            var key = ca.GetRSAPrivateKey()
                ?? throw new InvalidOperationException(
                    "Loaded CA has no RSA private key");
            // Top up the trust file every startup so an existing
            // operator install doesn't go stale; idempotent if the
            // PEM already matches.
            EnsureCaPublicCertAndMssqlTrust(ca, caStoragePath, logger);
            return new AgentCertificateAuthority(ca, key, logger);
        }

        logger.LogInformation("No agent CA found; generating a new one at {Path}", caFile);
        // The 4096-bit key is held in memory only through the PFX export below; losing the file
        // means a new CA and new trust installs.
        var rsa = RSA.Create(4096);
        var hostname = Environment.MachineName;
        var subject = new X500DistinguishedName($"CN=PelleVik Agent CA, O=PelleVik, OU={hostname}");
        var req = new CertificateRequest(
            subject,
            rsa,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);

        // Path length 0 means this CA may sign leaves only, never another CA.
        req.CertificateExtensions.Add(
            new X509BasicConstraintsExtension(
                certificateAuthority: true,
                hasPathLengthConstraint: true,
                pathLengthConstraint: 0,
                critical: true));
        req.CertificateExtensions.Add(
            new X509KeyUsageExtension(
                X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign | X509KeyUsageFlags.DigitalSignature,
                critical: true));
        req.CertificateExtensions.Add(
            new X509SubjectKeyIdentifierExtension(req.PublicKey, critical: false));

        // Backdating by five minutes tolerates clock skew between this host and the verifying
        // server; the CA then expires ten years after that shifted start.
        var notBefore = DateTimeOffset.UtcNow.AddMinutes(-5);
        var notAfter = notBefore.AddYears(10);
        var caCert = req.CreateSelfSigned(notBefore, notAfter);

        // The PFX is written before permissions are narrowed, so for a brief moment it carries the
        // process's default file mode.
        var caPfx = caCert.Export(X509ContentType.Pfx, caProtectionPassword);
        File.WriteAllBytes(caFile, caPfx);

        // On Unix only the owner can read.
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(caFile, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }

        // Runs after the PFX is on disk, so a failure here still leaves a loadable CA for the next
        // start.
        EnsureCaPublicCertAndMssqlTrust(caCert, caStoragePath, logger);
        return new AgentCertificateAuthority(caCert, rsa, logger);
    }

    /// <summary>
    /// Write the agent CA's public cert to a PEM file (so operators
    /// can paste it into the web UI as a trust anchor) AND,
    /// on Linux/macOS, copy it into mssql's CA trust directory (on Windows, into the
    /// machine root store) so the
    /// SQL Server BACKUP officer trusts the agent's leaf cert.
    /// Idempotent: file writes only fire when the on-disk PEM doesn't
    /// match the current CA, and the mssql-trust install is a no-op
    /// when the same CA is already there. Safe to run on every agent
    /// startup — handles the fresh-install case (CA generated), the
    /// operator-upgrade case (old agent's cert vs new agent CA, swapped
    /// the file in place), and the regular reboot case.
    /// </summary>
    private static void EnsureCaPublicCertAndMssqlTrust(
        X509Certificate2 ca,
        string caStoragePath,
        ILogger<AgentCertificateAuthority> logger)
    {
        var pem = ToPem(ca);
        var fp = ca.GetCertHashString(HashAlgorithmName.SHA256);

        // The agent's own copy (always writable — agent's storage dir).
        var ownCrtPath = Path.Combine(caStoragePath, "pellevik-agent-ca.crt");
        try
        {
            // Compares only the first base64 line of the new PEM, which holds the leading 48 DER
            // bytes; a file holding that line anywhere counts as current.
            var needsWrite = !File.Exists(ownCrtPath)
                || !File.ReadAllText(ownCrtPath).Contains(pem.Split('\n', StringSplitOptions.None)[1]);
            if (needsWrite)
            {
                File.WriteAllText(ownCrtPath, pem);
                if (!OperatingSystem.IsWindows())
                {
                    // Mode 0644: the public cert stays world-readable while the PFX beside it
                    // stays 0600.
                    File.SetUnixFileMode(ownCrtPath,
                        UnixFileMode.UserRead | UnixFileMode.UserWrite
                        | UnixFileMode.GroupRead | UnixFileMode.OtherRead);
                }
                logger.LogInformation(
                    "Agent CA public cert written to {Path} (sha256={Fp})", ownCrtPath, fp);
            }
        }
        catch (Exception ex)
        {
            // Failing to write the own copy is only logged, so startup continues and the mssql
            // install below still runs.
            logger.LogWarning(ex, "Failed to write agent CA public cert to {Path}", ownCrtPath);
        }

        if (OperatingSystem.IsWindows())
        {
            // SQL Server on Windows trusts certificates through the machine's root store; only the
            // public part goes there.
            using var publicCa = X509CertificateLoader.LoadCertificate(ca.Export(X509ContentType.Cert));
            if (!new CertificateTrustManager().TrustCertificate(publicCa, "Agent CA"))
            {
                logger.LogWarning("Could not add the agent CA to the machine root store; add {Path} to Trusted Root Certification Authorities by hand.", ownCrtPath);
            }
            return;
        }

        // Fixed Linux path; when it is absent nothing is written and no error is raised.
        var mssqlTrustDir = "/var/opt/mssql/security/ca-certificates";
        if (!Directory.Exists(mssqlTrustDir))
        {
            // Agent running without sufficient privilege to write into
            // mssql's data tree, or TSQL backup isn't enabled. Not an
            // error — operator falls back to the manual install runbook.
            logger.LogDebug(
                "mssql trust directory {Dir} does not exist; skipping auto-install",
                mssqlTrustDir);
            return;
        }

        var mssqlCrtPath = Path.Combine(mssqlTrustDir, "pellevik-agent-ca.crt");
        try
        {
            var existing = File.Exists(mssqlCrtPath) ? File.ReadAllText(mssqlCrtPath) : "";
            // Exact string match, so any difference in line endings or extra content causes a
            // rewrite.
            if (existing == pem)
            {
                logger.LogDebug(
                    "mssql already trusts the current agent CA at {Path}", mssqlCrtPath);
                return;
            }
            File.WriteAllText(mssqlCrtPath, pem);
            // We can't chown ourselves (agent doesn't run as root) —
            // operator handles ownership via the runbook.
            // mssql reads the directory at startup so a freshly-written
            // file needs a service restart to take effect.
            logger.LogWarning(
                "Installed agent CA into mssql's trust store at {Path}. RESTART mssql-server for the new trust to take effect: sudo systemctl restart mssql-server. Until then, BACKUP TO URL against the agent's S3 sink will fail with OS error 86.",
                mssqlCrtPath);
        }
        catch (UnauthorizedAccessException)
        {
            // Permission failure gets a copy-paste command instead of the exception, since it is
            // an expected setup state.
            logger.LogWarning(
                "Agent CA needs to be added to mssql's trust store but the agent user cannot write to {Dir}. Run as root: sudo cp {Src} {Dst} && sudo chown mssql:mssql {Dst2} && sudo systemctl restart mssql-server",
                mssqlTrustDir, ownCrtPath, mssqlCrtPath, mssqlCrtPath);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex,
                "Unexpected error installing agent CA into mssql trust store at {Path}. Falling back to operator-managed install: sudo cp {Src} {Dst} && sudo systemctl restart mssql-server",
                mssqlCrtPath, ownCrtPath, mssqlCrtPath);
        }
    }

    /// <summary>
    /// Splits base64 into 64-character lines between BEGIN/END markers; AppendLine uses
    /// Environment.NewLine, so line endings differ by platform.
    /// </summary>
    private static string ToPem(X509Certificate2 cert)
    {
        var b64 = Convert.ToBase64String(cert.Export(X509ContentType.Cert));
        var sb = new StringBuilder();
        sb.AppendLine("-----BEGIN CERTIFICATE-----");
        for (int i = 0; i < b64.Length; i += 64)
        {
            sb.AppendLine(b64.Substring(i, Math.Min(64, b64.Length - i)));
        }
        sb.AppendLine("-----END CERTIFICATE-----");
        return sb.ToString();
    }

    /// <summary>
    /// Issue a leaf server-auth certificate signed by this CA. Used by the
    /// BACKUP TO URL sink to terminate TLS for incoming SQL Server backups
    /// over S3. Chain length is 2 (leaf + this CA).
    /// </summary>
    public LeafCertificate IssueLeaf(
        IReadOnlyList<string> dnsNames,
        IReadOnlyList<IPAddress> ipAddresses,
        TimeSpan validity)
    {
        // Signing needs _ca, which Dispose releases.
        if (_disposed) throw new ObjectDisposedException(nameof(AgentCertificateAuthority));
        if (dnsNames.Count == 0 && ipAddresses.Count == 0)
        {
            throw new ArgumentException("Leaf cert needs at least one DNS name or IP in its SAN.");
        }

        var rsa = RSA.Create(2048);
        // The CN falls back to a fixed name when only IPs are given; verifiers rely on the SAN
        // built below, not the CN.
        var cn = dnsNames.FirstOrDefault() ?? "pellevik-agent-sink";
        var subject = new X500DistinguishedName($"CN={cn}, O=PelleVik");
        var req = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        req.CertificateExtensions.Add(
            new X509BasicConstraintsExtension(
                certificateAuthority: false,
                hasPathLengthConstraint: false,
                pathLengthConstraint: 0,
                critical: true));
        req.CertificateExtensions.Add(
            new X509KeyUsageExtension(
                X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment,
                critical: true));
        // Critical EKU restricts the leaf to TLS server authentication.
        req.CertificateExtensions.Add(
            new X509EnhancedKeyUsageExtension(
                new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") /* TLS Server Authentication */ },
                critical: true));

        var sanBuilder = new SubjectAlternativeNameBuilder();
        foreach (var dns in dnsNames) sanBuilder.AddDnsName(dns);
        foreach (var ip in ipAddresses) sanBuilder.AddIpAddress(ip);
        req.CertificateExtensions.Add(sanBuilder.Build());

        // One minute of backdating absorbs small clock skew; validity runs from that shifted
        // start, so a one-hour request ends 59 minutes after now.
        var notBefore = DateTimeOffset.UtcNow.AddMinutes(-1);
        var notAfter = notBefore.Add(validity);
        // 16 random bytes give a 128-bit serial, so leaves issued in the same second still differ.
        var serialBytes = new byte[16];
        RandomNumberGenerator.Fill(serialBytes);

        // Req.Create signs with _ca's private key; the issuer name comes from _ca's subject.
        var signed = req.Create(_ca, notBefore, notAfter, serialBytes);
        var withKey = signed.CopyWithPrivateKey(rsa);

        // Round-trip through PFX so the key is materialized as an
        // X509Certificate2 with an accessible private key (SslStream
        // requires this).
        var pfx = withKey.Export(X509ContentType.Pfx);
        // PersistKeySet keeps the key material alive for the returned certificate's lifetime; an
        // empty password matches the unprotected export above.
        var loaded = X509CertificateLoader.LoadPkcs12(
            pfx,
            password: ReadOnlySpan<char>.Empty,
            keyStorageFlags: X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);

        return new LeafCertificate(loaded, ComputeSha256Fingerprint(loaded));
    }

    private static string ComputeSha256Fingerprint(X509Certificate2 cert)
    {
        var hash = SHA256.HashData(cert.RawData);
        return Convert.ToHexString(hash);
    }

    public void Dispose()
    {
        // Repeat calls are no-ops; the key is released before the certificate that references it.
        if (_disposed) return;
        _caKey.Dispose();
        _ca.Dispose();
        _disposed = true;
    }
}
