/*
 * Activates or deactivates a group through a custom plugin path in the realm, posting the group id
 * as JSON. FromRequestModel turns the model's Active flag into the word "active" or "deactive".
 * CreateRequestMessage places that word at the end of the path. ExecuteAsync resolves the options,
 * applies BaseClient headers, sends the request and calls CheckResponse.
 */
namespace Norrabex.Keycloak.Clients.UpdateGroupStatuses;

internal class UpdateGroupStatusHttpClient : BaseClient
{
    private readonly string _keycloakUrl;
    private readonly IHttpClientFactory _factory;
    private readonly IKeycloakConfigResolver _resolver;
    public UpdateGroupStatusHttpClient(IServiceProvider provider) : base(provider)
    {
        _keycloakUrl = provider.GetRequiredKeyedService<string>("keycloak__url");
        _factory = provider.GetRequiredService<IHttpClientFactory>();
        _resolver = provider.GetRequiredService<IKeycloakConfigResolver>();
    }
    public async Task ExecuteAsync(UpdateGroupStatusRequest message, CancellationToken cancellation = default)
    {
        var option = await _resolver.GetOptionAsync();

        var request = await CreateRequestMessage(option, message);


        using var client = _factory.CreateClient("keycloak");
        PrepareHeaders(client.DefaultRequestHeaders);

        var response = await client.SendAsync(request, cancellation);

        await CheckResponse(response, cancellation);
    }

    private async Task<HttpRequestMessage> CreateRequestMessage(KeycloakOption option, UpdateGroupStatusRequest request)
    {
        await Task.CompletedTask;
        // Status "deactive" in realm "master" gives
        // "realms/master/norrabex-plugin/groups/deactive". This is the public realms path, not
        // admin/realms.
        var path = $"realms/{option.Realm?.Trim('/')}/norrabex-plugin/groups/{request.Status}";

        // Only the group id goes in the body, under the lowercase name groupId; the status travels
        // in the path.
        var ser = new { groupId = request.GroupId };

        var content = new StringContent(await Serializer.SerializeAsync(ser), Encoding.UTF8, "application/json");
        return new HttpRequestMessage()
        {
            Method = HttpMethod.Post,
            RequestUri = KeycloakUtils.AppendUri(_keycloakUrl, path),
            Content = content
        };
    }
}


internal class UpdateGroupStatusRequest
{
    public string GroupId { get; set; } = string.Empty;

    public string Status { get; set; } = string.Empty;

    internal static UpdateGroupStatusRequest FromRequestModel(UpdateGroupStatusRequestModel model)
    {
        // Only two words can reach the path: Active true gives "active", and false gives
        // "deactive".
        return new UpdateGroupStatusRequest()
        {
            GroupId = model.GroupId,
            Status = model.Active ? "active" : "deactive"
        };
    }
}
