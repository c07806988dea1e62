/*
 * Deletes a group. It fetches a service token, sets it on RemoveGroupHttpClient and sends a
 * RemoveGroupRequest mapped from the request model, returning nothing. The provider is kept in a
 * field so GetServiceToken can resolve the token handler after construction.
 */
using Microsoft.Extensions.DependencyInjection;
using Norrabex.Keycloak.Clients.RemoveGroups;
using Norrabex.Keycloak.Requests;

namespace Norrabex.Keycloak.Handlers;

public class RemoveGroupRequestHandler : IKeycloakRequestHandler<RemoveGroupRequestModel>
{
    private readonly IServiceProvider _provider;
    private readonly RemoveGroupHttpClient _client;

    public RemoveGroupRequestHandler(IServiceProvider provider)
    {
        _provider = provider;
        _client = provider.GetRequiredService<RemoveGroupHttpClient>();
    }

    public async Task Handle(RemoveGroupRequestModel request, CancellationToken cancellationToken)
    {
        var serviceToken = await GetServiceToken(cancellationToken);
        _client.SetConfig("service_token", serviceToken);
        
        await _client.ExecuteAsync(RemoveGroupRequest.FromRequestModel(request), cancellationToken);
    }
    
    /// <summary>
    /// A new token request runs on every Handle call, since no token is stored in this class.
    /// </summary>
    private async Task<string> GetServiceToken(CancellationToken cancellation)
    {
        return (await _provider.GetRequiredService<ServiceTokenRequestHandler>()
            .Handle(new ServiceTokenRequestModel(), cancellation)).AccessToken;
    }
}
