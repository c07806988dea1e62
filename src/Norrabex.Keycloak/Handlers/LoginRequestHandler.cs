/*
 * Turns a LoginRequestModel into a LoginRequest, sends it through LoginHttpClient and maps the
 * reply to a LoginResponseModel. A null reply is passed to UncaughtException.Throw with the code
 * IDP_LOGIN_FAILED and a generic retry message.
 */
using Norrabex.Keycloak.Clients.Logins;
using Norrabex.Keycloak.Requests;
using Norrabex.Keycloak.Responses;
using Microsoft.Extensions.DependencyInjection;

namespace Norrabex.Keycloak.Handlers;

public class LoginRequestHandler : IKeycloakHandler<LoginRequestModel, LoginResponseModel>
{
    private readonly LoginHttpClient _client;

    public LoginRequestHandler(IServiceProvider provider)
    {
        // GetRequiredService throws if LoginHttpClient is not registered, so the error appears
        // when the handler is built.
        _client = provider.GetRequiredService<LoginHttpClient>();
    }

    public async Task<LoginResponseModel> Handle(LoginRequestModel request, CancellationToken cancellationToken)
    {
        var response = await _client.ExecuteAsync(LoginRequest.FromRequestModel(request), cancellationToken);
        if (response == null)
        {
            UncaughtException.Throw(
                "IDP_LOGIN_FAILED",
                "An error occurred. Please try again later.");
        }

        return response.ToResponseModel();
    }
}
