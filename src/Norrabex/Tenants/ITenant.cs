/*
 * Exposes a tenant code; the example registers Tenant per scope for it.
 */
namespace Norrabex.Tenants;

public interface ITenant
{
    string TenantCode { get; }
}
