/*
 * Adds a certificate to the current operating system's trusted roots and removes it again,
 * choosing the route with runtime platform checks. On Windows it writes the machine Root store and
 * falls back to the current user's; on Linux it tries certutil on the user's NSS database, then
 * the current-user .NET Root store; on macOS it runs the security tool, first as a trusted root
 * and then as a plain import. Failures end as a false result rather than an exception. Temporary
 * certificate files written for the external tools are deleted in finally blocks, and the optional
 * logger is the only state shared between calls.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;

namespace FENLAVIA.Utilities;

/// <summary>
/// Cross-platform manager for adding PelleVik certificates to the operating system's trusted root certificate store(s).
/// </summary>
public class CertificateTrustManager
{
    /// <summary>
    /// Optional logger. Every log call goes through ?., so passing null only silences output and
    /// changes no result.
    /// </summary>
    private readonly ILogger<CertificateTrustManager>? _logger;

    public CertificateTrustManager(ILogger<CertificateTrustManager>? logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// Adds a PelleVik certificate to the operating system's trusted root certificate store.
    /// </summary>
    /// <returns>True if the certificate was successfully added and is trusted; false if it could not be trusted.</returns>
    public bool TrustCertificate(X509Certificate2 certificate, string certificateName = "PelleVik")
    {
        try
        {
            // Platforms are checked in order and the first match decides the route; any other
            // platform logs a warning and gets false.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return TrustCertificateWindows(certificate, certificateName);
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return TrustCertificateLinux(certificate, certificateName);
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return TrustCertificateMacOS(certificate, certificateName);
            }

            _logger?.LogWarning("Certificate trust is not supported on this platform");
            return false;
        }
        catch (Exception ex)
        {
            // Swallow broadly so a trust failure can never crash the app: the caller just gets an untrusted certificate.
            _logger?.LogWarning(ex, "Failed to install certificate to trusted root store. Certificate will be untrusted. Error: {Message}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Writes LocalMachine\Root first and only falls back to CurrentUser\Root when LocalMachine
    /// isn't writable (i.e. not running elevated).
    /// </summary>
    private bool TrustCertificateWindows(X509Certificate2 certificate, string certificateName)
    {
        // TryAddToRootStore returns true both when it adds the certificate and when the
        // certificate is already present. So a certificate already in LocalMachine\Root never
        // reaches the CurrentUser attempt.
        if (TryAddToRootStore(StoreLocation.LocalMachine, certificate, certificateName))
        {
            return true;
        }

        _logger?.LogInformation(
            "Could not write LocalMachine\\Root for {Name} (not elevated?); falling back to CurrentUser\\Root. " +
            "Browsers under other accounts will not trust this certificate.", certificateName);
        // Whatever the CurrentUser attempt returns is the final answer for Windows.
        return TryAddToRootStore(StoreLocation.CurrentUser, certificate, certificateName);
    }

    private bool TryAddToRootStore(StoreLocation location, X509Certificate2 certificate, string certificateName)
    {
        try
        {
            using var store = new X509Store(StoreName.Root, location);
            // ReadWrite is needed because Add may follow. A failure to open or to add lands in one
            // of the catches below, and each of them returns false.
            store.Open(OpenFlags.ReadWrite);

            // Check if certificate is already in the store
            var existingCerts = store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false);
            // The match is by thumbprint with validOnly false, so an expired or otherwise invalid
            // copy still counts as present and no duplicate is added.
            if (existingCerts.Count > 0)
            {
                _logger?.LogInformation("Certificate for {Name} is already trusted in {Location}\\Root (Thumbprint: {Thumbprint})",
                    certificateName, location, certificate.Thumbprint);
                return true;
            }

            // Add certificate to the trusted root store
            store.Add(certificate);
            _logger?.LogInformation("Installed certificate for {Name} to {Location}\\Root (Thumbprint: {Thumbprint})",
                certificateName, location, certificate.Thumbprint);
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            // Expected when writing LocalMachine\Root without elevation; caller falls back.
            return false;
        }
        catch (System.Security.Cryptography.CryptographicException cex)
        {
            // Logged only at Debug level because, for LocalMachine, the caller goes on to try
            // CurrentUser.
            _logger?.LogDebug(cex, "Cryptographic error writing {Location}\\Root for {Name}; will try the next store.", location, certificateName);
            return false;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Unexpected error writing {Location}\\Root for {Name}.", location, certificateName);
            return false;
        }
    }

    private bool TrustCertificateLinux(X509Certificate2 certificate, string certificateName)
    {
        try
        {
            // For NSS (Chrome, Firefox, etc.), import into the user's shared NSS database when it exists.
            var nssDbPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".pki", "nssdb");
            // The certutil step runs only when ~/.pki/nssdb exists; otherwise control goes
            // straight to the .NET store below.
            if (Directory.Exists(nssDbPath))
            {
                // Export certificate in DER format, then use certutil to import it into the NSS database.
                var derData = certificate.Export(X509ContentType.Cert);
                // The GUID keeps parallel calls from sharing a temp file; certificateName is used
                // as given in the file name.
                var tempCertPath = Path.Combine(Path.GetTempPath(), $"{certificateName}-{Guid.NewGuid()}.crt");
                File.WriteAllBytes(tempCertPath, derData);
                try
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = "certutil",
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    // ArgumentList passes each value as its own argument, so a name with spaces
                    // needs no quoting. -A adds the certificate, and the trust string "C,," marks
                    // it as a trusted CA for SSL with no email or code-signing trust.
                    psi.ArgumentList.Add("-A");
                    psi.ArgumentList.Add("-n");
                    psi.ArgumentList.Add(certificateName);
                    psi.ArgumentList.Add("-t");
                    psi.ArgumentList.Add("C,,");
                    psi.ArgumentList.Add("-d");
                    // The sql: prefix makes certutil open the SQLite-format database in that
                    // directory.
                    psi.ArgumentList.Add($"sql:{nssDbPath}");
                    psi.ArgumentList.Add("-i");
                    psi.ArgumentList.Add(tempCertPath);

                    Process? process = null;
                    try
                    {
                        // Process.Start throws Win32Exception when the executable cannot be found.
                        // That case is caught, process stays null, and control falls through to
                        // the .NET store.
                        process = Process.Start(psi);
                    }
                    catch (System.ComponentModel.Win32Exception ex)
                    {
                        // certutil is not installed; fall through to the .NET store below.
                        _logger?.LogDebug(ex, "certutil could not be started");
                    }
                    if (process != null)
                    {
                        // The bool from WaitForExit is not checked. If certutil is still running
                        // after 5 seconds, reading ExitCode throws, and the outer catch turns that
                        // into false without reaching the .NET store.
                        process.WaitForExit(5000);
                        if (process.ExitCode == 0)
                        {
                            _logger?.LogInformation("Successfully installed certificate for {Name} to NSS database", certificateName);
                            return true;
                        }
                        // A non-zero exit code also falls through to the .NET store instead of
                        // failing.
                        _logger?.LogDebug("certutil failed with exit code {ExitCode}", process.ExitCode);
                    }
                }
                finally
                {
                    // This runs on every exit from the try block, including the early return true,
                    // so the temp file never outlives the call.
                    if (File.Exists(tempCertPath))
                    {
                        File.Delete(tempCertPath);
                    }
                }
            }

            // Fallback: add to .NET trusted root store (works for .NET apps).
            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            // Reached when there is no NSS database, when certutil is missing, or when certutil
            // fails. The current-user Root store needs no elevation.
            store.Open(OpenFlags.ReadWrite);

            // Check if certificate is already in the store
            var existingCerts = store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false);
            // Same thumbprint check as on Windows: a present copy returns true without adding a
            // second one.
            if (existingCerts.Count > 0)
            {
                _logger?.LogInformation("Certificate for {Name} is already in the .NET trusted root store", certificateName);
                store.Close();
                return true;
            }

            // Add certificate to the trusted root store
            store.Add(certificate);
            store.Close();
            _logger?.LogInformation("Installed certificate for {Name} to .NET trusted root store (browsers may still show warnings)", certificateName);

            // Provide guidance for system-wide certificate installation
            _logger?.LogInformation("To trust this certificate system-wide on Linux, run: sudo cp {CertFile} /usr/local/share/ca-certificates/ && sudo update-ca-certificates", "exported-cert.crt");

            // True here means only that the .NET store holds the certificate; browsers using NSS
            // may still reject it.
            return true;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to install certificate on Linux. Certificate will be untrusted.");
            return false;
        }
    }

    private bool TrustCertificateMacOS(X509Certificate2 certificate, string certificateName)
    {
        try
        {
            // X509ContentType.Cert exports only the public certificate in DER form, so no private
            // key is written to the temp file.
            var certBytes = certificate.Export(X509ContentType.Cert);
            var tempPath = Path.Combine(Path.GetTempPath(), $"{certificateName}-{Guid.NewGuid()}.cer");
            File.WriteAllBytes(tempPath, certBytes);
            // Both security commands target this keychain file under the user's profile.
            var loginKeychainPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Keychains", "login.keychain-db");
            try
            {
                // Add as a trusted root to the login keychain
                var addTrustedStartInfo = new ProcessStartInfo
                {
                    FileName = "security",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                // add-trusted-cert with -r trustRoot records the certificate as a trusted root in
                // the keychain given by -k.
                addTrustedStartInfo.ArgumentList.Add("add-trusted-cert");
                addTrustedStartInfo.ArgumentList.Add("-r");
                addTrustedStartInfo.ArgumentList.Add("trustRoot");
                addTrustedStartInfo.ArgumentList.Add("-k");
                addTrustedStartInfo.ArgumentList.Add(loginKeychainPath);
                addTrustedStartInfo.ArgumentList.Add(tempPath);

                // Unlike the Linux path, a failure to start the tool is not caught here, so the
                // outer catch returns false and the import fallback is skipped.
                var addTrustedProcess = Process.Start(addTrustedStartInfo);
                if (addTrustedProcess != null)
                {
                    // Waits up to 10 seconds. As with certutil, a process still running when
                    // ExitCode is read throws into the outer catch.
                    addTrustedProcess.WaitForExit(10000);
                    if (addTrustedProcess.ExitCode == 0)
                    {
                        _logger?.LogInformation("Successfully installed certificate for {Name} to macOS keychain", certificateName);
                        return true;
                    }

                    // Standard error is read only after the wait, and only to log why trust could
                    // not be added.
                    var stdErr = addTrustedProcess.StandardError.ReadToEnd();
                    _logger?.LogDebug("security add-trusted-cert failed: {Error}", stdErr);
                }

                // Fallback: import to user keychain (less reliable but doesn't require admin).
                var importStartInfo = new ProcessStartInfo
                {
                    FileName = "security",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                // import places the certificate in the keychain without any trust setting. A true
                // result from this branch therefore does not mean the certificate is trusted.
                importStartInfo.ArgumentList.Add("import");
                importStartInfo.ArgumentList.Add(tempPath);
                importStartInfo.ArgumentList.Add("-k");
                importStartInfo.ArgumentList.Add(loginKeychainPath);

                var importProcess = Process.Start(importStartInfo);
                if (importProcess != null)
                {
                    importProcess.WaitForExit(10000);
                    if (importProcess.ExitCode == 0)
                    {
                        _logger?.LogInformation("Imported certificate for {Name} to macOS keychain (manual trust required)", certificateName);
                        return true;
                    }
                }
            }
            finally
            {
                // Deletes the temp file on all paths out of the try block, including both early
                // returns.
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }

            // Reached when neither security command exited with code 0 or Process.Start returned
            // null.
            return false;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to install certificate on macOS. Certificate will be untrusted.");
            return false;
        }
    }

    /// <summary>
    /// Removes a certificate from the operating system's trusted root store.
    /// </summary>
    public bool RemoveTrustedCertificate(X509Certificate2 certificate, string certificateName = "PelleVik")
    {
        try
        {
            // RemoveFromRootStore swallows its own errors, so Windows reports true whether or not
            // either store held the certificate.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Remove from both stores; ignore a failure on either (one of them is expected not to have been written).
                RemoveFromRootStore(StoreLocation.LocalMachine, certificate, certificateName);
                RemoveFromRootStore(StoreLocation.CurrentUser, certificate, certificateName);
                return true;
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                // Only the current-user .NET Root store is touched here; an NSS entry added by
                // certutil stays in place.
                using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);

                var existing = store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false);
                if (existing.Count > 0)
                {
                    // Only the first thumbprint match is removed. The trust path never adds a
                    // second copy, so there is normally just one.
                    store.Remove(existing[0]);
                    _logger?.LogInformation("Removed certificate for {Name} from .NET trusted root store", certificateName);
                }

                store.Close();
                return true;
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                // The thumbprint is a hex string, so building Arguments by concatenation needs no
                // quoting. -Z selects the certificate by its SHA-1 hash.
                var startInfo = new ProcessStartInfo
                {
                    FileName = "security",
                    Arguments = $"delete-certificate -Z {certificate.Thumbprint}",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                var process = Process.Start(startInfo);
                if (process != null)
                {
                    // A non-zero exit code or a process still running after 5 seconds leads to
                    // false, through the return below or the catch.
                    process.WaitForExit(5000);
                    if (process.ExitCode == 0)
                    {
                        _logger?.LogInformation("Removed certificate for {Name} from macOS keychain", certificateName);
                        return true;
                    }
                }
            }

            // Reached on an unsupported platform or when the macOS delete did not succeed.
            return false;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to remove certificate from trusted root store");
            return false;
        }
    }

    /// <summary>
    /// Best-effort removal of the certificate from a single Root store location. Missing/unwritable is
    /// not an error here, so failures are only logged.
    /// </summary>
    private void RemoveFromRootStore(StoreLocation location, X509Certificate2 certificate, string certificateName)
    {
        try
        {
            using var store = new X509Store(StoreName.Root, location);
            // Without elevation, opening LocalMachine\Root for writing usually fails here; the
            // catch below logs the failure at Debug level.
            store.Open(OpenFlags.ReadWrite);

            var existing = store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false);
            if (existing.Count > 0)
            {
                // The same first-match removal as on Linux; a missing certificate is simply
                // skipped with nothing logged.
                store.Remove(existing[0]);
                _logger?.LogInformation("Removed certificate for {Name} from {Location}\\Root", certificateName, location);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Could not remove certificate for {Name} from {Location}\\Root (may not be present or not writable).", certificateName, location);
        }
    }
}
