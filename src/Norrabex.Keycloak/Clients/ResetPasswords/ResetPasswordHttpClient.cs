/*
 * Sets a user's password through the admin reset-password endpoint, using a PUT that carries a
 * password credential. ExecuteAsync resolves the realm options, builds the request, applies
 * BaseClient headers, sends it and passes the response to CheckResponse. The target user is not
 * taken from the request; it comes from GetConfig, looked up with UserCode. ResetPasswordRequest
 * carries only the new password.
 */
namespace Norrabex.Keycloak.Clients.ResetPasswords;

internal class ResetPasswordHttpClient : BaseClient
{
    /// <summary>
    /// Key passed to GetConfig to look up the user id that goes into the reset-password path.
    /// </summary>
    internal const string UserCode = "user_code";
    private readonly string _keycloakUrl;
    private readonly IHttpClientFactory _factory;
    private readonly IKeycloakConfigResolver _resolver;
    public ResetPasswordHttpClient(IServiceProvider provider) : base(provider)
    {
        _keycloakUrl = provider.GetRequiredKeyedService<string>("keycloak__url");
        _factory = provider.GetRequiredService<IHttpClientFactory>();
        _resolver = provider.GetRequiredService<IKeycloakConfigResolver>();
    }
    public async Task ExecuteAsync(ResetPasswordRequest message, CancellationToken cancellation = default)
    {
        var option = await _resolver.GetOptionAsync();

        var request = await CreateRequestMessage(option, message);


        using var client = _factory.CreateClient("keycloak");
        PrepareHeaders(client.DefaultRequestHeaders);

        var response = await client.SendAsync(request, cancellation);

        await CheckResponse(response, cancellation);
    }

    private async Task<HttpRequestMessage> CreateRequestMessage(KeycloakOption option, ResetPasswordRequest request)
    {
        await Task.CompletedTask;
        // The user segment is read through GetConfig(UserCode), so the message itself cannot
        // choose which user is reset.
        var path = $"admin/realms/{option.Realm?.Trim('/')}/users/{GetConfig(UserCode)}/reset-password";
        // Every value is a string, so "temporary" is sent as the JSON string "false", not as a
        // boolean. "value" carries the password from the request.
        var dict = new Dictionary<string, string>()
        {
            { "type", "password" },
            { "temporary", "false" },
            { "value", request.Password }
        };
        var content = new StringContent(await Serializer.SerializeAsync(dict), Encoding.UTF8, "application/json");
        return new HttpRequestMessage()
        {
            Method = HttpMethod.Put,
            RequestUri = KeycloakUtils.AppendUri(_keycloakUrl, path),
            Content = content
        };
    }
}

internal class ResetPasswordRequest
{
    public string Password { get; private set; } = string.Empty;


    /// <summary>
    /// Copies only the password. An unset model password passes through as given.
    /// </summary>
    public static ResetPasswordRequest FromRequestModel(ResetPasswordRequestModel model)
    {
        return new ResetPasswordRequest() { Password = model.Password };
    }
}
