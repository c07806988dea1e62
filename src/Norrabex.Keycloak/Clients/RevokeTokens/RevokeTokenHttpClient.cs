/*
 * Revokes an access token by POSTing a form to the realm's OpenID Connect revoke endpoint.
 * ExecuteAsync resolves the realm options and builds the form from the client credentials in those
 * options plus the token from the message. It then sends the form and hands the response to
 * CheckResponse. RevokeTokenRequest holds only the token, set through FromRequestModel.
 */
namespace Norrabex.Keycloak.Clients.RevokeTokens;

internal class RevokeTokenHttpClient : BaseClient
{
    private readonly string _keycloakUrl;
    private readonly IHttpClientFactory _factory;
    private readonly IKeycloakConfigResolver _resolver;

    public RevokeTokenHttpClient(IServiceProvider provider) : base(provider)
    {
        _keycloakUrl = provider.GetRequiredKeyedService<string>("keycloak__url");
        _factory = provider.GetRequiredService<IHttpClientFactory>();
        _resolver = provider.GetRequiredService<IKeycloakConfigResolver>();
    }

    public async Task ExecuteAsync(RevokeTokenRequest message, CancellationToken cancellation = default)
    {
        var option = await _resolver.GetOptionAsync();

        var request = await CreateRequestMessage(option, message);


        // There is no PrepareHeaders call here; the client identifies itself with client_id and
        // client_secret in the form body instead.
        using var client = _factory.CreateClient("keycloak");

        var response = await client.SendAsync(request, cancellation);

        await CheckResponse(response, cancellation);
    }


    private async Task<HttpRequestMessage> CreateRequestMessage(KeycloakOption option, RevokeTokenRequest request)
    {
        await Task.CompletedTask;
        // Uses the public realms path, not admin/realms: realm "master" gives
        // "realms/master/protocol/openid-connect/revoke".
        var path = $"realms/{option.Realm?.Trim('/')}/protocol/openid-connect/revoke";
        // The form fields are the client credentials from the resolved options, the token to
        // revoke, and a hint marking that token as an access token.
        var dict = new Dictionary<string, string>()
        {
            { "client_id",  option.Client },
            { "client_secret", option.Secret },
            { "token", request.AccessToken },
            {"token_type_hint", "access_token" }
        };
        // FormUrlEncodedContent sends these pairs as application/x-www-form-urlencoded rather than
        // JSON.
        var content = new FormUrlEncodedContent(dict);
        return new HttpRequestMessage()
        {
            Method = HttpMethod.Post,
            RequestUri = KeycloakUtils.AppendUri(_keycloakUrl, path),
            Content = content
        };
    }
}

public class RevokeTokenRequest
{
    public string AccessToken { get; private set; } = string.Empty;


    public static RevokeTokenRequest FromRequestModel(RevokeTokenRequestModel request)
    {
        return new RevokeTokenRequest() { AccessToken = request.AccessToken };
    }
}
