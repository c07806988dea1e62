/*
 * Resolves Keycloak options per tenant by caching one task per tenant code in a shared store, so
 * each tenant's secret is fetched and deserialized once and then reused. A faulted cached task is
 * dropped so that the next call retries the fetch.
 */
using Norrabex.Json;
using Norrabex.Secret;
using Norrabex.Tenants;

using Microsoft.Extensions.DependencyInjection;

using System.Collections.Concurrent;

namespace Norrabex.Keycloak.Resolvers;

internal class SaasKeycloakConfigResolver : IKeycloakConfigResolver
{
    private readonly KeycloakStore _store;
    private readonly IJsonSerializer _serializer;
    private readonly ITenant _tenant;
    private readonly ISecret _secret;

    public SaasKeycloakConfigResolver(IServiceProvider provider)
    {
        _store = provider.GetRequiredService<KeycloakStore>();
        _serializer = provider.GetRequiredService<IJsonSerializer>();
        _tenant = provider.GetRequiredService<ITenant>();
        _secret = provider.GetRequiredService<ISecret>();
    }

    public Task<KeycloakStore.KeycloakOption> GetOptionAsync()
    {
        // The pair form of the removal deletes the entry only while it still holds this faulted
        // task.
        if (_store.Options.TryGetValue(_tenant.TenantCode, out var option) && option.IsFaulted)
        {
            _store.Options.TryRemove(new(_tenant.TenantCode, option));
        }

        return _store.Options.GetOrAdd(_tenant.TenantCode, async tenant =>
        {
            var result = await _secret.Get(tenant, "iam");

            // A JSON null becomes an exception, so a null option is never cached.
            return _serializer.Deserialize<KeycloakStore.KeycloakOption>(result) ?? throw new Exception();
        });
    }
}
