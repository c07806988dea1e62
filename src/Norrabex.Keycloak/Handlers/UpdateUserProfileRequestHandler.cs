/*
 * Updates one user's profile at the identity provider. Handle gets a cached service token from
 * ServiceTokenRequestHandler and stores it and the request's user id on the profile client. It
 * then executes an update request built from the model.
 */
using Norrabex.Keycloak.Clients.UpdateUserProfiles;
using Norrabex.Keycloak.Requests;

namespace Norrabex.Keycloak.Handlers;

public class UpdateUserProfileRequestHandler : IKeycloakRequestHandler<UpdateUserProfileRequestModel>
{
    private IServiceProvider _provider;
    private readonly UpdateUserProfileHttpClient _client;

    public UpdateUserProfileRequestHandler(IServiceProvider provider)
    {
        _provider = provider;

        _client = _provider.GetRequiredService<UpdateUserProfileHttpClient>();
    }

    public async Task Handle(UpdateUserProfileRequestModel request, CancellationToken cancellationToken)
    {
        var token = await GetServiceToken(cancellationToken);

        // The token and the user id are set on the client before ExecuteAsync, so the request is
        // built with both values.
        _client.SetConfig("service_token", token);

        _client.SetConfig(UpdateUserProfileHttpClient.UserCode, request.UserId);

        await _client.ExecuteAsync(UpdateUserProfileRequest.FromRequestModel(request), cancellationToken);
    }

    private async Task<string> GetServiceToken(CancellationToken cancellation)
    {
        // The token handler is resolved here on each call rather than in the constructor.
        var response = await _provider.GetRequiredService<ServiceTokenRequestHandler>()
            .Handle(new ServiceTokenRequestModel(), cancellation);
        return response.AccessToken;
    }
}
