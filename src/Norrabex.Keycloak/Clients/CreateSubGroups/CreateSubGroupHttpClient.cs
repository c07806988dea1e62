/*
 * Creates a child group under an existing parent group through the Keycloak admin REST API and
 * returns the new group's id, taken from the response's Location header. ExecuteAsync resolves
 * realm options, builds a POST whose JSON body carries only the group name, adds a bearer token
 * previously stored through SetConfig under "service_token", sends the request, and routes error
 * statuses to CaughtException.Throw with distinct codes. The token lives in a per-instance
 * dictionary, so SetConfig has to be called before ExecuteAsync for the request to carry an
 * Authorization header.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Norrabex.Helpers;
using Norrabex.Json;
using Norrabex.Keycloak.Resolvers;
using Microsoft.Extensions.DependencyInjection;

namespace Norrabex.Keycloak.Clients.CreateSubGroups;

internal class CreateSubGroupHttpClient
{
    /// <summary>
    /// Per-instance settings written by SetConfig and read by GetConfig; only the "service_token"
    /// key is read in this class.
    /// </summary>
    private readonly Dictionary<string, string> _maps;

    private readonly string _keycloak__url;
    private readonly IHttpClientFactory _factory;
    private readonly IKeycloakConfigResolver _resolver;
    private readonly IJsonSerializer _serializer;

    public CreateSubGroupHttpClient(IServiceProvider provider)
    {
        _maps = new Dictionary<string, string>();
        // The base URL comes from a keyed string registration; GetRequiredKeyedService throws
        // during construction if none exists.
        _keycloak__url = provider.GetRequiredKeyedService<string>("keycloak__url");
        _factory = provider.GetRequiredService<IHttpClientFactory>();
        _resolver = provider.GetRequiredService<IKeycloakConfigResolver>();
        _serializer = provider.GetRequiredService<IJsonSerializer>();
    }

    public async Task<string> ExecuteAsync(CreateSubGroupRequest message, CancellationToken cancellation = default)
    {
        var option = await _resolver.GetOptionAsync();
        var request = await CreateRequestMessage(option, message);
        var client = _factory.CreateClient();

        // Headers go on the client just created by the factory, so the token is attached only to
        // this send.
        PrepareHeaders(client.DefaultRequestHeaders);
        var response = await client.SendAsync(request, cancellation);
        await CheckResponse(response, cancellation);

        // A missing Location header is treated like an empty one, and the method returns an empty
        // string instead of throwing.
        var location = response.Headers.Location?.ToString() ?? string.Empty;
        if (string.IsNullOrEmpty(location))
        {
            return string.Empty;
        }

        // The id is the text after the last slash, so ".../groups/abc" yields "abc"; with no
        // slash, LastIndexOf gives -1 and the whole location is returned.
        var index = location.LastIndexOf('/');
        return location[(index + 1)..];
    }

    private async Task<HttpRequestMessage> CreateRequestMessage(KeycloakStore.KeycloakOption option, CreateSubGroupRequest request)
    {
        await Task.CompletedTask;

        // Trim('/') strips leading and trailing slashes from the realm, so "/master/" becomes
        // "master"; a null realm leaves an empty path segment.
        var path = $"admin/realms/{option.Realm?.Trim('/')}/groups/{request.ParentId}/children";
        var content = new StringContent(_serializer.Serialize(new { Name = request.GroupInfo.GroupName }), Encoding.UTF8, "application/json");
        var message = new HttpRequestMessage
        {
            Method = HttpMethod.Post,
            RequestUri = KeycloakUtils.AppendUri(_keycloak__url, path),
            Content = content
        };

        return message;
    }

    private void PrepareHeaders(HttpHeaders headers)
    {
        var accessToken = GetConfig("service_token");
        // With no stored token, no Authorization header is added and the request is still sent.
        if (!string.IsNullOrEmpty(accessToken))
        {
            headers.TryAddWithoutValidation("Authorization", $"Bearer {accessToken}");
        }
    }

    private async Task CheckResponse(HttpResponseMessage response, CancellationToken cancellation = default)
    {
        var status = response.StatusCode;
        // Statuses of 400 and above are handled here, with every 5xx status checked before the
        // specific 4xx cases.
        if (status >= System.Net.HttpStatusCode.BadRequest)
        {
            if (status >= System.Net.HttpStatusCode.InternalServerError)
            {
                await ThrowInternalServerError(response, cancellation);
            }
            else
            {
                switch (status)
                {
                    case System.Net.HttpStatusCode.Unauthorized:
                        await ThrowUnauthorized(response, cancellation);
                        break;
                    case System.Net.HttpStatusCode.Forbidden:
                        await ThrowForbidden(response, cancellation);
                        break;
                    case System.Net.HttpStatusCode.NotFound:
                        await ThrowNotFound(response, cancellation);
                        break;
                    default:
                        await ThrowCaughtError(response, cancellation);
                        break;
                }
            }
        }
        else
        {
            // EnsureSuccessStatusCode throws for anything outside 200–299, so 1xx and 3xx
            // responses also raise HttpRequestException here.
            response.EnsureSuccessStatusCode();
        }
    }

    private async Task ThrowCaughtError(HttpResponseMessage response, CancellationToken cancellation = default)
    {
        var content = await response.Content.ReadAsStringAsync(cancellation);
        // The body is parsed only to pick the code: a null result selects K50, anything else K51,
        // and the error fields never reach the thrown message.
        var value = _serializer.Deserialize<CreateSubGroupExceptionResponse>(content);
        if (value == null)
        {
            CaughtException.Throw("K50", "Có lỗi xảy ra, vui lòng thử lại sau.");
        }
        else
        {
            CaughtException.Throw("K51", "Có lỗi xảy ra, vui lòng thử lại sau.");
        }
    }


    private async Task ThrowUnauthorized(HttpResponseMessage response, CancellationToken cancellation = default)
    {
        var content = await response.Content.ReadAsStringAsync(cancellation);
        // Same pattern as ThrowCaughtError: null selects K55, a parsed body K56.
        var value = _serializer.Deserialize<CreateSubGroupExceptionResponse>(content);
        if (value == null)
        {
            CaughtException.Throw("K55", "Có lỗi xảy ra, vui lòng thử lại sau.");
        }
        else
        {
            CaughtException.Throw("K56", "Có lỗi xảy ra, vui lòng thử lại sau.");
        }
    }

    /// <summary>
    /// The response and token are ignored; the signature only matches the other handlers awaited in
    /// CheckResponse.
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

    public void SetConfig(string key, string value)
    {
        // An existing value for the same key is overwritten.
        _maps[key] = value;
    }

    private string GetConfig(string key)
    {
        // Missing keys and stored nulls both read as an empty string.
        return _maps.TryGetValue(key, out var value) ? value ?? string.Empty : string.Empty;
    }

    /// <summary>
    /// Snake-case property names match the error and error_description fields of the error JSON
    /// being parsed.
    /// </summary>
    private class CreateSubGroupExceptionResponse
    {
        public string error { get; set; } = string.Empty;

        public string error_description { get; set; } = string.Empty;
    }
}
