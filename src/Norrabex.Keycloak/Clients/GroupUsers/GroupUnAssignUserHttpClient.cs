using System.Text;
using Norrabex.Keycloak.Resolvers;
using Microsoft.Extensions.DependencyInjection;

namespace Norrabex.Keycloak.Clients.GroupUsers;

#region ">> HttpClient - Class"

/// <summary>
/// <para>
/// Este HttpClient tem compatibilidade com plugin do Keycloak
/// </para>
/// </summary>
internal class GroupUnAssignUserHttpClient : BaseClient
{
    #region ** Private Fields
    private readonly string _keycloakUrl;
    private readonly IHttpClientFactory _factory;
    private readonly IKeycloakConfigResolver _resolver;
    #endregion

    #region >> Constructor
    /// <summary>
    /// Initializes a new instance of the <see cref="GroupUnAssignUserHttpClient"/> class.
    /// </summary>
    /// <param name="provider"></param>
    public GroupUnAssignUserHttpClient(IServiceProvider provider) : base(provider)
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
    public async Task ExecuteAsync(GroupUserRequest message,
                                   CancellationToken cancellation = default)
    {
        // Retorna a configuração do Keycloak para serviços do Keycloak 
        var option = await _resolver.GetOptionAsync();

        var httpRequest = await CreateRequestMessage(option, message);

        // Cria o cliente HTTP para o Keycloak
        var client = _factory.CreateClient("keycloak");

        // Desativa o uso de esquemas de segurança para a chamada API
        PrepareHeaders(client.DefaultRequestHeaders);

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
                                                                GroupUserRequest request)
    {
        await Task.CompletedTask;

        var path = $"realms/{option.Realm?.Trim('/')}/norrabex-plugin/groups/unassign-users";

        var json = await Serializer.SerializeAsync(request);

        var content = new StringContent(json, Encoding.UTF8, "application/json");

        return new()
        {
            Method = HttpMethod.Post,
            RequestUri = KeycloakUtils.AppendUri(_keycloakUrl, path),
            Content = content
        };
    }
    #endregion
}
#endregion
