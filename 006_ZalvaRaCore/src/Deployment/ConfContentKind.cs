namespace ZalvaRa.Core.Deployment;

/// <summary>
/// What kind of content a client configuration carries, mapping to the
/// server's <c>conf_content_kind</c> enum.
/// </summary>
public static class ConfContentKinds
{
    // Evaluated by every client version in the field - never change a value
    // here once released, only add new ones.
    public const string Text = "text";
    /// <summary>
    /// Wire values shared with the server. Like Text, a released value never changes.
    /// </summary>
    public const string Package = "package";
    public const string SignedToken = "signed_token";
    public const string UnsupportedToken = "unsupported_token";
    public const string InstallKeyPackage = "install_key_package";
}

/// <summary>
/// Error codes as strings, each prefixed "deployment_". Callers compare them exactly, so the
/// wording is the contract.
/// </summary>
public static class DeploymentErrors
{
    public const string Invalid = "deployment_invalid";
    public const string KeyMissing = "deployment_key_missing";
    public const string KeyUnknown = "deployment_key_unknown";
    public const string DecryptionFailed = "deployment_decryption_failed";
    public const string SignatureInvalid = "deployment_signature_invalid";
    public const string Expired = "deployment_expired";
    public const string RolledBack = "deployment_rolled_back";
}
