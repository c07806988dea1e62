/*
 * Sends a group-creation request to a Keycloak realm's plugin endpoint, taking the realm from a
 * config resolver on each call. ExecuteAsync gets the option, builds a POST whose body is the
 * request serialized as UTF-8 JSON, and takes the named "keycloak" client from the factory. It
 * applies the base-class headers, sends the request, runs CheckResponse and returns the raw
 * response body. CreateGroupRequest copies a request model into the payload shape.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Norrabex.Keycloak.Resolvers;
using Microsoft.Extensions.DependencyInjection;

namespace Norrabex.Keycloak.Clients.CreateGroups;

internal class CreateGroupHttpClient : BaseClient
{
    private readonly string _keycloakUrl;
    private readonly IHttpClientFactory _factory;
    private readonly IKeycloakConfigResolver _resolver;

    public CreateGroupHttpClient(IServiceProvider provider)
        : base(provider)
    {
        // The base URL comes from a keyed string service, so construction throws if
        // "keycloak__url" is not registered.
        _keycloakUrl = provider.GetRequiredKeyedService<string>("keycloak__url");
        _factory = provider.GetRequiredService<IHttpClientFactory>();
        _resolver = provider.GetRequiredService<IKeycloakConfigResolver>();
    }

    public async Task<string> ExecuteAsync(CreateGroupRequest message, CancellationToken cancellation = default)
    {
        var option = await _resolver.GetOptionAsync();
        var request = await CreateRequestMessage(option, message);
        var client = _factory.CreateClient("keycloak");
        PrepareHeaders(client.DefaultRequestHeaders);

        var response = await client.SendAsync(request, cancellation);
        // The body is read only after CheckResponse returns.
        await CheckResponse(response, cancellation);
        return await response.Content.ReadAsStringAsync(cancellation);
    }

    private async Task<HttpRequestMessage> CreateRequestMessage(
        KeycloakStore.KeycloakOption option,
        CreateGroupRequest request)
    {
        // This await only satisfies the async signature and does no asynchronous work.
        await Task.CompletedTask;
        // Trim('/') turns "/sales/" into "sales". A null Realm leaves an empty segment, giving
        // "realms//norrabex-plugin/groups/create".
        var path = $"realms/{option.Realm?.Trim('/')}/norrabex-plugin/groups/create";
        var content = new StringContent(Serializer.Serialize(request), Encoding.UTF8, "application/json");

        return new HttpRequestMessage
        {
            Method = HttpMethod.Post,
            RequestUri = KeycloakUtils.AppendUri(_keycloakUrl, path),
            Content = content
        };
    }
}

internal class CreateGroupRequest
{
    public string GroupName { get; set; } = string.Empty;

    public Dictionary<string, string[]> ClientRoles { get; set; } = [];

    internal static CreateGroupRequest FromRequestModel(Requests.CreateGroupRequestModel model) => new()
    {
        GroupName = model.GroupName,
        ClientRoles = model.ClientRoles
    };
}
