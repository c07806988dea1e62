/*
 * Creates a realm by posting the serialized request to admin/realms. An existing realm counts as
 * success. A 409 Conflict returns at once. Any other status goes through CheckResponse. Both paths
 * return the requested realm name, not the response body.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace Norrabex.Keycloak.Clients.CreateRealms;

internal class CreateRealmHttpClient : BaseClient
{
    private readonly string _keycloakUrl;
    private readonly IHttpClientFactory _factory;

    public CreateRealmHttpClient(IServiceProvider provider)
        : base(provider)
    {
        _keycloakUrl = provider.GetRequiredKeyedService<string>("keycloak__url");
        _factory = provider.GetRequiredService<IHttpClientFactory>();
    }

    public async Task<string> ExecuteAsync(CreateRealmRequest message, CancellationToken cancellation = default)
    {
        var client = _factory.CreateClient("keycloak");
        PrepareHeaders(client.DefaultRequestHeaders);

        var content = new StringContent(await Serializer.SerializeAsync(message), Encoding.UTF8, "application/json");
        var request = new HttpRequestMessage
        {
            Method = HttpMethod.Post,
            RequestUri = KeycloakUtils.AppendUri(_keycloakUrl, "admin/realms"),
            Content = content
        };

        var response = await client.SendAsync(request, cancellation);
        // On a 409, CheckResponse is skipped, so a second call with the same name returns that
        // name instead of going through the check.
        if (response.StatusCode == HttpStatusCode.Conflict)
        {
            return message.Realm;
        }

        await CheckResponse(response, cancellation);
        return message.Realm;
    }
}

internal class CreateRealmRequest
{
    public string Realm { get; set; } = string.Empty;

    /// <summary>
    /// FromRequestModel never sets Enabled, so mapped requests always serialize Enabled as true.
    /// </summary>
    public bool Enabled { get; set; } = true;

    internal static CreateRealmRequest FromRequestModel(Requests.CreateRealmRequestModel model) => new()
    {
        Realm = model.Realm
    };
}
