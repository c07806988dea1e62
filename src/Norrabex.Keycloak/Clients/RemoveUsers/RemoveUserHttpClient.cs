/*
 * Deletes a Keycloak user by sending an HTTP DELETE to the admin users endpoint of the configured
 * realm. ExecuteAsync resolves the realm option, builds the request from the user id, then sends
 * it through the named "keycloak" factory client after PrepareHeaders runs on its default headers.
 * The response then goes to CheckResponse.
 */
namespace Norrabex.Keycloak.Clients.RemoveUsers;

internal class RemoveUserHttpClient : BaseClient
{
    private readonly string _keycloakUrl;
    private readonly IHttpClientFactory _factory;
    private readonly IKeycloakConfigResolver _resolver;

    public RemoveUserHttpClient(IServiceProvider provider) : base(provider)
    {
        _keycloakUrl = provider.GetRequiredKeyedService<string>("keycloak__url");
        _factory = provider.GetRequiredService<IHttpClientFactory>();
        _resolver = provider.GetRequiredService<IKeycloakConfigResolver>();
    }

    public async Task ExecuteAsync(RemoveUserRequest message, CancellationToken cancellation = default)
    {
        var option = await _resolver.GetOptionAsync();

        var request = await CreateRequestMessage(option, message);


        using var client = _factory.CreateClient("keycloak");
        PrepareHeaders(client.DefaultRequestHeaders);

        var response = await client.SendAsync(request, cancellation);

        await CheckResponse(response, cancellation);
    }


    private async Task<HttpRequestMessage> CreateRequestMessage(KeycloakOption option, RemoveUserRequest request)
    {
        await Task.CompletedTask;
        // Trim('/') drops outer slashes, so realm "/master/" gives
        // "admin/realms/master/users/{id}"; a null realm leaves an empty segment.
        var path = $"admin/realms/{option.Realm?.Trim('/')}/users/{request.UserId}";
        return new HttpRequestMessage()
        {
            Method = HttpMethod.Delete,
            RequestUri = KeycloakUtils.AppendUri(_keycloakUrl, path),
        };
    }
}

public class RemoveUserRequest
{
    /// <summary>
    /// The private setter leaves FromRequestModel as the only assigner; otherwise it stays empty.
    /// </summary>
    public string UserId { get; private set; } = string.Empty;

    public static RemoveUserRequest FromRequestModel(RemoveUserRequestModel request)
    {
        return new RemoveUserRequest() { UserId = request.UserId };
    }
}
