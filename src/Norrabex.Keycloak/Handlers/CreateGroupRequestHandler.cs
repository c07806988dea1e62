/*
 * Creates a group: each Handle call fetches a service access token via ServiceTokenRequestHandler,
 * stores it on the group HTTP client under "service_token", then sends the request built from the
 * model and returns the client's string result.
 */
using Norrabex.Keycloak.Clients.CreateGroups;
using Norrabex.Keycloak.Requests;

using Microsoft.Extensions.DependencyInjection;

using System;
using System.Threading;
using System.Threading.Tasks;

namespace Norrabex.Keycloak.Handlers;

public class CreateGroupRequestHandler : IKeycloakHandler<CreateGroupRequestModel, string>
{
    private IServiceProvider _provider;
    private readonly CreateGroupHttpClient _client;

    public CreateGroupRequestHandler(IServiceProvider provider)
    {
        _provider = provider;
        // Resolved once here and reused by every Handle call on this instance.
        _client = _provider.GetRequiredService<CreateGroupHttpClient>();
    }

    public async Task<string> Handle(CreateGroupRequestModel request, CancellationToken cancellationToken)
    {
        var token = await GetServiceToken(cancellationToken);
        _client.SetConfig("service_token", token);

        return await _client.ExecuteAsync(CreateGroupRequest.FromRequestModel(request), cancellationToken);
    }
    private async Task<string> GetServiceToken(CancellationToken cancellation)
    {
        // A new token is requested on every call; nothing here caches it.
        var handle = _provider.GetRequiredService<ServiceTokenRequestHandler>();
        var response = await handle.Handle(new ServiceTokenRequestModel(), cancellation);

        return response.AccessToken;
    }
}
