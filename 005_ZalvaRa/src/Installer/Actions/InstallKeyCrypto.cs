using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Torrotia.Licences.Contrats;

namespace ZalvaRa.Installer.Actions;

// Recognition of the installation key the administrator types, and of the package it downloads.
// The key is checked by the Torrotia Licences assembly; it picks the file to download and opens
// it when that file was made for this key and this edition.
public static class InstallKeyCrypto
{
	// Verdict de Inspect.
	public const string KeyMatches = "matches";
	public const string KeyInvalid = "invalid";
	public const string KeyWrongProduct = "wrong_product";

	// JWE header: direct content key (dir), AES‑256‑GCM (A256GCM). It is sent in clear and
	// authenticated as the associated data of the encryption, so its text must remain fixed.
	public const string Header = "{\"alg\":\"dir\",\"enc\":\"A256GCM\",\"cty\":\"JWT\",\"typ\":\"zalvara-installkey+jwe\"}";
	// HKDF: each derivation has its own info, for the locator (file name) and for the content key.
	public const string LocatorInfo = "zalvara/install-key/v2/locator";
	public const string ContentInfo = "zalvara/install-key/v2/content";
	// Résultat de Open. "WrongKey" means a well-formed envelope not opening with this key (a wrong
	// key or an altered file).
	public const string OpenSucceeded = "ok";
	public const string OpenInvalid = "invalid";
	public const string OpenWrongKey = "wrong_key";
	// Lengths of the ciphertext fields of the envelope: 96 bits GCM nonce, 128 bits tag.
	private const int IvLength = 12;
	private const int TagLength = 16;
	// The salt separates the derivations by edition: a package does not open under another edition.
	public const string SaltPrefix = "zalvara/install-key/v2|";

	// The Header as the first segment of an envelope.
	public static string EncodedHeader { get; } = Base64UrlEncode(Encoding.ASCII.GetBytes(Header));

	// Classifies a typed key: it matches this product, it is a key of another product, or it is
	// invalid.
	public static string Inspect (string input)
	{
		switch (ProductKey.Check(input, 1))
		{
			case ProductKeyStatus.Matches: return KeyMatches;
			case ProductKeyStatus.WrongKeyOrProduct: return KeyWrongProduct;
			default: return KeyInvalid;
		}
	}

	// The ASCII bytes of the normalised key when it matches, or nothing.
	public static byte[] TryParse (string input)
	{
		if (Inspect(input) != KeyMatches) return null;
		return Encoding.ASCII.GetBytes(ProductKey.Normalize(input));
	}

	// An edition identifier: 1 to 128 letters, digits, dots, underscores and hyphens.
	public static bool IsEdition (string edition)
	{
		if (edition == null || edition.Length == 0 || edition.Length > 128) return false;
		foreach (char c in edition)
		{
			bool ok = c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z' || c >= '0' && c <= '9'
				|| c == '.' || c == '-' || c == '_';
			if (!ok) return false;
		}
		return true;
	}

	// The public salt of an edition, which is the piece of the derivations that separates one
	// edition from another.
	public static byte[] Salt (string edition)
	{
		if (!IsEdition(edition))
			throw new ArgumentException("Invalid edition identifier.", nameof(edition));
		return Encoding.ASCII.GetBytes(SaltPrefix + edition);
	}

	// HKDF of RFC 5869 (SHA‑256): extraction of a pseudo-random key from the keyed material, then
	// expansion. An empty salt means a salt of 32 octets at zero, as the RFC allows.
	public static byte[] Hkdf (byte[] inputKeyMaterial, byte[] salt, byte[] info, int length)
	{
		if (inputKeyMaterial == null || salt == null || info == null)
			throw new ArgumentNullException(inputKeyMaterial == null ? "inputKeyMaterial" : salt == null ? "salt" : "info");
		// RFC 5869 caps the output at 255 blocks of the hash size; with SHA-256 that is 255 * 32 =
		// 8160 bytes, which also keeps the byte counter from wrapping.
		if (length <= 0 || length > 255 * 32)
			throw new ArgumentOutOfRangeException(nameof(length));

		byte[] prk;
		// An empty HMAC key and 32 zero bytes give different results, so the empty salt is mapped
		// to zeros explicitly.
		using (HMACSHA256 extract = new HMACSHA256(salt.Length == 0 ? new byte[32] : salt))
			prk = extract.ComputeHash(inputKeyMaterial);

		byte[] okm = new byte[length];
		byte[] t = Array.Empty<byte>();
		try
		{
			using (HMACSHA256 expand = new HMACSHA256(prk))
			{
				int done = 0;
				// T(1) = HMAC(PRK, info | 0x01), T(n) = HMAC(PRK, T(n-1) | info | n). For a length
				// of 32 one block is enough; for 40 a second block supplies the last 8 bytes.
				for (byte counter = 1; done < length; counter++)
				{
					byte[] block = new byte[t.Length + info.Length + 1];
					Buffer.BlockCopy(t, 0, block, 0, t.Length);
					Buffer.BlockCopy(info, 0, block, t.Length, info.Length);
					block[block.Length - 1] = counter;

					// The previous block is wiped before being replaced, so only the current T
					// stays in memory.
					Array.Clear(t, 0, t.Length);
					t = expand.ComputeHash(block);
					Array.Clear(block, 0, block.Length);

					int n = Math.Min(t.Length, length - done);
					Buffer.BlockCopy(t, 0, okm, done, n);
					done += n;
				}
			}
		}
		finally
		{
			// The PRK and the last block are wiped even when HMAC throws; only the output okm is
			// left to the caller.
			Array.Clear(prk, 0, prk.Length);
			Array.Clear(t, 0, t.Length);
		}
		return okm;
	}

	// File name of one package under one key, for one edition: 32 lowercase hexadecimal
	// characters.
	public static string Locator (byte[] key, string edition)
	{
		// TagLength is reused as the output size: 16 bytes give the 32 hex characters of the file
		// name. Changing that constant changes every locator.
		byte[] raw = Hkdf(key, Salt(edition), Encoding.ASCII.GetBytes(LocatorInfo), TagLength);
		StringBuilder sb = new StringBuilder(32);
		// Invariant lowercase "x2" keeps the name identical on any machine culture, and identical
		// to what the server stores.
		foreach (byte b in raw) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
		return sb.ToString();
	}

	// An envelope is five segments: the encoded Header, then an empty encrypted key.
	public static bool IsEnvelope (string[] segments)
	{
		// The header is compared as encoded text, not decoded, so a header with other spacing or
		// key order is rejected even if it means the same.
		return segments != null && segments.Length == 5
			&& segments[0] == EncodedHeader && segments[1].Length == 0;
	}

	// Opens a downloaded file with the key and the edition: the salt joins to the HKDF, the GCM
	// tag authenticates the Header (AAD) at the same time as the content. Classification before
	// cryptography: an ASCII file, five segments and the expected nonce and tag lengths.
	public static string Open (byte[] content, byte[] key, string edition, out byte[] package)
	{
		return Open(content, key, edition, NativeGcmDecrypt, out package);
	}

	// The same one, with the decryption supplied by the caller.
	public static string Open (byte[] content, byte[] key, string edition, Func<byte[], byte[], byte[], byte[], byte[], byte[]> decrypt, out byte[] package)
	{
		if (content == null || key == null || decrypt == null)
			throw new ArgumentNullException(content == null ? "content" : key == null ? "key" : "decrypt");
		package = null;

		// A UTF-8 byte order mark is skipped, since an editor may add one; any other non-ASCII
		// byte makes the file invalid before any decoding.
		int offset = content.Length >= 3 && content[0] == 0xEF && content[1] == 0xBB && content[2] == 0xBF ? 3 : 0;
		for (int i = offset; i < content.Length; i++)
			if (content[i] > 0x7F) return OpenInvalid;

		// Trim removes a trailing newline or spaces; a file with dots inside a segment yields more
		// than five parts and fails IsEnvelope.
		string[] segments = Encoding.ASCII.GetString(content, offset, content.Length - offset).Trim().Split('.');
		if (!IsEnvelope(segments)) return OpenInvalid;

		byte[] iv = Base64UrlDecode(segments[2]);
		byte[] ciphertext = Base64UrlDecode(segments[3]);
		byte[] tag = Base64UrlDecode(segments[4]);
		if (iv == null || ciphertext == null || tag == null)
			return OpenInvalid;
		// An empty ciphertext is refused here, so decrypt is never called on nothing.
		if (iv.Length != IvLength || tag.Length != TagLength || ciphertext.Length == 0)
			return OpenInvalid;

		// The content key uses the same key and salt as the locator but a different info, so the
		// file name reveals nothing about the decryption key.
		byte[] contentKey = Hkdf(key, Salt(edition), Encoding.ASCII.GetBytes(ContentInfo), 32);
		try
		{
			package = decrypt(contentKey, iv, ciphertext, tag, Encoding.ASCII.GetBytes(segments[0]));
			// A null from decrypt is the only path to OpenWrongKey; every other failure of decrypt
			// is an exception that reaches the caller.
			return package == null ? OpenWrongKey : OpenSucceeded;
		}
		finally
		{
			// The content key is wiped whether decryption succeeds, fails or throws.
			Array.Clear(contentKey, 0, contentKey.Length);
		}
	}

	// AES‑GCM through CNG (bcrypt.dll), with an authenticated cipher mode info; bcrypt.dll is
	// loaded from System32 only. Returns null when the tag does not match.
	public static byte[] NativeGcmDecrypt (byte[] key, byte[] iv, byte[] ciphertext, byte[] tag, byte[] associatedData)
	{
		if (key == null || iv == null || ciphertext == null || tag == null || associatedData == null)
			throw new ArgumentNullException(nameof(key));

		IntPtr algorithm = IntPtr.Zero;
		IntPtr cngKey = IntPtr.Zero;
		// The IV, tag and associated data are pinned because the structure passes their raw
		// addresses to native code; they are freed in finally.
		GCHandle ivPin = GCHandle.Alloc(iv, GCHandleType.Pinned);
		GCHandle tagPin = GCHandle.Alloc(tag, GCHandleType.Pinned);
		GCHandle aadPin = GCHandle.Alloc(associatedData, GCHandleType.Pinned);
		byte[] plaintext = new byte[ciphertext.Length];
		try
		{
			Check(NativeMethods.BCryptOpenAlgorithmProvider(out algorithm, "AES", null, 0));
			// CNG expects the property value as a null-terminated UTF-16 string, which is why "\0"
			// is part of the text.
			byte[] gcm = Encoding.Unicode.GetBytes("ChainingModeGCM\0");
			Check(NativeMethods.BCryptSetProperty(algorithm, "ChainingMode", gcm, gcm.Length, 0));
			Check(NativeMethods.BCryptGenerateSymmetricKey(algorithm, out cngKey, IntPtr.Zero, 0, key, key.Length, 0));

			NativeMethods.AuthenticatedCipherModeInfo info = new NativeMethods.AuthenticatedCipherModeInfo
			{
				Size = Marshal.SizeOf<NativeMethods.AuthenticatedCipherModeInfo>(),
				InfoVersion = 1,
				Nonce = ivPin.AddrOfPinnedObject(),
				NonceLength = iv.Length,
				AuthData = aadPin.AddrOfPinnedObject(),
				AuthDataLength = associatedData.Length,
				Tag = tagPin.AddrOfPinnedObject(),
				TagLength = tag.Length
			};
			// GCM has no padding, so the plaintext is exactly as long as the ciphertext.
			int status = NativeMethods.BCryptDecrypt(cngKey, ciphertext, ciphertext.Length, ref info, null, 0, plaintext, plaintext.Length, out int written, 0);
			// A tag mismatch is the expected result of a wrong key or an altered file, so it
			// returns null instead of throwing; other statuses go to Check.
			if (status == NativeMethods.StatusAuthTagMismatch)
			{
				// So that a failed attempt does not keep decrypted material in memory.
				Array.Clear(plaintext, 0, plaintext.Length);
				return null;
			}
			Check(status);
			if (written != plaintext.Length)
				throw new CryptographicException("Unexpected length of the decrypted content.");
			return plaintext;
		}
		finally
		{
			// The key handle is destroyed before the provider it came from is closed.
			if (cngKey != IntPtr.Zero) NativeMethods.BCryptDestroyKey(cngKey);
			if (algorithm != IntPtr.Zero) NativeMethods.BCryptCloseAlgorithmProvider(algorithm, 0);
			ivPin.Free();
			tagPin.Free();
			aadPin.Free();
		}
	}

	// Base64 URL safe of the segments of the envelope (RFC 7515): '-' and '_' instead of '+' and
	// '/', without padding.
	public static string Base64UrlEncode (byte[] value)
	{
		return Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
	}

	// Validated decoding: characters of the Base64url alphabet and a length legal for the format;
	// null otherwise.
	public static byte[] Base64UrlDecode (string value)
	{
		// A length of 4n+1 cannot come from any byte string in base64, so it is refused before
		// conversion.
		if (value == null || value.Length % 4 == 1) return null;
		foreach (char c in value)
			if (!(c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z' || c >= '0' && c <= '9' || c == '-' || c == '_')) return null;

		string canonical = value.Replace('-', '+').Replace('_', '/');
		// Padding is restored up to a multiple of 4: for example, 22 characters get "==" to reach
		// 24.
		canonical = canonical.PadRight(canonical.Length + (4 - canonical.Length % 4) % 4, '=');
		try
		{
			return Convert.FromBase64String(canonical);
		}
		catch (FormatException)
		{
			return null;
		}
	}

	private static void Check (int status)
	{
		if (status != 0)
			throw new CryptographicException("CNG error 0x" + status.ToString("X8", CultureInfo.InvariantCulture) + ".");
	}

	// Minimal bcrypt.dll interop: an AES-GCM key and an authenticated decryption.
	private static class NativeMethods
	{
		/// <summary>
		/// STATUS_AUTH_TAG_MISMATCH, the NTSTATUS that BCryptDecrypt returns when the GCM tag does
		/// not verify.
		/// </summary>
		public const int StatusAuthTagMismatch = unchecked((int)0xC000A002);

		[DllImport("bcrypt.dll", CharSet = CharSet.Unicode)]
		[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		public static extern int BCryptOpenAlgorithmProvider (out IntPtr algorithm, string algorithmId, string implementation, int flags);

		[DllImport("bcrypt.dll", CharSet = CharSet.Unicode)]
		[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		public static extern int BCryptSetProperty (IntPtr handle, string property, byte[] input, int inputLength, int flags);

		[DllImport("bcrypt.dll")]
		[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		public static extern int BCryptGenerateSymmetricKey (IntPtr algorithm, out IntPtr key, IntPtr keyObject, int keyObjectLength, byte[] secret, int secretLength, int flags);

		[DllImport("bcrypt.dll")]
		[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		public static extern int BCryptDecrypt (IntPtr key, byte[] input, int inputLength, ref AuthenticatedCipherModeInfo paddingInfo, byte[] iv, int ivLength, byte[] output, int outputLength, out int written, int flags);

		[DllImport("bcrypt.dll")]
		[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		public static extern int BCryptDestroyKey (IntPtr key);

		[DllImport("bcrypt.dll")]
		[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		public static extern int BCryptCloseAlgorithmProvider (IntPtr algorithm, int flags);

		// Authenticated mode options (BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO).
		[StructLayout(LayoutKind.Sequential)]
		public struct AuthenticatedCipherModeInfo
		{
			public int Size;
			public int InfoVersion;
			public IntPtr Nonce;
			public int NonceLength;
			public IntPtr AuthData;
			public int AuthDataLength;
			public IntPtr Tag;
			public int TagLength;
			public IntPtr MacContext;
			public int MacContextLength;
			public int AadLength;
			public long DataLength;
			public int Flags;
		}
	}
}
