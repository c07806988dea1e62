/*
 * Posts to the same plugin group-creation path as the resolver-based client, but the realm comes
 * from each request. ExecuteAsync creates the named client, applies headers and builds the path
 * from message.Realm. It sends only the group name and client roles as JSON, then checks the
 * response and returns the body text. CreateRealmGroupRequest maps a request model, including
 * Realm.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace Norrabex.Keycloak.Clients.CreateRealmGroups;

internal class CreateRealmGroupHttpClient : BaseClient
{
    private readonly string _keycloakUrl;
    private readonly IHttpClientFactory _factory;

    public CreateRealmGroupHttpClient(IServiceProvider provider)
        : base(provider)
    {
        _keycloakUrl = provider.GetRequiredKeyedService<string>("keycloak__url");
        _factory = provider.GetRequiredService<IHttpClientFactory>();
    }

    public async Task<string> ExecuteAsync(CreateRealmGroupRequest message, CancellationToken cancellation = default)
    {
        var client = _factory.CreateClient("keycloak");
        PrepareHeaders(client.DefaultRequestHeaders);

        // There is no null-conditional here, so a null Realm throws before any request is built.
        var path = $"realms/{message.Realm.Trim('/')}/norrabex-plugin/groups/create";
        var content = new StringContent(
            Serializer.Serialize(new { GroupName = message.GroupName, ClientRoles = message.ClientRoles }),
            Encoding.UTF8,
            "application/json");

        var request = new HttpRequestMessage
        {
            Method = HttpMethod.Post,
            RequestUri = KeycloakUtils.AppendUri(_keycloakUrl, path),
            Content = content
        };

        var response = await client.SendAsync(request, cancellation);
        await CheckResponse(response, cancellation);
        return await response.Content.ReadAsStringAsync(cancellation);
    }
}

internal class CreateRealmGroupRequest
{
    public string Realm { get; set; } = string.Empty;

    public string GroupName { get; set; } = string.Empty;

    public Dictionary<string, string[]> ClientRoles { get; set; } = [];

    internal static CreateRealmGroupRequest FromRequestModel(Requests.CreateRealmGroupRequestModel model) => new()
    {
        Realm = model.Realm,
        GroupName = model.GroupName,
        ClientRoles = model.ClientRoles
    };
}
