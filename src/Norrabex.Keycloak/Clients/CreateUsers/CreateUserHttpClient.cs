using System.Collections.Generic;
using System.Text;
using Norrabex.Keycloak.Resolvers;
using Microsoft.Extensions.DependencyInjection;

namespace Norrabex.Keycloak.Clients.CreateUsers;

#region ">> HttpClient - Class"

/// <summary>
/// <para>
/// Este HttpClient não tem compatibilidade com plugin do Keycloak
/// </para>
/// </summary>
internal class CreateUserHttpClient : BaseClient
{
    #region ** Private Fields
    private readonly string _keycloakUrl;
    private readonly IHttpClientFactory _factory;
    private readonly IKeycloakConfigResolver _resolver;
    #endregion

    #region >> Constructor
    /// <summary>
    /// Initializes a new instance of the <see cref="CreateUserHttpClient"/> class.
    /// </summary>
    /// <param name="provider"></param>
    public CreateUserHttpClient(IServiceProvider provider) : base(provider)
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
    public async Task<string> ExecuteAsync(CreateUserRequest message,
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

        // Obtém o cabeçalho Location da resposta
        var locationHeader = response.Headers.Location?.ToString() ?? string.Empty;

        // Verifica se o cabeçalho Location está vazio
        if(string.IsNullOrEmpty(locationHeader))
            return string.Empty;

        // Extrai o ID do usuário do cabeçalho Location
        var id = locationHeader[(locationHeader.LastIndexOf('/') + 1)..];

        return id;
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
                                                                CreateUserRequest request)
    {
        await Task.CompletedTask;

        var path = $"admin/realms/{option.Realm?.Trim('/')}/users";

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

/// <summary>
/// 
/// </summary>
internal class CreateUserRequest
{
    /// <summary>
    /// 
    /// </summary>
    public string Username { get; set; } = string.Empty;

    /// <summary>
    /// 
    /// </summary>
    public string Email { get; set; } = string.Empty;

    /// <summary>
    /// 
    /// </summary>
    public bool EmailVerified { get; set; }

    /// <summary>
    /// 
    /// </summary>
    public string FirstName { get; set; } = string.Empty;

    /// <summary>
    /// 
    /// </summary>
    public string LastName { get; set; } = string.Empty;

    /// <summary>
    /// 
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// 
    /// </summary>
    public List<KeycloakCredential>? Credentials { get; set; }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="model"></param>
    /// <returns></returns>
    internal static CreateUserRequest FromRequestModel(Requests.CreateUserRequestModel model)
    {
        var result = new CreateUserRequest()
        {
            Username = model.Username,
            Enabled = model.Enabled,
            FirstName = model.FirstName,
            LastName = model.LastName,
            Email = model.Email,
            EmailVerified = model.EmailVerified
        };

        if(!string.IsNullOrEmpty(model.Password))
        {
            result.Credentials =
            [
                new KeycloakCredential
                {
                    Type = "password",
                    Value = model.Password,
                    Temporary = false
                }
            ];
        }

        return result;
    }
}

/// <summary>
/// 
/// </summary>
internal class KeycloakCredential
{
    public string Type { get; set; } = string.Empty;

    public string Value { get; set; } = string.Empty;

    public bool Temporary { get; set; }
}

#endregion
