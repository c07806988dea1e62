/*
 * Removes a user from groups by setting a fresh service token on RemoveUserGroupHttpClient. The
 * request model is then mapped into RemoveUserGroupRequest items, and the group count decides
 * between a single call and a batch call.
 */
using Norrabex.Keycloak.Clients.RemoveUserGroups;
using Norrabex.Keycloak.Requests;
using Microsoft.Extensions.DependencyInjection;

namespace Norrabex.Keycloak.Handlers;

public class RemoveUserGroupRequestHandler : IKeycloakRequestHandler<RemoveUserGroupRequestModel>
{
    private readonly IServiceProvider _provider;
    private readonly RemoveUserGroupHttpClient _client;

    public RemoveUserGroupRequestHandler(IServiceProvider provider)
    {
        _provider = provider;
        _client = provider.GetRequiredService<RemoveUserGroupHttpClient>();
    }
    
    public async Task Handle(RemoveUserGroupRequestModel request, CancellationToken cancellationToken)
    {
        var serviceToken = await GetServiceToken(cancellationToken);
        _client.SetConfig("service_token", serviceToken);
        
        var models = RemoveUserGroupRequest.FromRequestModel(request);
        // With exactly one group, the first mapped item goes through ExecuteAsync. Any other
        // count, including zero, passes the whole collection to ExecuteBatchAsync.
        if (request.Groups.Count == 1)
        {
            await _client.ExecuteAsync(models.First(), cancellationToken);
            return;
        }

        await _client.ExecuteBatchAsync(models, cancellationToken);
    }
    
    private async Task<string> GetServiceToken(CancellationToken cancellation)
    {
        return (await _provider.GetRequiredService<ServiceTokenRequestHandler>()
            .Handle(new ServiceTokenRequestModel(), cancellation)).AccessToken;
    }
}
