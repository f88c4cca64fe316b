using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ZalvaRa.Service.Security;
using ZalvaRa.Service.Updates;

namespace ZalvaRa.Installer.Actions;

/// <summary>Validates the update server. The pinned roots are embedded as resources of the assembly.
/// The chain is built without the system store. The revocation is checked online, and only its
/// unavailability is accepted. A certificate that is itself an authority never passes.</summary>
/// <remarks>Validacao do servidor fixado: as raizes sao recursos do assembly, a corrente e' montada sem
/// o repositorio do sistema, a revogacao e' verificada online, e so a sua indisponibilidade e'
/// aceite.</remarks>
public sealed class PinnedServerTrust
{
    /// <summary>The prefix of the names of the certificates embedded in the assembly.</summary>
    /// <remarks>O prefixo dos nomes dos certificados embutidos no assembly.</remarks>
    public const string CertificatePrefix = "ZalvaRa.InstallKeyTrust/";
    /// <summary>The resource with the SHA-256 pins of the accepted roots, in base64, one per line.</summary>
    /// <remarks>O recurso com as pins SHA-256 das raizes aceites, em base64, uma por linha.</remarks>
    public const string PinsResource = "ZalvaRa.InstallKeyTrust.pins.txt";
    /// <summary>OID of TLS server authentication in the Extended Key Usage.</summary>
    /// <remarks>OID da autenticacao de servidor TLS no campo Extended Key Usage.</remarks>
    public const string ServerAuthentication = "1.3.6.1.5.5.7.3.1";
    private readonly X509Certificate2[] _anchors;
    private readonly HashSet<string> _pins;

    /// <summary>Builds the validator from the embedded roots and their pins. 
    /// Constroi o validador a partir das raizes embutidas e das pins.</summary>
    public PinnedServerTrust(IEnumerable<X509Certificate2> certificates, IEnumerable<string> rootPins)
    {
        if (certificates == null || rootPins == null)
        {
            throw new ArgumentNullException(certificates == null ? nameof(certificates) : nameof(rootPins));
        }
        _anchors = certificates.ToArray();
        // Pins are compared ordinally after trimming, and blank ones are dropped, so duplicates
        // collapse into one.
        _pins = new HashSet<string>(
            rootPins.Select(pin => pin.Trim()).Where(pin => pin.Length > 0),
            StringComparer.Ordinal);
    }

    /// <summary>Whether there is at least one pinned root (a build without the pins refuses to validate).
    /// Se existe pelo menos uma raiz fixada (uma build sem pins recusa validar).</summary>
    public bool HasPins { get { return _pins.Count > 0; } }

    /// <summary>Loads the validator from the resources of the assembly. 
    /// Carrega o validador a partir dos recursos do assembly.</summary>
    public static PinnedServerTrust Load(Assembly assembly)
    {
        if (assembly == null)
        {
            throw new ArgumentNullException(nameof(assembly));
        }
        var anchors = new List<X509Certificate2>();
        var pins = new List<string>();
        foreach (var name in assembly.GetManifestResourceNames())
        {
            using var stream = assembly.GetManifestResourceStream(name);
            // Resources over 64 KB are skipped unread, so neither an oversized certificate nor an
            // oversized pin list is loaded.
            if (stream == null || stream.Length > 64 * 1024)
            {
                continue;
            }
            var content = new byte[stream.Length];
            var offset = 0;
            // Stream.Read may return fewer bytes than asked, so it loops; a stream that ends early
            // leaves zero bytes at the tail.
            while (offset < content.Length)
            {
                var read = stream.Read(content, offset, content.Length - offset);
                if (read == 0)
                {
                    break;
                }
                offset += read;
            }
            if (name.StartsWith(CertificatePrefix, StringComparison.Ordinal))
            {
                anchors.Add(LoadCertificate(content));
            }
            else if (name == PinsResource)
            {
                // ParsePins throws on a damaged line, so Load fails instead of returning a
                // validator with fewer pins.
                pins.AddRange(ParsePins(System.Text.Encoding.ASCII.GetString(content)));
            }
        }
        return new PinnedServerTrust(anchors, pins);
    }

    /// <summary>Reads a list of pins in base64: empty lines and lines starting with '#' are ignored; a
    /// line that is not base64 stops everything, since a damaged list is not ignored. 
    /// Le uma lista de pins em base64: linhas vazias e com '#' sao ignoradas; uma linha que nao seja
    /// base64 recusa tudo, pois uma lista danificada nao e' ignorada.</summary>
    public static IList<string> ParsePins(string text)
    {
        if (text == null)
        {
            throw new ArgumentNullException(nameof(text));
        }
        var pins = new List<string>();
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
            {
                continue;
            }
            byte[] decoded;
            try
            {
                decoded = Convert.FromBase64String(line);
            }
            catch (FormatException)
            {
                throw new InvalidDataException("A root pin is not base64.");
            }
            // A SHA-256 digest is 32 bytes, which is 44 base64 characters with one '=' of padding.
            if (decoded.Length != 32)
            {
                throw new InvalidDataException("A root pin is not a SHA-256.");
            }
            // The trimmed text is stored as it stands, so a pin must use the same base64 form that
            // KeyPin produces or it never matches.
            pins.Add(line);
        }
        return pins;
    }

    /// <summary>Whether the errors left by the revocation server are only its unavailability (CRL or
    /// OCSP unreachable). Any other error of the chain refuses.
    /// Se os erros restantes do servidor de revogacao sao so a sua indisponibilidade (CRL ou OCSP
    /// inacessivel). Qualquer outro erro da corrente recusa.</summary>
    public static bool IsOnlyOfflineRevocation(X509Chain chain, SslPolicyErrors errors)
    {
        // Only a chain error with at least one status entry can qualify; an empty status list or
        // any other policy error returns false.
        if (chain == null || errors != SslPolicyErrors.RemoteCertificateChainErrors || chain.ChainStatus.Length == 0)
        {
            return false;
        }
        foreach (var status in chain.ChainStatus)
        {
            // Each entry is compared as a whole value, so an entry holding a revocation flag
            // together with another flag refuses.
            if (status.Status != X509ChainStatusFlags.NoError
                && status.Status != X509ChainStatusFlags.RevocationStatusUnknown
                && status.Status != X509ChainStatusFlags.OfflineRevocation)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>SHA-256 of the SubjectPublicKeyInfo of the certificate — the pin of a root.
    /// SHA-256 do SubjectPublicKeyInfo do certificado — a pin de uma raiz.</summary>
    public static string KeyPin(X509Certificate2 certificate)
    {
        if (certificate == null)
        {
            throw new ArgumentNullException(nameof(certificate));
        }
        using var sha = SHA256.Create();
        return Convert.ToBase64String(sha.ComputeHash(SubjectPublicKeyInfo(certificate.RawData)));
    }

    /// <summary>Validates a server certificate with its presented chain. Returns the reason for a
    /// refusal, or null when the certificate is accepted.
    /// Valida um certificado do servidor com a sua corrente apresentada; devolve o motivo da recusa,
    /// ou null quando e' aceite.</summary>
    public string? Validate(X509Certificate2? certificate, X509Chain? presented, SslPolicyErrors errors, out string? outcome)
    {
        outcome = null;
        // This runs before the None shortcut, so a server whose own certificate carries CA=True is
        // refused even when Windows accepted the chain.
        if (certificate != null && IsAuthority(certificate))
        {
            outcome = "the server certificate is a certification authority";
            return outcome;
        }
        // With no policy errors Windows already trusts the chain, and the pins are not consulted.
        if (errors == SslPolicyErrors.None)
        {
            return null;
        }
        // Only a chain error can be overridden by the pins; a name mismatch or a missing
        // certificate is refused here, whatever the pins say.
        if (certificate == null || (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) != 0)
        {
            outcome = "certificate refused by Windows (" + errors + ")";
            return outcome;
        }
        if (!HasPins)
        {
            outcome = "certificate chain refused by Windows and no pinned root in this build";
            return outcome;
        }
        if (!HasServerAuthentication(certificate))
        {
            outcome = "the certificate is not for server authentication";
            return outcome;
        }
        using (var chain = new X509Chain())
        {
            chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
            // ExcludeRoot checks revocation on the leaf and intermediates only; a self-signed
            // embedded root has no issuer to revoke it.
            chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
            chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(10);
            // The system anchors are ignored: only the embedded roots, by pin.
            // Os ancoradouros do sistema sao ignorados: so as raizes embutidas, por pin.
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
            chain.ChainPolicy.ApplicationPolicy.Add(new Oid(ServerAuthentication));
            chain.ChainPolicy.ExtraStore.AddRange(_anchors);
            if (presented != null)
            {
                foreach (var element in presented.ChainElements)
                {
                    chain.ChainPolicy.ExtraStore.Add(element.Certificate);
                }
            }
            // Every certificate the server presented goes into ExtraStore, so the chain can reach
            // an embedded root through intermediates even when the server sends them in any order
            // or omits the root.
            chain.Build(certificate);
            var offline = false;
            foreach (var status in chain.ChainStatus)
            {
                switch (status.Status)
                {
                    case X509ChainStatusFlags.NoError:
                    case X509ChainStatusFlags.UntrustedRoot:
                        // The system does not trust our root: the decision is the pin, below.
                        // O sistema nao confia na nossa raiz: a decisao e' a pin, abaixo.
                        break;
                    case X509ChainStatusFlags.RevocationStatusUnknown:
                    case X509ChainStatusFlags.OfflineRevocation:
                        // The revocation server could not be reached: accepted without revocation check.
                        offline = true;
                        break;
                    default:
                        outcome = "pinned chain refused (" + status.Status + ")";
                        return outcome;
                }
            }
            // A chain of one element means the leaf was never linked to any issuer, so there is no
            // root to compare with the pins.
            if (chain.ChainElements.Count < 2)
            {
                outcome = "pinned chain refused (no authority)";
                return outcome;
            }
            // Each element's status entries are OR-ed into one flag set, so CheckElements can
            // judge every depth, with depth 0 the leaf and the last index the root.
            string? reason = CheckElements(chain.ChainElements.Select(element =>
            {
                var flags = X509ChainStatusFlags.NoError;
                foreach (var status in element.ChainElementStatus)
                {
                    flags |= status.Status;
                }
                return flags;
            }).ToArray(), out var elementsOffline);
            if (reason != null)
            {
                outcome = reason;
                return outcome;
            }
            offline |= elementsOffline;
            // The last element of the built chain must be a self-issued root that is pinned and embedded.
            // O ultimo elemento da corrente montada tem de ser uma raiz auto-emitida, fixada e embutida.
            var root = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;
            // The pin is the SHA-256 of the root's SubjectPublicKeyInfo, so a reissued root with
            // the same key still matches; the byte comparison below also requires the exact
            // embedded certificate.
            if (!IsSelfIssued(root) || !_pins.Contains(KeyPin(root)))
            {
                outcome = "pinned chain refused (the root is not pinned)";
                return outcome;
            }
            // A certificate with the pinned key but different bytes, for example a different
            // subject or validity, is refused here.
            if (!IsEmbedded(root))
            {
                outcome = "pinned chain refused (the root is not one of the embedded certificates)";
                return outcome;
            }
            outcome = offline
                ? "server certificate accepted by the pinned root; revocation server unreachable (accepted without revocation check)"
                : "server certificate accepted by the pinned root";
            return null;
        }
    }

    /// <summary>The refusals of the chain built by the operating system, for every certificate of the
    /// chain. An unknown or offline revocation is accepted on any certificate, and an untrusted root
    /// only on the last one. Any other error refuses.
    /// As recusas da corrente montada pelo sistema operativo, em todos os certificados da corrente.
    /// Uma revogacao desconhecida ou offline e' aceite em qualquer certificado, e uma raiz nao
    /// confiavel so no ultimo. Qualquer outro erro recusa.</summary>
    public static string? CheckElements(IList<X509ChainStatusFlags> elements, out bool offline)
    {
        if (elements == null)
        {
            throw new ArgumentNullException(nameof(elements));
        }
        offline = false;
        for (var depth = 0; depth < elements.Count; depth++)
        {
            // UntrustedRoot is tolerated only at the last depth. With 3 elements, depth 2 may
            // carry UntrustedRoot, but the same flag at depth 0 or 1 refuses.
            var accepted = depth == elements.Count - 1
                ? X509ChainStatusFlags.RevocationStatusUnknown | X509ChainStatusFlags.OfflineRevocation | X509ChainStatusFlags.UntrustedRoot
                : X509ChainStatusFlags.RevocationStatusUnknown | X509ChainStatusFlags.OfflineRevocation;
            var refused = elements[depth] & ~accepted;
            if (refused != X509ChainStatusFlags.NoError)
            {
                return "pinned chain refused (" + refused + " on the certificate at depth " +
                    depth.ToString(CultureInfo.InvariantCulture) + ")";
            }
            // Offline is reported if any depth had an unknown or offline revocation, even when the
            // other depths were checked.
            offline |= (elements[depth] & (X509ChainStatusFlags.RevocationStatusUnknown | X509ChainStatusFlags.OfflineRevocation)) != 0;
        }
        return null;
    }

    /// <summary>Whether the certificate has the same issuer as the subject (root certificate).
    /// Se o emissor e' igual ao titular (certificado raiz).</summary>
    public static bool IsSelfIssued(X509Certificate2 certificate)
    {
        if (certificate == null)
        {
            throw new ArgumentNullException(nameof(certificate));
        }
        return BytesEqual(certificate.SubjectName.RawData, certificate.IssuerName.RawData);
    }

    /// <summary>Whether the certificate presents itself as an authority (basic constraints with CA=True).
    /// Se o certificado se apresenta como uma autoridade (basicConstraints com CA=True).</summary>
    public static bool IsAuthority(X509Certificate2 certificate)
    {
        if (certificate == null)
        {
            throw new ArgumentNullException(nameof(certificate));
        }
        foreach (var extension in certificate.Extensions)
        {
            if (extension is X509BasicConstraintsExtension basic && basic.CertificateAuthority)
            {
                return true;
            }
        }
        return false;
    }

    private static bool BytesEqual(byte[] left, byte[] right)
    {
        if (left.Length != right.Length)
        {
            return false;
        }
        for (var i = 0; i < left.Length; i++)
        {
            if (left[i] != right[i])
            {
                return false;
            }
        }
        return true;
    }

    private bool IsEmbedded(X509Certificate2 root)
    {
        var raw = root.RawData;
        foreach (var anchor in _anchors)
        {
            if (BytesEqual(anchor.RawData, raw))
            {
                return true;
            }
        }
        return false;
    }

    private static bool HasServerAuthentication(X509Certificate2 certificate)
    {
        foreach (var extension in certificate.Extensions)
        {
            if (extension is X509EnhancedKeyUsageExtension usage)
            {
                foreach (var oid in usage.EnhancedKeyUsages)
                {
                    if (oid.Value == ServerAuthentication)
                    {
                        return true;
                    }
                }
                return false;
            }
        }
        return false;
    }

    /// <summary>Loads the certificate of the resource.
    /// Carrega o certificado do recurso.</summary>
    private static X509Certificate2 LoadCertificate(byte[] content)
    {
        return X509CertificateLoader.LoadCertificate(content);
    }

    /// <summary>The TLV (SEQUENCE) of the SubjectPublicKeyInfo inside a certificate DER.
    /// A TLV (SEQUENCE) do SubjectPublicKeyInfo dentro de um certificado DER.</summary>
    private static byte[] SubjectPublicKeyInfo(byte[] der)
    {
        var offset = 0;
        ReadHeader(der, ref offset, 0x30, out _); // Certificate
        ReadHeader(der, ref offset, 0x30, out _); // TBSCertificate
        // The version field [0] is optional in DER; version 1 certificates omit it, and then the
        // serial comes first.
        if (offset < der.Length && der[offset] == 0xA0)
        {
            Skip(der, ref offset); // version [0]
        }
        // After the version come five fields: serial, signature algorithm, issuer, validity and
        // subject. The sixth is the SubjectPublicKeyInfo, copied whole with its tag and length.
        for (var i = 0; i < 5; i++)
        {
            Skip(der, ref offset); // serial, algorithm, issuer, validity, subject
        }
        var start = offset;
        Skip(der, ref offset);
        var spki = new byte[offset - start];
        System.Buffer.BlockCopy(der, start, spki, 0, spki.Length);
        return spki;
    }

    private static void Skip(byte[] der, ref int offset)
    {
        ReadHeader(der, ref offset, -1, out var length);
        offset += length;
        // A length that runs past the end of the buffer throws, so a truncated certificate never
        // yields a partial key.
        if (offset > der.Length)
        {
            throw new CryptographicException("Malformed certificate.");
        }
    }

    private static void ReadHeader(byte[] der, ref int offset, int expectedTag, out int length)
    {
        // A tag of -1 accepts any tag. At least two bytes, a tag and a length, must remain.
        if (offset + 2 > der.Length || (expectedTag >= 0 && der[offset] != expectedTag))
        {
            throw new CryptographicException("Malformed certificate.");
        }
        offset++;
        var first = der[offset++];
        if (first < 0x80)
        {
            length = first;
            return;
        }
        // Long-form lengths of 1 to 3 bytes are accepted, so the largest length is 0xFFFFFF, about
        // 16 MB. Indefinite length (0x80) is refused, since DER forbids it.
        var count = first & 0x7F;
        if (count == 0 || count > 3 || offset + count > der.Length)
        {
            throw new CryptographicException("Malformed certificate.");
        }
        length = 0;
        for (var i = 0; i < count; i++)
        {
            length = (length << 8) | der[offset++];
        }
    }
}
