/*
 * Supplies the option whose Realm CreateGroupHttpClient reads on each call.
 */
using System.Threading.Tasks;

namespace Norrabex.Keycloak.Resolvers;

public interface IKeycloakConfigResolver
{
    Task<KeycloakStore.KeycloakOption> GetOptionAsync();
}
