/*
 * Removes a user in three steps. It first fetches a service access token through
 * ServiceTokenRequestHandler, then stores it on the scoped RemoveUserHttpClient as
 * "service_token", and then runs the client with a request built from the model. The token must be
 * stored before ExecuteAsync, because the client reads it when preparing headers.
 */
using Norrabex.Keycloak.Clients.RemoveUsers;
using Norrabex.Keycloak.Requests;

namespace Norrabex.Keycloak.Handlers;

public class RemoveUserRequestHandler : IKeycloakRequestHandler<RemoveUserRequestModel>
{
    private IServiceProvider _provider;
    private readonly RemoveUserHttpClient _client;

    public RemoveUserRequestHandler(IServiceProvider provider)
    {
        _provider = provider;

        _client = _provider.GetRequiredService<RemoveUserHttpClient>();
    }

    public async Task Handle(RemoveUserRequestModel request, CancellationToken cancellationToken)
    {
        var token = await GetServiceToken(cancellationToken);

        _client.SetConfig("service_token", token);
        await _client.ExecuteAsync(RemoveUserRequest.FromRequestModel(request), cancellationToken);
    }

    private async Task<string> GetServiceToken(CancellationToken cancellation)
    {
        var response = await _provider.GetRequiredService<ServiceTokenRequestHandler>()
            .Handle(new ServiceTokenRequestModel(), cancellation);
        return response.AccessToken;
    }
}
