/*
 * Builds the unsigned JSON deployment payload and then completes it with signing fields.
 * FromConfigurations works from parsed tunnel configurations and FromSpecs from tunnel specs. Both
 * produce an object holding "purpose", "policy" and a "tunnels" array, with each tunnel node built
 * the same way and optional keys written only when set. Complete takes such a document, refuses
 * one that already carries the packing fields, and stamps serial, issue time, optional expiry and
 * defaults for purpose and jti. The class is static and keeps no state, so the only ordering is to
 * build first and complete second.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ZalvaRa.Core.Policy;
using ZalvaRa.Core.Tunnels;

namespace ZalvaRa.Core.Deployment;

/// <summary>Builds and completes the deployment payload, the JSON document that is signed and consumed by the agent.</summary>
public static class DeploymentManifest
{
    /// <summary>Completes an unsigned manifest with the elements of signing: serial, issue instant and expiry.</summary>
    public static string Complete(string manifestJson, long serial, DateTimeOffset issuedAt, DateTimeOffset? expiresAt, string tokenId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(manifestJson);
        ArgumentException.ThrowIfNullOrWhiteSpace(tokenId);

        JsonObject root;
        try
        {
            // Parsing is strict, so comments or trailing commas are rejected. A valid but
            // non-object root, such as an array, makes the cast yield null and throws a
            // FormatException that is not caught by the JsonException handler below.
            root = JsonNode.Parse(manifestJson, documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Disallow, AllowTrailingCommas = false })
                   as JsonObject
                   ?? throw new FormatException("The manifest must be a JSON object.");
        }
        catch (JsonException exception)
        {
            // JsonException.LineNumber is zero-based, so adding one reports the line as an editor
            // shows it.
            throw new FormatException($"The manifest is not valid JSON (line {exception.LineNumber + 1}).", exception);
        }

        // Only these three keys are reserved. An existing exp, purpose or jti passes this check.
        if (root.ContainsKey("iat") || root.ContainsKey("serial") || root.ContainsKey("policyToken"))
        {
            throw new FormatException("The manifest must not hold iat, serial nor policyToken: they are set when packing (--serial, --key).");
        }

        root["serial"] = serial;
        // Converts to whole Unix seconds, dropping any sub-second part.
        root["iat"] = issuedAt.ToUnixTimeSeconds();
        // With no expiry given, any exp already in the manifest is kept unchanged.
        if (expiresAt is { } expiry)
        {
            root["exp"] = expiry.ToUnixTimeSeconds();
        }

        // Purpose and jti are set only when absent, so values already in the manifest win over the
        // defaults.
        if (!root.ContainsKey("purpose"))
        {
            root["purpose"] = "zalvara/deployment/v1";
        }
        if (!root.ContainsKey("jti"))
        {
            root["jti"] = tokenId;
        }

        return root.ToJsonString();
    }

    /// <summary>Generates the payload of a deployment from tunnel configurations, policy included.</summary>
    public static string FromConfigurations(TunnelPolicy policy, IEnumerable<(string DisplayName, TunnelConfiguration Configuration)> tunnels)
    {
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(tunnels);

        var tunnelsArray = new JsonArray();
        foreach (var (displayName, configuration) in tunnels)
        {
            // A tunnel with zero peers, two peers or a peer without an endpoint aborts the whole
            // call, and no partial payload is returned.
            if (configuration.Peers.Count != 1 || configuration.Peers[0].Endpoint is null)
            {
                throw new FormatException($"The tunnel {displayName} must have exactly one server with an endpoint to be packaged.");
            }

            var device = configuration.Interface;
            var peer = configuration.Peers[0];
            var node = new JsonObject
            {
                ["displayName"] = TunnelDisplayName.Normalize(displayName),
                ["privateKey"] = device.PrivateKey?.ToBase64String(),
                ["addresses"] = ToArray(device.Addresses),
                ["peerPublicKey"] = peer.PublicKey?.ToBase64String(),
                ["endpoint"] = peer.Endpoint,
                ["allowedIPs"] = ToArray(peer.AllowedIps),
            };
            // DNS servers and search domains are emitted only when non-empty, so an empty list
            // becomes an absent key rather than [].
            if (device.DnsServers.Count > 0)
            {
                node["dns"] = ToArray(device.DnsServers);
            }
            if (device.DnsSearchDomains.Count > 0)
            {
                node["searchDomains"] = ToArray(device.DnsSearchDomains);
            }

            if (device.Mtu is { } mtu) node["mtu"] = mtu;
            if (peer.PresharedKey is not null) node["presharedKey"] = peer.PresharedKey.ToBase64String();
            if (peer.FallbackPort is { } fallback) node["fallbackPort"] = fallback;
            if (peer.PersistentKeepalive is { } keepalive) node["persistentKeepalive"] = keepalive;
            tunnelsArray.Add(node);
        }

        var root = new JsonObject
        {
            ["purpose"] = "zalvara/deployment/v1",
            ["policy"] = JsonNode.Parse(TunnelPolicyParser.Serialize(policy)),
            ["tunnels"] = tunnelsArray,
        };

        return root.ToJsonString();
    }

    /// <summary>Generates the payload of a deployment from tunnel specifications, the path of the admin portal.</summary>
    public static string FromSpecs(TunnelPolicy policy, IEnumerable<DeploymentTunnelSpec> tunnels)
    {
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(tunnels);

        var tunnelsArray = new JsonArray();
        foreach (var spec in tunnels)
        {
            // A null spec throws partway through the enumeration, and nothing is returned.
            ArgumentNullException.ThrowIfNull(spec);
            var node = new JsonObject
            {
                ["displayName"] = TunnelDisplayName.Normalize(spec.DisplayName),
                ["privateKey"] = spec.PrivateKey,
                ["addresses"] = ToArray(spec.Addresses),
                ["peerPublicKey"] = spec.PeerPublicKey,
                ["endpoint"] = spec.Endpoint,
                ["allowedIPs"] = ToArray(spec.AllowedIps),
            };
            if (spec.Dns.Count > 0)
            {
                node["dns"] = ToArray(spec.Dns);
            }

            if (spec.SearchDomains.Count > 0)
            {
                node["searchDomains"] = ToArray(spec.SearchDomains);
            }
            if (spec.Mtu is { } mtu) node["mtu"] = mtu;
            if (spec.PresharedKey is not null) node["presharedKey"] = spec.PresharedKey;
            if (spec.FallbackPort is { } fallback) node["fallbackPort"] = fallback;
            if (spec.PersistentKeepalive is { } keepalive) node["persistentKeepalive"] = keepalive;
            // Locked is written only as false and connect only as true. In the other case each key
            // is absent from the node.
            if (!spec.Locked)
            {
                node["locked"] = false;
            }

            if (spec.Connect)
            {
                node["connect"] = true;
            }
            tunnelsArray.Add(node);
        }

        var root = new JsonObject
        {
            ["purpose"] = "zalvara/deployment/v1",
            ["policy"] = JsonNode.Parse(TunnelPolicyParser.Serialize(policy)),
            ["tunnels"] = tunnelsArray,
        };

        return root.ToJsonString();
    }

    /// <summary>
    /// Copies the strings in enumeration order, each as a JSON string value. An empty input gives
    /// an empty array.
    /// </summary>
    private static JsonArray ToArray(IEnumerable<string> values)
    {
        var array = new JsonArray();
        foreach (var value in values)
        {
            array.Add(JsonValue.Create(value));
        }

        return array;
    }
}
