using System.Security.Cryptography;
using System.Text;

namespace ZalvaRa.Core.InstallKeys {
    /// <summary>
    /// Proof of installation that the installer attaches to its report. Both
    /// sides derive the same 256-bit key from the edition and the installation
    /// key (<see cref="InstallKeyDerivation"/>); a proof key is the HMAC of a
    /// fixed label with it, and the proof is the HMAC of the message with the
    /// proof key. The installation key never leaves the local workstation.
    /// </summary>
    public static class InstallKeyProof {
        /// <summary>Fixed prefix of the proof scalar, domain separation.</summary>
        public const string ProofKeyLabel = "zalvara/proof-key/v1";

        /// <summary>Outcomes of the client perspective, normalized ASCII strings.</summary>
        public const string ResultOk = "ok";
        /// <summary>
        /// The outcome values are compared as exact strings in the report message, so "echec" must
        /// stay byte-identical on both sides.
        /// </summary>
        public const string ResultFailed = "echec";

        /// <summary>
        /// Scope prefix of the device binding. The binding uses the machine
        /// identifier (the GUID of the machine), compared case-insensitively.
        /// </summary>
        public const string DeviceHashLabel = "zalvara/device/v1";

        /// <summary>
        /// Device binding: SHA-256 of "zalvara/device/v1|&lt;edition&gt;|&lt;machine_id&gt;"
        /// where the machine identifier is the GUID of the machine reported in
        /// the report, normalized to lowercase.
        /// </summary>
        public static string DeviceHash(string locator, string machineId) {
            // Only machineId is checked for null. Lowercasing it makes "ABC…" and "abc…" GUID
            // spellings produce the same hash.
            ArgumentNullException.ThrowIfNull(machineId);
            byte[] bytes = Encoding.UTF8.GetBytes(
                DeviceHashLabel + '|' + locator + '|' + machineId.ToLowerInvariant());
            // The result is always 64 lowercase hex characters (32 bytes of SHA-256).
            return Convert.ToHexStringLower(SHA256.HashData(bytes));
        }

        /// <summary>
        /// Client report message: "report|&lt;edition&gt;|&lt;result&gt;|&lt;challenge&gt;|&lt;device_hash&gt;".
        /// </summary>
        public static string ReportMessage(string locator, string result,
            string challenge, string deviceHash)
            => $"report|{locator}|{result}|{challenge}|{deviceHash}";

        /// <summary>
        /// Each message kind starts with its own prefix ("report", "status", "welcome"), so a proof
        /// for one kind never matches another kind for the same locator and challenge.
        /// </summary>
        public static string StatusMessage(string locator, string challenge)
            => $"status|{locator}|{challenge}";

        public static string WelcomeMessage(string locator, string challenge)
            => $"welcome|{locator}|{challenge}";

        /// <summary>
        /// Computes the lowercase hex proof of a message with the scalar
        /// derived from the installation key.
        /// </summary>
        public static string Compute(InstallKey key, string edition, string message) {
            ArgumentNullException.ThrowIfNull(message);
            // There are two HMAC levels: proofKey = HMAC(derived, label), then proof =
            // HMAC(proofKey, message). The derived key itself never signs a message directly.
            byte[] derived = InstallKeyDerivation.DeriveContentKey(key, edition);
            byte[] proofKey = HMACSHA256.HashData(derived, Encoding.UTF8.GetBytes(ProofKeyLabel));
            try {
                return Convert.ToHexStringLower(
                    HMACSHA256.HashData(proofKey, Encoding.UTF8.GetBytes(message)));
            }
            finally {
                // Both intermediate keys are zeroed even when hashing the message throws.
                CryptographicOperations.ZeroMemory(derived);
                CryptographicOperations.ZeroMemory(proofKey);
            }
        }
    }
}
