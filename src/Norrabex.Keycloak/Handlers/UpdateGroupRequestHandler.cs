/*
 * Updates a group. It requests a service token from ServiceTokenRequestHandler, saves it on the
 * scoped UpdateGroupHttpClient, and then executes that client with a request mapped from the
 * model.
 */
using Norrabex.Keycloak.Clients.UpdateGroups;
using Norrabex.Keycloak.Requests;

namespace Norrabex.Keycloak.Handlers;

public class UpdateGroupRequestHandler : IKeycloakRequestHandler<UpdateGroupRequestModel>
{
    private IServiceProvider _provider;
    private readonly UpdateGroupHttpClient _client;

    public UpdateGroupRequestHandler(IServiceProvider provider)
    {
        _provider = provider;
        _client = _provider.GetRequiredService<UpdateGroupHttpClient>();
    }

    public async Task Handle(UpdateGroupRequestModel request, CancellationToken cancellationToken)
    {
        var token = await GetServiceToken(cancellationToken);
        // Must come before ExecuteAsync, because the client reads this setting when it builds the
        // Authorization header, and the same client instance is shared across its scope.
        _client.SetConfig("service_token", token);

        await _client.ExecuteAsync(UpdateGroupRequest.FromRequestModel(request), cancellationToken);
    }

    private async Task<string> GetServiceToken(CancellationToken cancellation)
    {
        var response = await _provider.GetRequiredService<ServiceTokenRequestHandler>()
            .Handle(new ServiceTokenRequestModel(), cancellation);

        return response.AccessToken;
    }
}
