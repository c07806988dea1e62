/*
 * Revokes a token by mapping the model to a RevokeTokenRequest and passing it to
 * RevokeTokenHttpClient. Unlike the other handlers, it fetches no service token and stores no
 * "service_token" setting before the call.
 */
using Norrabex.Keycloak.Clients.RevokeTokens;
using Norrabex.Keycloak.Requests;

namespace Norrabex.Keycloak.Handlers;

public class RevokeTokenRequestHandler : IKeycloakRequestHandler<RevokeTokenRequestModel>
{
    private readonly RevokeTokenHttpClient _client;

    public RevokeTokenRequestHandler(IServiceProvider provider)
    {
        _client = provider.GetRequiredService<RevokeTokenHttpClient>();
    }

    public async Task Handle(RevokeTokenRequestModel request, CancellationToken cancellationToken)
    {
        await _client.ExecuteAsync(RevokeTokenRequest.FromRequestModel(request), cancellationToken);
    }
}
