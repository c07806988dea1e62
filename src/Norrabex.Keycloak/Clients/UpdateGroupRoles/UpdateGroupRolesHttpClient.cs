/*
 * Adds client role mappings to a Keycloak group through the admin REST API, sending one POST for
 * each client in the request. ExecuteAsync resolves the realm once. For every client entry it then
 * builds the URL and JSON body, attaches a bearer token, sends the request, and maps the response
 * status to an error code. The token is read from the private config map, so
 * SetConfig("service_token", ...) must run before ExecuteAsync. The map belongs to the instance
 * and is shared by all the concurrent sends it starts.
 */
namespace Norrabex.Keycloak.Clients.UpdateGroupRoles;

using static KeycloakStore;
using Norrabex.Json;
using Resolvers;
using Responses;
using System.Net;
using System.Text;

internal class UpdateGroupRolesHttpClient
{
    /// <summary>
    /// Values that callers store through SetConfig; only "service_token" is read here.
    /// </summary>
    private readonly Dictionary<string, string> _maps;
    private readonly string                     _keycloak__url;
    private readonly IHttpClientFactory         _factory;
    private readonly IKeycloakConfigResolver    _resolver;
    private readonly IJsonSerializer            _serializer;

    public UpdateGroupRolesHttpClient(IServiceProvider provider)
    {
        _maps          = [];
        _keycloak__url = provider.GetRequiredKeyedService<string>("keycloak__url");
        _factory       = provider.GetRequiredService<IHttpClientFactory>();
        _resolver      = provider.GetRequiredService<IKeycloakConfigResolver>();
        _serializer    = provider.GetRequiredService<IJsonSerializer>();
    }

    /// <summary>
    /// Starts all per-client POSTs concurrently and finishes when every one has completed. An empty
    /// Roles dictionary sends nothing. If several sends fail, awaiting Task.WhenAll rethrows the
    /// exception of the first faulted task.
    /// </summary>
    public async Task ExecuteAsync(UpdateGroupRolesRequest message, CancellationToken cancellation = default)
    {
        var option = await _resolver.GetOptionAsync();

        await Task.WhenAll(message.Roles.Select(async msg =>
        {
            var request = await CreateRequestMessage(option, message.Id, msg.Key, msg.Value);
            // Each concurrent send gets its own client from the factory, so the Authorization
            // header is added once to that instance's default headers.
            using var client   = _factory.CreateClient();
            PrepareHeaders(client.DefaultRequestHeaders);
            using var response = await client.SendAsync(request, cancellation);

            await CheckResponse(response, cancellation);
        }));
    }

    private async Task<HttpRequestMessage> CreateRequestMessage(
                                                                KeycloakOption      option,
                                                                string              groupId,
                                                                string              clientId,
                                                                List<RoleResponseModel> roles
                                                               )
    {
        // The method has no real asynchronous work; this only satisfies the async signature.
        await Task.CompletedTask;

        // Trim('/') strips slashes from both ends of the realm, so a realm of "/demo/" with group
        // "g1" and client "c1" gives admin/realms/demo/groups/g1/role-mappings/clients/c1. A null
        // realm leaves that segment empty.
        var url     = $"admin/realms/{option.Realm?.Trim('/')}/groups/{groupId}/role-mappings/clients/{clientId}";
        // The body is the role list serialized as a JSON array.
        var content = new StringContent(_serializer.Serialize(roles), Encoding.UTF8, "application/json");
        return new HttpRequestMessage
        {
            Method     = HttpMethod.Post,
            RequestUri = KeycloakUtils.AppendUri(_keycloak__url, url),
            Content    = content,
        };
    }

    private void PrepareHeaders(System.Net.Http.Headers.HttpHeaders headers)
    {
        // The dictionary indexer throws KeyNotFoundException if "service_token" was never set.
        var token = GetConfig("service_token");
        // An empty token adds no Authorization header, and the request is sent without one.
        if (!string.IsNullOrEmpty(token))
        {
            headers.TryAddWithoutValidation("Authorization", $"Bearer {token}");
        }
    }

    private async Task CheckResponse(HttpResponseMessage response, CancellationToken cancellation = default)
    {
        switch (response.StatusCode)
        {
            // HttpStatusCode values compare by their numeric code. This 5xx case must come before
            // the >= 400 case, because every 5xx code would also match that one.
            case >= HttpStatusCode.InternalServerError:
                await ThrowInternalServerError(response, cancellation);
                break;
            case >= HttpStatusCode.BadRequest:
                switch (response.StatusCode)
                {
                    case HttpStatusCode.Unauthorized:
                        await ThrowUnauthorized(response, cancellation);
                        break;
                    case HttpStatusCode.Forbidden:
                        await ThrowForbidden(response, cancellation);
                        break;
                    case HttpStatusCode.NotFound:
                        await ThrowNotFound(response, cancellation);
                        break;
                    // Any other 4xx code, such as 400 or 409, ends here.
                    default:
                        await ThrowCaughtError(response, cancellation);
                        break;
                }

                break;
            default:
                // For codes below 400, EnsureSuccessStatusCode passes 2xx responses and throws
                // HttpRequestException for 1xx and 3xx.
                response.EnsureSuccessStatusCode();
                break;
        }
    }

    /// <summary>
    /// Reports K50 when the body deserializes to null and K51 otherwise; the error text itself is
    /// not used.
    /// </summary>
    private async Task ThrowCaughtError(HttpResponseMessage response, CancellationToken cancellation = default)
    {
        var responseString = await response.Content.ReadAsStringAsync(cancellation);
        var errorResponse = _serializer.Deserialize<UpdateGroupRolesExceptionResponse>(responseString);

        if (errorResponse is null)
        {
            CaughtException.Throw("K50", "Có lỗi xảy ra, vui lòng thử lại sau.");
        }
        else
        {
            CaughtException.Throw("K51", "Có lỗi xảy ra, vui lòng thử lại sau.");
        }
    }

    /// <summary>
    /// Follows the same pattern as ThrowCaughtError: K55 for a body that deserializes to null, K56
    /// otherwise.
    /// </summary>
    private async Task ThrowUnauthorized(HttpResponseMessage response, CancellationToken cancellation = default)
    {
        var responseString = await response.Content.ReadAsStringAsync(cancellation);
        var errorResponse = _serializer.Deserialize<UpdateGroupRolesExceptionResponse>(responseString);

        if (errorResponse is null)
        {
            CaughtException.Throw("K55", "Có lỗi xảy ra, vui lòng thử lại sau.");
        }
        else
        {
            CaughtException.Throw("K56", "Có lỗi xảy ra, vui lòng thử lại sau.");
        }
    }

    /// <summary>
    /// The response body is never read; every 403 maps to K57.
    /// </summary>
    private Task ThrowForbidden(HttpResponseMessage _, CancellationToken __ = default)
    {
        CaughtException.Throw("K57", "Có lỗi về kết nối, vui lòng liên hệ quản trị viên.");
        return Task.CompletedTask;
    }

    private Task ThrowNotFound(HttpResponseMessage _, CancellationToken __ = default)
    {
        CaughtException.Throw("K58", "Có lỗi về kết nối, vui lòng liên hệ quản trị viên.");
        return Task.CompletedTask;
    }

    private Task ThrowInternalServerError(HttpResponseMessage _, CancellationToken __ = default)
    {
        CaughtException.Throw("K59", "Có lỗi xảy ra, vui lòng thử lại sau.");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Overwrites any earlier value for the same key.
    /// </summary>
    public void SetConfig(string key, string value)
    {
        _maps[key] = value;
    }

    private string GetConfig(string key)
    {
        return _maps[key] ?? string.Empty;
    }

    /// <summary>
    /// Shape of the error JSON body; only whether it deserializes to null is checked.
    /// </summary>
    private class UpdateGroupRolesExceptionResponse
    {
        public string error             { get; set; } = string.Empty;
        public string error_description { get; set; } = string.Empty;
    }
}
