/*
 * Creates a user in a Keycloak realm, optionally with a permanent password, and then adds that
 * user to a group. ExecuteAsync creates the user first because group assignment needs the user id.
 * On 409 Conflict, the existing user's id is looked up by exact username instead, so the same
 * request can be repeated. Group assignment is posted to a plugin endpoint under the realm path
 * rather than the admin API, and runs only when both a user id and a GroupId are present. The
 * method returns the user id, or an empty string when none was found.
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

namespace Norrabex.Keycloak.Clients.CreateRealmUsers;

internal class CreateRealmUserWithGroupHttpClient : BaseClient
{
    /// <summary>
    /// Credential type sent alongside the password value in the user payload.
    /// </summary>
    private const string CredentialTypePassword = "password";
    private readonly string _keycloakUrl;
    private readonly IHttpClientFactory _factory;

    public CreateRealmUserWithGroupHttpClient(IServiceProvider provider)
        : base(provider)
    {
        _keycloakUrl = provider.GetRequiredKeyedService<string>("keycloak__url");
        _factory = provider.GetRequiredService<IHttpClientFactory>();
    }

    public async Task<string> ExecuteAsync(CreateRealmUserWithGroupRequest message, CancellationToken cancellation = default)
    {
        var realm = message.Realm.Trim('/');
        var client = _factory.CreateClient("keycloak");
        PrepareHeaders(client.DefaultRequestHeaders);

        var userId = await CreateUser(client, realm, message, cancellation);
        // Both checks are needed. An empty GroupId means no group was requested, and an empty
        // userId means the lookup found no user to assign.
        if (!string.IsNullOrEmpty(userId) && !string.IsNullOrEmpty(message.GroupId))
        {
            await AssignUserToGroup(client, realm, message.GroupId, userId, cancellation);
        }

        return userId;
    }

    private async Task<string> CreateUser(
        HttpClient client,
        string realm,
        CreateRealmUserWithGroupRequest message,
        CancellationToken cancellation)
    {
        var payload = new RealmUserRepresentation
        {
            Username = message.Username,
            Email = message.Email,
            EmailVerified = message.EmailVerified,
            Enabled = message.Enabled,
            FirstName = message.FirstName,
            LastName = message.LastName
        };

        // Credentials stay null when no password is given, so the user is created without one.
        if (!string.IsNullOrEmpty(message.Password))
        {
            // Temporary is false, so this is not a password the user must change at first login.
            payload.Credentials =
            [
                new RealmUserCredential
                {
                    Type = CredentialTypePassword,
                    Value = message.Password,
                    Temporary = false
                }
            ];
        }

        var content = new StringContent(await Serializer.SerializeAsync(payload), Encoding.UTF8, "application/json");
        var request = new HttpRequestMessage
        {
            Method = HttpMethod.Post,
            RequestUri = KeycloakUtils.AppendUri(_keycloakUrl, $"admin/realms/{realm}/users"),
            Content = content
        };

        var response = await client.SendAsync(request, cancellation);
        // On 409 the id is looked up by username, and the payload sent here is not applied to the
        // existing user.
        if (response.StatusCode == HttpStatusCode.Conflict)
        {
            return await GetUserId(client, realm, message.Username, cancellation);
        }

        await CheckResponse(response, cancellation);
        var location = response.Headers.Location?.ToString() ?? string.Empty;
        if (!string.IsNullOrEmpty(location))
        {
            // Same last-segment extraction as for clients: ".../users/9c1d" yields "9c1d".
            var index = location.LastIndexOf('/');
            return location[(index + 1)..];
        }

        return await GetUserId(client, realm, message.Username, cancellation);
    }

    /// <summary>
    /// Uses exact=true so partial username matches are excluded, and escapes the name so characters
    /// such as '&amp;' or '+' keep the query intact. Returns the first Id, or an empty string.
    /// </summary>
    private async Task<string> GetUserId(
        HttpClient client,
        string realm,
        string username,
        CancellationToken cancellation)
    {
        var request = new HttpRequestMessage
        {
            Method = HttpMethod.Get,
            RequestUri = KeycloakUtils.AppendUri(_keycloakUrl, $"admin/realms/{realm}/users?username={Uri.EscapeDataString(username)}&exact=true")
        };

        var response = await client.SendAsync(request, cancellation);
        await CheckResponse(response, cancellation);

        var json = await response.Content.ReadAsStringAsync(cancellation);
        var lookup = await Serializer.DeserializeAsync<List<RealmUserLookupResponse>>(json);
        return lookup?.FirstOrDefault()?.Id ?? string.Empty;
    }

    private async Task AssignUserToGroup(
        HttpClient client,
        string realm,
        string groupId,
        string userId,
        CancellationToken cancellation)
    {
        // This path has no admin/ prefix; it targets a plugin resource on the realm, not the admin
        // REST API.
        var path = $"realms/{realm}/norrabex-plugin/groups/assign-users";
        // The single user id is wrapped in a list under Users, next to GroupId.
        var content = new StringContent(
            await Serializer.SerializeAsync(new { GroupId = groupId, Users = new List<string> { userId } }),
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
    }
}

/// <summary>
/// Input to ExecuteAsync. An empty Password skips the credential, and an empty GroupId skips group
/// assignment.
/// </summary>
internal class CreateRealmUserWithGroupRequest
{
    public string Realm { get; set; } = string.Empty;

    public string Username { get; set; } = string.Empty;

    public string Email { get; set; } = string.Empty;

    public bool EmailVerified { get; set; }

    public bool Enabled { get; set; }

    public string FirstName { get; set; } = string.Empty;

    public string LastName { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;

    public string GroupId { get; set; } = string.Empty;

    internal static CreateRealmUserWithGroupRequest FromRequestModel(Requests.CreateRealmUserWithGroupRequestModel model) => new()
    {
        Realm = model.Realm,
        Username = model.Username,
        Email = model.Email,
        EmailVerified = model.EmailVerified,
        Enabled = model.Enabled,
        FirstName = model.FirstName,
        LastName = model.LastName,
        Password = model.Password,
        GroupId = model.GroupId
    };
}

/// <summary>
/// JSON body for user creation; Credentials is nullable so it can stay null when no password is
/// set.
/// </summary>
internal class RealmUserRepresentation
{
    public string Username { get; set; } = string.Empty;

    public string Email { get; set; } = string.Empty;

    public bool EmailVerified { get; set; }

    public bool Enabled { get; set; }

    public string FirstName { get; set; } = string.Empty;

    public string LastName { get; set; } = string.Empty;

    public List<RealmUserCredential>? Credentials { get; set; }
}

internal class RealmUserCredential
{
    public string Type { get; set; } = string.Empty;

    public string Value { get; set; } = string.Empty;

    public bool Temporary { get; set; }
}

internal class RealmUserLookupResponse
{
    public string Id { get; set; } = string.Empty;
}
