using Norrabex.Keycloak.Resolvers;
using Microsoft.Extensions.DependencyInjection;

namespace Norrabex.Keycloak.Clients.GetRoles;

#region ">> HttpClient - Class"

/// <summary>
/// <para>
/// Este HttpClient não tem compatibilidade com plugin do Keycloak
/// </para>
/// </summary>
internal class GetRoleHttpClient : BaseClient
{
    #region ** Private Fields
    private readonly string _keycloakUrl;
    private readonly IHttpClientFactory _factory;
    private readonly IKeycloakConfigResolver _resolver;
    #endregion

    #region >> Constructor
    /// <summary>
    /// Initializes a new instance of the <see cref="GetRoleHttpClient"/> class.
    /// </summary>
    /// <param name="provider"></param>
    public GetRoleHttpClient(IServiceProvider provider) : base(provider)
    {
        _keycloakUrl = provider.GetRequiredKeyedService<string>("keycloak__url");
        _factory = provider.GetRequiredService<IHttpClientFactory>();
        _resolver = provider.GetRequiredService<IKeycloakConfigResolver>();
    }
    #endregion

    #region >> Send Method
    public async Task<GetRoleResponse?> ExecuteAsync(GetRoleRequest message,
                                                     CancellationToken cancellation = default)
    {
        // Retorna a configuração do Keycloak para serviços do Keycloak 
        var option = await _resolver.GetOptionAsync();

        var httpRequest = await CreateRequestMessage(option, message);

        // Cria o cliente HTTP para o Keycloak
        var client = _factory.CreateClient("keycloak");

        PrepareHeaders(client.DefaultRequestHeaders);

        // Chama a API do Keycloak
        var response = await client.SendAsync(httpRequest, cancellation);

        // Verifica se a resposta é válida
        await CheckResponse(response, cancellation);

        var content = await response.Content.ReadAsStringAsync(cancellation);

        return await Serializer.DeserializeAsync<GetRoleResponse>(content);
    }
    #endregion

    #region ** Private Methods
    private async Task<HttpRequestMessage> CreateRequestMessage(KeycloakStore.KeycloakOption option,
                                                                GetRoleRequest request)
    {
        await Task.CompletedTask;

        // ClientId é o id interno do client, como nas URLs de role-mappings
        var path = $"admin/realms/{option.Realm?.Trim('/')}/clients/{request.ClientId}/roles/{request.Role}";

        return new()
        {
            Method = HttpMethod.Get,
            RequestUri = KeycloakUtils.AppendUri(_keycloakUrl, path)
        };
    }
    #endregion
}

#region ">> Request Message"

internal class GetRoleRequest
{
    public string Role { get; private set; } = string.Empty;

    public string ClientId { get; private set; } = string.Empty;

    public static GetRoleRequest FromRequestModel(Requests.GetRoleRequestModel request)
    {
        return new()
        {
            Role = request.Role,
            ClientId = request.ClientId
        };
    }
}
#endregion

#region ">> Response Message"

internal class GetRoleResponse
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    internal RoleResponseModel ToResponseModel()
    {
        return new RoleResponseModel
        {
            Id = this.Id,
            Name = this.Name
        };
    }
}
#endregion
#endregion
