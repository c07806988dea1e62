/*
 * Deletes a realm: Handle fetches a service token, sets it on DeleteRealmHttpClient, then executes
 * the request built from the model; unlike the create handlers it returns no value.
 */
using Norrabex.Keycloak.Clients.DeleteRealms;
using Norrabex.Keycloak.Requests;

using Microsoft.Extensions.DependencyInjection;

namespace Norrabex.Keycloak.Handlers;

public class DeleteRealmRequestHandler : IKeycloakRequestHandler<DeleteRealmRequestModel>
{
    private IServiceProvider _provider;
    private readonly DeleteRealmHttpClient _client;

    public DeleteRealmRequestHandler(IServiceProvider provider)
    {
        _provider = provider;
        _client = _provider.GetRequiredService<DeleteRealmHttpClient>();
    }

    public async Task Handle(DeleteRealmRequestModel request, CancellationToken cancellationToken)
    {
        var token = await GetServiceToken(cancellationToken);
        _client.SetConfig("service_token", token);

        // Awaited so failures surface to the caller; any result the client produces is discarded.
        await _client.ExecuteAsync(DeleteRealmRequest.FromRequestModel(request), cancellationToken);
    }
    private async Task<string> GetServiceToken(CancellationToken cancellation)
    {
        var handle = _provider.GetRequiredService<ServiceTokenRequestHandler>();
        var response = await handle.Handle(new ServiceTokenRequestModel(), cancellation);

        return response.AccessToken;
    }
}
