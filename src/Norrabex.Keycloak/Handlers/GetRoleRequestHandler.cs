/*
 * Looks up a role for a client and keeps the mapped result in the memory cache for 300 seconds per
 * tenant, client and role. On a miss, the cache factory gets a service token from
 * ServiceTokenRequestHandler and hands it to the HTTP client. It then runs the request and maps
 * the reply. A null result is evicted and reported through UncaughtException.
 */
using Norrabex.Keycloak.Requests;
using Norrabex.Keycloak.Responses;
using Norrabex.Keycloak.Clients.GetRoles;
using Microsoft.Extensions.Caching.Memory;
using Norrabex.Tenants;
using Microsoft.Extensions.DependencyInjection;

namespace Norrabex.Keycloak.Handlers;

public class GetRoleRequestHandler(IServiceProvider provider)
    : IKeycloakHandler<GetRoleRequestModel, RoleResponseModel>
{
    private readonly IMemoryCache _cache = provider.GetRequiredService<IMemoryCache>(); 
    private readonly ITenant _tenant = provider.GetRequiredService<ITenant>();
    private readonly GetRoleHttpClient _client = provider.GetRequiredService<GetRoleHttpClient>();

    public async Task<RoleResponseModel> Handle(GetRoleRequestModel request, CancellationToken cancellationToken)
    {
        // The key joins the tenant code (passed through Or with "default"), the client id and the
        // role name. For example, client id app and role admin give a key ending in
        // _role_app_admin, so each tenant, client and role combination gets its own entry.
        var keyCache = $"{_tenant.TenantCode.Or("default")}_role_{request.ClientId}_{request.Role}";
        var response = await _cache.GetOrCreateAsync(keyCache, async entry =>
        {
            var serviceToken = await GetServiceToken(cancellationToken);
            // The token has to be set before ExecuteAsync so the request goes out with it.
            _client.SetConfig("service_token", serviceToken);
            
            var response = await _client.ExecuteAsync(GetRoleRequest.FromRequestModel(request), cancellationToken);
            return response?.ToResponseModel();
        }, new MemoryCacheEntryOptions()
        {
            AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(300),
        });

        if (response == null)
        {
            // GetOrCreateAsync stores a null result as well, so without this removal every call
            // for the next 300 seconds would get null instead of retrying.
            _cache.Remove(keyCache);
            UncaughtException.Throw(
                "IDP_GET_ROLE_FAILED",
                "An error occurred. Please try again later.");
        }

        return response;
    }

    private async Task<string> GetServiceToken(CancellationToken cancellation)
    {
        return (await provider.GetRequiredService<ServiceTokenRequestHandler>()
            .Handle(new ServiceTokenRequestModel(), cancellation)).AccessToken;
    }
}
