using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ZalvaRa.Installer.Actions;

// Client certificate of the download of the installation key, embedded in the installer. It
// identifies the caller in the TLS handshake with the service. The file, in PKCS#12, and its
// password are embedded resources of the installer; when the certificate resource is absent,
// empty or too large, there is no client certificate.
public static class InstallClientCertificate
{
	public const string CertificateResource = "ZalvaRa.InstallClientCertificate.p12";
	public const string PasswordResource = "ZalvaRa.InstallClientCertificate.password";
	private const int MaxLength = 65536;

	// Caps of the key derivation iteration counts accepted when loading the certificate, which
	// bound the CPU time a file can cost.
	private static readonly Pkcs12LoaderLimits _embeddedLimits = new Pkcs12LoaderLimits(Pkcs12LoaderLimits.Defaults)
	{
		MacIterationLimit = 2000000,
		IndividualKdfIterationLimit = 2000000,
		TotalKdfIterationLimit = 6000000
	};

	// Certificate of the embedded client, or null when the resource is absent, empty or too
	// large. The resource is accepted as PKCS#12 or as its base64 text.
	public static X509Certificate2 Load (Assembly assembly)
	{
		if (assembly == null) throw new ArgumentNullException(nameof(assembly));
		byte[] content = Read(assembly, CertificateResource);
		if (content == null) return null;
		byte[] password = Read(assembly, PasswordResource);
		// 0x30 is the DER SEQUENCE tag with which every PKCS#12 file begins; any other first byte
		// means base64 text.
		if (content[0] != 0x30)
		{
			byte[] raw = content;
			try
			{
				content = Convert.FromBase64String(Encoding.ASCII.GetString(raw).Trim());
			}
			catch (FormatException)
			{
				throw new CryptographicException("The embedded client certificate is neither PKCS#12 nor base64.");
			}
			finally
			{
				// The raw base64 text is wiped even when decoding fails.
				Array.Clear(raw, 0, raw.Length);
			}
		}
		try
		{
			// A missing password resource means an empty password. Only trailing line breaks are
			// cut, so spaces in the password are kept.
			string text = password == null ? string.Empty : Encoding.UTF8.GetString(password).TrimEnd('\r', '\n');
			return FromPkcs12(content, text);
		}
		finally
		{
			Array.Clear(content, 0, content.Length);
			if (password != null) Array.Clear(password, 0, password.Length);
		}
	}

	// Loads a PKCS#12 bundle holding exactly one certificate with its private key. The caller
	// owns the certificate and releases it with Release.
	public static X509Certificate2 FromPkcs12 (byte[] content, string password)
	{
		if (content == null || password == null)
			throw new ArgumentNullException(content == null ? "content" : "password");

		X509Certificate2Collection loaded = X509CertificateLoader.LoadPkcs12Collection(content, password,
			X509KeyStorageFlags.MachineKeySet, _embeddedLimits);
		X509Certificate2 found = null;
		foreach (X509Certificate2 candidate in loaded)
		{
			if (candidate.HasPrivateKey && found == null)
			{
				found = candidate;
				continue;
			}
			if (candidate.HasPrivateKey)
			{
				// The whole collection is disposed before throwing, the first key included, so
				// nothing leaks.
				foreach (X509Certificate2 disposable in loaded) disposable.Dispose();
				throw new CryptographicException("The client certificate file holds more than one private key.");
			}
		}
		foreach (X509Certificate2 candidate in loaded)
		{
			// Only the certificate that is returned survives; certificates without keys are
			// disposed.
			if (!ReferenceEquals(candidate, found)) candidate.Dispose();
		}
		return found ?? throw new CryptographicException("The client certificate file holds no private key.");
	}

	// Destroys the private key of the certificate and releases it.
	//
	// MachineKeySet imports the certificate's private key as a persistent key in the machine
	// container: Dispose alone leaves it behind.
	public static void Release (X509Certificate2 certificate)
	{
		if (certificate == null) return;
		try
		{
			// Both key types are tried, because the certificate may hold RSA or ECDSA; the one
			// that does not apply returns null.
			DeleteKey(certificate.GetRSAPrivateKey());
			DeleteKey(certificate.GetECDsaPrivateKey());
		}
		catch (Exception ex) when (ex is CryptographicException || ex is NotSupportedException || ex is InvalidOperationException || ex is UnauthorizedAccessException)
		{
			// At worst the key stays in the machine container.
		}
		finally
		{
			certificate.Dispose();
		}
	}

	private static void DeleteKey (AsymmetricAlgorithm key)
	{
		if (key == null) return;
		if (key is RSACng cng)
		{
			cng.Key.Delete();
			cng.Dispose();
			return;
		}
		if (key is ECDsaCng ecng)
		{
			ecng.Key.Delete();
			ecng.Dispose();
			return;
		}
		if (key is RSACryptoServiceProvider legacy)
		{
			// For CSP keys, turning off persistence and then calling Clear removes the key from
			// the container.
			legacy.PersistKeyInCsp = false;
			legacy.Clear();
			legacy.Dispose();
			return;
		}
		key.Dispose();
	}

	private static byte[] Read (Assembly assembly, string name)
	{
		using (Stream stream = assembly.GetManifestResourceStream(name))
		{
			// Stream.Length being zero or above 64 KiB counts as no resource.
			if (stream == null || stream.Length == 0 || stream.Length > MaxLength) return null;
			byte[] content = new byte[stream.Length];
			int read = 0;
			while (read < content.Length)
			{
				int n = stream.Read(content, read, content.Length - read);
				// A stream that ends early leaves the rest of the buffer at zero instead of
				// looping forever.
				if (n == 0) break;
				read += n;
			}
			return content;
		}
	}
}
