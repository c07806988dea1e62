/*
 * Provisions a confidential OpenID Connect client in a Keycloak realm through the admin REST API
 * and returns its ids and secret. ExecuteAsync runs a fixed sequence on one named HttpClient:
 * create the client (or find it on 409 Conflict), add each client role, optionally grant the
 * service-account user roles from the realm-management client, then read the client secret. Every
 * later step needs the internal id that the first step yields, so the order cannot change. A
 * conflict is treated as an already-existing resource, so the same request can be repeated. The
 * remaining types are the request, response and JSON shapes exchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace Norrabex.Keycloak.Clients.CreateRealmClients;

internal class CreateRealmClientHttpClient : BaseClient
{
    /// <summary>
    /// Client id of Keycloak's built-in client that owns the realm administration roles. It is
    /// looked up by this name to get its internal id before any of its roles can be fetched.
    /// </summary>
    private const string RealmManagementClientId = "realm-management";
    /// <summary>
    /// Base address resolved from the keyed string service "keycloak__url"; every request URI below
    /// is built from it with KeycloakUtils.AppendUri.
    /// </summary>
    private readonly string _keycloakUrl;
    private readonly IHttpClientFactory _factory;

    public CreateRealmClientHttpClient(IServiceProvider provider)
        : base(provider)
    {
        _keycloakUrl = provider.GetRequiredKeyedService<string>("keycloak__url");
        _factory = provider.GetRequiredService<IHttpClientFactory>();
    }

    public async Task<CreateRealmClientResponse> ExecuteAsync(CreateRealmClientRequest message, CancellationToken cancellation = default)
    {
        // Trimming slashes lets callers pass "/demo/" or "demo" and still get a single path
        // segment in each admin URL.
        var realm = message.Realm.Trim('/');
        var client = _factory.CreateClient("keycloak");
        // Headers are set once on this client's defaults, so every request in the sequence carries
        // them.
        PrepareHeaders(client.DefaultRequestHeaders);

        // The admin API uses the internal id, not the textual ClientId, in client sub-resource
        // paths, so it must be obtained before any role or secret call.
        var internalId = await CreateClient(client, realm, message, cancellation);
        // Roles are created one at a time. An existing role (409) is skipped, so a duplicate name
        // in ClientRoles is harmless.
        foreach (var role in message.ClientRoles)
        {
            await CreateClientRole(client, realm, internalId, role, cancellation);
        }

        // Skipping the call on an empty list also avoids the service-account and realm-management
        // lookups.
        if (message.RealmManagementRoles.Count > 0)
        {
            await AssignServiceAccountRoles(client, realm, internalId, message.RealmManagementRoles, cancellation);
        }

        // The secret is read back from the server rather than echoed from the request. It
        // therefore holds the server's value when none was supplied, and the stored one when the
        // client already existed.
        var secret = await GetClientSecret(client, realm, internalId, cancellation);
        return new CreateRealmClientResponse
        {
            ClientId = message.ClientId,
            InternalId = internalId,
            Secret = secret
        };
    }

    /// <summary>
    /// Returns the client's internal id, taken from the Location header when present and otherwise
    /// found by querying on ClientId.
    /// </summary>
    private async Task<string> CreateClient(HttpClient client, string realm, CreateRealmClientRequest message, CancellationToken cancellation)
    {
        // An empty request secret becomes null instead of an empty string; every other setting
        // comes from ClientRepresentation's defaults.
        var representation = new ClientRepresentation
        {
            ClientId = message.ClientId,
            Secret = string.IsNullOrEmpty(message.Secret) ? null : message.Secret
        };

        var content = new StringContent(await Serializer.SerializeAsync(representation), Encoding.UTF8, "application/json");
        var request = new HttpRequestMessage
        {
            Method = HttpMethod.Post,
            RequestUri = KeycloakUtils.AppendUri(_keycloakUrl, $"admin/realms/{realm}/clients"),
            Content = content
        };

        var response = await client.SendAsync(request, cancellation);
        // 409 means a client with this ClientId already exists. Its id is looked up and returned,
        // and the representation sent here is not applied to it.
        if (response.StatusCode == HttpStatusCode.Conflict)
        {
            return await GetClientInternalId(client, realm, message.ClientId, cancellation);
        }

        await CheckResponse(response, cancellation);
        var location = response.Headers.Location?.ToString() ?? string.Empty;
        if (!string.IsNullOrEmpty(location))
        {
            // The id is the last path segment. For ".../admin/realms/demo/clients/3f2a",
            // LastIndexOf finds the final '/' and the slice yields "3f2a". With no '/', the index
            // is -1 and the whole string is returned.
            var index = location.LastIndexOf('/');
            return location[(index + 1)..];
        }

        // Fallback for a success response that carries no Location header.
        return await GetClientInternalId(client, realm, message.ClientId, cancellation);
    }

    /// <summary>
    /// Queries the client list filtered by clientId and takes the first match's Id. An empty or
    /// null list gives an empty string rather than an exception.
    /// </summary>
    private async Task<string> GetClientInternalId(HttpClient client, string realm, string clientId, CancellationToken cancellation)
    {
        var request = new HttpRequestMessage
        {
            Method = HttpMethod.Get,
            RequestUri = KeycloakUtils.AppendUri(_keycloakUrl, $"admin/realms/{realm}/clients?clientId={clientId}")
        };

        var response = await client.SendAsync(request, cancellation);
        await CheckResponse(response, cancellation);
        var json = await response.Content.ReadAsStringAsync(cancellation);
        var clients = await Serializer.DeserializeAsync<List<ClientLookupResponse>>(json);

        return clients?.FirstOrDefault()?.Id ?? string.Empty;
    }

    private async Task CreateClientRole(HttpClient client, string realm, string internalId, string roleName, CancellationToken cancellation)
    {
        var content = new StringContent(
            await Serializer.SerializeAsync(new { Name = roleName }),
            Encoding.UTF8,
            "application/json");

        var request = new HttpRequestMessage
        {
            Method = HttpMethod.Post,
            RequestUri = KeycloakUtils.AppendUri(_keycloakUrl, $"admin/realms/{realm}/clients/{internalId}/roles"),
            Content = content
        };

        var response = await client.SendAsync(request, cancellation);
        // An already-existing role counts as success.
        if (response.StatusCode == HttpStatusCode.Conflict)
        {
            return;
        }

        await CheckResponse(response, cancellation);
    }

    private async Task AssignServiceAccountRoles(
        HttpClient client,
        string realm,
        string internalId,
        List<string> roleNames,
        CancellationToken cancellation)
    {
        // Roles are mapped onto the client's service-account user, so that user's id is needed
        // first. An empty id ends the method without assigning anything.
        var serviceAccountUserId = await GetServiceAccountUserId(client, realm, internalId, cancellation);
        if (string.IsNullOrEmpty(serviceAccountUserId))
        {
            return;
        }

        // The roles live under the realm-management client's internal id. If that client is not
        // found, the assignment is skipped without error.
        var realmManagementId = await GetClientInternalId(client, realm, RealmManagementClientId, cancellation);
        if (string.IsNullOrEmpty(realmManagementId))
        {
            return;
        }

        var roles = new List<KeycloakRoleRepresentation>();
        // Names that return 404 are dropped, so unknown names do not fail the request; the
        // remaining roles are posted together in one batch.
        foreach (var roleName in roleNames)
        {
            var role = await GetClientRole(client, realm, realmManagementId, roleName, cancellation);
            if (role != null)
            {
                roles.Add(role);
            }
        }

        // There is nothing to post when none of the names matched.
        if (roles.Count == 0)
        {
            return;
        }

        // The body is the full role representations (Id and Name) exactly as returned by the
        // lookups.
        var content = new StringContent(await Serializer.SerializeAsync(roles), Encoding.UTF8, "application/json");
        var request = new HttpRequestMessage
        {
            Method = HttpMethod.Post,
            RequestUri = KeycloakUtils.AppendUri(_keycloakUrl, $"admin/realms/{realm}/users/{serviceAccountUserId}/role-mappings/clients/{realmManagementId}"),
            Content = content
        };

        var response = await client.SendAsync(request, cancellation);
        // A conflict on the mapping is treated as already assigned.
        if (response.StatusCode == HttpStatusCode.Conflict)
        {
            return;
        }

        await CheckResponse(response, cancellation);
    }

    /// <summary>
    /// Returns the Id of the client's service-account user, or an empty string when the body
    /// deserializes to null.
    /// </summary>
    private async Task<string> GetServiceAccountUserId(HttpClient client, string realm, string internalId, CancellationToken cancellation)
    {
        var request = new HttpRequestMessage
        {
            Method = HttpMethod.Get,
            RequestUri = KeycloakUtils.AppendUri(_keycloakUrl, $"admin/realms/{realm}/clients/{internalId}/service-account-user")
        };

        var response = await client.SendAsync(request, cancellation);
        await CheckResponse(response, cancellation);
        var json = await response.Content.ReadAsStringAsync(cancellation);
        var user = await Serializer.DeserializeAsync<ServiceAccountUserResponse>(json);

        return user?.Id ?? string.Empty;
    }

    /// <summary>
    /// Returns null on 404 so the caller can skip unknown role names. Any other status goes through
    /// CheckResponse before the body is deserialized.
    /// </summary>
    private async Task<KeycloakRoleRepresentation?> GetClientRole(
        HttpClient client,
        string realm,
        string realmManagementId,
        string roleName,
        CancellationToken cancellation)
    {
        var request = new HttpRequestMessage
        {
            Method = HttpMethod.Get,
            RequestUri = KeycloakUtils.AppendUri(_keycloakUrl, $"admin/realms/{realm}/clients/{realmManagementId}/roles/{roleName}")
        };

        var response = await client.SendAsync(request, cancellation);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        await CheckResponse(response, cancellation);
        var json = await response.Content.ReadAsStringAsync(cancellation);
        return await Serializer.DeserializeAsync<KeycloakRoleRepresentation>(json);
    }

    /// <summary>
    /// Reads the client's credential from the client-secret endpoint; Value becomes empty when the
    /// body deserializes to null.
    /// </summary>
    private async Task<string> GetClientSecret(HttpClient client, string realm, string internalId, CancellationToken cancellation)
    {
        var request = new HttpRequestMessage
        {
            Method = HttpMethod.Get,
            RequestUri = KeycloakUtils.AppendUri(_keycloakUrl, $"admin/realms/{realm}/clients/{internalId}/client-secret")
        };

        var response = await client.SendAsync(request, cancellation);
        await CheckResponse(response, cancellation);
        var json = await response.Content.ReadAsStringAsync(cancellation);
        var secret = await Serializer.DeserializeAsync<ClientSecretResponse>(json);

        return secret?.Value ?? string.Empty;
    }
}

/// <summary>
/// Result of ExecuteAsync. ClientId echoes the request, InternalId is the server-side id, and
/// Secret is read from the server.
/// </summary>
internal class CreateRealmClientResponse
{
    public string ClientId { get; set; } = string.Empty;

    public string InternalId { get; set; } = string.Empty;

    public string Secret { get; set; } = string.Empty;
}

/// <summary>
/// JSON body for creating a client: an enabled, confidential (PublicClient false) OpenID Connect
/// client with service accounts, standard flow and direct access grants on, and empty redirect URI
/// and web origin lists.
/// </summary>
internal class ClientRepresentation
{
    public string ClientId { get; set; } = string.Empty;

    public string? Secret { get; set; }

    public bool Enabled { get; set; } = true;

    public string Protocol { get; set; } = "openid-connect";

    public bool PublicClient { get; set; }

    public bool ServiceAccountsEnabled { get; set; } = true;

    public bool StandardFlowEnabled { get; set; } = true;

    public bool DirectAccessGrantsEnabled { get; set; } = true;

    public List<string> RedirectUris { get; set; } = [];

    public List<string> WebOrigins { get; set; } = [];
}

/// <summary>
/// Input to ExecuteAsync. An empty Secret is sent as null, and an empty role list skips its step.
/// </summary>
internal class CreateRealmClientRequest
{
    public string Realm { get; set; } = string.Empty;

    public string ClientId { get; set; } = string.Empty;

    public string Secret { get; set; } = string.Empty;

    public List<string> ClientRoles { get; set; } = [];

    public List<string> RealmManagementRoles { get; set; } = [];

    /// <summary>
    /// The role lists are assigned by reference, so this request shares the model's list instances.
    /// </summary>
    internal static CreateRealmClientRequest FromRequestModel(Requests.CreateRealmClientRequestModel model) => new()
    {
        Realm = model.Realm,
        ClientId = model.ClientId,
        Secret = model.Secret,
        ClientRoles = model.ClientRoles,
        RealmManagementRoles = model.RealmManagementRoles
    };
}

internal class ClientLookupResponse
{
    public string Id { get; set; } = string.Empty;
}

/// <summary>
/// Role shape that is both read from the role lookup and posted back in the role-mapping body.
/// </summary>
internal class KeycloakRoleRepresentation
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;
}

internal class ServiceAccountUserResponse
{
    public string Id { get; set; } = string.Empty;
}

internal class ClientSecretResponse
{
    public string Value { get; set; } = string.Empty;
}
