/*
 * Changes a realm's session and access-token lifetimes with a PUT to the admin realm path. Unlike
 * the other clients, it takes no config resolver: the realm name comes from the message.
 * ExecuteAsync builds the body itself from RealmTokenRepresentation, which repeats the three
 * lifetime values but leaves out the realm. FromRequestModel copies all four values unchanged.
 */
namespace Norrabex.Keycloak.Clients.UpdateRealmTokens;

internal class UpdateRealmTokenHttpClient : BaseClient
{
    private readonly string _keycloakUrl;
    private readonly IHttpClientFactory _factory;

    public UpdateRealmTokenHttpClient(IServiceProvider provider) : base(provider)
    {
        _keycloakUrl = provider.GetRequiredKeyedService<string>("keycloak__url");
        _factory = provider.GetRequiredService<IHttpClientFactory>();
    }

    public async Task ExecuteAsync(UpdateRealmTokenRequest message, CancellationToken cancellation = default)
    {
        using var client = _factory.CreateClient("keycloak");
        PrepareHeaders(client.DefaultRequestHeaders);

        // Only the three lifetimes go into the body; Realm is left out because it already names
        // the target in the path.
        var representation = new RealmTokenRepresentation
        {
            SsoSessionIdleTimeout = message.SsoSessionIdleTimeout,
            SsoSessionMaxLifespan = message.SsoSessionMaxLifespan,
            AccessTokenLifespan = message.AccessTokenLifespan,
        };

        var content = new StringContent(await Serializer.SerializeAsync(representation), Encoding.UTF8, "application/json");
        // The realm is trimmed of outer slashes, so "/demo/" gives "admin/realms/demo". An unset
        // Realm leaves just "admin/realms/".
        var request = new HttpRequestMessage
        {
            Method = HttpMethod.Put,
            RequestUri = KeycloakUtils.AppendUri(_keycloakUrl, $"admin/realms/{message.Realm.Trim('/')}"),
            Content = content,
        };

        var response = await client.SendAsync(request, cancellation);

        await CheckResponse(response, cancellation);
    }
}

internal class UpdateRealmTokenRequest
{
    public string Realm { get; set; } = string.Empty;

    /// <summary>
    /// These are nullable, so a lifetime left unset can be told apart from an explicit zero.
    /// </summary>
    public int? SsoSessionIdleTimeout { get; set; }

    public int? SsoSessionMaxLifespan { get; set; }

    public int? AccessTokenLifespan { get; set; }

    internal static UpdateRealmTokenRequest FromRequestModel(UpdateRealmTokenRequestModel model)
    {
        return new UpdateRealmTokenRequest
        {
            Realm = model.Realm,
            SsoSessionIdleTimeout = model.SsoSessionIdleTimeout,
            SsoSessionMaxLifespan = model.SsoSessionMaxLifespan,
            AccessTokenLifespan = model.AccessTokenLifespan,
        };
    }
}

/// <summary>
/// Defines the body shape for the realm update. It mirrors the three lifetimes of
/// UpdateRealmTokenRequest and omits Realm.
/// </summary>
internal class RealmTokenRepresentation
{
    public int? SsoSessionIdleTimeout { get; set; }

    public int? SsoSessionMaxLifespan { get; set; }

    public int? AccessTokenLifespan { get; set; }
}
