/*
 * Creates a Keycloak subgroup. It first gets a new service token, stores it on the shared
 * CreateSubGroupHttpClient, and then runs that client with a request converted from the model. The
 * string the client returns is passed back unchanged. A new token is fetched on every Handle call,
 * so an expired token is not reused.
 */
namespace Norrabex.Keycloak.Handlers;

using Clients.CreateSubGroups;
using Requests;

public class CreateSubGroupRequestHandler : IKeycloakHandler<CreateSubGroupRequestModel, string>
{
    private readonly CreateSubGroupHttpClient        _client;
    private readonly IServiceProvider _provider;

    public CreateSubGroupRequestHandler(IServiceProvider provider)
    {
        _provider = provider;
        _client   = provider.GetRequiredService<CreateSubGroupHttpClient>();
    }

    public async Task<string> Handle(CreateSubGroupRequestModel request, CancellationToken cancellationToken)
    {
        var serviceToken = await GetServiceToken(cancellationToken);
        // This must happen before ExecuteAsync, which reads "service_token" when it builds the
        // request headers.
        _client.SetConfig("service_token", serviceToken);
        return await _client.ExecuteAsync(CreateSubGroupRequest.FromRequestModel(request), cancellationToken);
    }
    
    /// <summary>
    /// Resolves ServiceTokenRequestHandler on each call and returns only the access token from its
    /// response.
    /// </summary>
    private async Task<string> GetServiceToken(CancellationToken cancellation)
    {
        var handler = _provider.GetRequiredService<ServiceTokenRequestHandler>();
        var   model   = new ServiceTokenRequestModel();
        var tokenResponse = await handler.Handle(model, cancellation);
        return tokenResponse.AccessToken;
    }
}
