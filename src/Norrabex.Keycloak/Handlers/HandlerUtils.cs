/*
 * Registers the Keycloak request handlers with the application's dependency injection container,
 * each with scoped lifetime, so one instance serves a whole DI scope. Handlers that produce a
 * result are registered under IKeycloakHandler<TRequest, TResponse>, and those that only perform
 * an action under IKeycloakRequestHandler<TRequest>. Callers therefore resolve a handler by its
 * request model type. ConfigureHandlers must run before the builder is built, because the service
 * collection cannot be changed after that.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Norrabex.Keycloak.Requests;
using Norrabex.Keycloak.Responses;

namespace Norrabex.Keycloak.Handlers;

internal static class HandlerUtils
{
    /// <summary>
    /// Extension method that returns the same builder, so it can be chained with other setup calls.
    /// </summary>
    internal static WebApplicationBuilder ConfigureHandlers(this WebApplicationBuilder builder)
    {
        // This handler is registered only under its concrete type. It can be resolved as
        // ServiceTokenRequestHandler, but not through either handler interface.
        builder.Services.AddScoped<ServiceTokenRequestHandler>();
        builder.Services.AddScoped<IKeycloakHandler<LoginRequestModel, LoginResponseModel>, LoginRequestHandler>();
        builder.Services.AddScoped<IKeycloakHandler<GetUserProfileRequestModel, GetUserProfileResponseModel>, GetUserProfileRequestHandler>();
        builder.Services.AddScoped<IKeycloakRequestHandler<ResetPasswordRequestModel>, ResetPasswordRequestHandler>();
        builder.Services.AddScoped<IKeycloakRequestHandler<LogoutRequestModel>, LogoutRequestHandler>(); 
        builder.Services.AddScoped<IKeycloakHandler<RefreshTokenRequestModel, RefreshTokenResponseModel>, RefreshTokenRequestHandler>();
        // Creation handlers such as this one use a plain string as their response type, not a
        // response model.
        builder.Services.AddScoped<IKeycloakHandler<CreateUserRequestModel, string>, CreateUserRequestHandler>();
        builder.Services.AddScoped<IKeycloakRequestHandler<UpdateUserProfileRequestModel>, UpdateUserProfileRequestHandler>();
        builder.Services.AddScoped<IKeycloakRequestHandler<SetStatusUserRequestModel>, SetStatusUserRequestHandler>(); 
        builder.Services.AddScoped<IKeycloakHandler<CreateGroupRequestModel, string>, CreateGroupRequestHandler>();
        builder.Services.AddScoped<IKeycloakRequestHandler<RemoveGroupRequestModel>, RemoveGroupRequestHandler>(); 
        builder.Services.AddScoped<IKeycloakRequestHandler<UpdateGroupRequestModel>, UpdateGroupRequestHandler>(); 
        builder.Services.AddScoped<IKeycloakRequestHandler<UpdateGroupStatusRequestModel>, UpdateGroupStatusRequestHandler>(); 
        builder.Services.AddScoped<IKeycloakHandler<GetRoleRequestModel, RoleResponseModel>, GetRoleRequestHandler>();
        // This is a second registration, keyed by the concrete type. Resolving both it and the
        // IKeycloakHandler interface within one scope gives two separate GetRoleRequestHandler
        // instances, not a shared one.
        builder.Services.AddScoped<GetRoleRequestHandler>();
        builder.Services.AddScoped<IKeycloakHandler<CreateSubGroupRequestModel, string>, CreateSubGroupRequestHandler>();
        builder.Services.AddScoped<IKeycloakRequestHandler<UpdateGroupRolesRequestModel>, UpdateGroupRolesRequestHandler>();
        builder.Services.AddScoped<IKeycloakRequestHandler<RemoveGroupRolesRequestModel>, RemoveGroupRolesRequestHandler>();
        builder.Services.AddScoped<IKeycloakRequestHandler<RemoveUserRequestModel>, RemoveUserRequestHandler>();
        builder.Services.AddScoped<IKeycloakRequestHandler<UpdateUserGroupRequestModel>, UpdateUserGroupRequestHandler>();
        builder.Services.AddScoped<IKeycloakRequestHandler<RemoveUserGroupRequestModel>, RemoveUserGroupRequestHandler>();
        builder.Services.AddScoped<IKeycloakRequestHandler<RevokeTokenRequestModel>, RevokeTokenRequestHandler>();
        builder.Services.AddScoped<IKeycloakRequestHandler<GroupAssignUserRequestModel>, GroupAssignUserRequestHandler>();
        builder.Services.AddScoped<IKeycloakRequestHandler<GroupUnAssignUserRequestModel>, GroupUnAssignUserRequestHandler>();
        
        // Realm
        builder.Services.AddScoped<IKeycloakHandler<CreateRealmRequestModel, string>, CreateRealmRequestHandler>(); 
        // Realm setup handlers follow the same pattern. Client creation returns a dedicated
        // CreateRealmClientResponseModel, while realm, group and user creation return a string,
        // and the token-settings update and realm deletion return nothing.
        builder.Services.AddScoped<IKeycloakHandler<CreateRealmClientRequestModel, CreateRealmClientResponseModel>, CreateRealmClientRequestHandler>(); 
        builder.Services.AddScoped<IKeycloakHandler<CreateRealmGroupRequestModel, string>, CreateRealmGroupRequestHandler>(); 
        builder.Services.AddScoped<IKeycloakHandler<CreateRealmUserWithGroupRequestModel, string>, CreateRealmUserWithGroupRequestHandler>(); 
        builder.Services.AddScoped<IKeycloakRequestHandler<UpdateRealmTokenRequestModel>, UpdateRealmTokenRequestHandler>(); 
        builder.Services.AddScoped<IKeycloakRequestHandler<DeleteRealmRequestModel>, DeleteRealmRequestHandler>();

        
        return builder;
    }
}
