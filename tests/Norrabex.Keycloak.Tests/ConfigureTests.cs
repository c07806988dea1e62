/*
 * Checks how the library registers its handlers in dependency injection. With a keycloak URL set,
 * every handler type in the list resolves from a scope. With no keycloak section, or with a
 * section that sets only the realm, none of those types is registered. Both tests build the
 * container through StandInFixture.Build and take a scope from StandInFixture.Scope, so they
 * differ only in the settings they pass.
 */
using Microsoft.Extensions.DependencyInjection;
using Norrabex.Keycloak.Handlers;
using Norrabex.Keycloak.Requests;
using Norrabex.Keycloak.Responses;

namespace Norrabex.Keycloak.Tests;

public class ConfigureTests
{
    /// <summary>
    /// Both tests check these types. ServiceTokenRequestHandler is asked for as its concrete class.
    /// Jobs that give a result are asked for as IKeycloakHandler of request and response, and jobs
    /// that give none as IKeycloakRequestHandler of request. A handler missing from this list is
    /// checked by neither test.
    /// </summary>
    private static readonly Type[] Handlers =
    [
        typeof(ServiceTokenRequestHandler),
        typeof(IKeycloakHandler<LoginRequestModel, LoginResponseModel>),
        typeof(IKeycloakHandler<RefreshTokenRequestModel, RefreshTokenResponseModel>),
        typeof(IKeycloakRequestHandler<LogoutRequestModel>),
        typeof(IKeycloakRequestHandler<RevokeTokenRequestModel>),
        typeof(IKeycloakHandler<CreateUserRequestModel, string>),
        typeof(IKeycloakHandler<GetUserProfileRequestModel, GetUserProfileResponseModel>),
        typeof(IKeycloakRequestHandler<UpdateUserProfileRequestModel>),
        typeof(IKeycloakRequestHandler<ResetPasswordRequestModel>),
        typeof(IKeycloakRequestHandler<SetStatusUserRequestModel>),
        typeof(IKeycloakRequestHandler<RemoveUserRequestModel>),
        typeof(IKeycloakRequestHandler<UpdateUserGroupRequestModel>),
        typeof(IKeycloakRequestHandler<RemoveUserGroupRequestModel>),
        typeof(IKeycloakHandler<CreateGroupRequestModel, string>),
        typeof(IKeycloakRequestHandler<UpdateGroupRequestModel>),
        typeof(IKeycloakRequestHandler<UpdateGroupStatusRequestModel>),
        typeof(IKeycloakRequestHandler<RemoveGroupRequestModel>),
        typeof(IKeycloakRequestHandler<GroupAssignUserRequestModel>),
        typeof(IKeycloakRequestHandler<GroupUnAssignUserRequestModel>),
        typeof(IKeycloakHandler<GetRoleRequestModel, RoleResponseModel>),
        typeof(IKeycloakHandler<CreateSubGroupRequestModel, string>),
        typeof(IKeycloakRequestHandler<UpdateGroupRolesRequestModel>),
        typeof(IKeycloakRequestHandler<RemoveGroupRolesRequestModel>),
        typeof(IKeycloakHandler<CreateRealmRequestModel, string>),
        typeof(IKeycloakHandler<CreateRealmClientRequestModel, CreateRealmClientResponseModel>),
        typeof(IKeycloakHandler<CreateRealmGroupRequestModel, string>),
        typeof(IKeycloakHandler<CreateRealmUserWithGroupRequestModel, string>),
        typeof(IKeycloakRequestHandler<UpdateRealmTokenRequestModel>),
        typeof(IKeycloakRequestHandler<DeleteRealmRequestModel>),
    ];

    private static IServiceProvider Build(Dictionary<string, string?> settings)
    {
        return StandInFixture.Scope(StandInFixture.Build(settings));
    }

    [Fact]
    public void EveryHandlerResolvesWithTheUrlSet()
    {
        // The test only resolves the handlers and calls none of them, so nothing has to answer at
        // this address.
        var scope = Build(new() { ["keycloak:url"] = "http://127.0.0.1:1", ["keycloak:realm"] = "r" });

        // GetRequiredService throws on a type that is not registered. Assert.All runs every item
        // and reports each type that fails, not just the first.
        Assert.All(Handlers, type => Assert.NotNull(scope.GetRequiredService(type)));
    }

    [Fact]
    public void NothingIsRegisteredWithoutTheUrl()
    {
        // These are the two ways the URL can be missing: no keycloak section at all, and a section
        // that has a realm but no URL. The second case shows that the realm alone does not cause
        // registration.
        var withoutSection = Build([]);
        var withoutUrl = Build(new() { ["keycloak:realm"] = "r" });

        // GetService gives null for a type that is not registered instead of throwing, so this
        // asserts that each type is absent.
        Assert.All(Handlers, type => Assert.Null(withoutSection.GetService(type)));
        Assert.All(Handlers, type => Assert.Null(withoutUrl.GetService(type)));
    }
}
