namespace Norrabex.Tenants;

/// <summary>
/// The tenant of the current scope; an empty code is the single tenant.
/// </summary>
public class Tenant : ITenant
{
    public string TenantCode { get; set; } = string.Empty;
}
