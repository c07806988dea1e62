/*
 * Obtains a service token with the client-credentials grant. It POSTs the configured client id and
 * secret as a form to the realm's token endpoint and deserializes the JSON reply. ExecuteAsync
 * runs CheckResponse before reading the body, then turns the body into ServiceTokenResponse.
 * ToResponseModel maps that response field by field into the public model. ServiceTokenRequest
 * carries no data, so every value sent comes from the resolved options.
 */
namespace Norrabex.Keycloak.Clients.ServiceTokens;

internal class ServiceTokenHttpClient : BaseClient
{
    private readonly string _keycloakUrl;
    private readonly IHttpClientFactory _factory;
    private readonly IKeycloakConfigResolver _resolver;
    public ServiceTokenHttpClient(IServiceProvider provider) : base(provider)
    {
        _keycloakUrl = provider.GetRequiredKeyedService<string>("keycloak__url");
        _factory = provider.GetRequiredService<IHttpClientFactory>();
        _resolver = provider.GetRequiredService<IKeycloakConfigResolver>();
    }
    public async Task<ServiceTokenResponse> ExecuteAsync(ServiceTokenRequest message, CancellationToken cancellation = default)
    {
        var option = await _resolver.GetOptionAsync();

        var request = await CreateRequestMessage(option, message);


        // There is no PrepareHeaders call; authentication travels in the form fields.
        var client = _factory.CreateClient("keycloak");

        var response = await client.SendAsync(request, cancellation);

        await CheckResponse(response, cancellation);

        // The body is read only after CheckResponse has run on the response.
        var body = await response.Content.ReadAsStringAsync(cancellation);

        return await Serializer.DeserializeAsync<ServiceTokenResponse>(body);
    }

    private async Task<HttpRequestMessage> CreateRequestMessage(KeycloakOption option, ServiceTokenRequest request)
    {
        await Task.CompletedTask;
        // Trim strips the outer slashes, so realm "/master" gives
        // "realms/master/protocol/openid-connect/token".
        var path = $"realms/{option.Realm.Trim('/')}/protocol/openid-connect/token";
        // The grant type is fixed, and both credentials come from the options, not the message.
        var dict = new Dictionary<string, string>()
        {
            { "grant_type" , "client_credentials" },
            { "client_id", option.Client },
            { "client_secret", option.Secret }
        };
        var content = new FormUrlEncodedContent(dict);
        return new HttpRequestMessage()
        {
            Method = HttpMethod.Post,
            RequestUri = KeycloakUtils.AppendUri(_keycloakUrl, path),
            Content = content
        };
    }
}


internal class ServiceTokenRequest
{
    /// <summary>
    /// The model is ignored, because the grant needs nothing beyond the client credentials held in
    /// the options.
    /// </summary>
    internal static ServiceTokenRequest FromRequestModel(ServiceTokenRequestModel model)
    {
        return new ServiceTokenRequest();
    }
}

/// <summary>
/// Property names are snake_case so they match the reply's JSON field names when deserialized by
/// name. Fields absent from the reply keep their initializers: empty strings and zero.
/// </summary>
internal class ServiceTokenResponse
{
    public string access_token { get; set; } = string.Empty;

    public int expires_in { get; set; }

    public string refresh_token { get; set; } = string.Empty;

    public int refresh_expires_in { get; set; }

    public string token_type { get; set; } = string.Empty;

    public string session_state { get; set; } = string.Empty;

    public string scope { get; set; } = string.Empty;

    /// <summary>
    /// Copies each snake_case field one-to-one into the PascalCase model without any conversion.
    /// </summary>
    internal ServiceTokenResponseModel ToResponseModel()
    {
        return new ServiceTokenResponseModel
        {
            AccessToken = this.access_token,
            ExpiresIn = this.expires_in,
            RefreshToken = this.refresh_token,
            RefreshExpiresIn = this.refresh_expires_in,
            TokenType = this.token_type,
            SessionState = this.session_state,
            Scope = this.scope
        };
    }
}
