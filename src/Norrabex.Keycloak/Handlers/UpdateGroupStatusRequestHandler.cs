/*
 * Changes a group's status. It obtains a service token through ServiceTokenRequestHandler, stores
 * it on the scoped UpdateGroupStatusHttpClient, and then executes the client with a request mapped
 * from the model.
 */
using Norrabex.Keycloak.Clients.UpdateGroupStatuses;
using Norrabex.Keycloak.Requests;

namespace Norrabex.Keycloak.Handlers;

public class UpdateGroupStatusRequestHandler : IKeycloakRequestHandler<UpdateGroupStatusRequestModel>
{
    private IServiceProvider _provider;
    private readonly UpdateGroupStatusHttpClient _client;

    public UpdateGroupStatusRequestHandler(IServiceProvider provider)
    {
        _provider = provider;

        _client = _provider.GetRequiredService<UpdateGroupStatusHttpClient>();
    }

    public async Task Handle(UpdateGroupStatusRequestModel request, CancellationToken cancellationToken)
    {
        var token = await GetServiceToken(cancellationToken);

        // This overwrites any token that an earlier call in the same scope stored on this client,
        // so each run uses the token it just fetched.
        _client.SetConfig("service_token", token);

        await _client.ExecuteAsync(UpdateGroupStatusRequest.FromRequestModel(request), cancellationToken);
    }

    private async Task<string> GetServiceToken(CancellationToken cancellation)
    {
        var response = await _provider.GetRequiredService<ServiceTokenRequestHandler>()
            .Handle(new ServiceTokenRequestModel(), cancellation);

        return response.AccessToken;
    }
}
