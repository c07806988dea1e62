/*
 * Creates a realm client in two steps: it fetches a service access token through
 * ServiceTokenRequestHandler, stores that token in the HTTP client's config under "service_token",
 * then runs the create request. The client's ClientId, InternalId and Secret are copied into the
 * response model.
 */
using Norrabex.Keycloak.Clients.CreateRealmClients;
using Norrabex.Keycloak.Requests;
using Norrabex.Keycloak.Responses;

using Microsoft.Extensions.DependencyInjection;

namespace Norrabex.Keycloak.Handlers;

public class CreateRealmClientRequestHandler : IKeycloakHandler<CreateRealmClientRequestModel, CreateRealmClientResponseModel>
{
    private IServiceProvider _provider;
    private readonly CreateRealmClientHttpClient _client;

    public CreateRealmClientRequestHandler(IServiceProvider provider)
    {
        _provider = provider;
        // Resolved once here, so every Handle call on this handler reuses the same client instance
        // and its config.
        _client = _provider.GetRequiredService<CreateRealmClientHttpClient>();
    }

    public async Task<CreateRealmClientResponseModel> Handle(CreateRealmClientRequestModel request, CancellationToken cancellationToken)
    {
        var token = await GetServiceToken(cancellationToken);
        // Must come before ExecuteAsync, and a new token is fetched on every call.
        _client.SetConfig("service_token", token);

        var createClientResponse = await _client.ExecuteAsync(CreateRealmClientRequest.FromRequestModel(request), cancellationToken);

        return new CreateRealmClientResponseModel
        {
            ClientId = createClientResponse.ClientId,
            InternalId = createClientResponse.InternalId,
            Secret = createClientResponse.Secret,
        };
    }
    private async Task<string> GetServiceToken(CancellationToken cancellation)
    {
        // Resolved on each call rather than stored in the constructor.
        var handle = _provider.GetRequiredService<ServiceTokenRequestHandler>();
        var response = await handle.Handle(new ServiceTokenRequestModel(), cancellation);

        return response.AccessToken;
    }
}
