/*
 * Updates a user's username, first name and last name in a Keycloak realm through the admin users
 * endpoint. ExecuteAsync resolves the realm option, builds a JSON PUT whose path ends with the
 * user id stored under UserCode, adds the bearer token, sends the request and checks the status.
 * Both "service_token" and UserCode must be set through SetConfig before ExecuteAsync. If UserCode
 * is unset, the path ends in "users/".
 */
using System.Text;
using Norrabex.Keycloak.Requests;
using Norrabex.Keycloak.Resolvers;
using Norrabex.Keycloak.Responses;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;

namespace Norrabex.Keycloak.Clients.UpdateUserProfiles;

internal class UpdateUserProfileHttpClient : BaseClient
{
    /// <summary>
    /// Setting key for the target user's id, which is read when the path is built rather than taken
    /// from the request body.
    /// </summary>
    internal const string UserCode = "user_code";

    private readonly string _keycloakUrl;
    private readonly IHttpClientFactory _factory;
    private readonly IKeycloakConfigResolver _resolver;

    public UpdateUserProfileHttpClient(IServiceProvider provider) : base(provider)
    {
        _keycloakUrl = provider.GetRequiredKeyedService<string>("keycloak__url");
        _factory = provider.GetRequiredService<IHttpClientFactory>();
        _resolver = provider.GetRequiredService<IKeycloakConfigResolver>();
    }

    public async Task ExecuteAsync(UpdateUserProfileRequest message, CancellationToken cancellation = default)
    {
        var option = await _resolver.GetOptionAsync();

        var requestMessage = await CreateRequestMessage(option, message);

        var httpClient = _factory.CreateClient("keycloak");

        PrepareHeaders(httpClient.DefaultRequestHeaders);

        var response = await httpClient.SendAsync(requestMessage, cancellation);

        await CheckResponse(response, cancellation);
    }

    private async Task<HttpRequestMessage> CreateRequestMessage(KeycloakStore.KeycloakOption option, UpdateUserProfileRequest request)
    {
        await Task.CompletedTask;
        // Example: realm "/acme" and user code "42" give "admin/realms/acme/users/42".
        var path = $"admin/realms/{option.Realm?.Trim('/')}/users/{GetConfig(UserCode)}";

        // The body carries Username, FirstName and LastName; the user id travels only in the path.
        var body = new StringContent(await Serializer.SerializeAsync(request), Encoding.UTF8, "application/json");

        var requestMessage = new HttpRequestMessage
        {
            Method = HttpMethod.Put,
            RequestUri = KeycloakUtils.AppendUri(_keycloakUrl, path),
            Content = body
        };

        return requestMessage;
    }
}

internal class UpdateUserProfileRequest
{
    internal static UpdateUserProfileRequest FromRequestModel(UpdateUserProfileRequestModel model)
    {
        return new UpdateUserProfileRequest
        {
            Username = model.Username,
            FirstName = model.FirstName,
            LastName = model.LastName
        };
    }

    public string Username { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
}
