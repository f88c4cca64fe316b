/*
 * Decides in two stages whether a package's Authenticode signature is accepted. First,
 * WinVerifyTrust checks the file. Its HRESULT either ends the check with a fixed result or, for
 * success and chain-related codes, lets it continue. Next, the embedded PKCS#7 signature is read
 * with CryptQueryObject to extract the signer, the message certificates and any timestamp.
 * PinnedChainValidator then validates the signer against CodeSigningTrust. Native handles are
 * opened and released inside each helper, while the managed certificates they produce are held by
 * a SignatureContent that Verify disposes.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32.SafeHandles;
using ZalvaRa.Platform.Windows.Native;

namespace ZalvaRa.Platform.Windows.Updates;

/// <summary>
/// Integrity first, chain second; the chain is checked against the pinned trust at the time of a
/// trusted timestamp, or at the current time when there is none.
/// </summary>
public sealed class WindowsAuthenticodeVerifier : IAuthenticodeVerifier
{
    /// <summary>
    /// HRESULTs from WinVerifyTrust that Verify treats specially; any other nonzero value is
    /// refused as Distrusted.
    /// </summary>
    private const int TrustBadDigest = unchecked((int)0x80096010);
    private const int SubjectFormUnknown = unchecked((int)0x800B0003);
    private const int NoSignature = unchecked((int)0x800B0100);
    private const int UntrustedRoot = unchecked((int)0x800B0109);
    private const int CertificateChaining = unchecked((int)0x800B010A);
    private const int CertificateRevoked = unchecked((int)0x800B010C);
    private const int RevocationFailure = unchecked((int)0x800B010E);

    /// <summary>
    /// Settings for the WinTrust structures built in VerifyIntegrity.
    /// </summary>
    private const uint UiNone = 2;
    private const uint RevokeWholeChain = 1;
    private const uint ChoiceFile = 1;
    private const uint StateActionVerify = 1;
    private const uint StateActionClose = 2;
    private const uint RevocationCheckChainExcludeRoot = 0x80;
    private const uint DisableMd2Md4 = 0x2000;

    /// <summary>
    /// Arguments for CryptQueryObject, CertFindCertificateInStore and CryptMsgGetParam used while
    /// reading the signature.
    /// </summary>
    private const uint QueryObjectFile = 1;
    private const uint ContentFlagPkcs7SignedEmbed = 1024;
    private const uint FormatFlagBinary = 2;
    private const uint EncodingX509AndPkcs7 = 0x10001;
    private const uint CertFindSubjectCert = 0xB0000;
    private const uint ParamSignerCertInfo = 7;
    private const uint ParamSignerUnauthAttributes = 10;
    private const uint ParamEncryptedDigest = 27;
    private const string TimestampTokenOid = "1.3.6.1.4.1.311.3.3.1";

    private readonly CodeSigningTrust _trust;
    /// <summary>
    /// When true, NoSignature and SubjectFormUnknown yield a result with AuthenticodeFailure.None
    /// instead of a NotSigned refusal.
    /// </summary>
    private readonly bool _allowUnsigned;
    /// <summary>
    /// Supplies the validation time whenever no trusted timestamp exists.
    /// </summary>
    private readonly TimeProvider _time;

    public WindowsAuthenticodeVerifier(CodeSigningTrust trust, bool allowUnsigned, TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(trust);
        ArgumentNullException.ThrowIfNull(time);
        _trust = trust;
        _allowUnsigned = allowUnsigned;
        _time = time;
    }

    public AuthenticodeResult Verify(string path, SafeFileHandle file)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentNullException.ThrowIfNull(file);
        var integrity = VerifyIntegrity(path, file);
        // Tampering, revocation and unlisted codes end the check here. Success, UntrustedRoot,
        // CertificateChaining and RevocationFailure fall through, because the chain is judged
        // afterwards by PinnedChainValidator.
        switch (integrity)
        {
            case NoSignature:
            case SubjectFormUnknown:
                return _allowUnsigned
                    ? new AuthenticodeResult(AuthenticodeFailure.None, null, null, false, true,
                        "Unsigned package accepted by a development build.")
                    : AuthenticodeResult.Refused(AuthenticodeFailure.NotSigned, "The package is not signed.");
            case TrustBadDigest:
                return AuthenticodeResult.Refused(AuthenticodeFailure.InvalidSignature, "The package was changed after signing.");
            case CertificateRevoked:
                return AuthenticodeResult.Refused(AuthenticodeFailure.Revoked, "The signing certificate is revoked.");
            case 0:
            case UntrustedRoot:
            case CertificateChaining:
            case RevocationFailure:
                break;
            default:
                return AuthenticodeResult.Refused(AuthenticodeFailure.Distrusted, $"WinVerifyTrust refused the signature (0x{integrity:X8}).");
        }
        // Disposing content releases the signer, the timestamp signer and every collected
        // certificate on each return below.
        using var content = ReadSignature(path);
        if (content is null)
            return AuthenticodeResult.Refused(AuthenticodeFailure.InvalidSignature, "The embedded signature cannot be read.");
        // A timestamp counts only if IsTrustedTimestampAuthority accepts its signer at the
        // timestamp's own time; otherwise signingTime stays null.
        var signingTime = content.TimestampTime is { } timestampTime && content.TimestampSigner is not null
            && PinnedChainValidator.IsTrustedTimestampAuthority(
                content.TimestampSigner, content.TimestampCertificates, _trust, timestampTime)
                ? timestampTime
                : (DateTimeOffset?)null;
        // With a trusted timestamp the chain is validated as of that moment; without one it is
        // validated at the current time from _time.
        var chain = PinnedChainValidator.Validate(
            content.Signer, content.Certificates, _trust,
            signingTime ?? _time.GetUtcNow(), X509RevocationMode.Online);
        // RevocationUnknown is also set when WinVerifyTrust reported RevocationFailure, even if
        // the chain check saw no revocation problem.
        return chain with
        {
            SigningTime = signingTime,
            RevocationUnknown = chain.RevocationUnknown || integrity == RevocationFailure,
        };
    }

    /// <summary>
    /// Runs WinVerifyTrust with GenericVerifyV2 on the path and open handle and returns its HRESULT
    /// unchanged.
    /// </summary>
    private static unsafe int VerifyIntegrity(string path, SafeFileHandle file)
    {
        var referenced = false;
        // The add-ref keeps the handle from being closed while native code uses its raw value; it
        // is released in finally only if it was taken.
        file.DangerousAddRef(ref referenced);
        try
        {
            // Pins the path string so the pointer stored in the structure stays valid across both
            // WinVerifyTrust calls.
            fixed (char* pathPointer = path)
            {
                var fileInfo = new WinTrust.WintrustFileInfo
                {
                    StructSize = (uint)sizeof(WinTrust.WintrustFileInfo),
                    FilePath = pathPointer,
                    File = file.DangerousGetHandle(),
                };
                var data = new WinTrust.WintrustData
                {
                    StructSize = (uint)sizeof(WinTrust.WintrustData),
                    UiChoice = UiNone,
                    RevocationChecks = RevokeWholeChain,
                    UnionChoice = ChoiceFile,
                    File = &fileInfo,
                    StateAction = StateActionVerify,
                    ProviderFlags = RevocationCheckChainExcludeRoot | DisableMd2Md4,
                };
                var actionId = WinTrust.GenericVerifyV2;
                // The verify call keeps state, so a second call with StateActionClose releases it
                // before the saved result is returned.
                var result = WinTrust.WinVerifyTrust(-1, &actionId, &data);
                data.StateAction = StateActionClose;
                WinTrust.WinVerifyTrust(-1, &actionId, &data);
                return result;
            }
        }
        finally
        {
            if (referenced)
                file.DangerousRelease();
        }
    }

    /// <summary>
    /// Returns null when no embedded PKCS#7 signature can be read, when the signer info is missing
    /// or too large, or when no certificate in the message store matches it.
    /// </summary>
    private static unsafe SignatureContent? ReadSignature(string path)
    {
        nint store = 0;
        nint message = 0;
        try
        {
            fixed (char* pathPointer = path)
            {
                if (!WinTrust.CryptQueryObject(
                        QueryObjectFile, pathPointer,
                        ContentFlagPkcs7SignedEmbed,
                        FormatFlagBinary, 0,
                        null, null, null, &store, &message, null))
                {
                    return null;
                }
            }
            // The encoded signer info is the search key for the signer's certificate in the
            // message store.
            var signers = GetParameter(message, ParamSignerCertInfo);
            if (signers is null)
                return null;
            X509Certificate2 signer;
            fixed (byte* infoPointer = signers)
            {
                var certificate = WinTrust.CertFindCertificateInStore(
                    store, EncodingX509AndPkcs7, 0, CertFindSubjectCert, infoPointer, 0);
                if (certificate == 0)
                    return null;
                try
                {
                    // A managed certificate is built from the native context, and the context is
                    // freed in finally either way.
                    signer = new X509Certificate2(certificate);
                }
                finally
                {
                    WinTrust.CertFreeCertificateContext(certificate);
                }
            }
            // Every certificate in the message store is collected for chain building, and then the
            // timestamp is looked up.
            var content = new SignatureContent(signer, ReadStore(store));
            ReadTimestamp(message, content);
            return content;
        }
        finally
        {
            // Message and store are closed on every path, after all reads from them.
            if (message != 0)
                WinTrust.CryptMsgClose(message);
            if (store != 0)
                WinTrust.CertCloseStore(store, 0);
        }
    }

    /// <summary>RFC 3161 countersignature.</summary>
    private static unsafe void ReadTimestamp(nint message, SignatureContent content)
    {
        // Both the unauthenticated attributes and the encrypted digest are required; if either is
        // missing, the timestamp fields of content stay empty.
        var attributes = GetParameter(message, ParamSignerUnauthAttributes);
        var encryptedDigest = GetParameter(message, ParamEncryptedDigest);
        if (attributes is null || encryptedDigest is null)
            return;
        fixed (byte* attributesPointer = attributes)
        fixed (byte* digestPointer = encryptedDigest)
        {
            var attributeList = (WinTrust.CryptAttributes*)attributesPointer;
            // Only the first attribute with TimestampTokenOid and at least one value is used; the
            // break below ends the search even if that token fails verification.
            for (uint index = 0; index < attributeList->Count; index++)
            {
                // The address of element index is computed in 64-bit arithmetic from the array
                // start and the attribute size.
                var attribute = (WinTrust.CryptAttribute*)((nint)attributeList->Attributes
                    + (nint)((long)index * sizeof(WinTrust.CryptAttribute)));
                if (attribute->ValueCount == 0 || Marshal.PtrToStringAnsi((nint)attribute->ObjectId) != TimestampTokenOid)
                    continue;
                WinTrust.TimestampContext* context = null;
                nint signer = 0;
                nint certificates = 0;
                try
                {
                    // The token's first value is verified against this signature's encrypted
                    // digest. The time, signer and certificates are recorded only if the call
                    // succeeds and returns both a context and a signer.
                    if (WinTrust.CryptVerifyTimeStampSignature(
                            attribute->Values->Data, attribute->Values->Length,
                            digestPointer, (uint)encryptedDigest.Length, 0,
                            &context, &signer, &certificates)
                        && context != null && signer != 0)
                    {
                        // The token time is a FILETIME, converted to a UTC DateTimeOffset.
                        content.TimestampTime = DateTimeOffset.FromFileTime(context->TimeStamp->Time.Ticks).ToUniversalTime();
                        content.TimestampSigner = new X509Certificate2(signer);
                        content.TimestampCertificates.AddRange(ReadStore(certificates));
                    }
                }
                finally
                {
                    // Native outputs are freed whether verification succeeded or not.
                    if (context != null)
                        WinTrust.CryptMemFree(context);
                    if (signer != 0)
                        WinTrust.CertFreeCertificateContext(signer);
                    if (certificates != 0)
                        WinTrust.CertCloseStore(certificates, 0);
                }
                break;
            }
        }
    }

    private static List<X509Certificate2> ReadStore(nint store)
    {
        var result = new List<X509Certificate2>();
        nint previous = 0;
        // Each call passes the previous context back to get the next one; a zero store yields an
        // empty list.
        while (store != 0 && (previous = WinTrust.CertEnumCertificatesInStore(store, previous)) != 0)
            result.Add(new X509Certificate2(previous));
        return result;
    }

    private static unsafe byte[]? GetParameter(nint message, uint parameter)
    {
        uint length = 0;
        // The first call only asks for the size. A failure, a zero length or a length above 1 MiB
        // (1024 * 1024 bytes) returns null, so an oversized parameter is treated as missing.
        if (!WinTrust.CryptMsgGetParam(message, parameter, 0, null, &length) || length == 0 || length > 1024 * 1024)
            return null;
        var buffer = new byte[length];
        fixed (byte* bufferPointer = buffer)
        {
            if (!WinTrust.CryptMsgGetParam(message, parameter, 0, bufferPointer, &length))
                return null;
            return buffer;
        }
    }

    /// <summary>
    /// Owns every certificate produced by ReadSignature and ReadTimestamp, so that one Dispose
    /// releases them all.
    /// </summary>
    private sealed class SignatureContent : IDisposable
    {
        public SignatureContent(X509Certificate2 signer, List<X509Certificate2> certificates)
        {
            Signer = signer;
            Certificates = certificates;
            TimestampCertificates = [];
        }

        public X509Certificate2 Signer { get; }
        public List<X509Certificate2> Certificates { get; }
        public DateTimeOffset? TimestampTime { get; set; }
        public X509Certificate2? TimestampSigner { get; set; }
        public List<X509Certificate2> TimestampCertificates { get; }

        public void Dispose()
        {
            Signer.Dispose();
            TimestampSigner?.Dispose();
            foreach (var certificate in Certificates.Concat(TimestampCertificates))
                certificate.Dispose();
        }
    }
}
