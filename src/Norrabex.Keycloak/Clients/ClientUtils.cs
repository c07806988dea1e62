/*
 * Registers each Keycloak HTTP client type with the application's service container so that
 * handlers can resolve them. Every one is added as scoped, so within one scope, such as one web
 * request, all resolvers of a given client get the same instance. Settings stored on that instance
 * through SetConfig are shared within the scope and dropped when it ends.
 */
using Norrabex.Keycloak.Clients.CreateGroups;
using Norrabex.Keycloak.Clients.CreateRealmClients;
using Norrabex.Keycloak.Clients.CreateRealmGroups;
using Norrabex.Keycloak.Clients.CreateRealms;
using Norrabex.Keycloak.Clients.CreateRealmUsers;
using Norrabex.Keycloak.Clients.CreateSubGroups;
using Norrabex.Keycloak.Clients.CreateUsers;
using Norrabex.Keycloak.Clients.DeleteRealms;
using Norrabex.Keycloak.Clients.GetRoles;
using Norrabex.Keycloak.Clients.GetUserProfiles;
using Norrabex.Keycloak.Clients.GroupUsers;
using Norrabex.Keycloak.Clients.Logins;
using Norrabex.Keycloak.Clients.Logouts;
using Norrabex.Keycloak.Clients.RefreshTokens;
using Norrabex.Keycloak.Clients.RemoveGroupRoles;
using Norrabex.Keycloak.Clients.RemoveGroups;
using Norrabex.Keycloak.Clients.RemoveUserGroups;
using Norrabex.Keycloak.Clients.RemoveUsers;
using Norrabex.Keycloak.Clients.ResetPasswords;
using Norrabex.Keycloak.Clients.RevokeTokens;
using Norrabex.Keycloak.Clients.ServiceTokens;
using Norrabex.Keycloak.Clients.SetStatusUsers;
using Norrabex.Keycloak.Clients.UpdateGroupRoles;
using Norrabex.Keycloak.Clients.UpdateGroups;
using Norrabex.Keycloak.Clients.UpdateGroupStatuses;
using Norrabex.Keycloak.Clients.UpdateRealmTokens;
using Norrabex.Keycloak.Clients.UpdateUserGroups;
using Norrabex.Keycloak.Clients.UpdateUserProfiles;

namespace Norrabex.Keycloak.Clients;

internal static class ClientUtils
{
    /// <summary>
    /// Extension on WebApplicationBuilder that returns the same builder for chaining. The clients'
    /// constructors also resolve IJsonSerializer, IHttpClientFactory, IKeycloakConfigResolver and a
    /// keyed string "keycloak__url". These must be registered as well, or resolving a client
    /// throws.
    /// </summary>
    internal static WebApplicationBuilder ConfigureClients(this WebApplicationBuilder builder)
    {
        // Each registration is independent of the others, so the order of these calls does not
        // matter. The token client is registered the same way as the rest.
        builder.Services.AddScoped<ServiceTokenHttpClient>();
        builder.Services.AddScoped<LoginHttpClient>();
        builder.Services.AddScoped<GetUserProfileHttpClient>();
        builder.Services.AddScoped<ResetPasswordHttpClient>();
        builder.Services.AddScoped<LogoutHttpClient>();
        builder.Services.AddScoped<RefreshTokenHttpClient>();
        builder.Services.AddScoped<CreateUserHttpClient>();
        builder.Services.AddScoped<UpdateUserProfileHttpClient>();
        builder.Services.AddScoped<SetStatusUserHttpClient>();
        builder.Services.AddScoped<CreateGroupHttpClient>();
        builder.Services.AddScoped<UpdateGroupHttpClient>();
        builder.Services.AddScoped<UpdateGroupStatusHttpClient>();
        builder.Services.AddScoped<RemoveGroupHttpClient>();
        builder.Services.AddScoped<GetRoleHttpClient>();
        builder.Services.AddScoped<CreateSubGroupHttpClient>();
        builder.Services.AddScoped<UpdateGroupRolesHttpClient>();
        builder.Services.AddScoped<RemoveGroupRolesHttpClient>();
        builder.Services.AddScoped<UpdateUserGroupHttpClient>();
        builder.Services.AddScoped<RemoveUserHttpClient>();
        builder.Services.AddScoped<RemoveUserGroupHttpClient>();
        builder.Services.AddScoped<RevokeTokenHttpClient>();
        builder.Services.AddScoped<GroupAssignUserHttpClient>();
        builder.Services.AddScoped<GroupUnAssignUserHttpClient>();
        builder.Services.AddScoped<CreateRealmHttpClient>();
        builder.Services.AddScoped<CreateRealmClientHttpClient>();
        builder.Services.AddScoped<CreateRealmGroupHttpClient>();
        builder.Services.AddScoped<CreateRealmUserWithGroupHttpClient>();
        builder.Services.AddScoped<UpdateRealmTokenHttpClient>();
        builder.Services.AddScoped<DeleteRealmHttpClient>();
        return builder;
    }
}
