/*
 * Supplies the default Keycloak client options: the realm, client and secret strings registered at
 * startup are wrapped in a KeycloakOption and cached in the singleton KeycloakStore under the key
 * "default".
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Norrabex.Keycloak.Resolvers;

class NorrabexKeycloakConfigResolver : IKeycloakConfigResolver
{
    private readonly KeycloakStore _store;
    private readonly string _keycloak__realm, _keycloak__client, _keycloak__secret;

    public NorrabexKeycloakConfigResolver(IServiceProvider provider)
    {
        _store = provider.GetRequiredService<KeycloakStore>();

        _keycloak__realm = provider.GetRequiredKeyedService<string>("keycloak__realm");
        _keycloak__client = provider.GetRequiredKeyedService<string>("keycloak__client");
        _keycloak__secret = provider.GetRequiredKeyedService<string>("keycloak__secret");
    }

    public Task<KeycloakStore.KeycloakOption> GetOptionAsync()
    {
        // The first call stores the task; later calls from any scope get that same task and option
        // instance.
        return _store.Options.GetOrAdd("default", async _ =>
        {
            // Only makes the lambda async so it yields a Task; the task completes at once.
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
