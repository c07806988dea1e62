/*
 * Memberless input; each handler above passes a new instance to ServiceTokenRequestHandler.
 */
namespace Norrabex.Keycloak.Requests;

public class ServiceTokenRequestModel
{
}
