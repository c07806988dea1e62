// A stand-in for Keycloak and its norrabex-plugin extension, so that Norrabex.Keycloak can run here:
// its whole state, in memory. Tests read it to see what a job changed; every change holds the lock on it.
using System.Text.Json.Serialization;

namespace KeycloakStandIn;

public class StandInState
{
    public Dictionary<string, Realm> Realms { get; } = [];
    public Dictionary<string, Session> AccessTokens { get; } = [];
    public Dictionary<string, Session> RefreshTokens { get; } = [];
}

public class Realm
{
    public string Name { get; set; } = string.Empty;
    public bool Enabled { get; set; }
    public int? SsoSessionIdleTimeout { get; set; }
    public int? SsoSessionMaxLifespan { get; set; }
    public int? AccessTokenLifespan { get; set; }
    public List<User> Users { get; } = [];
    public List<Group> Groups { get; } = [];
    public List<Client> Clients { get; } = [];
}

public class User
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Username { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public bool Enabled { get; set; }
    public bool EmailVerified { get; set; }
    /// <summary>
    /// The password is kept here as plain text, unlike Keycloak, which stores only a hash of a
    /// user's password among its credentials.
    /// </summary>
    [JsonIgnore] public string? Password { get; set; }
    [JsonIgnore] public HashSet<string> Groups { get; } = [];
    [JsonIgnore] public Dictionary<string, HashSet<string>> ClientRoles { get; } = [];
}

public class Group
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = string.Empty;
    public string? ParentId { get; set; }
    public bool Active { get; set; } = true;
    [JsonIgnore] public Dictionary<string, HashSet<string>> ClientRoles { get; } = [];
}

public class Client
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string ClientId { get; set; } = string.Empty;
    [JsonIgnore] public string Secret { get; set; } = string.Empty;
    [JsonIgnore] public string? ServiceAccountUserId { get; set; }
    [JsonIgnore] public List<string> RedirectUris { get; } = [];
    [JsonIgnore] public List<string> WebOrigins { get; } = [];
    [JsonIgnore] public List<Role> Roles { get; } = [];
}

public class Role
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = string.Empty;
}

public class Session
{
    public string Id { get; } = Guid.NewGuid().ToString();
    public string Realm { get; set; } = string.Empty;
    public string? UserId { get; set; }
    public bool Alive { get; set; } = true;
}
