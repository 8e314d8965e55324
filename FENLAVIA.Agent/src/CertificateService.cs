/*
 * Produces a self-signed RSA certificate for the agent's HTTPS use. Both GetOrCreateCertificate
 * overloads end in CreateSelfSignedCertificate, and nothing is cached or loaded from a store, so
 * each call makes a new 2048-bit key pair and a certificate valid for one year. The parameterless
 * overload uses "localhost".
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace FENLAVIA.Agent.Services;

public class CertificateService : ICertificateService
{
    private readonly ILogger<CertificateService> _logger;

    public CertificateService(ILogger<CertificateService> logger)
    {
        _logger = logger;
    }

    public X509Certificate2 GetOrCreateCertificate()
    {
        // Default to localhost
        return GetOrCreateCertificate("localhost");
    }

    /// <summary>
    /// No existing certificate is looked up; every call creates a fresh one with its own key, so
    /// the thumbprint differs from call to call.
    /// </summary>
    public X509Certificate2 GetOrCreateCertificate(string hostname)
    {
        _logger.LogInformation("Creating temporary self-signed certificate for hostname: {Hostname}", hostname);
        return CreateSelfSignedCertificate(hostname);
    }

    private X509Certificate2 CreateSelfSignedCertificate(string hostname)
    {
        try
        {
            using var rsa = RSA.Create(2048);
            
            // The hostname goes into the subject common name as given, so "agent01" becomes
            // "CN=agent01".
            var request = new CertificateRequest(
                $"CN={hostname}",
                rsa,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);

            // Add Subject Alternative Names
            var sanBuilder = new SubjectAlternativeNameBuilder();
            
            // Add the hostname
            if (IPAddress.TryParse(hostname, out var ipAddress))
            {
                sanBuilder.AddIpAddress(ipAddress);
            }
            else
            {
                sanBuilder.AddDnsName(hostname);
            }
            
            // Always add localhost variants for local testing
            sanBuilder.AddIpAddress(IPAddress.Loopback);
            sanBuilder.AddIpAddress(IPAddress.IPv6Loopback);
            sanBuilder.AddDnsName("localhost");
            // This name is added next to the loopback entries whatever hostname is passed.
            sanBuilder.AddDnsName("dbc-agent");
            
            // All SAN entries go into one extension built here, so every name must be added before
            // this call.
            request.CertificateExtensions.Add(sanBuilder.Build());

            // Add key usage extensions
            request.CertificateExtensions.Add(new X509KeyUsageExtension(
                X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment,
                critical: false));

            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                new OidCollection
                {
                    new Oid("1.3.6.1.5.5.7.3.1"), // Server Authentication
                },
                critical: false));

            var certificate = request.CreateSelfSigned(
                DateTimeOffset.Now,
                DateTimeOffset.Now.AddYears(1));

            _logger.LogInformation("Created temporary self-signed certificate for {Hostname}, expires: {ExpiryDate}", 
                hostname, certificate.NotAfter);

            return certificate;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create self-signed certificate for {Hostname}", hostname);
            // The error is logged with the hostname and then rethrown unchanged, so the caller
            // decides how to handle the failure.
            throw;
        }
    }

}
