/*
 * Removes client roles from a group. It fetches a service token, looks up each requested role to
 * get its full model, groups the results by client id, and passes the group id and grouped roles
 * to RemoveGroupRolesHttpClient. The role lookups run concurrently, and the removal starts only
 * after all of them complete.
 */
namespace Norrabex.Keycloak.Handlers;

using Clients.GetRoles;
using Clients.RemoveGroupRoles;
using Requests;
using Responses;

public class RemoveGroupRolesRequestHandler : IKeycloakRequestHandler<RemoveGroupRolesRequestModel>
{
    private readonly RemoveGroupRolesHttpClient       _client;
    private readonly IServiceProvider _provider;

    public RemoveGroupRolesRequestHandler(IServiceProvider provider)
    {
        _provider = provider;
        _client   = provider.GetRequiredService<RemoveGroupRolesHttpClient>();
    }

    public async Task Handle(RemoveGroupRolesRequestModel request, CancellationToken cancellationToken)
    {
        var serviceToken = await GetServiceToken(cancellationToken);
        _client.SetConfig("service_token", serviceToken);

        // For example, the inputs (c1,a), (c1,b) and (c2,x) produce {c1:[a,b], c2:[x]}. Inside
        // each list, roles appear in the order their lookups finish.
        Dictionary<string, List<RoleResponseModel>> rolesDictionary = [];

        // Each lambda runs synchronously up to its first await, so the dictionary entry for its
        // client is created while Select is enumerated, before any lookup is pending.
        await Task.WhenAll(request.Roles.Select(async req =>
        {
            if (!rolesDictionary.TryGetValue(req.ClientId, out var roles))
            {
                roles                         = [];
                rolesDictionary[req.ClientId] = roles;
            }

            var role = await GetRole(GetRoleRequest.FromRequestModel(req), cancellationToken);
            // Lookups for the same client can finish on different threads, so additions to their
            // shared list are serialized on that list.
            lock (roles)
            {
                roles.Add(role);
            }
        }));

        await _client.ExecuteAsync(new RemoveGroupRolesRequest
        {
            Id    = request.Id,
            Roles = rolesDictionary,
        }, cancellationToken);
    }
    
    /// <summary>
    /// Builds a GetRoleRequestModel from the client request and lets GetRoleRequestHandler resolve
    /// it to the full role model.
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
    
    private async Task<string> GetServiceToken(CancellationToken cancellation)
    {
        var handler = _provider.GetRequiredService<ServiceTokenRequestHandler>();
        var   model   = new ServiceTokenRequestModel();
        var tokenResponse = await handler.Handle(model, cancellation);
        return tokenResponse.AccessToken;
    }
}
