namespace ZalvaRa.Packaging.Enrollment;

/// <summary>
/// Capability source fixed by the envelope of an admitted configuration.
/// </summary>
public sealed class EnvelopeCapabilitySource : ICapabilitySource
{
    public EnvelopeCapabilitySource(EnrollmentConfiguration configuration)
    {
        // The capabilities are taken once at construction; Current never changes afterwards.
        Current = (configuration ?? throw new ArgumentNullException(nameof(configuration))).Capabilities;
    }

    /// <summary>Capabilities of the configuration.</summary>
    public ConfiguratorCapabilities Current { get; }
}
