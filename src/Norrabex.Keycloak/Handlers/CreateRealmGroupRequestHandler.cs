/*
 * Creates a group inside a named realm with the same token-then-request sequence: a fresh service
 * token is set on the realm-group client, then the request built from the model, including its
 * Realm, is executed and its string result returned.
 */
using Norrabex.Keycloak.Clients.CreateRealmGroups;
using Norrabex.Keycloak.Requests;

using Microsoft.Extensions.DependencyInjection;

namespace Norrabex.Keycloak.Handlers;

public class CreateRealmGroupRequestHandler : IKeycloakHandler<CreateRealmGroupRequestModel, string>
{
    private IServiceProvider _provider;
    private readonly CreateRealmGroupHttpClient _client;

    public CreateRealmGroupRequestHandler(IServiceProvider provider)
    {
        _provider = provider;
        _client = _provider.GetRequiredService<CreateRealmGroupHttpClient>();
    }

    public async Task<string> Handle(CreateRealmGroupRequestModel request, CancellationToken cancellationToken)
    {
        var token = await GetServiceToken(cancellationToken);
        // Set before ExecuteAsync so the call runs with this token rather than one left from an
        // earlier call.
        _client.SetConfig("service_token", token);

        return await _client.ExecuteAsync(CreateRealmGroupRequest.FromRequestModel(request), cancellationToken);
    }
    private async Task<string> GetServiceToken(CancellationToken cancellation)
    {
        var handle = _provider.GetRequiredService<ServiceTokenRequestHandler>();
        var response = await handle.Handle(new ServiceTokenRequestModel(), cancellation);

        return response.AccessToken;
    }
}
