/*
 * Gets the service access token for the current tenant and keeps the response in memory for 300
 * seconds. The cache key is built from the tenant code. A call that hits the cache reuses the
 * stored response, and a call that misses it asks the token client for a new one. The reset and
 * profile handlers use this to authorize their requests.
 */
using Norrabex.Keycloak.Clients.ServiceTokens;
using Norrabex.Keycloak.Requests;
using Norrabex.Keycloak.Responses;
using Norrabex.Tenants;
using Microsoft.Extensions.Caching.Memory;

namespace Norrabex.Keycloak.Handlers;

public class ServiceTokenRequestHandler
{
    private readonly IMemoryCache _cache;
    private readonly ITenant _tenant;
    private readonly ServiceTokenHttpClient _client;

    public ServiceTokenRequestHandler(IServiceProvider provider)
    {
        _cache = provider.GetRequiredService<IMemoryCache>();
        _tenant = provider.GetRequiredService<ITenant>();
        _client = provider.GetRequiredService<ServiceTokenHttpClient>();
    }

    public async Task<ServiceTokenResponseModel> Handle(ServiceTokenRequestModel request, CancellationToken cancellationToken)
    {

        // A tenant code of "acme" gives the key "acme_service_token".
        var tenant = _tenant.TenantCode.Or("default");
        var key = $"{tenant}_service_token";
        var response = await _cache.GetOrCreateAsync<ServiceTokenResponseModel?>(key,
            async entry =>
            {
                // This factory runs only on a cache miss, and it uses the cancellation token of
                // the call that missed.
                var response = await _client.ExecuteAsync(ServiceTokenRequest.FromRequestModel(request), cancellationToken);
                return response?.ToResponseModel();
            }, new MemoryCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(300)
            });

        // GetOrCreateAsync stores a null result as well, so the key is removed before throwing.
        // Without that, later calls would get the cached null for up to 300 seconds instead of
        // retrying.
        if (response == null)
        {
            _cache.Remove(key);
            UncaughtException.Throw("IDP_SERVICE_TOKEN_FAILED", "An error occurred. Please try again later.");
        }

        return response;
    }
}
