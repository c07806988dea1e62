/*
 * Creates a realm: Handle fetches a service access token, sets it on the realm client, then
 * executes the request converted from the model and returns the client's string result.
 */
using Norrabex.Keycloak.Clients.CreateRealms;
using Norrabex.Keycloak.Requests;

using Microsoft.Extensions.DependencyInjection;

namespace Norrabex.Keycloak.Handlers;

public class CreateRealmRequestHandler : IKeycloakHandler<CreateRealmRequestModel, string>
{
    private IServiceProvider _provider;
    private readonly CreateRealmHttpClient _client;

    public CreateRealmRequestHandler(IServiceProvider provider)
    {
        _provider = provider;
        // GetRequiredService throws if CreateRealmHttpClient is not registered, so a missing
        // registration fails at construction rather than inside Handle.
        _client = _provider.GetRequiredService<CreateRealmHttpClient>();
    }

    public async Task<string> Handle(CreateRealmRequestModel request, CancellationToken cancellationToken)
    {
        var token = await GetServiceToken(cancellationToken);
        _client.SetConfig("service_token", token);

        return await _client.ExecuteAsync(CreateRealmRequest.FromRequestModel(request), cancellationToken);
    }
    private async Task<string> GetServiceToken(CancellationToken cancellation)
    {
        var handle = _provider.GetRequiredService<ServiceTokenRequestHandler>();
        // ServiceTokenRequestModel has no members, so a fresh empty instance is all the token
        // handler receives.
        var response = await handle.Handle(new ServiceTokenRequestModel(), cancellation);

        return response.AccessToken;
    }
}
