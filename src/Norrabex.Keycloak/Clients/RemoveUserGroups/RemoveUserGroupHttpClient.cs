/*
 * Removes a user from one or more groups by sending one DELETE per user–group pair on the admin
 * users path. ExecuteAsync sends a single pair. ExecuteBatchAsync resolves the realm options once
 * and sends every pair at the same time. RemoveUserGroupRequest.FromRequestModel expands a model
 * holding one user and a list of groups into those pairs.
 */
namespace Norrabex.Keycloak.Clients.RemoveUserGroups;

internal class RemoveUserGroupHttpClient : BaseClient
{
    private readonly string _keycloakUrl;
    private readonly IHttpClientFactory _factory;
    private readonly IKeycloakConfigResolver _resolver;

    public RemoveUserGroupHttpClient(IServiceProvider provider) : base(provider)
    {
        _keycloakUrl = provider.GetRequiredKeyedService<string>("keycloak__url");
        _factory = provider.GetRequiredService<IHttpClientFactory>();
        _resolver = provider.GetRequiredService<IKeycloakConfigResolver>();
    }

    public async Task ExecuteAsync(RemoveUserGroupRequest message, CancellationToken cancellation = default)
    {
        var option = await _resolver.GetOptionAsync();

        var request = await CreateRequestMessage(option, message);


        using var client = _factory.CreateClient("keycloak");
        PrepareHeaders(client.DefaultRequestHeaders);

        var response = await client.SendAsync(request, cancellation);

        await CheckResponse(response, cancellation);
    }

    public async Task ExecuteBatchAsync(List<RemoveUserGroupRequest> messages, CancellationToken cancellation = default)
    {
        // The option is fetched once and shared by every request in the batch, instead of being
        // resolved per message.
        var option = await _resolver.GetOptionAsync();

        // Each message gets its own request and client, and all run concurrently. An empty list
        // completes with nothing sent. If some sends fail, the awaited WhenAll rethrows one of
        // their exceptions while the others still run to completion.
        await Task.WhenAll(messages.Select(async message =>
        {
            var request = await CreateRequestMessage(option, message);

            using var client = _factory.CreateClient("keycloak");
            PrepareHeaders(client.DefaultRequestHeaders);

            var response = await client.SendAsync(request, cancellation);

            await CheckResponse(response, cancellation);
        }));
    }

    private async Task<HttpRequestMessage> CreateRequestMessage(KeycloakOption option, RemoveUserGroupRequest request)
    {
        await Task.CompletedTask;
        // Both ids go into the path: user "u1" and group "g2" in realm "master" give
        // "admin/realms/master/users/u1/groups/g2".
        var path = $"admin/realms/{option.Realm?.Trim('/')}/users/{request.UserId}/groups/{request.GroupId}";


        // The same two ids are also serialized into a JSON body that is attached to the DELETE.
        var content = new StringContent(await Serializer.SerializeAsync(request), Encoding.UTF8, "application/json");
        return new HttpRequestMessage()
        {
            Method = HttpMethod.Delete,
            RequestUri = KeycloakUtils.AppendUri(_keycloakUrl, path),
            Content = content
        };
    }
}

internal class RemoveUserGroupRequest
{
    public string UserId { get; set; } = string.Empty;

    public string GroupId { get; set; } = string.Empty;

    internal static List<RemoveUserGroupRequest> FromRequestModel(RemoveUserGroupRequestModel model)
    {
        // Produces one request per group entry: UserId "u1" with Groups ["g1","g2"] yields two
        // requests. A repeated group yields a repeated request, and an empty Groups list yields
        // none.
        return [.. model.Groups.Select(group => new RemoveUserGroupRequest()
        {
            UserId = model.UserId,
            GroupId = group
        })];
    }
}
