using Norrabex.Keycloak.Resolvers;
using Microsoft.Extensions.DependencyInjection;

namespace Norrabex.Keycloak.Clients.GetUserProfiles;

#region ">> HttpClient - Class"

/// <summary>
/// <para>
/// Este HttpClient não tem compatibilidade com plugin do Keycloak
/// </para>
/// </summary>
internal class GetUserProfileHttpClient : BaseClient
{
    #region ** Private Fields
    private readonly string _keycloakUrl;
    private readonly IHttpClientFactory _factory;
    private readonly IKeycloakConfigResolver _resolver;
    #endregion

    #region >> Constructor
    /// <summary>
    /// Initializes a new instance of the <see cref="GetUserProfileHttpClient"/> class.
    /// </summary>
    /// <param name="provider"></param>
    public GetUserProfileHttpClient(IServiceProvider provider) : base(provider)
    {
        // Resolved once at construction, so a missing "keycloak__url" keyed registration makes
        // construction throw InvalidOperationException, not the first call.
        _keycloakUrl = provider.GetRequiredKeyedService<string>("keycloak__url");
        _factory = provider.GetRequiredService<IHttpClientFactory>();
        _resolver = provider.GetRequiredService<IKeycloakConfigResolver>();
    }
    #endregion

    #region >> Send Method
    /// <summary>
    /// Retorna o corpo da resposta: um usuário (por id) ou uma lista (por username)
    /// </summary>
    /// <param name="message"></param>
    /// <param name="cancellation"></param>
    /// <returns></returns>
    public async Task<string> ExecuteAsync(GetUserProfileRequest message,
                                           CancellationToken cancellation = default)
    {
        // Retorna a configuração do Keycloak para serviços do Keycloak 
        var option = await _resolver.GetOptionAsync();

        var httpRequest = await CreateRequestMessage(option, message);

        // Cria o cliente HTTP para o Keycloak
        var client = _factory.CreateClient("keycloak");

        // Headers set on DefaultRequestHeaders stay on this instance only, because
        // IHttpClientFactory hands out a new HttpClient on every CreateClient call.
        PrepareHeaders(client.DefaultRequestHeaders);

        // Chama a API do Keycloak
        var response = await client.SendAsync(httpRequest, cancellation);

        // Verifica se a resposta é válida
        await CheckResponse(response, cancellation);

        // The body is returned unparsed: a single JSON object when looked up by id, or a JSON
        // array (empty when nothing matches) when looked up by username. The caller must parse it
        // according to which field was set.
        return await response.Content.ReadAsStringAsync(cancellation);
    }
    #endregion

    #region ** Private Methods
    private async Task<HttpRequestMessage> CreateRequestMessage(KeycloakStore.KeycloakOption option,
                                                                GetUserProfileRequest request)
    {
        // Nothing is awaited; this line only keeps the method async.
        await Task.CompletedTask;

        // UserId wins whenever it is non-blank; only a null, empty or whitespace UserId falls back
        // to the username search. Slashes are trimmed off the realm ("/acme/" becomes "acme"), and
        // the username is percent-encoded ("a b+c" becomes "a%20b%2Bc"). EscapeDataString throws
        // ArgumentNullException on a null username.
        var path = string.IsNullOrWhiteSpace(request.UserId)
            ? $"admin/realms/{option.Realm?.Trim('/')}/users?username={Uri.EscapeDataString(request.Username)}"
            : $"admin/realms/{option.Realm?.Trim('/')}/users/{request.UserId}";

        return new()
        {
            Method = HttpMethod.Get,
            RequestUri = KeycloakUtils.AppendUri(_keycloakUrl, path)
        };
    }
    #endregion
}

#region ">> Request Message"

internal class GetUserProfileRequest
{
    public string UserId { get; private set; } = string.Empty;

    public string Username { get; private set; } = string.Empty;

    /// <summary>
    /// Copies both values as given, so a null from the model replaces the empty-string defaults.
    /// </summary>
    public static GetUserProfileRequest FromRequestModel(Requests.GetUserProfileRequestModel request)
    {
        return new()
        {
            UserId = request.UserId,
            Username = request.Username
        };
    }
}
#endregion

#region ">> Response Message"

internal class GetUserProfileResponse
{
    public string Id { get; set; } = string.Empty;

    public string Username { get; set; } = string.Empty;

    public string Email { get; set; } = string.Empty;

    public string FirstName { get; set; } = string.Empty;

    public string LastName { get; set; } = string.Empty;

    public bool Enabled { get; set; }

    internal GetUserProfileResponseModel ToResponseModel()
    {
        return new GetUserProfileResponseModel
        {
            Id = this.Id,
            Username = this.Username,
            Email = this.Email,
            FirstName = this.FirstName,
            LastName = this.LastName,
            Enabled = this.Enabled
        };
    }
}
#endregion
#endregion
