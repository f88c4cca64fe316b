/*
 * Holds the session's active tenant and gives its Id as the X-Tenant header value. Choose checks
 * the Id, stores the record and raises Changed only when the Id differs.
 */
using System;
using ZalvaRa.Packaging.Enrollment;

namespace ZalvaRa.Packaging.Api;

/// <summary>
/// The tenant of the current session, carried to the service as the X-Tenant header.
/// </summary>
public sealed class TenantContext
{
    public const string HeaderName = "X-Tenant";

    public TenantRecord? Active { get; private set; }
    public bool HasTenant => Active != null;
    public string? HeaderValue => Active?.Id;

    public event EventHandler? Changed;

    public void Choose(TenantRecord? tenant)
    {
        if (tenant != null && !EnrollmentConfiguration.IsTenantId(tenant.Id))
            throw new ArgumentException("The tenant identifier is not usable.", nameof(tenant));

        // The comparison is ordinal, and two nulls count as equal. With the same Id, the newer
        // record is still stored, but no event fires.
        if (string.Equals(Active?.Id, tenant?.Id, StringComparison.Ordinal))
        {
            Active = tenant;
            return;
        }

        Active = tenant;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
