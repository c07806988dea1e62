/*
 * Fetches a user profile by user id or by username, caching the mapped profile for 300 seconds
 * under a key built from tenant, user id and username. On a miss, it gets a service token and sets
 * it on the HTTP client before running the request. The reply is then deserialized either as one
 * profile or as a list to search. A null outcome, from an empty reply or from no matching
 * username, is removed from the cache and reported through UncaughtException.
 */
using Norrabex.Keycloak.Clients.GetUserProfiles;
using Norrabex.Keycloak.Requests;
using Norrabex.Keycloak.Responses;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Norrabex.Json;
using Norrabex.Tenants;

namespace Norrabex.Keycloak.Handlers;

public class GetUserProfileRequestHandler(IServiceProvider provider) : IKeycloakHandler<GetUserProfileRequestModel, GetUserProfileResponseModel>
{
    private readonly IMemoryCache _cache = provider.GetRequiredService<IMemoryCache>();
    private readonly ITenant _tenant = provider.GetRequiredService<ITenant>();
    private readonly GetUserProfileHttpClient _client = provider.GetRequiredService<GetUserProfileHttpClient>();
    private readonly IJsonSerializer _serializer = provider.GetRequiredService<IJsonSerializer>();

    public async Task<GetUserProfileResponseModel> Handle(GetUserProfileRequestModel request, CancellationToken cancellationToken)
    {
        var keyCache = $"{_tenant.TenantCode.Or("default")}_user_{request.UserId}_{request.Username}";
        var user = await _cache.GetOrCreateAsync(keyCache, async x =>
        {
            var serviceToken = await GetServiceToken(cancellationToken);
            _client.SetConfig("service_token", serviceToken);
            
            var response = await _client.ExecuteAsync(GetUserProfileRequest.FromRequestModel(request), cancellationToken);
            // A non-blank UserId means the reply is read as a single profile, and Username plays
            // no part in choosing it.
            if (!string.IsNullOrWhiteSpace(request.UserId))
            {
                var profile = await _serializer.DeserializeAsync<GetUserProfileResponse>(response);
                return profile?.ToResponseModel();
            }
          
            // Otherwise the reply is read as an array, and the first entry whose Username matches
            // the requested one is returned, comparing without case under the current culture. For
            // a request for Bob with entries alice and BOB, BOB's profile is returned; with no
            // match the result is null.
            var users = await _serializer.DeserializeAsync<GetUserProfileResponse[]>(response);
            return users?.Where(x => string.Equals(x.Username, request.Username, StringComparison.CurrentCultureIgnoreCase)).Select(x => x.ToResponseModel()).FirstOrDefault();
        }, new MemoryCacheEntryOptions()
        {
            AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(300),
        });

        if (user == null)
        {
            // The factory's null would otherwise stay cached and be served for the next 300
            // seconds.
            _cache.Remove(keyCache);
            UncaughtException.Throw(
                "IDP_USER_PROFILE_FAILED",
                "An unexpected error occurred on the server. Please try again later or contact support.");
        }

        return user;
    }

    private async Task<string> GetServiceToken(CancellationToken cancellation)
    {
        return (await provider.GetRequiredService<ServiceTokenRequestHandler>()
            .Handle(new ServiceTokenRequestModel(), cancellation)).AccessToken;
    }
}
