/*
 * Loads the deployment private keys and the policy trust keys that are shipped as manifest
 * resources of an assembly, by default the one holding this class. Deployment keys are read as
 * PEM, or as base64 of that PEM, and every buffer that held key text is wiped before returning.
 * Loading policy keys first loads the deployment keys only to collect their ids, disposes them,
 * then reads the policy list and drops any entry whose id matches. A missing, empty or oversized
 * resource yields an empty list rather than an error.
 */
using System.Buffers;
using System.Buffers.Text;
using System.Reflection;
using System.Security.Cryptography;
using ZalvaRa.Core.Deployment;
using ZalvaRa.Core.Policy;

namespace ZalvaRa.Service.Setup;

public static class EmbeddedKeys
{
    public const string DeploymentKeysResource = "ZalvaRa.DeploymentKeys.pem";
    public const string PolicyKeysResource = "ZalvaRa.PolicyKeys.txt";

    public static IReadOnlyList<DeploymentPrivateKey> LoadDeploymentKeys(Assembly? assembly = null)
    {
        using var stream = (assembly ?? typeof(EmbeddedKeys).Assembly)
            .GetManifestResourceStream(DeploymentKeysResource);
        // Resources over 64 KiB (65536 bytes) are treated like missing ones, so an empty result
        // can mean absent, empty or too large.
        if (stream is null || stream.Length == 0 || stream.Length > 64 * 1024)
        {
            return Array.Empty<DeploymentPrivateKey>();
        }

        var bytes = new byte[stream.Length];
        try
        {
            stream.ReadExactly(bytes);
            return ParseDeploymentKeys(bytes);
        }
        finally
        {
            // Runs whether parsing succeeded or threw, so the raw key bytes never outlive this
            // call.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    public static IReadOnlyList<DeploymentPrivateKey> ParseDeploymentKeys(ReadOnlySpan<byte> content)
    {
        var decoded = Array.Empty<byte>();
        var chars = Array.Empty<char>();
        try
        {
            // Trims only the ends; space, tab, CR and LF are the characters removed.
            var pem = content.Trim(Whitespace);
            // A base64 rendering of the PEM is tolerated as well.
            if (!pem.StartsWith("-----BEGIN"u8))
            {
                // Upper bound, not exact size: 100 base64 bytes allow 75 decoded bytes, and only
                // the written count is used below.
                decoded = new byte[Base64.GetMaxDecodedFromUtf8Length(pem.Length)];
                if (Base64.DecodeFromUtf8(pem, decoded, out _, out var written) != OperationStatus.Done)
                {
                    throw new CryptographicException(
                        "The embedded deployment keys are neither PEM nor base64.");
                }

                pem = decoded.AsSpan(0, written);
            }

            // ASCII gives one char per byte, so the char buffer matches the byte length exactly.
            chars = new char[pem.Length];
            System.Text.Encoding.ASCII.GetChars(pem, chars);
            var keys = DeploymentPrivateKey.FromPem(chars);
            // Unlike a missing resource, content that parses to no key is an error.
            if (keys.Count <= 0)
            {
                throw new CryptographicException(
                    "The embedded deployment keys hold no P-256 private key.");
            }

            return keys;
        }
        finally
        {
            // When no decoding or conversion happened these are the shared empty arrays, and
            // clearing them does nothing.
            CryptographicOperations.ZeroMemory(decoded);
            Array.Clear(chars);
        }
    }

    private static ReadOnlySpan<byte> Whitespace => " \t\r\n"u8;

    /// <summary>
    /// The policy-signing keys from the policy resource, without any key that is also
    /// an embedded deployment key.
    /// </summary>
    public static IReadOnlyList<PolicyTrustKey> LoadPolicyKeys(Assembly? assembly = null)
        => LoadPolicyKeys(out _, assembly);

    /// <summary>
    /// As <see cref="LoadPolicyKeys(Assembly)"/>, also reporting the ids of the policy keys
    /// left out because they are deployment keys: one key plays either role, never both.
    /// </summary>
    public static IReadOnlyList<PolicyTrustKey> LoadPolicyKeys(
        out IReadOnlyList<string> rejectedKeyIds,
        Assembly? assembly = null)
    {
        var deploymentKeyIds = new List<string>();
        try
        {
            // Only the ids are needed, so each key is disposed as soon as its id is taken.
            foreach (var key in LoadDeploymentKeys(assembly))
            {
                deploymentKeyIds.Add(key.KeyId);
                key.Dispose();
            }
        }
        catch (CryptographicException)
        {
            // Unreadable deployment keys leave no deployment key id to exclude.
        }

        return ExcludeDeploymentKeys(
            ReadPolicyKeys(assembly), deploymentKeyIds, out rejectedKeyIds);
    }

    /// <summary>
    /// Drops every policy key whose id is also a deployment key id. The dropped ids are
    /// reported apart.
    /// </summary>
    public static IReadOnlyList<PolicyTrustKey> ExcludeDeploymentKeys(
        IReadOnlyList<PolicyTrustKey> policyKeys,
        IEnumerable<string> deploymentKeyIds,
        out IReadOnlyList<string> rejectedKeyIds)
    {
        ArgumentNullException.ThrowIfNull(policyKeys);
        ArgumentNullException.ThrowIfNull(deploymentKeyIds);

        // Ordinal comparison: ids differing only in letter case are not treated as the same key.
        var deployment = new HashSet<string>(deploymentKeyIds, StringComparer.Ordinal);
        // Rejected ids keep the policy list's order, and a duplicated policy id appears once per
        // occurrence.
        rejectedKeyIds = policyKeys
            .Where(key => deployment.Contains(key.KeyId))
            .Select(key => key.KeyId)
            .ToList();
        return policyKeys.Where(key => !deployment.Contains(key.KeyId)).ToList();
    }

    private static IReadOnlyList<PolicyTrustKey> ReadPolicyKeys(Assembly? assembly)
    {
        using var stream = (assembly ?? typeof(EmbeddedKeys).Assembly)
            .GetManifestResourceStream(PolicyKeysResource);
        // Policy resources are capped at 16 KiB, below the deployment limit.
        if (stream is null || stream.Length is 0 or > 16 * 1024)
        {
            return Array.Empty<PolicyTrustKey>();
        }

        using var reader = new StreamReader(stream, System.Text.Encoding.ASCII);
        // Line breaks become ';' separators, so a CRLF ending yields an empty entry between two
        // semicolons; if parsing fails the whole list is discarded, not just the bad entry.
        return PolicyTrustKey.TryParseList(
            reader.ReadToEnd().Replace('\r', ';').Replace('\n', ';'),
            out var keys)
            ? keys!
            : Array.Empty<PolicyTrustKey>();
    }
}
