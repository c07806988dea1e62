/*
 * Creates a user in a realm together with group membership: Handle obtains a service token, sets
 * it on CreateRealmUserWithGroupHttpClient, then executes the request built from the model and
 * returns the string result.
 */
using Norrabex.Keycloak.Clients.CreateRealmUsers;
using Norrabex.Keycloak.Requests;

using Microsoft.Extensions.DependencyInjection;

namespace Norrabex.Keycloak.Handlers;

public class CreateRealmUserWithGroupRequestHandler : IKeycloakHandler<CreateRealmUserWithGroupRequestModel, string>
{
    /// <summary>
    /// Kept so the token handler can be resolved on each call, while the HTTP client is taken only
    /// once in the constructor.
    /// </summary>
    private IServiceProvider _provider;
    private readonly CreateRealmUserWithGroupHttpClient _client;

    public CreateRealmUserWithGroupRequestHandler(IServiceProvider provider)
    {
        _provider = provider;
        _client = _provider.GetRequiredService<CreateRealmUserWithGroupHttpClient>();
    }

    public async Task<string> Handle(CreateRealmUserWithGroupRequestModel request, CancellationToken cancellationToken)
    {
        var token = await GetServiceToken(cancellationToken);
        _client.SetConfig("service_token", token);

        return await _client.ExecuteAsync(CreateRealmUserWithGroupRequest.FromRequestModel(request), cancellationToken);
    }
    private async Task<string> GetServiceToken(CancellationToken cancellation)
    {
        var handle = _provider.GetRequiredService<ServiceTokenRequestHandler>();
        var response = await handle.Handle(new ServiceTokenRequestModel(), cancellation);

        return response.AccessToken;
    }
}
