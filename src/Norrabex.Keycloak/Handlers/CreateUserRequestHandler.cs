/*
 * Creates a user: Handle gets a service access token from ServiceTokenRequestHandler, sets it on
 * CreateUserHttpClient as "service_token", sends the request mapped from the model and returns the
 * string result.
 */
using Norrabex.Keycloak.Clients.CreateUsers;
using Norrabex.Keycloak.Requests;

using Microsoft.Extensions.DependencyInjection;

using System;
using System.Threading;
using System.Threading.Tasks;

namespace Norrabex.Keycloak.Handlers;

public class CreateUserRequestHandler : IKeycloakHandler<CreateUserRequestModel, string>
{
    private IServiceProvider _provider;
    private readonly CreateUserHttpClient _client;

    public CreateUserRequestHandler(IServiceProvider provider)
    {
        _provider = provider;
        _client = _provider.GetRequiredService<CreateUserHttpClient>();
    }

    /// <summary>
    /// The token fetch and the create call share this cancellation token, so cancelling stops
    /// whichever step is running; an exception from either step reaches the caller.
    /// </summary>
    public async Task<string> Handle(CreateUserRequestModel request, CancellationToken cancellationToken)
    {
        var token = await GetServiceToken(cancellationToken);
        _client.SetConfig("service_token", token);

        return await _client.ExecuteAsync(CreateUserRequest.FromRequestModel(request), cancellationToken);
    }
    private async Task<string> GetServiceToken(CancellationToken cancellation)
    {
        var handle = _provider.GetRequiredService<ServiceTokenRequestHandler>();
        var response = await handle.Handle(new ServiceTokenRequestModel(), cancellation);

        return response.AccessToken;
    }
}
