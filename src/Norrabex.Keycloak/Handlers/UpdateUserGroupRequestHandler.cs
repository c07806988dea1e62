/*
 * Assigns groups to a user. It fetches a service token through ServiceTokenRequestHandler, stores
 * it on the scoped UpdateUserGroupHttpClient, and then sends the mapped request, which the client
 * posts to the realm's assign-groups path.
 */
using Norrabex.Keycloak.Clients.UpdateUserGroups;
using Norrabex.Keycloak.Requests;

namespace Norrabex.Keycloak.Handlers;

public class UpdateUserGroupRequestHandler : IKeycloakRequestHandler<UpdateUserGroupRequestModel>
{
    private IServiceProvider _provider;
    private readonly UpdateUserGroupHttpClient _client;

    public UpdateUserGroupRequestHandler(IServiceProvider provider)
    {
        _provider = provider;

        _client = _provider.GetRequiredService<UpdateUserGroupHttpClient>();
    }

    public async Task Handle(UpdateUserGroupRequestModel request, CancellationToken cancellationToken)
    {
        var token = await GetServiceToken(cancellationToken);
        _client.SetConfig("service_token", token);

        // Maps the public model to the outgoing request carrying UserId and Groups, which the
        // client serializes as the POST body.
        var requestMessage = UpdateUserGroupRequest.FromRequestModel(request);

        await _client.ExecuteAsync(requestMessage, cancellationToken);
    }

    private async Task<string> GetServiceToken(CancellationToken cancellation)
    {
        var response = await _provider.GetRequiredService<ServiceTokenRequestHandler>()
            .Handle(new ServiceTokenRequestModel(), cancellation);

        return response.AccessToken;
    }
}
