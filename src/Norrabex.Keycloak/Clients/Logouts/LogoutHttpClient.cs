using System.Collections.Generic;
using System.Net.Http;
using Norrabex.Keycloak.Resolvers;
using Microsoft.Extensions.DependencyInjection;

namespace Norrabex.Keycloak.Clients.Logouts;

#region ">> HttpClient - Class"

/// <summary>
/// <para>
/// Este HttpClient não tem compatibilidade com plugin do Keycloak
/// </para>
/// </summary>
internal class LogoutHttpClient : BaseClient
{
    #region ** Private Fields
    private readonly string _keycloakUrl;
    private readonly IHttpClientFactory _factory;
    private readonly IKeycloakConfigResolver _resolver;
    #endregion

    #region >> Constructor
    /// <summary>
    /// Initializes a new instance of the <see cref="LogoutHttpClient"/> class.
    /// </summary>
    /// <param name="provider"></param>
    public LogoutHttpClient(IServiceProvider provider) : base(provider)
    {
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
    public async Task ExecuteAsync(LogoutRequest message,
                                   CancellationToken cancellation = default)
    {
        // Retorna a configuração do Keycloak para serviços do Keycloak 
        var option = await _resolver.GetOptionAsync();

        var httpRequest = await CreateRequestMessage(option, message);

        // Cria o cliente HTTP para o Keycloak
        var client = _factory.CreateClient("keycloak");

        // Chama a API do Keycloak
        var response = await client.SendAsync(httpRequest, cancellation);

        // Verifica se a resposta é válida
        await CheckResponse(response, cancellation);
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
                                                                LogoutRequest request)
    {
        await Task.CompletedTask;

        var path = $"realms/{option.Realm?.Trim('/')}/protocol/openid-connect/logout";

        var data = new Dictionary<string, string>
        {
            { "client_id", option.Client! },
            { "client_secret", option.Secret! },
            { "refresh_token", request.RefreshToken }
        };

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
internal class LogoutRequest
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
    public static LogoutRequest FromRequestModel(Requests.LogoutRequestModel request)
    {
        return new()
        {
            RefreshToken = request.RefreshToken
        };
    }
}
#endregion
#endregion
