/*
 * Singleton cache of Keycloak client options keyed by name, holding tasks so concurrent callers
 * share one pending lookup.
 */
using System.Collections.Concurrent;

namespace Norrabex.Keycloak;

public class KeycloakStore
{
    public readonly ConcurrentDictionary<string, Task<KeycloakOption>> Options = [];

    public record KeycloakOption
    {
        public string Realm { get; set; } = string.Empty;
        public string Client { get; set; } = string.Empty;
        public string Secret { get; set; } = string.Empty;
    }
}
