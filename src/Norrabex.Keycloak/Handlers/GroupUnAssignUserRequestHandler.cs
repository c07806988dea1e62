/*
 * Removes a user from a group by the same steps as assignment. A service token is fetched and set
 * on GroupUnAssignUserHttpClient, then a GroupUserRequest built by FromUnAssignRequestModel is
 * sent. Nothing is cached or returned.
 */
using Norrabex.Keycloak.Clients.GroupUsers;
using Norrabex.Keycloak.Requests;
using Microsoft.Extensions.DependencyInjection;

namespace Norrabex.Keycloak.Handlers;

public class GroupUnAssignUserRequestHandler(IServiceProvider provider) : IKeycloakRequestHandler<GroupUnAssignUserRequestModel>
{
    private readonly GroupUnAssignUserHttpClient _client = provider.GetRequiredService<GroupUnAssignUserHttpClient>();
    
    public async Task Handle(GroupUnAssignUserRequestModel request, CancellationToken cancellationToken)
    {
        var serviceToken = await GetServiceToken(cancellationToken);
        _client.SetConfig("service_token", serviceToken);
        
        var payload = GroupUserRequest.FromUnAssignRequestModel(request);
        await _client.ExecuteAsync(payload, cancellationToken);
    }
    
    /// <summary>
    /// Resolves ServiceTokenRequestHandler from the provider on each call and returns only the
    /// AccessToken of its response.
    /// </summary>
    private async Task<string> GetServiceToken(CancellationToken cancellation)
    {
        return (await provider.GetRequiredService<ServiceTokenRequestHandler>()
            .Handle(new ServiceTokenRequestModel(), cancellation)).AccessToken;
    }
}
