// A stand-in for Keycloak and its norrabex-plugin extension, so that Norrabex.Keycloak can run here.
// Keycloak is a sign-in server and is not rebuilt: this serves only the routes that the library calls,
// keeps its state in memory (StandInState) and answers from what it is sent and what it holds.
using System.Text.Json.Nodes;

namespace KeycloakStandIn;

public class StandIn
{
    private static readonly string[] RealmManagementRoles =
        ["manage-users", "view-users", "query-users", "query-groups", "manage-clients", "view-clients", "manage-realm", "view-realm"];

    private static readonly JsonNodeOptions CaseInsensitive = new() { PropertyNameCaseInsensitive = true };

    public WebApplication App { get; }
    public StandInState State { get; } = new();

    private StandIn(WebApplication app)
    {
        App = app;
        var realm = AddRealm(app.Configuration["standin:realm"] ?? "norrabex");
        AddClient(realm, app.Configuration["standin:client"] ?? "norrabex-api", app.Configuration["standin:secret"], true);
    }

    /// <summary>Builds the stand-in from command-line arguments (--urls, --standin:realm=...).</summary>
    public static StandIn Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var standIn = new StandIn(builder.Build());
        standIn.MapRoutes();
        return standIn;
    }

    private void MapRoutes()
    {
        App.Use(async (context, next) =>
        {
            try
            {
                await next();
            }
            catch (StandInError error)
            {
                context.Response.StatusCode = error.Status;
                // Every failure is written as a body with a single error field. Keycloak answers
                // token errors with error and error_description, and admin errors with
                // errorMessage, so code that reads those fields finds nothing here.
                await context.Response.WriteAsJsonAsync(new { error = error.Message });
            }
        });

        MapTokenRoutes(App.MapGroup("realms/{realm}/protocol/openid-connect"));
        MapAdminRoutes(App.MapGroup("admin/realms").AddEndpointFilter(RequireToken));
        MapPluginRoutes(App.MapGroup("realms/{realm}/norrabex-plugin").AddEndpointFilter(RequireToken));
    }

    private void MapTokenRoutes(RouteGroupBuilder token)
    {
        token.MapPost("token", async (string realm, HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            lock (State)
            {
                var (found, client) = CheckClient(realm, form);
                switch (form["grant_type"].ToString())
                {
                    case "client_credentials":
                        // Tokens are issued even when the client has no service account, with a
                        // null UserId on the session; Keycloak refuses this grant with
                        // unauthorized_client.
                        return Issue(found, new Session { Realm = realm, UserId = client.ServiceAccountUserId });
                    case "password":
                        // The password grant runs for any client here, while Keycloak also
                        // requires direct access grants to be enabled on the client.
                        var user = found.Users.FirstOrDefault(u => u.Username.Equals(form["username"], StringComparison.OrdinalIgnoreCase));
                        if (user == null || user.Password != form["password"])
                            throw new StandInError(401, "invalid_grant");
                        if (!user.Enabled)
                            throw new StandInError(400, "invalid_grant");
                        return Issue(found, new Session { Realm = realm, UserId = user.Id });
                    case "refresh_token":
                        return Issue(found, LiveSession(State.RefreshTokens, form["refresh_token"]));
                    default:
                        throw new StandInError(400, "unsupported_grant_type");
                }
            }
        });

        token.MapPost("logout", async (string realm, HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            lock (State)
            {
                CheckClient(realm, form);
                LiveSession(State.RefreshTokens, form["refresh_token"]).Alive = false;
                return Results.NoContent();
            }
        });

        token.MapPost("revoke", async (string realm, HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            lock (State)
            {
                CheckClient(realm, form);
                State.AccessTokens.Remove(form["token"].ToString());
                State.RefreshTokens.Remove(form["token"].ToString());
                return Results.Ok();
            }
        });
    }

    private void MapAdminRoutes(RouteGroupBuilder admin)
    {
        admin.MapPost("", async (HttpRequest request) =>
        {
            var body = await Body(request);
            lock (State)
            {
                var name = Text(body, "realm") ?? throw new StandInError(400, "Realm name is missing");
                if (State.Realms.ContainsKey(name))
                    throw new StandInError(409, "Conflict detected. See logs for details");
                AddRealm(name).Enabled = Flag(body, "enabled") ?? false;
                return Results.Created(Location(request, name), null);
            }
        });

        admin.MapPut("{realm}", async (string realm, HttpRequest request) =>
        {
            var body = await Body(request);
            lock (State)
            {
                var found = FindRealm(realm);
                found.SsoSessionIdleTimeout = Number(body, "ssoSessionIdleTimeout") ?? found.SsoSessionIdleTimeout;
                found.SsoSessionMaxLifespan = Number(body, "ssoSessionMaxLifespan") ?? found.SsoSessionMaxLifespan;
                found.AccessTokenLifespan = Number(body, "accessTokenLifespan") ?? found.AccessTokenLifespan;
                return Results.NoContent();
            }
        });

        admin.MapDelete("{realm}", (string realm) =>
        {
            lock (State)
            {
                State.Realms.Remove(FindRealm(realm).Name);
                return Results.NoContent();
            }
        });

        MapUserRoutes(admin.MapGroup("{realm}/users"));
        MapGroupRoutes(admin.MapGroup("{realm}/groups"));
        MapClientRoutes(admin.MapGroup("{realm}/clients"));
    }

    private void MapUserRoutes(RouteGroupBuilder users)
    {
        users.MapPost("", async (string realm, HttpRequest request) =>
        {
            var body = await Body(request);
            lock (State)
            {
                var found = FindRealm(realm);
                var username = Text(body, "username")?.ToLowerInvariant() ?? throw new StandInError(400, "User name is missing");
                if (found.Users.Any(u => u.Username == username))
                    throw new StandInError(409, "User exists with same username");
                var user = new User { Username = username };
                Update(user, body);
                foreach (var credential in body["credentials"]?.AsArray() ?? [])
                {
                    if (Text(credential, "type") == "password")
                        user.Password = Text(credential, "value");
                }
                found.Users.Add(user);
                return Results.Created(Location(request, user.Id), null);
            }
        });

        users.MapGet("", (string realm, string? username, bool? exact) =>
        {
            lock (State)
            {
                return Results.Json(FindRealm(realm).Users
                    .Where(u => username == null || (exact == true
                        ? u.Username.Equals(username, StringComparison.OrdinalIgnoreCase)
                        : u.Username.Contains(username, StringComparison.OrdinalIgnoreCase)))
                    .ToList());
            }
        });

        users.MapGet("{id}", (string realm, string id) =>
        {
            lock (State)
            {
                return Results.Json(FindUser(realm, id));
            }
        });

        users.MapPut("{id}", async (string realm, string id, HttpRequest request) =>
        {
            var body = await Body(request);
            lock (State)
            {
                Update(FindUser(realm, id), body);
                return Results.NoContent();
            }
        });

        users.MapDelete("{id}", (string realm, string id) =>
        {
            lock (State)
            {
                FindRealm(realm).Users.Remove(FindUser(realm, id));
                return Results.NoContent();
            }
        });

        users.MapPut("{id}/reset-password", async (string realm, string id, HttpRequest request) =>
        {
            var body = await Body(request);
            lock (State)
            {
                FindUser(realm, id).Password = Text(body, "value");
                return Results.NoContent();
            }
        });

        users.MapDelete("{id}/groups/{groupId}", (string realm, string id, string groupId) =>
        {
            lock (State)
            {
                FindUser(realm, id).Groups.Remove(FindGroup(realm, groupId).Id);
                return Results.NoContent();
            }
        });

        users.MapPost("{id}/role-mappings/clients/{client}", async (string realm, string id, string client, HttpRequest request) =>
        {
            var body = await Body(request);
            lock (State)
            {
                MapRoles(FindUser(realm, id).ClientRoles, FindClient(realm, client), body, add: true);
                return Results.NoContent();
            }
        });
    }

    private void MapGroupRoutes(RouteGroupBuilder groups)
    {
        groups.MapDelete("{id}", (string realm, string id) =>
        {
            lock (State)
            {
                RemoveGroup(FindRealm(realm), FindGroup(realm, id));
                return Results.NoContent();
            }
        });

        groups.MapPost("{id}/children", async (string realm, string id, HttpRequest request) =>
        {
            var body = await Body(request);
            lock (State)
            {
                var parent = FindGroup(realm, id);
                var group = new Group { Name = GroupName(body, "name"), ParentId = parent.Id };
                FindRealm(realm).Groups.Add(group);
                return Results.Created(Location(request, group.Id), null);
            }
        });

        groups.MapPost("{id}/role-mappings/clients/{client}", async (string realm, string id, string client, HttpRequest request) =>
        {
            var body = await Body(request);
            lock (State)
            {
                MapRoles(FindGroup(realm, id).ClientRoles, FindClient(realm, client), body, add: true);
                return Results.NoContent();
            }
        });

        groups.MapDelete("{id}/role-mappings/clients/{client}", async (string realm, string id, string client, HttpRequest request) =>
        {
            var body = await Body(request);
            lock (State)
            {
                MapRoles(FindGroup(realm, id).ClientRoles, FindClient(realm, client), body, add: false);
                return Results.NoContent();
            }
        });
    }

    private void MapClientRoutes(RouteGroupBuilder clients)
    {
        clients.MapPost("", async (string realm, HttpRequest request) =>
        {
            var body = await Body(request);
            lock (State)
            {
                var found = FindRealm(realm);
                var clientId = Text(body, "clientId") ?? throw new StandInError(400, "Client id is missing");
                if (found.Clients.Any(c => c.ClientId == clientId))
                    throw new StandInError(409, "Client " + clientId + " already exists");
                var client = AddClient(found, clientId, Text(body, "secret"), Flag(body, "serviceAccountsEnabled") ?? false);
                client.RedirectUris.AddRange(body["redirectUris"]?.AsArray().Select(uri => uri!.ToString()) ?? []);
                client.WebOrigins.AddRange(body["webOrigins"]?.AsArray().Select(origin => origin!.ToString()) ?? []);
                return Results.Created(Location(request, client.Id), null);
            }
        });

        clients.MapGet("", (string realm, string? clientId) =>
        {
            lock (State)
            {
                return Results.Json(FindRealm(realm).Clients.Where(c => clientId == null || c.ClientId == clientId).ToList());
            }
        });

        clients.MapPost("{id}/roles", async (string realm, string id, HttpRequest request) =>
        {
            var body = await Body(request);
            lock (State)
            {
                var client = FindClient(realm, id);
                var name = Text(body, "name") ?? throw new StandInError(400, "Role name is missing");
                if (client.Roles.Any(r => r.Name == name))
                    throw new StandInError(409, "Role with name " + name + " already exists");
                client.Roles.Add(new Role { Name = name });
                return Results.Created(Location(request, name), null);
            }
        });

        clients.MapGet("{id}/roles/{name}", (string realm, string id, string name) =>
        {
            lock (State)
            {
                return Results.Json(FindRole(FindClient(realm, id), name));
            }
        });

        clients.MapGet("{id}/service-account-user", (string realm, string id) =>
        {
            lock (State)
            {
                return Results.Json(FindUser(realm, FindClient(realm, id).ServiceAccountUserId ?? string.Empty));
            }
        });

        clients.MapGet("{id}/client-secret", (string realm, string id) =>
        {
            lock (State)
            {
                return Results.Json(new { type = "secret", value = FindClient(realm, id).Secret });
            }
        });
    }

    private void MapPluginRoutes(RouteGroupBuilder plugin)
    {
        plugin.MapPost("groups/create", async (string realm, HttpRequest request) =>
        {
            var body = await Body(request);
            lock (State)
            {
                var group = new Group { Name = GroupName(body, "groupName") };
                MapClientRoles(realm, group, body);
                FindRealm(realm).Groups.Add(group);
                return Results.Text(group.Id);
            }
        });

        plugin.MapPost("groups/update", async (string realm, HttpRequest request) =>
        {
            var body = await Body(request);
            lock (State)
            {
                var group = FindGroup(realm, Text(body, "groupId"));
                group.Name = GroupName(body, "groupName");
                group.ClientRoles.Clear();
                MapClientRoles(realm, group, body);
                return Results.NoContent();
            }
        });

        plugin.MapPost("groups/{status:regex(^(active|deactive)$)}", async (string realm, string status, HttpRequest request) =>
        {
            var body = await Body(request);
            lock (State)
            {
                FindGroup(realm, Text(body, "groupId")).Active = status == "active";
                return Results.NoContent();
            }
        });

        plugin.MapPost("groups/{action:regex(^(assign|unassign)-users$)}", async (string realm, string action, HttpRequest request) =>
        {
            var body = await Body(request);
            lock (State)
            {
                var group = FindGroup(realm, Text(body, "groupId"));
                foreach (var user in (body["users"]?.AsArray() ?? []).Select(u => FindUser(realm, u?.ToString())).ToList())
                {
                    if (action == "assign-users")
                        user.Groups.Add(group.Id);
                    else
                        user.Groups.Remove(group.Id);
                }
                return Results.NoContent();
            }
        });

        plugin.MapPost("users/assign-groups", async (string realm, HttpRequest request) =>
        {
            var body = await Body(request);
            lock (State)
            {
                var user = FindUser(realm, Text(body, "userId"));
                foreach (var group in (body["groups"]?.AsArray() ?? []).Select(g => FindGroup(realm, g?.ToString())).ToList())
                {
                    user.Groups.Add(group.Id);
                }
                return Results.NoContent();
            }
        });
    }

    private async ValueTask<object?> RequireToken(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        var header = context.HttpContext.Request.Headers.Authorization.ToString();
        lock (State)
        {
            // Only checks that the bearer token was issued here and that its session is still
            // alive. Keycloak also rejects expired tokens, binds tokens to their realm and checks
            // the caller's realm-management roles; none of these checks happens here.
            if (!header.StartsWith("Bearer ") || !State.AccessTokens.TryGetValue(header["Bearer ".Length..], out var session) || !session.Alive)
                return Results.StatusCode(401);
        }
        return await next(context);
    }

    private Realm AddRealm(string name)
    {
        var realm = new Realm { Name = name, Enabled = true };
        var management = AddClient(realm, "realm-management", null, false);
        management.Roles.AddRange(RealmManagementRoles.Select(role => new Role { Name = role }));
        State.Realms[name] = realm;
        return realm;
    }

    private static Client AddClient(Realm realm, string clientId, string? secret, bool serviceAccount)
    {
        var client = new Client { ClientId = clientId, Secret = secret ?? Guid.NewGuid().ToString("N") };
        if (serviceAccount)
        {
            var user = new User { Username = "service-account-" + clientId.ToLowerInvariant(), Enabled = true };
            realm.Users.Add(user);
            client.ServiceAccountUserId = user.Id;
        }
        realm.Clients.Add(client);
        return client;
    }

    private (Realm Realm, Client Client) CheckClient(string realm, IFormCollection form)
    {
        var found = FindRealm(realm);
        // The client is found only from the client_id and client_secret form fields. Keycloak also
        // accepts them in an HTTP Basic Authorization header, and answers a bad pair with
        // invalid_client rather than unauthorized_client.
        var client = found.Clients.FirstOrDefault(c => c.ClientId == form["client_id"] && c.Secret == form["client_secret"])
            ?? throw new StandInError(401, "unauthorized_client");
        return (found, client);
    }

    private IResult Issue(Realm realm, Session session)
    {
        // Tokens are random 32-hex-digit strings looked up in memory, not the signed JWTs Keycloak
        // issues, so they cannot be decoded or verified without this process.
        var accessToken = Guid.NewGuid().ToString("N");
        var refreshToken = Guid.NewGuid().ToString("N");
        State.AccessTokens[accessToken] = session;
        State.RefreshTokens[refreshToken] = session;
        // scope is always "profile email" whatever the client asked for or is set up with, while
        // Keycloak reports the scopes it actually granted.
        return Results.Json(new
        {
            access_token = accessToken,
            expires_in = realm.AccessTokenLifespan ?? 300,
            refresh_token = refreshToken,
            refresh_expires_in = realm.SsoSessionIdleTimeout ?? 1800,
            token_type = "Bearer",
            session_state = session.Id,
            scope = "profile email"
        });
    }

    private static Session LiveSession(Dictionary<string, Session> tokens, string? token)
    {
        return tokens.TryGetValue(token ?? string.Empty, out var session) && session.Alive
            ? session
            : throw new StandInError(400, "invalid_grant");
    }

    private static void RemoveGroup(Realm realm, Group group)
    {
        foreach (var child in realm.Groups.Where(g => g.ParentId == group.Id).ToList())
            RemoveGroup(realm, child);
        realm.Groups.Remove(group);
        realm.Users.ForEach(u => u.Groups.Remove(group.Id));
    }

    private void MapClientRoles(string realm, Group group, JsonNode body)
    {
        foreach (var (clientId, roles) in body["clientRoles"]?.AsObject() ?? [])
        {
            var client = FindRealm(realm).Clients.FirstOrDefault(c => c.ClientId == clientId)
                ?? throw new StandInError(404, "Client not found");
            MapRoles(group.ClientRoles, client, roles ?? new JsonArray(), add: true);
        }
    }

    private static void MapRoles(Dictionary<string, HashSet<string>> mappings, Client client, JsonNode roles, bool add)
    {
        var names = roles.AsArray().Select(role => FindRole(client, role is JsonObject ? Text(role, "name") : role?.ToString()).Name).ToList();
        var mapped = mappings.TryGetValue(client.Id, out var set) ? set : mappings[client.Id] = [];
        foreach (var name in names)
        {
            if (add)
                mapped.Add(name);
            else
                mapped.Remove(name);
        }
    }

    private Realm FindRealm(string realm)
        => State.Realms.GetValueOrDefault(realm) ?? throw new StandInError(404, "Realm not found.");

    private User FindUser(string realm, string? id)
        => FindRealm(realm).Users.FirstOrDefault(u => u.Id == id) ?? throw new StandInError(404, "User not found");

    private Group FindGroup(string realm, string? id)
        => FindRealm(realm).Groups.FirstOrDefault(g => g.Id == id) ?? throw new StandInError(404, "Could not find group by id");

    private Client FindClient(string realm, string id)
        => FindRealm(realm).Clients.FirstOrDefault(c => c.Id == id) ?? throw new StandInError(404, "Could not find client");

    private static Role FindRole(Client client, string? name)
        => client.Roles.FirstOrDefault(r => r.Name == name) ?? throw new StandInError(404, "Could not find role");

    private static void Update(User user, JsonNode body)
    {
        user.Username = Text(body, "username")?.ToLowerInvariant() ?? user.Username;
        user.Email = Text(body, "email") ?? user.Email;
        user.FirstName = Text(body, "firstName") ?? user.FirstName;
        user.LastName = Text(body, "lastName") ?? user.LastName;
        user.Enabled = Flag(body, "enabled") ?? user.Enabled;
        user.EmailVerified = Flag(body, "emailVerified") ?? user.EmailVerified;
    }

    private static string GroupName(JsonNode body, string field)
    {
        var name = Text(body, field);
        return string.IsNullOrEmpty(name) ? throw new StandInError(400, "Group name is missing") : name;
    }

    private static async Task<JsonNode> Body(HttpRequest request)
        => await JsonNode.ParseAsync(request.Body, CaseInsensitive) ?? new JsonObject();

    private static string? Text(JsonNode? node, string field) => node?[field]?.ToString();

    private static bool? Flag(JsonNode node, string field) => Text(node, field) is { } value ? bool.Parse(value) : null;

    private static int? Number(JsonNode node, string field) => Text(node, field) is { } value ? int.Parse(value) : null;

    private static string Location(HttpRequest request, string id)
        => $"{request.Scheme}://{request.Host}{request.Path.Value?.TrimEnd('/')}/{id}";
}

public class StandInError(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}
