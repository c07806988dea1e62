/*
 * Follows the same flow as login, for token refresh: a RefreshTokenRequestModel becomes a
 * RefreshTokenRequest, RefreshTokenHttpClient executes it, and the reply is mapped to a
 * RefreshTokenResponseModel.
 */
using Norrabex.Keycloak.Clients.RefreshTokens;
using Norrabex.Keycloak.Requests;
using Norrabex.Keycloak.Responses;
using Microsoft.Extensions.DependencyInjection;

namespace Norrabex.Keycloak.Handlers;

public class RefreshTokenRequestHandler : IKeycloakHandler<RefreshTokenRequestModel, RefreshTokenResponseModel>
{
    private readonly RefreshTokenHttpClient _client;

    public RefreshTokenRequestHandler(IServiceProvider provider)
    {
        _client = provider.GetRequiredService<RefreshTokenHttpClient>();
    }
    
    public async Task<RefreshTokenResponseModel> Handle(RefreshTokenRequestModel request, CancellationToken cancellationToken)
    {
        var response = await _client.ExecuteAsync(RefreshTokenRequest.FromRequestModel(request), cancellationToken);
        // A null reply is passed to UncaughtException.Throw with IDP_REFRESH_TOKEN_FAILED, and the
        // message shown to the caller stays generic.
        if (response == null)
        {
            UncaughtException.Throw(
                "IDP_REFRESH_TOKEN_FAILED",
                "An error occurred. Please try again later.");
        }

        return response.ToResponseModel();
    }
}
