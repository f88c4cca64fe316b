/*
 * Declares the Win32 calls and structs used to check Authenticode signatures and read their RFC
 * 3161 timestamps. WinVerifyTrust verifies a file described by WintrustData and WintrustFileInfo.
 * CryptQueryObject opens the file's signed message and certificate store. CryptMsgGetParam reads
 * message parameters, the certificate calls search or walk that store, and
 * CryptVerifyTimeStampSignature checks a timestamp token and returns its TimestampContext. Each
 * output has its own release call: CryptMsgClose, CertFreeCertificateContext, CertCloseStore and
 * CryptMemFree.
 */
using System.Runtime.InteropServices;

namespace ZalvaRa.Platform.Windows.Native;

/// <summary>Authenticode verification (wintrust) and the signed-message and certificate functions (crypt32) it needs.</summary>
internal static unsafe partial class WinTrust
{
    /// <summary>WINTRUST_ACTION_GENERIC_VERIFY_V2.</summary>
    public static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>WINTRUST_FILE_INFO.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WintrustFileInfo
    {
        /// <summary>
        /// Must equal the struct's byte size.
        /// </summary>
        public uint StructSize;
        public char* FilePath;
        public nint File;
        /// <summary>
        /// When null, the subject type is determined from the file itself.
        /// </summary>
        public Guid* KnownSubject;
    }

    /// <summary>WINTRUST_DATA.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WintrustData
    {
        public uint StructSize;
        public nint PolicyCallbackData;
        public nint SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        /// <summary>
        /// Tells the native side which union member File points to; only the file variant is
        /// declared here.
        /// </summary>
        public uint UnionChoice;
        public WintrustFileInfo* File;
        /// <summary>
        /// A verify action can leave state in StateData, and a second call with the close action
        /// must release it.
        /// </summary>
        public uint StateAction;
        public nint StateData;
        public char* UrlReference;
        public uint ProviderFlags;
        public uint UiContext;
        public nint SignatureSettings;
    }

    /// <summary>CRYPT_INTEGER_BLOB and its aliases.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CryptBlob
    {
        /// <summary>
        /// Length counts the bytes at Data.
        /// </summary>
        public uint Length;
        public byte* Data;
    }

    /// <summary>CRYPT_ATTRIBUTE.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CryptAttribute
    {
        /// <summary>
        /// A null-terminated ANSI OID string, hence bytes, not chars.
        /// </summary>
        public byte* ObjectId;
        public uint ValueCount;
        public CryptBlob* Values;
    }

    /// <summary>CRYPT_ATTRIBUTES.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CryptAttributes
    {
        public uint Count;
        public CryptAttribute* Attributes;
    }

    /// <summary>FILETIME.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FileTime
    {
        public uint Low;
        public uint High;

        /// <summary>
        /// Joins the two 32-bit halves into one 64-bit count of 100-ns intervals since 1601, the
        /// form DateTime.FromFileTimeUtc takes. For example, High 1 and Low 0 give 4294967296.
        /// </summary>
        public readonly long Ticks => (long)(((ulong)High << 32) | Low);
    }

    /// <summary>CRYPT_ALGORITHM_IDENTIFIER.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CryptAlgorithmIdentifier
    {
        public byte* ObjectId;
        public CryptBlob Parameters;
    }

    /// <summary>CRYPT_TIMESTAMP_INFO, up to the time, the only member read.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct TimestampInfo
    {
        /// <summary>
        /// Only a pointer to this struct is read, so trailing native members can be left out. The
        /// members before Time must keep their native order and sizes so that Time lands at the
        /// right offset.
        /// </summary>
        public uint Version;
        public byte* PolicyId;
        public CryptAlgorithmIdentifier HashAlgorithm;
        public CryptBlob HashedMessage;
        public CryptBlob SerialNumber;
        public FileTime Time;
    }

    /// <summary>CRYPT_TIMESTAMP_CONTEXT.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct TimestampContext
    {
        public uint EncodedLength;
        public byte* Encoded;
        public TimestampInfo* TimeStamp;
    }

    /// <summary>
    /// Returns 0 when the file is trusted, otherwise an error code, so there is no last error to
    /// read.
    /// </summary>
    [LibraryImport(NativeLibraries.WinTrust)]
    public static partial int WinVerifyTrust(nint window, Guid* action, WintrustData* data);

    /// <summary>
    /// Output pointers that are not wanted may be null; a returned store and message must be closed
    /// with CertCloseStore and CryptMsgClose.
    /// </summary>
    [LibraryImport(NativeLibraries.Crypt32, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool CryptQueryObject(
        uint objectType, void* value, uint expectedContentTypeFlags, uint expectedFormatTypeFlags, uint flags,
        uint* encodingType, uint* contentType, uint* formatType, nint* store, nint* message, void** context);

    /// <summary>
    /// A call with null data reports the needed length in length; a second call with a buffer of
    /// that size fills it.
    /// </summary>
    [LibraryImport(NativeLibraries.Crypt32, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool CryptMsgGetParam(nint message, uint parameterType, uint index, byte* data, uint* length);

    [LibraryImport(NativeLibraries.Crypt32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool CryptMsgClose(nint message);

    /// <summary>
    /// Passing the previous result continues a search and also frees that previous context.
    /// </summary>
    [LibraryImport(NativeLibraries.Crypt32, SetLastError = true)]
    public static partial nint CertFindCertificateInStore(
        nint store, uint encodingType, uint findFlags, uint findType, void* findParameter, nint previousContext);

    /// <summary>
    /// Like the find call, a non-null previous context is freed as the walk moves on.
    /// </summary>
    [LibraryImport(NativeLibraries.Crypt32)]
    public static partial nint CertEnumCertificatesInStore(nint store, nint previousContext);

    [LibraryImport(NativeLibraries.Crypt32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool CertFreeCertificateContext(nint context);

    [LibraryImport(NativeLibraries.Crypt32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool CertCloseStore(nint store, uint flags);

    /// <summary>Verifies an RFC 3161 token against the data it stamps and returns its context, signer and certificates.</summary>
    [LibraryImport(NativeLibraries.Crypt32, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool CryptVerifyTimeStampSignature(
        byte* timestampContent, uint timestampContentLength, byte* data, uint dataLength, nint additionalStore,
        TimestampContext** context, nint* signer, nint* store);

    /// <summary>
    /// Frees the TimestampContext from CryptVerifyTimeStampSignature; the signer and store have
    /// their own release calls.
    /// </summary>
    [LibraryImport(NativeLibraries.Crypt32)]
    public static partial void CryptMemFree(void* memory);
}
