/*
 * Deletes a group through the admin REST path. It resolves the realm options, builds a DELETE
 * request for one group id and sends it on a client from the named "keycloak" factory entry.
 * ExecuteAsync runs the steps in order: options, request message, BaseClient headers, send, then
 * CheckResponse. RemoveGroupRequest carries only the group id, copied from the request model.
 */
namespace Norrabex.Keycloak.Clients.RemoveGroups;

internal class RemoveGroupHttpClient : BaseClient
{
    private readonly string _keycloakUrl;
    private readonly IHttpClientFactory _factory;
    private readonly IKeycloakConfigResolver _resolver;

    public RemoveGroupHttpClient(IServiceProvider provider) : base(provider)
    {
        // GetRequiredKeyedService throws if no string is registered under this key, so a missing
        // URL fails at construction rather than at send time.
        _keycloakUrl = provider.GetRequiredKeyedService<string>("keycloak__url");
        _factory = provider.GetRequiredService<IHttpClientFactory>();
        _resolver = provider.GetRequiredService<IKeycloakConfigResolver>();
    }

    public async Task ExecuteAsync(RemoveGroupRequest message, CancellationToken cancellation = default)
    {
        var option = await _resolver.GetOptionAsync();

        var request = await CreateRequestMessage(option, message);


        using var client = _factory.CreateClient("keycloak");
        PrepareHeaders(client.DefaultRequestHeaders);

        var response = await client.SendAsync(request, cancellation);

        await CheckResponse(response, cancellation);
    }


    private async Task<HttpRequestMessage> CreateRequestMessage(KeycloakOption option, RemoveGroupRequest request)
    {
        await Task.CompletedTask;
        // Trim strips slashes at both ends, so realm "/master/" and group "g1" give
        // "admin/realms/master/groups/g1". A null Realm leaves that segment empty.
        var path = $"admin/realms/{option.Realm?.Trim('/')}/groups/{request.GroupId}";
        return new HttpRequestMessage()
        {
            Method = HttpMethod.Delete,
            RequestUri = KeycloakUtils.AppendUri(_keycloakUrl, path),
        };
    }
}

public class RemoveGroupRequest
{
    public string GroupId { get; private set; } = string.Empty;

    public static RemoveGroupRequest FromRequestModel(RemoveGroupRequestModel request)
    {
        return new RemoveGroupRequest() { GroupId = request.GroupId };
    }
}
