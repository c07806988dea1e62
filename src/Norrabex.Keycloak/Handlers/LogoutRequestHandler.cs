/*
 * Converts a LogoutRequestModel into a LogoutRequest and awaits LogoutHttpClient with it. Any
 * result of that call is discarded, so callers see only completion or an exception raised by the
 * client.
 */
using Norrabex.Keycloak.Clients.Logouts;
using Norrabex.Keycloak.Requests;
using Microsoft.Extensions.DependencyInjection;

namespace Norrabex.Keycloak.Handlers;

public class LogoutRequestHandler : IKeycloakRequestHandler<LogoutRequestModel>
{
    private readonly LogoutHttpClient _client;

    public LogoutRequestHandler(IServiceProvider provider)
    {
        _client = provider.GetRequiredService<LogoutHttpClient>();
    }

    public async Task Handle(LogoutRequestModel request, CancellationToken cancellationToken)
    {
        await _client.ExecuteAsync(LogoutRequest.FromRequestModel(request), cancellationToken);
    }
}
