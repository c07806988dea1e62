/*
 * Assigns client roles to a group. It gets a service token, looks up each requested role to get
 * its full model, groups the models by client id, and passes them to UpdateGroupRolesHttpClient,
 * which sends one POST per client. The client call waits until every concurrent lookup has
 * finished, so a failed lookup stops the update before anything is sent.
 */
namespace Norrabex.Keycloak.Handlers;

using Clients.GetRoles;
using Clients.UpdateGroupRoles;
using Requests;
using Responses;

public class UpdateGroupRolesRequestHandler : IKeycloakRequestHandler<UpdateGroupRolesRequestModel>
{
    private readonly UpdateGroupRolesHttpClient       _client;
    private readonly IServiceProvider _provider;

    public UpdateGroupRolesRequestHandler(IServiceProvider provider)
    {
        _provider = provider;
        _client   = provider.GetRequiredService<UpdateGroupRolesHttpClient>();
    }

    public async Task Handle(UpdateGroupRolesRequestModel request, CancellationToken cancellationToken)
    {
        var serviceToken = await GetServiceToken(cancellationToken);
        _client.SetConfig("service_token", serviceToken);

        // Maps each client id to the role models resolved for it; this becomes the request's
        // Roles.
        Dictionary<string, List<RoleResponseModel>> rolesDictionary = [];

        // The check and insert run before each lambda's first await, so every client's list exists
        // before any lookup result arrives.
        await Task.WhenAll(request.Roles.Select(async req =>
        {
            if (!rolesDictionary.TryGetValue(req.ClientId, out var roles))
            {
                roles                         = [];
                rolesDictionary[req.ClientId] = roles;
            }

            var role = await GetRole(GetRoleRequest.FromRequestModel(req), cancellationToken);
            // Results for one client can arrive concurrently, so each add locks that client's
            // list; the final order follows completion order.
            lock (roles)
            {
                roles.Add(role);
            }
        }));

        await _client.ExecuteAsync(new UpdateGroupRolesRequest
        {
            Id    = request.Id,
            Roles = rolesDictionary,
        }, cancellationToken);
    }
    
    /// <summary>
    /// Copies the role name and client id into a model for GetRoleRequestHandler and returns its
    /// result.
    /// </summary>
    private async Task<RoleResponseModel> GetRole(GetRoleRequest request, CancellationToken cancellation)
    {
        var handler = _provider.GetRequiredService<GetRoleRequestHandler>();
        var   model   = new GetRoleRequestModel
        {
            Role     = request.Role,
            ClientId = request.ClientId,
        };
        return await handler.Handle(model, cancellation);
    }
    
    /// <summary>
    /// Requests a new service token on every Handle call and returns only its access token.
    /// </summary>
    private async Task<string> GetServiceToken(CancellationToken cancellation)
    {
        var handler = _provider.GetRequiredService<ServiceTokenRequestHandler>();
        var   model   = new ServiceTokenRequestModel();
        var tokenResponse = await handler.Handle(model, cancellation);
        return tokenResponse.AccessToken;
    }
}
