/*
 * Enables or disables a user with a PUT to the admin users path; the JSON body carries the Enabled
 * flag. ExecuteAsync resolves the realm options, builds the request from SetStatusUserRequest,
 * applies BaseClient headers and passes the response to CheckResponse. The user id appears only in
 * the path.
 */
using Newtonsoft.Json;

namespace Norrabex.Keycloak.Clients.SetStatusUsers;

internal class SetStatusUserHttpClient : BaseClient
{
    private readonly string _keycloakUrl;
    private readonly IHttpClientFactory _factory;
    private readonly IKeycloakConfigResolver _resolver;

    public SetStatusUserHttpClient(IServiceProvider provider) : base(provider)
    {
        _keycloakUrl = provider.GetRequiredKeyedService<string>("keycloak__url");
        _factory = provider.GetRequiredService<IHttpClientFactory>();
        _resolver = provider.GetRequiredService<IKeycloakConfigResolver>();
    }

    public async Task ExecuteAsync(SetStatusUserRequest message, CancellationToken cancellation = default)
    {
        var option = await _resolver.GetOptionAsync();

        var request = await CreateRequestMessage(option, message);


        using var client = _factory.CreateClient("keycloak");
        PrepareHeaders(client.DefaultRequestHeaders);

        var response = await client.SendAsync(request, cancellation);

        await CheckResponse(response, cancellation);
    }

    private async Task<HttpRequestMessage> CreateRequestMessage(KeycloakOption option, SetStatusUserRequest request)
    {
        await Task.CompletedTask;
        // UserId "u1" in realm "master" gives "admin/realms/master/users/u1".
        var path = $"admin/realms/{option.Realm?.Trim('/')}/users/{request.UserId}";

        var content = new StringContent(await Serializer.SerializeAsync(request), Encoding.UTF8, "application/json");
        return new HttpRequestMessage()
        {
            Method = HttpMethod.Put,
            RequestUri = KeycloakUtils.AppendUri(_keycloakUrl, path),
            Content = content
        };
    }
}



internal class SetStatusUserRequest
{
    /// <summary>
    /// This Newtonsoft attribute keeps UserId out of the body when Serializer is Newtonsoft-based,
    /// which leaves only Enabled in the JSON.
    /// </summary>
    [JsonIgnore]
    public string UserId { get; set; } = string.Empty;

    public bool Enabled { get; set; }

    internal static SetStatusUserRequest FromRequestModel(SetStatusUserRequestModel model)
    {
        // Both values are copied as given: Enabled false asks for a disabled user, true for an
        // enabled one.
        return new SetStatusUserRequest() { UserId = model.UserId, Enabled = model.Enabled };
    }
}
