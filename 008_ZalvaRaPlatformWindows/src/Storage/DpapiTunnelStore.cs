using ZalvaRa.Core.Tunnels;
using ZalvaRa.Platform.Tunnel;

namespace ZalvaRa.Platform.Windows.Storage;

/// <summary>
/// Tunnels saved by the user, one DPAPI-protected file per tunnel under the given directory.
/// </summary>
/// <remarks>
/// A saved tunnel is found by its name, and a lookup ignores letter casing. Saving a tunnel
/// under a name that differs from a stored one only in casing replaces the stored file.
/// </remarks>
public sealed class DpapiTunnelStore : ILocalTunnelStore
{
    private static readonly TunnelConfigurationValidator _validator = new();

    // Validation codes that do not refuse a stored tunnel when it is loaded; any other
    // error does.
    private static readonly HashSet<string> _toleratedOnLoad = ["Tunnel_AddressNotDevice"];

    private readonly string _directory;

    private readonly ITunnelFileEncoder _encoder;

    private readonly IProtectedFileSystem _fileSystem;

    public DpapiTunnelStore(
        string directory,
        ITunnelFileEncoder encoder,
        IProtectedFileSystem fileSystem)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        ArgumentNullException.ThrowIfNull(encoder);
        ArgumentNullException.ThrowIfNull(fileSystem);
        _directory = directory;
        _encoder = encoder;
        _fileSystem = fileSystem;
    }

    public Task<IReadOnlyList<string>> ListAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var extension = _encoder.FileExtension;
        return Task.FromResult<IReadOnlyList<string>>(
            _fileSystem.ListFiles(_directory, extension)
                .Select(file => file[..^extension.Length])
                .Where(TunnelName.IsValid)
                .Order(StringComparer.OrdinalIgnoreCase)
                .ToList());
    }

    public async Task<TunnelConfiguration?> TryLoadAsync(string name, CancellationToken cancellationToken)
    {
        // Called only to validate the name, throwing on invalid input before the directory is
        // touched.
        PathOf(name);

        // The file is resolved by comparing each stored name against the requested one, so a
        // name that differs only in letter casing still finds it.
        var storedNames = await ListAsync(cancellationToken).ConfigureAwait(false);
        var storedName = storedNames.FirstOrDefault(candidate =>
            string.Equals(candidate, name, StringComparison.OrdinalIgnoreCase));

        if (storedName is null)
        {
            return null;
        }

        var stored = await _fileSystem.ReadAsync(PathOf(storedName), cancellationToken).ConfigureAwait(false);

        if (stored is null)
        {
            return null;
        }

        // Decodes with the stored spelling, which is the description written at save time, not the
        // casing requested.
        var plain = _encoder.Decode(storedName, stored);

        try
        {
            var parsed = ConfParser.Parse(storedName, System.Text.Encoding.UTF8.GetString(plain));

            if (!parsed.Succeeded)
            {
                throw new InvalidDataException(
                    $"The stored configuration of tunnel {name} cannot be read ({parsed.Errors.Count} errors).");
            }

            var configuration = parsed.Configuration;
            var blocking = _validator.Validate(configuration).Errors
                .Count(error => !_toleratedOnLoad.Contains(error.ErrorCode));

            if (blocking > 0)
            {
                // The rejected configuration is disposed here because ownership passes to the
                // caller only on a successful return.
                configuration.Dispose();
                throw new InvalidDataException(
                    $"The stored configuration of tunnel {name} is not valid ({blocking} errors).");
            }

            return configuration;
        }
        finally
        {
            // The decrypted bytes are zeroed whether parsing and validation succeed or throw.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain);
        }
    }

    public async Task SaveAsync(TunnelConfiguration configuration, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        var path = PathOf(configuration.Name);

        _fileSystem.EnsureDirectory(_directory);
        var plain = ConfWriter.WriteUtf8(configuration);
        byte[]? encoded = null;

        try
        {
            // Encoding happens before any stale file is deleted, so a failure here leaves the
            // stored tunnel untouched.
            encoded = _encoder.Encode(configuration.Name, plain);

            // A rename that differs only in casing maps to the same file on this
            // case-insensitive filesystem; remove any other spelling first.
            var stale = (await ListAsync(cancellationToken).ConfigureAwait(false))
                .Where(candidate => string.Equals(candidate, configuration.Name, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(candidate, configuration.Name, StringComparison.Ordinal));

            // Deletes only spellings that differ from the new name in casing alone, never the
            // exact name.
            var backups = new List<(string Name, byte[] Data)>();

            foreach (var other in stale)
            {
                var previous = await _fileSystem.ReadAsync(PathOf(other), cancellationToken).ConfigureAwait(false);

                if (previous is not null)
                {
                    backups.Add((other, previous));
                }

                _fileSystem.Delete(PathOf(other));
            }

            try
            {
                await _fileSystem.WriteAsync(path, encoded, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // The removed spellings are written back when the new file cannot be stored.
                foreach (var (name, data) in backups)
                {
                    await _fileSystem.WriteAsync(PathOf(name), data, CancellationToken.None).ConfigureAwait(false);
                }

                throw;
            }
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain);

            if (encoded is not null)
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(encoded);
            }
        }
    }

    public Task<bool> DeleteAsync(string name, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Deletes the exact spelling only; true when a file was removed.
        return Task.FromResult(_fileSystem.Delete(PathOf(name)));
    }

    private string PathOf(string name)
    {
        if (!TunnelName.IsValid(name))
        {
            throw new ArgumentException("The tunnel name is not valid.", nameof(name));
        }

        return Path.Combine(_directory, name + _encoder.FileExtension);
    }
}
