/*
 * Changes a user's status. It gets a fresh service token on each call, stores it on the scoped
 * SetStatusUserHttpClient under "service_token", and then executes the client with a request
 * mapped from the model.
 */
using Norrabex.Keycloak.Clients.SetStatusUsers;
using Norrabex.Keycloak.Requests;

namespace Norrabex.Keycloak.Handlers;

public class SetStatusUserRequestHandler : IKeycloakRequestHandler<SetStatusUserRequestModel>
{
    private IServiceProvider _provider;
    private readonly SetStatusUserHttpClient _client;

    public SetStatusUserRequestHandler(IServiceProvider provider)
    {
        _provider = provider;

        _client = _provider.GetRequiredService<SetStatusUserHttpClient>();
    }

    public async Task Handle(SetStatusUserRequestModel request, CancellationToken cancellationToken)
    {
        // A new token is requested for every Handle call; an exception while fetching it stops the
        // status change before the client is called.
        var token = await GetServiceToken(cancellationToken);

        _client.SetConfig("service_token", token);
        await _client.ExecuteAsync(SetStatusUserRequest.FromRequestModel(request), cancellationToken);
    }

    private async Task<string> GetServiceToken(CancellationToken cancellation)
    {
        var response = await _provider.GetRequiredService<ServiceTokenRequestHandler>()
            .Handle(new ServiceTokenRequestModel(), cancellation);
        return response.AccessToken;
    }
}
