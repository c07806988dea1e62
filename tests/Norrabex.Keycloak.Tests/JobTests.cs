using Microsoft.Extensions.DependencyInjection;
using Norrabex.Keycloak.Handlers;
using Norrabex.Keycloak.Requests;
using Norrabex.Keycloak.Responses;
using static Norrabex.Keycloak.Tests.StandInFixture;

namespace Norrabex.Keycloak.Tests;

/// <summary>One test a job, through the library's handlers; configuring the library is in ConfigureTests.</summary>
[Collection(nameof(StandInFixture))]
public class JobTests(StandInFixture keycloak)
{
    /// <summary>
    /// Signs in through the library's login handler with the given password, using the fixture's
    /// default tenant and realm.
    /// </summary>
    private Task<LoginResponseModel> Login(string username, string password)
        => keycloak.Send<LoginRequestModel, LoginResponseModel>(new() { Username = username, Password = password });

    [Fact]
    public async Task ServiceToken()
    {
        // A fresh tenant name is used because RuleTests shows the service token is cached per
        // tenant. With a fresh name, this call obtains its own token instead of reusing another
        // test's token.
        var scope = StandInFixture.Scope(keycloak.Library, Name());
        var first = await scope.GetRequiredService<ServiceTokenRequestHandler>().Handle(new(), default);

        Assert.Equal("Bearer", first.TokenType);
        Assert.True(keycloak.State.AccessTokens[first.AccessToken].Alive);
    }

    [Fact]
    public async Task Login_GivesTokens()
    {
        var user = keycloak.AddUser(Name(), "pw-1");

        var tokens = await Login(user.Username, "pw-1");

        // Both the access token and the refresh token must map to a session of the same user the
        // password belongs to.
        Assert.Equal(user.Id, keycloak.State.AccessTokens[tokens.AccessToken].UserId);
        Assert.Equal(user.Id, keycloak.State.RefreshTokens[tokens.RefreshToken].UserId);
    }

    [Fact]
    public async Task RefreshToken_GivesNewTokens()
    {
        // No password is given here, and these tests log such users in with "secret-1".
        var user = keycloak.AddUser(Name());
        var tokens = await Login(user.Username, "secret-1");

        var refreshed = await keycloak.Send<RefreshTokenRequestModel, RefreshTokenResponseModel>(new() { RefreshToken = tokens.RefreshToken });

        // A refresh must issue a new access token, and that token must still belong to the same
        // user.
        Assert.NotEqual(tokens.AccessToken, refreshed.AccessToken);
        Assert.Equal(user.Id, keycloak.State.AccessTokens[refreshed.AccessToken].UserId);
    }

    [Fact]
    public async Task Logout_EndsTheSession()
    {
        var user = keycloak.AddUser(Name());
        var tokens = await Login(user.Username, "secret-1");

        await keycloak.Send(new LogoutRequestModel { RefreshToken = tokens.RefreshToken });

        // After logout, the refresh token from that session is refused, and the refusal arrives as
        // a CaughtException.
        await Assert.ThrowsAsync<CaughtException>(() =>
            keycloak.Send<RefreshTokenRequestModel, RefreshTokenResponseModel>(new() { RefreshToken = tokens.RefreshToken }));
    }

    [Fact]
    public async Task RevokeToken_EndsTheAccessToken()
    {
        var user = keycloak.AddUser(Name());
        var tokens = await Login(user.Username, "secret-1");

        await keycloak.Send(new RevokeTokenRequestModel { AccessToken = tokens.AccessToken });

        // Revoking removes the access token from the map entirely. It does not only set Alive to
        // false.
        Assert.False(keycloak.State.AccessTokens.ContainsKey(tokens.AccessToken));
    }

    [Fact]
    public async Task CreateUser_GivesTheIdAndTheUserLogsIn()
    {
        var username = Name();

        var id = await keycloak.Send<CreateUserRequestModel, string>(new()
        {
            Username = username, Email = username + "@example.org", FirstName = "Ana", LastName = "Lima", Enabled = true, Password = "pw-6"
        });

        Assert.Equal(username, keycloak.Read(realm => realm.Users.Single(u => u.Id == id).Username));
        Assert.NotEmpty((await Login(username, "pw-6")).AccessToken);
    }

    [Fact]
    public async Task GetUserProfile_ByIdAndByUsername()
    {
        var first = keycloak.AddUser(Name());
        var second = keycloak.AddUser(Name() + "+ana@example.org");
        var later = Name();

        var byId1 = await keycloak.Send<GetUserProfileRequestModel, GetUserProfileResponseModel>(new() { UserId = first.Id });
        var byId2 = await keycloak.Send<GetUserProfileRequestModel, GetUserProfileResponseModel>(new() { UserId = second.Id });
        // The upper-cased username still finds the user, so a lookup by name ignores case.
        var byName = await keycloak.Send<GetUserProfileRequestModel, GetUserProfileResponseModel>(new() { Username = second.Username.ToUpperInvariant() });

        Assert.Equal(first.Username, byId1.Username);
        Assert.Equal(second.Username, byId2.Username);
        Assert.Equal(second.Id, byName.Id);
        // A name that does not exist yet fails with UncaughtException. After the user is added,
        // the same name is found, so the earlier miss was not cached.
        await Assert.ThrowsAsync<UncaughtException>(() =>
            keycloak.Send<GetUserProfileRequestModel, GetUserProfileResponseModel>(new() { Username = later }));
        var third = keycloak.AddUser(later);
        Assert.Equal(third.Id, (await keycloak.Send<GetUserProfileRequestModel, GetUserProfileResponseModel>(new() { Username = later })).Id);
    }

    [Fact]
    public async Task UpdateUserProfile_ChangesTheNames()
    {
        var user = keycloak.AddUser(Name());

        // The request carries the current username alongside the new first and last names.
        await keycloak.Send(new UpdateUserProfileRequestModel { UserId = user.Id, Username = user.Username, FirstName = "Bia", LastName = "Costa" });

        // The lambda ignores the realm and reads the same User object the fixture added. The
        // library changes that object in place.
        Assert.Equal(("Bia", "Costa"), keycloak.Read(_ => (user.FirstName, user.LastName)));
    }

    [Fact]
    public async Task ResetPassword_NewPasswordLogsIn()
    {
        var user = keycloak.AddUser(Name(), "old-pw");

        await keycloak.Send(new ResetPasswordRequestModel { UserId = user.Id, Password = "new-pw" });

        Assert.NotEmpty((await Login(user.Username, "new-pw")).AccessToken);
        // Once the password is reset, the old one must be refused.
        await Assert.ThrowsAsync<CaughtException>(() => Login(user.Username, "old-pw"));
    }

    [Fact]
    public async Task SetStatusUser_DisablesAndEnables()
    {
        var user = keycloak.AddUser(Name());

        // A disabled user cannot log in. Enabling the user again restores login with the same
        // password.
        await keycloak.Send(new SetStatusUserRequestModel { UserId = user.Id, Enabled = false });
        await Assert.ThrowsAsync<CaughtException>(() => Login(user.Username, "secret-1"));

        await keycloak.Send(new SetStatusUserRequestModel { UserId = user.Id, Enabled = true });
        Assert.NotEmpty((await Login(user.Username, "secret-1")).AccessToken);
    }

    [Fact]
    public async Task RemoveUser_TheUserIsGone()
    {
        var user = keycloak.AddUser(Name());

        await keycloak.Send(new RemoveUserRequestModel { UserId = user.Id });

        // ToList copies the users inside Read, so the assertion runs over a snapshot and not over
        // the live list.
        Assert.DoesNotContain(keycloak.Read(realm => realm.Users.ToList()), u => u.Id == user.Id);
    }

    [Fact]
    public async Task UpdateUserGroup_TheUserJoinsTheGroups()
    {
        var user = keycloak.AddUser(Name());
        var one = keycloak.AddGroup(Name());
        var two = keycloak.AddGroup(Name());

        await keycloak.Send(new UpdateUserGroupRequestModel { UserId = user.Id, Groups = [one.Id, two.Id] });

        // SetEquals ignores order, and it also fails if the user ends up in any group beyond these
        // two.
        Assert.True(user.Groups.SetEquals([one.Id, two.Id]));
    }

    [Fact]
    public async Task RemoveUserGroup_OneGroupAndSeveral()
    {
        var user = keycloak.AddUser(Name());
        var groups = new[] { keycloak.AddGroup(Name()), keycloak.AddGroup(Name()), keycloak.AddGroup(Name()), keycloak.AddGroup(Name()) };
        // Memberships are seeded straight into state without going through the library, so only
        // the removal is under test.
        user.Groups.UnionWith(groups.Select(g => g.Id));

        await keycloak.Send(new RemoveUserGroupRequestModel { UserId = user.Id, Groups = [groups[0].Id] });
        // One of four groups is removed, which leaves 3. The second call removes two more, which
        // leaves only groups[3].
        Assert.Equal(3, user.Groups.Count);

        await keycloak.Send(new RemoveUserGroupRequestModel { UserId = user.Id, Groups = [groups[1].Id, groups[2].Id] });
        Assert.Equal([groups[3].Id], user.Groups);
    }

    [Fact]
    public async Task CreateGroup_GivesTheIdAndMapsTheClientRoles()
    {
        var client = keycloak.AddClient(Name(), "reader", "writer");
        var name = Name();

        // The request names the client by its ClientId. State keys group roles by the client's
        // internal Id, so the library must translate one into the other.
        var id = await keycloak.Send<CreateGroupRequestModel, string>(new()
        {
            GroupName = name, ClientRoles = new() { [client.ClientId] = ["reader"] }
        });

        var group = keycloak.Read(realm => realm.Groups.Single(g => g.Id == id));
        Assert.Equal(name, group.Name);
        Assert.Equal(["reader"], group.ClientRoles[client.Id]);
    }

    [Fact]
    public async Task CreateSubGroup_StandsUnderItsParentWithItsName()
    {
        var parent = keycloak.AddGroup(Name());
        var name = Name();

        // The parent is given by id and the new group's name by GroupInfo.
        var id = await keycloak.Send<CreateSubGroupRequestModel, string>(new() { ParentId = parent.Id, GroupInfo = new() { GroupName = name } });

        var child = keycloak.Read(realm => realm.Groups.Single(g => g.Id == id));
        Assert.Equal((parent.Id, name), (child.ParentId, child.Name));
    }

    [Fact]
    public async Task UpdateGroup_ChangesNameAndClientRoles()
    {
        var client = keycloak.AddClient(Name(), "reader", "writer");
        var group = keycloak.AddGroup(Name());
        // The group starts with "reader". After the update it holds only "writer", so the update
        // replaces the roles for that client instead of adding to them.
        group.ClientRoles[client.Id] = ["reader"];

        await keycloak.Send(new UpdateGroupRequestModel
        {
            GroupId = group.Id, GroupName = "renamed", ClientRoles = new() { [client.ClientId] = ["writer"] }
        });

        Assert.Equal("renamed", group.Name);
        Assert.Equal(["writer"], group.ClientRoles[client.Id]);
    }

    [Fact]
    public async Task UpdateGroupStatus_DeactivatesAndActivates()
    {
        var group = keycloak.AddGroup(Name());

        // The Active flag moves both ways on the same group.
        await keycloak.Send(new UpdateGroupStatusRequestModel { GroupId = group.Id, Active = false });
        Assert.False(group.Active);

        await keycloak.Send(new UpdateGroupStatusRequestModel { GroupId = group.Id, Active = true });
        Assert.True(group.Active);
    }

    [Fact]
    public async Task RemoveGroup_TheGroupIsGone()
    {
        var group = keycloak.AddGroup(Name());

        await keycloak.Send(new RemoveGroupRequestModel { GroupId = group.Id });

        Assert.DoesNotContain(keycloak.Read(realm => realm.Groups.ToList()), g => g.Id == group.Id);
    }

    [Fact]
    public async Task GroupAssignUser_TheUsersJoin()
    {
        var group = keycloak.AddGroup(Name());
        var one = keycloak.AddUser(Name());
        var two = keycloak.AddUser(Name());

        await keycloak.Send(new GroupAssignUserRequestModel { GroupId = group.Id, Users = [one.Id, two.Id] });

        Assert.Contains(group.Id, one.Groups);
        Assert.Contains(group.Id, two.Groups);
    }

    [Fact]
    public async Task GroupUnAssignUser_TheUsersLeave()
    {
        var group = keycloak.AddGroup(Name());
        var one = keycloak.AddUser(Name());
        var two = keycloak.AddUser(Name());
        one.Groups.Add(group.Id);
        two.Groups.Add(group.Id);

        // Only the listed user leaves. The other member keeps the group.
        await keycloak.Send(new GroupUnAssignUserRequestModel { GroupId = group.Id, Users = [one.Id] });

        Assert.DoesNotContain(group.Id, one.Groups);
        Assert.Contains(group.Id, two.Groups);
    }

    [Fact]
    public async Task GetRole_GivesTheClientRole()
    {
        var client = keycloak.AddClient(Name(), "reader");

        // GetRole takes the client's internal Id here, not its ClientId as CreateGroup does.
        var role = await keycloak.Send<GetRoleRequestModel, RoleResponseModel>(new() { ClientId = client.Id, Role = "reader" });

        Assert.Equal((client.Roles[0].Id, "reader"), (role.Id, role.Name));
    }

    [Fact]
    public async Task UpdateAndRemoveGroupRoles_MapAndUnmapPerClient()
    {
        var one = keycloak.AddClient(Name(), "reader", "writer");
        var two = keycloak.AddClient(Name(), "admin");
        var group = keycloak.AddGroup(Name());
        // These are three roles across two clients: two for one and one for two.
        List<GetRoleRequestModel> roles =
        [
            new() { ClientId = one.Id, Role = "reader" },
            new() { ClientId = one.Id, Role = "writer" },
            new() { ClientId = two.Id, Role = "admin" }
        ];

        await keycloak.Send(new UpdateGroupRolesRequestModel { Id = group.Id, Roles = roles });

        // Order() is needed because a HashSet gives no fixed order.
        Assert.Equal(["reader", "writer"], group.ClientRoles[one.Id].Order());
        Assert.Equal(["admin"], group.ClientRoles[two.Id]);

        // roles[1..] is "writer" of one and "admin" of two, so "reader" must stay.
        await keycloak.Send(new RemoveGroupRolesRequestModel { Id = group.Id, Roles = roles[1..] });

        Assert.Equal(["reader"], group.ClientRoles[one.Id]);
        // The entry for two remains as an empty set. If the key had been removed, the indexer
        // would throw instead.
        Assert.Empty(group.ClientRoles[two.Id]);
    }

    [Fact]
    public async Task CreateRealm_GivesItsName()
    {
        var name = Name();

        // Creating the same realm a second time does not fail and returns the name again.
        Assert.Equal(name, await keycloak.Send<CreateRealmRequestModel, string>(new() { Realm = name }));
        Assert.Equal(name, await keycloak.Send<CreateRealmRequestModel, string>(new() { Realm = name }));
        // The second argument of Read picks the realm to read, here the new one.
        Assert.True(keycloak.Read(realm => realm.Enabled, name));
    }

    [Fact]
    public async Task CreateRealmClient_CreatesClientRolesAndServiceAccountRoles()
    {
        var realm = await keycloak.Send<CreateRealmRequestModel, string>(new() { Realm = Name() });
        var request = new CreateRealmClientRequestModel
        {
            Realm = realm, ClientId = "api", Secret = "s3cret", ClientRoles = ["reader", "writer"], RealmManagementRoles = ["manage-users", "view-users"]
        };

        var created = await keycloak.Send<CreateRealmClientRequestModel, CreateRealmClientResponseModel>(request);
        // Sending the same request again returns the same InternalId. The Single calls below would
        // throw if a second "api" client had been made.
        var again = await keycloak.Send<CreateRealmClientRequestModel, CreateRealmClientResponseModel>(request);

        var (client, management, account) = keycloak.Read(r =>
        {
            var client = r.Clients.Single(c => c.ClientId == "api");
            // The realm's "realm-management" client and the user behind the api client's service
            // account are both looked up. The service account user is found through
            // ServiceAccountUserId.
            return (client, r.Clients.Single(c => c.ClientId == "realm-management"), r.Users.Single(u => u.Id == client.ServiceAccountUserId));
        }, realm);
        Assert.Equal(("api", client.Id, "s3cret"), (created.ClientId, created.InternalId, created.Secret));
        Assert.Equal(created.InternalId, again.InternalId);
        Assert.Equal(["reader", "writer"], client.Roles.Select(r => r.Name));
        // The realm-management roles are mapped on the service account user, under the
        // realm-management client's internal Id.
        Assert.Equal(["manage-users", "view-users"], account.ClientRoles[management.Id].Order());
        // The request sets no redirect URIs or web origins, and none are added.
        Assert.Empty(client.RedirectUris.Concat(client.WebOrigins));
    }

    [Fact]
    public async Task CreateRealmGroup_CreatesTheGroupInThatRealm()
    {
        var realm = await keycloak.Send<CreateRealmRequestModel, string>(new() { Realm = Name() });

        var id = await keycloak.Send<CreateRealmGroupRequestModel, string>(new() { Realm = realm, GroupName = "staff" });

        Assert.Equal("staff", keycloak.Read(r => r.Groups.Single(g => g.Id == id).Name, realm));
    }

    [Fact]
    public async Task CreateRealmUserWithGroup_CreatesTheUserInTheGroup()
    {
        var realm = await keycloak.Send<CreateRealmRequestModel, string>(new() { Realm = Name() });
        // The group is seeded in the new realm, not in the default one.
        var group = keycloak.AddGroup("staff", realm);
        var request = new CreateRealmUserWithGroupRequestModel
        {
            Realm = realm, Username = "ana+lima@example.org", Password = "pw-27", Enabled = true, FirstName = "Ana", GroupId = group.Id
        };

        var id = await keycloak.Send<CreateRealmUserWithGroupRequestModel, string>(request);
        // A second create with the same request returns the id of the user already made.
        var again = await keycloak.Send<CreateRealmUserWithGroupRequestModel, string>(request);

        var user = keycloak.Read(r => r.Users.Single(u => u.Id == id), realm);
        Assert.Equal(id, again);
        Assert.Equal(("ana+lima@example.org", "pw-27"), (user.Username, user.Password));
        // The user belongs to exactly the requested group.
        Assert.Equal([group.Id], user.Groups);
    }

    [Fact]
    public async Task UpdateRealmToken_SetsTheLifespans()
    {
        var realm = await keycloak.Send<CreateRealmRequestModel, string>(new() { Realm = Name() });

        await keycloak.Send(new UpdateRealmTokenRequestModel { Realm = realm, SsoSessionIdleTimeout = 600, SsoSessionMaxLifespan = 3600, AccessTokenLifespan = 120 });

        // All three lifespans arrive in the realm in seconds, exactly as sent.
        Assert.Equal((600, 3600, 120), keycloak.Read(r => (r.SsoSessionIdleTimeout, r.SsoSessionMaxLifespan, r.AccessTokenLifespan), realm));
    }

    [Fact]
    public async Task DeleteRealm_TheRealmIsGone()
    {
        var realm = await keycloak.Send<CreateRealmRequestModel, string>(new() { Realm = Name() });

        await keycloak.Send(new DeleteRealmRequestModel { Realm = realm });
        // Deleting a realm that is already gone does not throw.
        await keycloak.Send(new DeleteRealmRequestModel { Realm = realm });

        Assert.False(keycloak.State.Realms.ContainsKey(realm));
    }
}
