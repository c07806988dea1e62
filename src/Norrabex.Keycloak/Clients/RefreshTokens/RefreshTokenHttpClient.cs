/*
 * Exchanges a refresh token for a new token set at the realm's OpenID Connect token endpoint.
 * ExecuteAsync first resolves the Keycloak option, whose realm, client id and secret feed
 * CreateRequestMessage. It then posts the form through the named "keycloak" client and lets
 * CheckResponse judge the reply. Finally it deserializes the JSON body into RefreshTokenResponse,
 * which ToResponseModel copies into RefreshTokenResponseModel. Unlike the create, delete and group
 * clients, it never calls PrepareHeaders.
 */
using System.Collections.Generic;
using System.Net.Http;
using Norrabex.Keycloak.Resolvers;
using Microsoft.Extensions.DependencyInjection;

namespace Norrabex.Keycloak.Clients.RefreshTokens;

#region ">> HttpClient - Class"

/// <summary>
/// <para>
/// Este HttpClient não tem compatibilidade com plugin do Keycloak
/// </para>
/// </summary>
internal class RefreshTokenHttpClient : BaseClient
{
    #region ** Private Fields
    /// <summary>
    /// Base address read from the keyed string service "keycloak__url"; AppendUri joins it with
    /// each request path.
    /// </summary>
    private readonly string _keycloakUrl;
    private readonly IHttpClientFactory _factory;
    private readonly IKeycloakConfigResolver _resolver;
    #endregion

    #region >> Constructor
    /// <summary>
    /// Initializes a new instance of the <see cref="RefreshTokenHttpClient"/> class.
    /// </summary>
    /// <param name="provider"></param>
    public RefreshTokenHttpClient(IServiceProvider provider) : base(provider)
    {
        // Each GetRequired call throws when its service is not registered, so a missing URL,
        // factory or resolver fails when the client is built rather than when a request is sent.
        _keycloakUrl = provider.GetRequiredKeyedService<string>("keycloak__url");
        _factory = provider.GetRequiredService<IHttpClientFactory>();
        _resolver = provider.GetRequiredService<IKeycloakConfigResolver>();
    }
    #endregion

    #region >> Send Method
    /// <summary>
    /// 
    /// </summary>
    /// <param name="message"></param>
    /// <param name="cancellation"></param>
    /// <returns></returns>
    public async Task<RefreshTokenResponse> ExecuteAsync(RefreshTokenRequest message,
                                                        CancellationToken cancellation = default)
    {
        // Retorna a configuração do Keycloak para serviços do Keycloak 
        var option = await _resolver.GetOptionAsync();

        // The option must be resolved first, because the path's realm and the form's client
        // credentials come from it.
        var httpRequest = await CreateRequestMessage(option, message);

        // Cria o cliente HTTP para o Keycloak
        var client = _factory.CreateClient("keycloak");

        // Chama a API do Keycloak
        var response = await client.SendAsync(httpRequest, cancellation);

        // Verifica se a resposta é válida
        await CheckResponse(response, cancellation);

        // Obtém o conteúdo da resposta
        var content = await response.Content.ReadAsStringAsync(cancellation);

        // Desserializa a resposta
        var model = await Serializer.DeserializeAsync<RefreshTokenResponse>(content);

        // The ! only silences the nullable warning; if the deserializer returns null, the caller
        // gets null.
        return model!;
    }
    #endregion

    #region ** Private Methods
    /// <summary>
    /// 
    /// </summary>
    /// <param name="option"></param>
    /// <param name="request"></param>
    /// <returns></returns>
    private async Task<HttpRequestMessage> CreateRequestMessage(KeycloakStore.KeycloakOption option,
                                                                RefreshTokenRequest request)
    {
        await Task.CompletedTask;

        // Trim removes slashes at the realm's ends, so "/demo/" gives
        // "realms/demo/protocol/openid-connect/token"; a null realm leaves an empty segment,
        // "realms//protocol/...".
        var path = $"realms/{option.Realm?.Trim('/')}/protocol/openid-connect/token";

        // grant_type refresh_token asks the endpoint to redeem the refresh token; the ! on client
        // and secret assumes the resolved option sets both.
        var data = new Dictionary<string, string>
        {
            { "grant_type", "refresh_token" },
            { "client_id", option.Client! },
            { "client_secret", option.Secret! },
            { "refresh_token", request.RefreshToken }
        };

        // Encodes the fields as application/x-www-form-urlencoded, the body format the token
        // endpoint reads.
        var content = new FormUrlEncodedContent(data);

        return new()
        {
            Method = HttpMethod.Post,
            RequestUri = KeycloakUtils.AppendUri(_keycloakUrl, path),
            Content = content
        };
    }
    #endregion
}

#region ">> Request Message"

/// <summary>
/// 
/// </summary>
internal class RefreshTokenRequest
{
    /// <summary>
    /// 
    /// </summary>
    public string RefreshToken { get; private set; } = string.Empty;

    /// <summary>
    /// 
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    public static RefreshTokenRequest FromRequestModel(Requests.RefreshTokenRequestModel request)
    {
        // RefreshToken has a private setter, so inside this class this factory is the only code
        // that fills it.
        return new()
        {
            RefreshToken = request.RefreshToken
        };
    }
}
#endregion

#region ">> Response Message"

/// <summary>
/// 
/// </summary>
internal class RefreshTokenResponse
{
    /// <summary>
    /// These lower-case snake_case names mirror the keys of the token endpoint's JSON body.
    /// </summary>
    public string access_token { get; set; } = string.Empty;

    /// <summary>
    /// Lifetime of the access token in seconds, as in the OAuth 2.0 expires_in field.
    /// </summary>
    public int expires_in { get; set; }

    public string refresh_token { get; set; } = string.Empty;

    public int refresh_expires_in { get; set; }

    public string token_type { get; set; } = string.Empty;

    public string session_state { get; set; } = string.Empty;

    public string scope { get; set; } = string.Empty;

    /// <summary>
    /// Copies each field one to one into the PascalCase model; no value is converted.
    /// </summary>
    internal RefreshTokenResponseModel ToResponseModel()
    {
        return new RefreshTokenResponseModel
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
#endregion
#endregion
