/*
 * Builds one Keycloak option from three keyed string services and caches its task in the store's
 * Options map under "default", so later calls reuse whatever task is stored there.
 */
using Microsoft.Extensions.DependencyInjection;

using System.Collections.Concurrent;

namespace Norrabex.Keycloak.Resolvers;

internal class EnterpriseKeycloakConfigResolver : IKeycloakConfigResolver
{
    private readonly KeycloakStore _store;
    private readonly string _keycloak__realm;
    private readonly string _keycloak__client;
    private readonly string _keycloak__secret;

    /// <summary>
    /// All four dependencies are resolved eagerly, and the GetRequired calls throw if any is
    /// unregistered, so a missing realm, client or secret fails construction instead of a later
    /// lookup.
    /// </summary>
    public EnterpriseKeycloakConfigResolver(IServiceProvider provider)
    {
        _store = provider.GetRequiredService<KeycloakStore>();
        _keycloak__realm = provider.GetRequiredKeyedService<string>("keycloak__realm");
        _keycloak__client = provider.GetRequiredKeyedService<string>("keycloak__client");
        _keycloak__secret = provider.GetRequiredKeyedService<string>("keycloak__secret");
    }

    public Task<KeycloakStore.KeycloakOption> GetOptionAsync()
    {
        return _store.Options.GetOrAdd("default", async _ =>
        {
            // The lambda is async only to return a Task; the option itself is built synchronously.
            await Task.CompletedTask;

            return new KeycloakStore.KeycloakOption
            {
                Realm = _keycloak__realm,
                Client = _keycloak__client,
                Secret = _keycloak__secret
            };
        });
    }
}
