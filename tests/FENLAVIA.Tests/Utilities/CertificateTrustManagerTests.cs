/*
 * Checks that on Linux CertificateTrustManager can still trust a certificate when the NSS database
 * under HOME exists but certutil is missing. HOME points at a temp folder holding an empty
 * .pki/nssdb directory. On other systems the test returns at once. The finally block removes the
 * certificate, restores HOME and deletes the temp folder.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using FENLAVIA.Utilities;

namespace FENLAVIA.Tests.Utilities;

public class CertificateTrustManagerTests
{
    [Fact]
    public void LinuxFallsBackToDotNetRootStoreWhenCertutilIsMissing()
    {
        if (!OperatingSystem.IsLinux()) return;
        // An NSS database directory under HOME, on a machine without certutil.
        var home = Environment.GetEnvironmentVariable("HOME");
        var tempHome = Directory.CreateTempSubdirectory("home").FullName;
        Directory.CreateDirectory(Path.Combine(tempHome, ".pki", "nssdb"));
        // A fresh self-signed CA valid for one day means nothing trusted before the test can match
        // it.
        using var rsa = RSA.Create(2048);
        using var cert = new CertificateRequest("CN=Trust Test CA", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1));
        var manager = new CertificateTrustManager();
        // HOME is process-wide, so it is put back in finally whatever the assertion does.
        Environment.SetEnvironmentVariable("HOME", tempHome);
        try
        {
            Assert.True(manager.TrustCertificate(cert, "Trust Test CA"));
        }
        finally
        {
            manager.RemoveTrustedCertificate(cert, "Trust Test CA");
            Environment.SetEnvironmentVariable("HOME", home);
            Directory.Delete(tempHome, true);
        }
    }
}
