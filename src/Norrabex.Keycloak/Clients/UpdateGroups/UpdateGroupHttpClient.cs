/*
 * Updates a group's name and client roles by posting the whole UpdateGroupRequest as JSON to a
 * custom plugin path in the realm. FromRequestModel copies the model into the request.
 * ExecuteAsync resolves the realm options, applies BaseClient headers, sends the request and calls
 * CheckResponse. Unlike the admin group clients, this one carries the group id in the body rather
 * than in the path.
 */
using Newtonsoft.Json;

namespace Norrabex.Keycloak.Clients.UpdateGroups;

internal class UpdateGroupHttpClient : BaseClient
{
    private readonly string _keycloakUrl;
    private readonly IHttpClientFactory _factory;
    private readonly IKeycloakConfigResolver _resolver;

    public UpdateGroupHttpClient(IServiceProvider provider) : base(provider)
    {
        _keycloakUrl = provider.GetRequiredKeyedService<string>("keycloak__url");
        _factory = provider.GetRequiredService<IHttpClientFactory>();
        _resolver = provider.GetRequiredService<IKeycloakConfigResolver>();
    }

    public async Task ExecuteAsync(UpdateGroupRequest message, CancellationToken cancellation = default)
    {
        var option = await _resolver.GetOptionAsync();

        var request = await CreateRequestMessage(option, message);


        using var client = _factory.CreateClient("keycloak");
        PrepareHeaders(client.DefaultRequestHeaders);

        var response = await client.SendAsync(request, cancellation);

        await CheckResponse(response, cancellation);
    }

    private async Task<HttpRequestMessage> CreateRequestMessage(KeycloakOption option, UpdateGroupRequest request)
    {
        await Task.CompletedTask;
        // Only the realm varies in this path: realm "master" gives
        // "realms/master/norrabex-plugin/groups/update".
        var path = $"realms/{option.Realm?.Trim('/')}/norrabex-plugin/groups/update";

        // GroupId, GroupName and ClientRoles are all serialized, so the body is the only place the
        // group is identified.
        var content = new StringContent(await Serializer.SerializeAsync(request), Encoding.UTF8, "application/json");
        return new HttpRequestMessage()
        {
            Method = HttpMethod.Post,
            RequestUri = KeycloakUtils.AppendUri(_keycloakUrl, path),
            Content = content
        };
    }
}


internal class UpdateGroupRequest
{
    public string GroupId { get; set; } = string.Empty;

    public string GroupName { get; set; } = string.Empty;

    /// <summary>
    /// A request that is never filled holds an empty dictionary rather than null.
    /// </summary>
    public Dictionary<string, string[]> ClientRoles { get; set; } = [];

    internal static UpdateGroupRequest FromRequestModel(UpdateGroupRequestModel model)
    {
        // ClientRoles is assigned by reference, so the request and the model share one dictionary
        // instance.
        return new UpdateGroupRequest()
        {
            GroupId = model.GroupId,
            GroupName = model.GroupName,
            ClientRoles = model.ClientRoles
        };
    }
}
