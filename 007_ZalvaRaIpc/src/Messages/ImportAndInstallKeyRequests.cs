namespace ZalvaRa.Ipc.Messages;

/// <summary>
/// Payload for the import command.
/// The secret-bearing field <see cref="ConfText"/> is redacted by the overridden
/// <see cref="ToString"/> so a logging call that prints the request can't leak it.
/// </summary>
public sealed class ImportTunnelRequest
{
    /// <summary>Friendly display name to store.</summary>
    public required string DisplayName { get; init; }

    /// <summary>Raw .conf text to import.</summary>
    public required string ConfText { get; init; }

    /// <summary>If <c>true</c>, replace an existing tunnel with the same display name.</summary>
    public bool Overwrite { get; init; }

    /// <inheritdoc />
    public override string ToString() => $"ImportTunnelRequest {{ DisplayName = {DisplayName}, Overwrite = {Overwrite}, ConfText = **** }}";
}

/// <summary>Payload for the install-key command. The key is redacted by <see cref="ToString"/>.</summary>
public sealed class InstallKeyRequest
{
    /// <summary>The install key.</summary>
    public required string Key { get; init; }

    /// <inheritdoc />
    public override string ToString() => "InstallKeyRequest { Key = **** }";
}
