/*
 * Sends a password reset for one user to the identity provider. Handle first gets a service access
 * token from ServiceTokenRequestHandler. It stores that token and the request's user id on the
 * reset client, then executes a reset request built from the model.
 */
using Norrabex.Keycloak.Clients.ResetPasswords;
using Norrabex.Keycloak.Requests;

namespace Norrabex.Keycloak.Handlers;

public class ResetPasswordRequestHandler : IKeycloakRequestHandler<ResetPasswordRequestModel>
{
    private IServiceProvider _provider;
    private readonly ResetPasswordHttpClient _client;

    public ResetPasswordRequestHandler(IServiceProvider provider)
    {
        _provider = provider;

        _client = _provider.GetRequiredService<ResetPasswordHttpClient>();
    }

    public async Task Handle(ResetPasswordRequestModel request, CancellationToken cancellationToken)
    {
        var token = await GetServiceToken(cancellationToken);

        // Both config values are set on the one client instance held by this handler, and they are
        // set before ExecuteAsync.
        _client.SetConfig("service_token", token);

        _client.SetConfig(ResetPasswordHttpClient.UserCode, request.UserId);

        await _client.ExecuteAsync(ResetPasswordRequest.FromRequestModel(request), cancellationToken);
    }

    private async Task<string> GetServiceToken(CancellationToken cancellation)
    {
        // The token handler is resolved on each call, so a token cached for the tenant can be
        // reused here.
        var response = await _provider.GetRequiredService<ServiceTokenRequestHandler>()
            .Handle(new ServiceTokenRequestModel(), cancellation);
        return response.AccessToken;
    }
}
