/*
 * Assigns a user to a group. It gets a fresh service token from ServiceTokenRequestHandler, sets
 * it on GroupAssignUserHttpClient, then sends a GroupUserRequest built from the request model.
 * Nothing is cached or returned.
 */
using Norrabex.Keycloak.Clients.GroupUsers;
using Norrabex.Keycloak.Requests;
using Microsoft.Extensions.DependencyInjection;

namespace Norrabex.Keycloak.Handlers;

public class GroupAssignUserRequestHandler(IServiceProvider provider) : IKeycloakRequestHandler<GroupAssignUserRequestModel>
{
    private readonly GroupAssignUserHttpClient _client = provider.GetRequiredService<GroupAssignUserHttpClient>();
    
    public async Task Handle(GroupAssignUserRequestModel request, CancellationToken cancellationToken)
    {
        var serviceToken = await GetServiceToken(cancellationToken);
        // Must come before ExecuteAsync so the call carries the token.
        _client.SetConfig("service_token", serviceToken);
        
        var payload = GroupUserRequest.FromRequestModel(request);
        await _client.ExecuteAsync(payload, cancellationToken);
    }
    
    private async Task<string> GetServiceToken(CancellationToken cancellation)
    {
        return (await provider.GetRequiredService<ServiceTokenRequestHandler>()
            .Handle(new ServiceTokenRequestModel(), cancellation)).AccessToken;
    }
}
