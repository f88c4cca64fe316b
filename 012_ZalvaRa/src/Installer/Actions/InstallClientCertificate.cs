namespace ZalvaRa.Installer.Actions;

using System;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

/// <summary>
/// Optional client certificate of the deployment account:
/// the PFX and its password are embedded as resources.
/// </summary>
public static class InstallClientCertificate
{
    /// <summary>Manifest resource of the PFX (PKCS#12 file with certificate and private key of the client).</summary>
    public const string CertificateResource = "ZalvaRa.InstallClientCertificate.p12";

    /// <summary>Manifest resource of the file password (UTF-8, terminating line breaks removed).</summary>
    public const string PasswordResource = "ZalvaRa.InstallClientCertificate.password";

    private const int MaxLength = 64 * 1024;

    /// <summary>
    /// Raised PBKDF iteration limits let the embedded PFX load while still bounding the work.
    /// </summary>
    private static readonly Pkcs12LoaderLimits _embeddedLimits = new(Pkcs12LoaderLimits.Defaults)
    {
        MacIterationLimit = 2_000_000,
        IndividualKdfIterationLimit = 2_000_000,
        TotalKdfIterationLimit = 6_000_000,
    };

    /// <summary>Client certificate embedded, or null when the build has none. A present but invalid one is
    /// a failure, not an absence: no silent fallback on a TLS identity of another deployment.</summary>
    public static X509Certificate2 Load(Assembly assembly)
    {
        if (assembly == null)
        {
            throw new System.ArgumentNullException(nameof(assembly));
        }

        var content = Read(assembly, CertificateResource);
        if (content == null)
        {
            return null;
        }

        var passwordBytes = Read(assembly, PasswordResource);
        // A DER PKCS#12 file starts with a SEQUENCE byte 0x30. Read never returns an empty array,
        // so index 0 exists.
        if (content[0] != 0x30)
        {
            // No DER sequence at the head: base64 text accepted.
            var stripped = content;
            try
            {
                content = Convert.FromBase64String(Encoding.ASCII.GetString(stripped).Trim());
            }
            catch (FormatException)
            {
                throw new CryptographicException("The embedded client certificate is neither PKCS#12 nor base64.");
            }
            finally
            {
                Array.Clear(stripped, 0, stripped.Length);
            }
        }

        try
        {
            // When no password resource exists, an empty password is used.
            var password = passwordBytes == null ? string.Empty : Encoding.UTF8.GetString(passwordBytes).TrimEnd('\r', '\n');
            return FromPkcs12(content, password);
        }
        finally
        {
            Array.Clear(content, 0, content.Length);
            if (passwordBytes != null)
            {
                Array.Clear(passwordBytes, 0, passwordBytes.Length);
            }
        }
    }

    /// <summary>Unique client identity of the content: certificate keeping its private key. More than one identity,
    /// no identity, wrong password or file too heavy are failures.</summary>
    public static X509Certificate2 FromPkcs12(byte[] content, string password)
    {
        if (content == null || password == null)
        {
            throw new System.ArgumentNullException(content == null ? nameof(content) : nameof(password));
        }

        // MachineKeySet persists the private key in the machine store, and Release deletes it from
        // there.
        var collection = X509CertificateLoader.LoadPkcs12Collection(content, password, X509KeyStorageFlags.MachineKeySet, _embeddedLimits);

        X509Certificate2 keyed = null;
        foreach (var candidate in collection)
        {
            if (candidate.HasPrivateKey && keyed == null)
            {
                keyed = candidate;
            }
            else if (candidate.HasPrivateKey)
            {
                // When a second private key is found, every loaded certificate is disposed before
                // the throw so that none leaks.
                foreach (var dispose in collection)
                {
                    dispose.Dispose();
                }

                throw new CryptographicException("The client certificate file holds more than one private key.");
            }
        }

        // Only the single keyed certificate survives; all others are disposed.
        foreach (var candidate in collection)
        {
            if (candidate != keyed)
            {
                candidate.Dispose();
            }
        }

        return keyed ?? throw new CryptographicException("The client certificate file holds no private key.");
    }

    /// <summary>Releases the client certificate: deletes its private key from the machine key store
    /// and releases the certificate. Best effort: a key out of reach is ignored.</summary>
    public static void Release(X509Certificate2 certificate)
    {
        if (certificate == null)
        {
            return;
        }

        try
        {
            // Either call may return null, and DeleteKey ignores a null key.
            DeleteKey(certificate.GetRSAPrivateKey());
            DeleteKey(certificate.GetECDsaPrivateKey());
        }
        catch (Exception exception) when (exception is CryptographicException or NotSupportedException or InvalidOperationException or UnauthorizedAccessException)
        {
            // Key already out of reach (file removed or access refused): nothing to delete.
        }
        finally
        {
            certificate.Dispose();
        }
    }

    private static void DeleteKey(AsymmetricAlgorithm key)
    {
        switch (key)
        {
            case null:
                return;
            case RSACng store:
                store.Key.Delete();
                break;
            case ECDsaCng store:
                store.Key.Delete();
                break;
            case RSACryptoServiceProvider csp:
                // This stops the CSP key from being persisted, so Clear removes the stored key.
                csp.PersistKeyInCsp = false;
                csp.Clear();
                break;
            default:
                key.Dispose();
                return;
        }

        key.Dispose();
    }

    private static byte[] Read(Assembly assembly, string name)
    {
        using var stream = assembly.GetManifestResourceStream(name);
        // A missing, empty or larger-than-64 KiB resource is treated as absent.
        if (stream == null || stream.Length == 0 || stream.Length > MaxLength)
        {
            return null;
        }

        var result = new byte[stream.Length];
        int filled = 0;
        while (filled < result.Length)
        {
            int read = stream.Read(result, filled, result.Length - filled);
            if (read == 0)
            {
                // If the stream ends early, the rest of the buffer stays zero-filled.
                break;
            }

            filled += read;
        }

        return result;
    }
}
