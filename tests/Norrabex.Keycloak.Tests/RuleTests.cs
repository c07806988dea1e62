using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Norrabex.Keycloak.Handlers;
using Norrabex.Keycloak.Requests;
using Norrabex.Keycloak.Resolvers;
using Norrabex.Keycloak.Responses;
using Norrabex.Secret;
using static Norrabex.Keycloak.Tests.StandInFixture;

namespace Norrabex.Keycloak.Tests;

/// <summary>The rules the jobs rest on: error mapping, and the caches per tenant.</summary>
[Collection(nameof(StandInFixture))]
public class RuleTests(StandInFixture keycloak)
{
    /// <summary>
    /// Reads a profile by user id under the given tenant, so the token and profile caches of that
    /// tenant are used.
    /// </summary>
    private Task<GetUserProfileResponseModel> Profile(string userId, string tenant)
        => keycloak.Send<GetUserProfileRequestModel, GetUserProfileResponseModel>(new() { UserId = userId }, tenant);

    [Fact]
    public async Task Login_RefusedForWrongPasswordAndForDisabledUser()
    {
        var user = keycloak.AddUser(Name(), "right");
        var disabled = keycloak.AddUser(Name(), "right", enabled: false);

        var wrong = await Assert.ThrowsAsync<CaughtException>(() =>
            keycloak.Send<LoginRequestModel, LoginResponseModel>(new() { Username = user.Username, Password = "wrong" }));
        var off = await Assert.ThrowsAsync<CaughtException>(() =>
            keycloak.Send<LoginRequestModel, LoginResponseModel>(new() { Username = disabled.Username, Password = "right" }));

        // A wrong password and a disabled user both carry the message "invalid_grant", but they
        // map to different codes.
        Assert.Equal(("IDP_AUTHENTICATION_FAILED", "invalid_grant"), (wrong.Code, wrong.Message));
        Assert.Equal(("IDP_BAD_REQUEST", "invalid_grant"), (off.Code, off.Message));
    }

    [Fact]
    public async Task AdminCall_UnknownUserIsNotFoundAndDeadTokenUnauthenticated()
    {
        var tenant = Name();
        // The tenant is fresh, so this first call also fetches and caches that tenant's service
        // token.
        var missing = await Assert.ThrowsAsync<CaughtException>(() =>
            keycloak.Send(new UpdateUserProfileRequestModel { UserId = Name(), Username = "x" }, tenant));

        // This is the same cached token the call above used. Removing it from state makes the
        // token the library still holds dead.
        var token = await StandInFixture.Scope(keycloak.Library, tenant).GetRequiredService<ServiceTokenRequestHandler>().Handle(new(), default);
        lock (keycloak.State)
        {
            keycloak.State.AccessTokens.Remove(token.AccessToken);
        }
        var dead = await Assert.ThrowsAsync<CaughtException>(() =>
            keycloak.Send(new RemoveUserRequestModel { UserId = Name() }, tenant));
        var deadOlder = await Assert.ThrowsAsync<CaughtException>(() =>
            keycloak.Send<CreateSubGroupRequestModel, string>(new() { ParentId = Name(), GroupInfo = new() { GroupName = "g" } }, tenant));

        Assert.Equal("IDP_NOT_FOUND", missing.Code);
        // With the dead token, the newer handlers give IDP_UNAUTHENTICATED and CreateSubGroup
        // gives K55.
        Assert.Equal("IDP_UNAUTHENTICATED", dead.Code);
        Assert.Equal("K55", deadOlder.Code);
    }

    [Fact]
    public async Task OlderClient_BadRequestAndNotFoundHaveTheirKCodes()
    {
        var parent = keycloak.AddGroup(Name());

        // A missing group name gives K51, and an unknown parent gives K58.
        var noName = await Assert.ThrowsAsync<CaughtException>(() =>
            keycloak.Send<CreateSubGroupRequestModel, string>(new() { ParentId = parent.Id }));
        var noParent = await Assert.ThrowsAsync<CaughtException>(() =>
            keycloak.Send<CreateSubGroupRequestModel, string>(new() { ParentId = Name(), GroupInfo = new() { GroupName = "g" } }));

        Assert.Equal("K51", noName.Code);
        Assert.Equal("K58", noParent.Code);
    }

    [Theory]
    [InlineData(HttpStatusCode.Forbidden, "IDP_FORBIDDEN", "K57")]
    [InlineData(HttpStatusCode.BadGateway, "IDP_INTERNAL_ERROR", "K59")]
    public async Task StatusesTheStandInNeverSends_AreMapped(HttpStatusCode status, string code, string olderCode)
    {
        var library = StandInFixture.Build(keycloak.Settings(), services =>
        {
            // The fake replaces both the default handler and the one for the "keycloak" client, so
            // every client the library uses sees it. Token requests succeed, and every other
            // request gets the status under test.
            services.ConfigureHttpClientDefaults(client => client.ConfigurePrimaryHttpMessageHandler(() => new StatusHandler(status)));
            services.AddHttpClient("keycloak").ConfigurePrimaryHttpMessageHandler(() => new StatusHandler(status));
        });
        var scope = StandInFixture.Scope(library);

        // Record.ExceptionAsync is used because the exception type differs by status. A 403 gives
        // a CaughtException and a 502 an UncaughtException, as the assertions below check.
        var error = await Record.ExceptionAsync(() =>
            scope.GetRequiredService<IKeycloakRequestHandler<RemoveGroupRequestModel>>().Handle(new() { GroupId = "g" }, default));
        var older = await Assert.ThrowsAsync<CaughtException>(() =>
            scope.GetRequiredService<IKeycloakHandler<CreateSubGroupRequestModel, string>>().Handle(new() { ParentId = "g" }, default));

        Assert.Equal(code, error is CaughtException caught ? caught.Code : ((UncaughtException)error).Code);
        Assert.Equal(status == HttpStatusCode.Forbidden, error is CaughtException);
        Assert.Equal(olderCode, older.Code);
    }

    [Fact]
    public async Task ServiceToken_CachedPerTenant()
    {
        var tenant = Name();
        async Task<string> Token(string t) =>
            (await StandInFixture.Scope(keycloak.Library, t).GetRequiredService<ServiceTokenRequestHandler>().Handle(new(), default)).AccessToken;

        var first = await Token(tenant);

        Assert.Equal(first, await Token(tenant));
        Assert.NotEqual(first, await Token(Name()));
    }

    [Fact]
    public async Task UserProfile_CachedPerTenant()
    {
        var user = keycloak.AddUser(Name());
        var tenant = Name();
        await Profile(user.Id, tenant);

        lock (keycloak.State)
        {
            user.FirstName = "Changed";
        }

        // "First" is the name the user had before the change, so the same tenant gets the cached
        // profile. Another tenant reads "Changed".
        Assert.Equal("First", (await Profile(user.Id, tenant)).FirstName);
        Assert.Equal("Changed", (await Profile(user.Id, Name())).FirstName);
    }

    [Fact]
    public async Task Role_CachedPerClient()
    {
        var one = keycloak.AddClient(Name(), "reader");
        var two = keycloak.AddClient(Name(), "reader");
        Task<RoleResponseModel> Role(string clientId) =>
            keycloak.Send<GetRoleRequestModel, RoleResponseModel>(new() { ClientId = clientId, Role = "reader" });

        var first = await Role(one.Id);
        lock (keycloak.State)
        {
            // The roles are cleared after the first lookup, yet the second lookup for one still
            // gives the first id, so it comes from the cache. The lookup for two is cached
            // separately.
            one.Roles.Clear();
        }

        Assert.Equal(first.Id, (await Role(one.Id)).Id);
        Assert.Equal(two.Roles[0].Id, (await Role(two.Id)).Id);
    }

    [Fact]
    public async Task NothingBack_IsNotCached()
    {
        var handler = new EmptyOnceHandler();
        var library = StandInFixture.Build(keycloak.Settings(), services =>
            services.AddHttpClient("keycloak").ConfigurePrimaryHttpMessageHandler(() => handler));
        var scope = StandInFixture.Scope(library);
        var token = scope.GetRequiredService<ServiceTokenRequestHandler>();
        Task<RoleResponseModel> Role() => scope.GetRequiredService<IKeycloakHandler<GetRoleRequestModel, RoleResponseModel>>()
            .Handle(new() { ClientId = "c", Role = "reader" }, default);

        // The first token request gets an empty body and fails. The next one gets "t", so the
        // failure was not cached. The role lookup then fails and succeeds the same way.
        var noToken = await Assert.ThrowsAsync<UncaughtException>(() => token.Handle(new(), default));
        Assert.Equal("t", (await token.Handle(new(), default)).AccessToken);
        var noRole = await Assert.ThrowsAsync<UncaughtException>(Role);
        Assert.Equal("r", (await Role()).Id);
        Assert.Equal(("IDP_SERVICE_TOKEN_FAILED", "IDP_GET_ROLE_FAILED"), (noToken.Code, noRole.Code));
    }

    [Fact]
    public async Task SaasResolver_FailedSecretFetchIsTriedAgain()
    {
        var library = StandInFixture.Build(keycloak.Settings(), services => services.AddSingleton<ISecret, FlakySecret>());
        var resolver = new SaasKeycloakConfigResolver(StandInFixture.Scope(library, Name()));

        // The outage passes through as HttpRequestException, and the resolver asks the store again
        // on the next call.
        await Assert.ThrowsAsync<HttpRequestException>(resolver.GetOptionAsync);
        Assert.Equal("tests", (await resolver.GetOptionAsync()).Realm);
    }

    /// <summary>Answers the first request to each path with an empty body, and every later one with a token and a role.</summary>
    private class EmptyOnceHandler : HttpMessageHandler
    {
        private readonly HashSet<string> _answered = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // HashSet.Add returns true only the first time a path is seen, so only that first
            // request gets the empty body.
            var body = _answered.Add(request.RequestUri!.AbsolutePath) ? "" : "{\"access_token\":\"t\",\"id\":\"r\",\"name\":\"reader\"}";
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) });
        }
    }

    /// <summary>A secret store whose first answer fails, as in a passing outage.</summary>
    private class FlakySecret : ISecret
    {
        private int _calls;

        /// <summary>
        /// The first call throws and every later call gives a realm of "tests".
        /// </summary>
        public Task<string> Get(string tenant, string name)
            => ++_calls == 1 ? throw new HttpRequestException("outage") : Task.FromResult("{\"realm\":\"tests\"}");
    }

    /// <summary>Answers every token request with a token and every other request with one status.</summary>
    private class StatusHandler(HttpStatusCode status) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Requests to a path ending in "/token" get a token, so each job reaches its own
            // request and meets the chosen status there.
            return Task.FromResult(request.RequestUri!.AbsolutePath.EndsWith("/token")
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"access_token\":\"t\"}") }
                : new HttpResponseMessage(status) { Content = new StringContent("") });
        }
    }
}
