/*
 * Updates realm token settings. It fetches a service token, stores it as "service_token" on the
 * scoped UpdateRealmTokenHttpClient, and then executes that client with a request mapped from the
 * model.
 */
using Norrabex.Keycloak.Clients.UpdateRealmTokens;
using Norrabex.Keycloak.Requests;

namespace Norrabex.Keycloak.Handlers;

public class UpdateRealmTokenRequestHandler : IKeycloakRequestHandler<UpdateRealmTokenRequestModel>
{
    private IServiceProvider _provider;
    private readonly UpdateRealmTokenHttpClient _client;

    public UpdateRealmTokenRequestHandler(IServiceProvider provider)
    {
        _provider = provider;
        _client = _provider.GetRequiredService<UpdateRealmTokenHttpClient>();
    }

    public async Task Handle(UpdateRealmTokenRequestModel request, CancellationToken cancellationToken)
    {
        var token = await GetServiceToken(cancellationToken);
        _client.SetConfig("service_token", token);

        await _client.ExecuteAsync(UpdateRealmTokenRequest.FromRequestModel(request), cancellationToken);
    }

    private async Task<string> GetServiceToken(CancellationToken cancellation)
    {
        // ServiceTokenRequestHandler is resolved from the provider at call time, not in the
        // constructor, and its AccessToken is returned unchanged.
        var response = await _provider.GetRequiredService<ServiceTokenRequestHandler>()
            .Handle(new ServiceTokenRequestModel(), cancellation);
        return response.AccessToken;
    }
}
