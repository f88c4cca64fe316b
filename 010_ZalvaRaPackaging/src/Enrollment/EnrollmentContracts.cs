/*
 * Declares the enrollment layer's shared contracts: small enums, storage interfaces for the
 * enrollment blobs, the certificate, a pending activation and a failure count, and configuration
 * error codes as string constants.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalvaRa.Packaging.Enrollment;

public enum ConfiguratorScope
{
    None,
    Tenant,
    Tenants,
    Global
}

public interface ICapabilitySource
{
    ConfiguratorCapabilities Current { get; }
}

public interface IEnrollmentStore
{
    byte[]? LoadCurrent();
    byte[]? LoadPending();
    /// <summary>
    /// The blob comes in as a ReadOnlySpan, which cannot be kept in a field, so an implementation
    /// that keeps it must copy the bytes during the call.
    /// </summary>
    void SavePending(ReadOnlySpan<byte> blob);
    void Promote();
    void ReplaceCurrent(ReadOnlySpan<byte> blob);
    void DiscardPending();
    void Wipe();
}

public interface IEnrollmentCertificateStore
{
    X509Certificate2? Load();
    X509Certificate2 Create(string productName);
    void Delete();
}

public interface IPendingActivationStore
{
    string? Take();
    void Discard();
}

public interface ILockStateStore
{
    int? ReadFailures();
    void WriteFailures(int failures);
    void Clear();
}

public enum LocalLockMode
{
    None,
    Password,
    PasswordAndPin,
    Pin
}

/// <summary>
/// These are plain string codes that are matched by exact value, so changing one breaks any
/// comparison against the old text.
/// </summary>
public static class EnrollmentConfigurationErrors
{
    public const string Invalid = "configuration_invalid";
    public const string VersionUnsupported = "configuration_version_unsupported";
    public const string CertificateMismatch = "configuration_certificate_mismatch";
    public const string ApiAddressRefused = "configuration_api_address_refused";
}
