/*
 * Gathers the string constants of the policy area: feature names, error codes for a policy that is
 * refused or missing, and the names of the sources a policy can come from.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ZalvaRa.Core.Policy;

public static class FeatureNames
{
    public const string ManualTunnels = "manual_tunnels";
    public const string AutoConnect = "auto_connect";
}

public static class PolicyErrors
{
    /// <summary>
    /// Each code carries the policy_ prefix, as deployment and install key codes carry theirs.
    /// </summary>
    public const string Invalid = "policy_invalid";
    public const string SignatureInvalid = "policy_signature_invalid";
    public const string Expired = "policy_expired";
    public const string RolledBack = "policy_rolled_back";
    public const string Unavailable = "policy_unavailable";
    public const string StateInvalid = "policy_state_invalid";
}

public static class PolicySourceNames
{
    public const string Managed = "managed";
    public const string Remote = "remote";
    public const string Local = "local";
    public const string Default = "default";
    public const string Restrictive = "restrictive";
}
