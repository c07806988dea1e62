using System.Net;
using Microsoft.Extensions.DependencyInjection;

namespace Norrabex.Keycloak.Clients.DeleteRealms;

#region ">> HttpClient - Class"

/// <summary>
/// <para>
/// Este HttpClient não tem compatibilidade com plugin do Keycloak
/// </para>
/// </summary>
internal class DeleteRealmHttpClient : BaseClient
{
    #region ** Private Fields
    private readonly string _keycloakUrl;
    private readonly IHttpClientFactory _factory;
    #endregion

    #region >> Constructor
    /// <summary>
    /// Initializes a new instance of the <see cref="DeleteRealmHttpClient"/> class.
    /// </summary>
    /// <param name="provider"></param>
    public DeleteRealmHttpClient(IServiceProvider provider) : base(provider)
    {
        _keycloakUrl = provider.GetRequiredKeyedService<string>("keycloak__url");
        _factory = provider.GetRequiredService<IHttpClientFactory>();
    }
    #endregion

    #region >> Methods | Process
    /// <summary>
    /// 
    /// </summary>
    /// <param name="message"></param>
    /// <param name="cancellation"></param>
    /// <returns></returns>
    public async Task ExecuteAsync(DeleteRealmRequest message,
                                   CancellationToken cancellation = default)
    {
        // Cria o cliente HTTP para o Keycloak
        var client = _factory.CreateClient("keycloak");

        // Desativa o uso de esquemas de segurança para a chamada API
        PrepareHeaders(client.DefaultRequestHeaders);

        var httpRequest = new HttpRequestMessage
        {
            Method = HttpMethod.Delete,
            RequestUri = KeycloakUtils.AppendUri(_keycloakUrl, $"admin/realms/{message.Realm.Trim('/')}")
        };

        var response = await client.SendAsync(httpRequest, cancellation);

        // Se o realm não existir, retorna
        if(response.StatusCode == HttpStatusCode.NotFound)
            return;

        await CheckResponse(response, cancellation);
    }
    #endregion
}

#region ">> Message Request"

/// <summary>
/// 
/// </summary>
internal class DeleteRealmRequest
{
    /// <summary>
    /// 
    /// </summary>
    public string Realm { get; set; } = string.Empty;

    /// <summary>
    /// 
    /// </summary>
    /// <param name="model"></param>
    /// <returns></returns>
    internal static DeleteRealmRequest FromRequestModel(Requests.DeleteRealmRequestModel model)
    {
        return new()
        {
            Realm = model.Realm,
        };
    }
}
#endregion
#endregion
