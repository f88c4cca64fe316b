using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ZalvaRa.Installer.Actions;

/// <summary>
/// Decides whether a server presenting an unknown chain is nevertheless the one the
/// installer trusts. Windows refuses it; the decision is made here, against the embedded
/// certificates and their pins. A chain Windows already trusts is accepted unless the server
/// certificate is itself an authority.
/// </summary>
public sealed class PinnedServerTrust
{
    /// <summary>The resource-name prefix of the embedded certificates.</summary>
    public const string CertificatePrefix = "ZalvaRa.InstallKeyTrust/";

    /// <summary>The resource carrying the accepted root pins, base64, one per line.</summary>
    public const string PinsResource = "ZalvaRa.InstallKeyTrust.pins.txt";

    /// <summary>The enhanced-key-usage OID a server certificate must carry.</summary>
    public const string ServerAuthentication = "1.3.6.1.5.5.7.3.1";

    private readonly X509Certificate2[] _anchors;
    private readonly HashSet<string> _pins;

    /// <summary>Creates a trust policy over explicit roots. Both may be empty, not null.</summary>
    public PinnedServerTrust(
        IEnumerable<X509Certificate2> certificates,
        IEnumerable<string> rootPins)
    {
        if (certificates == null || rootPins == null)
        {
            throw new ArgumentNullException(certificates == null ? nameof(certificates) : nameof(rootPins));
        }
        _anchors = certificates.ToArray();
        // Lines are trimmed and blanks dropped. Matching is ordinal because base64 is
        // case-sensitive.
        _pins = new HashSet<string>(from pin in rootPins select pin.Trim() into pin
            where pin.Length > 0 select pin, StringComparer.Ordinal);
    }

    /// <summary>True when at least one accepted root is pinned.</summary>
    public bool HasPins => _pins.Count > 0;

    /// <summary>Reads the embedded anchors and pins from <paramref name="assembly"/>.</summary>
    public static PinnedServerTrust Load(Assembly assembly)
    {
        if (assembly == null)
        {
            throw new ArgumentNullException(nameof(assembly));
        }
        var certificates = new List<X509Certificate2>();
        var pins = new List<string>();
        foreach (var name in assembly.GetManifestResourceNames())
        {
            using var stream = assembly.GetManifestResourceStream(name);
            // Resources larger than 64 KiB are skipped without error. They are neither
            // certificates nor pins.
            if (stream == null || stream.Length > 64 * 1024)
            {
                continue;
            }
            var buffer = new byte[stream.Length];
            var offset = 0;
            // Read may return fewer bytes than asked, so it loops until the buffer is full. On a
            // short read, the unread tail stays zero.
            while (offset < buffer.Length)
            {
                var read = stream.Read(buffer, offset, buffer.Length - offset);
                if (read == 0)
                {
                    break;
                }
                offset += read;
            }
            if (name.StartsWith(CertificatePrefix, StringComparison.Ordinal))
            {
                certificates.Add(LoadCertificate(buffer));
            }
            else if (name == PinsResource)
            {
                // Pin text is base64, so ASCII decoding is enough. A malformed pin fails the whole
                // load with InvalidDataException.
                pins.AddRange(ParsePins(Encoding.ASCII.GetString(buffer)));
            }
        }
        return new PinnedServerTrust(certificates, pins);
    }

    /// <summary>Parses pin lines: one base64 SHA-256 each; blank lines and '#' comments skipped.</summary>
    public static IList<string> ParsePins(string text)
    {
        if (text == null)
        {
            throw new ArgumentNullException(nameof(text));
        }
        var result = new List<string>();
        // Splitting on '\n' and trimming handles both LF and CRLF files.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
            {
                continue;
            }
            byte[] bytes;
            try
            {
                bytes = Convert.FromBase64String(line);
            }
            catch (FormatException)
            {
                throw new InvalidDataException("A root pin is not base64.");
            }
            // A SHA-256 digest is 32 bytes, which is 44 base64 characters including one '=' pad.
            if (bytes.Length != 32)
            {
                throw new InvalidDataException("A root pin is not a SHA-256.");
            }
            result.Add(line);
        }
        return result;
    }

    /// <summary>
    /// True when revocation was the only problem with the presented chain.
    /// </summary>
    public static bool IsOnlyOfflineRevocation(X509Chain chain, SslPolicyErrors errors)
    {
        // Any policy error besides chain errors, or a chain with no status at all, does not count
        // as an offline-revocation-only case.
        if (chain == null
            || errors != SslPolicyErrors.RemoteCertificateChainErrors
            || chain.ChainStatus.Length == 0)
        {
            return false;
        }
        foreach (var status in chain.ChainStatus)
        {
            if (status.Status != X509ChainStatusFlags.NoError
                && status.Status != X509ChainStatusFlags.RevocationStatusUnknown
                && status.Status != X509ChainStatusFlags.OfflineRevocation)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>SHA-256 of the certificate's SubjectPublicKeyInfo, base64 encoded.</summary>
    public static string KeyPin(X509Certificate2 certificate)
    {
        if (certificate == null)
        {
            throw new ArgumentNullException(nameof(certificate));
        }
        using var sha = SHA256.Create();
        return Convert.ToBase64String(sha.ComputeHash(
            SubjectPublicKeyInfo(certificate.RawData)));
    }

    /// <summary>
    /// Accepts the server certificate when it is not an authority, is for server authentication, and
    /// its self-issued root is both pinned and one of the embedded certificates.
    /// Revocation is checked online when possible; when the revocation server is unreachable,
    /// the chain is accepted on the pin alone.
    /// Returns null when accepted, otherwise the reason.
    /// </summary>
    /// <param name="outcome">Set when accepted, to a line saying how the trust was reached.</param>
    public string? Validate(X509Certificate2? certificate, X509Chain? presented,
        SslPolicyErrors errors, out string outcome)
    {
        // Refusals return the reason and also store it in outcome. When the framework already
        // trusts the chain, outcome stays null even though the result is accepted.
        outcome = null!;
        // The authority check runs before the framework's verdict, so even a chain Windows trusts
        // is refused when the server certificate can sign other certificates.
        if (certificate != null && IsAuthority(certificate))
        {
            return outcome = "the server certificate is a certification authority";
        }
        if (errors == SslPolicyErrors.None)
        {
            return null; // the framework trusts it already
        }
        // Only a chain error can be overruled by the pin. A name mismatch or a missing certificate
        // is always refused, with the flags named in the reason.
        if (certificate == null
            || (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) != 0)
        {
            return outcome = "certificate refused by Windows (" + errors + ")";
        }
        if (!HasPins)
        {
            return outcome = "certificate chain refused by Windows and no pinned root in this build";
        }
        if (!HasServerAuthentication(certificate))
        {
            return outcome = "the certificate is not for server authentication";
        }

        using var chain = new X509Chain();
        chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
        // A self-issued root has no issuer to ask about its revocation, so only the certificates
        // below it are checked.
        chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
        // This bounds how long an unreachable revocation server can stall the installer before the
        // chain is accepted on the pin alone.
        chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(10);
        // Without this flag the build reports a root not in the Windows store as a failure. The
        // pin and the embedded certificates decide trust instead.
        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
        chain.ChainPolicy.ApplicationPolicy.Add(new Oid(ServerAuthentication));
        // The embedded anchors let the build reach the pinned root even when the server does not
        // send it.
        chain.ChainPolicy.ExtraStore.AddRange(_anchors);
        if (presented != null)
        {
            foreach (var element in presented.ChainElements)
            {
                chain.ChainPolicy.ExtraStore.Add(element.Certificate);
            }
        }
        chain.Build(certificate);
        var offlineRevocation = false;
        foreach (var status in chain.ChainStatus)
        {
            if (status.Status == X509ChainStatusFlags.NoError)
            {
                continue;
            }
            if (status.Status == X509ChainStatusFlags.UntrustedRoot)
            {
                // UntrustedRoot is expected here because the root is not in the Windows store. It
                // is judged per element instead, where it is allowed only at the last depth.
                continue; // superseded by the per-element check below
            }
            if (status.Status == X509ChainStatusFlags.RevocationStatusUnknown
                || status.Status == X509ChainStatusFlags.OfflineRevocation)
            {
                offlineRevocation = true;
                continue;
            }
            return outcome = "pinned chain refused (" + status.Status + ")";
        }
        // A chain of one element is the leaf alone. The leaf is not an authority, so it cannot be
        // the pinned root.
        if (chain.ChainElements.Count < 2)
        {
            return outcome = "pinned chain refused (no authority)";
        }
        // The presented chain and the extra store are both supplied by the server, so the
        // overall chain status is not the whole answer: the status of every element is judged too.
        var statuses = new X509ChainStatusFlags[chain.ChainElements.Count];
        // An element may report several statuses. They are merged into one flag set per depth,
        // leaf at index 0.
        for (var depth = 0; depth < statuses.Length; depth++)
        {
            foreach (var status in chain.ChainElements[depth].ChainElementStatus)
            {
                statuses[depth] |= status.Status;
            }
        }
        var reason = CheckElements(statuses, out var offline);
        if (reason != null)
        {
            return outcome = reason;
        }
        offlineRevocation |= offline;
        var root = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;
        // The pin covers only the public key, so a reissued root with the same key still matches.
        // The next check also requires the exact embedded bytes.
        if (!IsSelfIssued(root) || !_pins.Contains(KeyPin(root)))
        {
            return outcome = "pinned chain refused (the root is not pinned)";
        }
        if (!IsEmbedded(root))
        {
            return outcome = "pinned chain refused (the root is not one of the embedded certificates)";
        }
        outcome = offlineRevocation
            ? "server certificate accepted by the pinned root; revocation server unreachable "
              + "(accepted without revocation check)"
            : "server certificate accepted by the pinned root";
        return null;
    }

    /// <summary>
    /// Judges every element of a built chain, and returns the reason it is refused, or null
    /// when it may be used. Offline revocation is tolerated on every element, an untrusted
    /// root only on the last one.
    /// </summary>
    /// <param name="elements">The status of each chain element, leaf first.</param>
    /// <param name="offline">True when the revocation of any element could not be checked.</param>
    public static string? CheckElements(IList<X509ChainStatusFlags> elements, out bool offline)
    {
        if (elements == null)
        {
            throw new ArgumentNullException(nameof(elements));
        }
        offline = false;
        for (var depth = 0; depth < elements.Count; depth++)
        {
            // Only the last element may be an untrusted root. For example, UntrustedRoot at depth
            // 1 of a three-element chain is refused.
            var allowed = X509ChainStatusFlags.NoError
                | (depth == elements.Count - 1
                    ? (X509ChainStatusFlags.UntrustedRoot | X509ChainStatusFlags.RevocationStatusUnknown
                        | X509ChainStatusFlags.OfflineRevocation)
                    : (X509ChainStatusFlags.RevocationStatusUnknown | X509ChainStatusFlags.OfflineRevocation));
            // This is computed before the refusal check, but it only reaches offline for elements
            // that pass. A refused chain can therefore leave offline false.
            var elementOffline = (elements[depth] & (X509ChainStatusFlags.RevocationStatusUnknown
                | X509ChainStatusFlags.OfflineRevocation)) != 0;
            // The refusal names the leftover flags. Several flags print as a comma-separated list.
            var bad = elements[depth] & ~allowed;
            if (bad != X509ChainStatusFlags.NoError)
            {
                return "pinned chain refused (" + bad + " on the certificate at depth "
                    + depth.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
            }
            offline |= elementOffline;
        }
        return null;
    }

    /// <summary>Self-issued: subject and issuer are the same name.</summary>
    public static bool IsSelfIssued(X509Certificate2 certificate)
    {
        if (certificate == null)
        {
            throw new ArgumentNullException(nameof(certificate));
        }
        // Raw encoded names are compared. The same name in a different string encoding is not
        // self-issued.
        return BytesEqual(certificate.SubjectName.RawData, certificate.IssuerName.RawData);
    }

    /// <summary>Basic constraints mark it as an authority to sign other certificates.</summary>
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

    /// <summary>
    /// Only the first EKU extension decides. A certificate with no EKU extension is refused.
    /// </summary>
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

    private static X509Certificate2 LoadCertificate(byte[] content)
    {
        return X509CertificateLoader.LoadCertificate(content);
    }

    /// <summary>
    /// The ASN.1 SubjectPublicKeyInfo, cut out of a single certificate DER. Walks the fixed
    /// field order of the TBSCertificate rather than searching for the key bytes.
    /// </summary>
    private static byte[] SubjectPublicKeyInfo(byte[] der)
    {
        var offset = 0;
        // 0x30 is the DER SEQUENCE tag. A certificate and its TBSCertificate both begin with one.
        ReadHeader(der, ref offset, 0x30, out _); // Certificate
        ReadHeader(der, ref offset, 0x30, out _); // TBSCertificate
        // 0xa0 is the context tag of the explicit version field. It is absent in v1 certificates
        // and skipped only when present.
        if (offset < der.Length && der[offset] == 0xa0)
        {
            Skip(der, ref offset); // version
        }
        // The public key is the sixth field after the version, so exactly five fields are skipped
        // before it.
        for (var field = 0; field < 5; field++)
        {
            Skip(der, ref offset); // serial, signature, issuer, validity, subject
        }
        var start = offset;
        Skip(der, ref offset); // subjectPublicKeyInfo
        var result = new byte[offset - start];
        Buffer.BlockCopy(der, start, result, 0, result.Length);
        return result;
    }

    private static void Skip(byte[] der, ref int offset)
    {
        ReadHeader(der, ref offset, -1, out var length);
        offset += length;
        // A length running past the data means a truncated certificate, so the parse stops rather
        // than reading beyond the array.
        if (offset > der.Length)
        {
            throw new CryptographicException("Malformed certificate.");
        }
    }

    /// <summary>Reads one DER header, leaving <paramref name="offset"/> at its content.</summary>
    private static void ReadHeader(byte[] der, ref int offset, int expectedTag, out int length)
    {
        // A header needs at least a tag byte and a length byte.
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
        // Long form, with at most three length bytes.
        var extra = first & 0x7f;
        if (extra == 0 || extra > 3 || offset + extra > der.Length)
        {
            throw new CryptographicException("Malformed certificate.");
        }
        length = 0;
        for (var i = 0; i < extra; i++)
        {
            length = (length << 8) | der[offset++];
        }
    }
}
