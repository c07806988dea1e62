/*
 * Sends a user's group assignment to a Keycloak realm. ExecuteAsync resolves the current realm
 * option, builds a JSON POST to the realm's norrabex-plugin assign-groups path, attaches the
 * service token from the base class settings, sends the request and checks the response. Callers
 * must call SetConfig("service_token", ...) first, or the request goes out without an
 * Authorization header.
 */
using System.Text;
using Norrabex.Keycloak.Requests;
using Norrabex.Keycloak.Resolvers;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;

namespace Norrabex.Keycloak.Clients.UpdateUserGroups;

internal class UpdateUserGroupHttpClient : BaseClient
{
    private readonly string _keycloakUrl;
    private readonly IHttpClientFactory _factory;
    private readonly IKeycloakConfigResolver _resolver;

    public UpdateUserGroupHttpClient(IServiceProvider provider) : base(provider)
    {
        _keycloakUrl = provider.GetRequiredKeyedService<string>("keycloak__url");
        _factory = provider.GetRequiredService<IHttpClientFactory>();

        _resolver = provider.GetRequiredService<IKeycloakConfigResolver>();
    }

    public async Task ExecuteAsync(UpdateUserGroupRequest message, CancellationToken cancellation = default)
    {
        var option = await _resolver.GetOptionAsync(); 
        
        var requestMessage = await CreateRequestMessage(option, message);

        // Each CreateClient call returns a new HttpClient, so headers added to its
        // DefaultRequestHeaders do not carry over to other calls.
        var httpClient = _factory.CreateClient("keycloak");

        PrepareHeaders(httpClient.DefaultRequestHeaders);

        var response = await httpClient.SendAsync(requestMessage, cancellation);

        await CheckResponse(response, cancellation);
    }

    private async Task<HttpRequestMessage> CreateRequestMessage(KeycloakStore.KeycloakOption option, UpdateUserGroupRequest request)
    {
        await Task.CompletedTask;

        // Leading and trailing slashes are trimmed from the realm; for example "/acme/" gives
        // "realms/acme/norrabex-plugin/users/assign-groups". A null realm is interpolated as
        // empty.
        var path = $"realms/{option.Realm?.Trim('/')}/norrabex-plugin/users/assign-groups";

        var body = new StringContent(await Serializer.SerializeAsync(request), Encoding.UTF8, "application/json");

        var requestMessage = new HttpRequestMessage
        {
            Method = HttpMethod.Post,
            RequestUri = KeycloakUtils.AppendUri(_keycloakUrl, path),
            Content = body
        };

        return requestMessage;
    }
}

internal class UpdateUserGroupRequest
{
    internal static UpdateUserGroupRequest FromRequestModel(UpdateUserGroupRequestModel model)
    {
        return new UpdateUserGroupRequest
        {
            UserId = model.UserId,
            Groups = model.Groups
        };
    }

    public string UserId { get; set; } = string.Empty;
    public List<string> Groups { get; set; } = new();
}
