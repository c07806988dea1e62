/*
 * Shared base for the Keycloak HTTP clients. Subclasses store per-instance settings with
 * SetConfig, call PrepareHeaders to attach a bearer token read from the "service_token" setting,
 * send their request, then pass the response to CheckResponse. CheckResponse splits error statuses
 * into 4xx and 5xx branches and hands each to a helper that calls CaughtException.Throw or
 * UncaughtException.Throw with a fixed code. For 401 and unlisted 4xx statuses the body is read,
 * and its "error" value becomes the message when it deserializes. Settings live in a dictionary on
 * the instance, so a value set before ExecuteAsync is what the later call sees.
 */
using System.Net;
using System.Net.Http.Headers;
using Norrabex.Json;
using Microsoft.Extensions.DependencyInjection;

namespace Norrabex.Keycloak.Clients;

public abstract class BaseClient(IServiceProvider provider)
{
    /// <summary>
    /// Per-instance settings keyed by name, such as "service_token"; SetConfig overwrites an
    /// existing key instead of adding a duplicate.
    /// </summary>
    private readonly Dictionary<string, string> _maps = new();
    /// <summary>
    /// Resolved once at construction; GetRequiredService throws if no IJsonSerializer is
    /// registered.
    /// </summary>
    protected readonly IJsonSerializer Serializer = provider.GetRequiredService<IJsonSerializer>();

    protected void PrepareHeaders(HttpHeaders headers)
    {
        // With no token stored, GetConfig yields an empty string and no Authorization header is
        // added.
        var token = GetConfig("service_token");
        if (!string.IsNullOrEmpty(token))
        {
            // TryAddWithoutValidation skips header-format checks; the value is "Bearer " followed
            // by the stored token.
            headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
        }
    }

    protected async Task CheckResponse(HttpResponseMessage response, CancellationToken cancellation = default)
    {
        var statusCode = response.StatusCode;

        // Example: 404 is at least 400 and below 500, so it reaches the NotFound case; 503 takes
        // the else branch to ThrowInternalServerError; 204 goes to EnsureSuccessStatusCode.
        if (statusCode >= HttpStatusCode.BadRequest)
        {
            if (statusCode < HttpStatusCode.InternalServerError)
            {
                switch (statusCode)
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
                    default:
                        await ThrowCaughtError(response, cancellation);
                        break;
                }
            }
            else
            {
                await ThrowInternalServerError(response, cancellation);
            }
        }
        else
        {
            // Statuses below 400 land here; EnsureSuccessStatusCode throws HttpRequestException
            // for anything outside 200-299, so a 3xx also ends in an exception.
            response.EnsureSuccessStatusCode();
        }
    }

    private async Task ThrowCaughtError(HttpResponseMessage response, CancellationToken cancellation = default)
    {
        var responseBody = await response.Content.ReadAsStringAsync(cancellation);
        var error = await Serializer.DeserializeAsync<ExceptionResponse>(responseBody);

        if (error == null)
        {
            CaughtException.Throw("IDP_BAD_REQUEST", "The request was invalid or cannot be served.");
            // The return keeps the fallback call from being followed by the call that uses the
            // deserialized error.
            return;
        }

        // Only the "error" field becomes the message, and the code is IDP_BAD_REQUEST for every
        // 4xx status without its own case.
        CaughtException.Throw("IDP_BAD_REQUEST", error.error);
    }

    private async Task ThrowUnauthorized(HttpResponseMessage response, CancellationToken cancellation = default)
    {
        var responseBody = await response.Content.ReadAsStringAsync(cancellation);
        var tokenResponse = Serializer.Deserialize<ExceptionResponse>(responseBody);

        if (tokenResponse == null)
        {
            CaughtException.Throw("IDP_UNAUTHENTICATED", "Authentication is required to access this resource.");
            return;
        }

        // A body that deserializes switches the code from IDP_UNAUTHENTICATED to
        // IDP_AUTHENTICATION_FAILED and uses the server's "error" text.
        CaughtException.Throw("IDP_AUTHENTICATION_FAILED", tokenResponse.error);
    }

    /// <summary>
    /// The response body is not read here; the code and message are fixed.
    /// </summary>
    private Task ThrowForbidden(HttpResponseMessage response, CancellationToken __ = default)
    {
        CaughtException.Throw("IDP_FORBIDDEN", "You do not have permission to access this resource. Please contact your administrator to request access.");
        return Task.CompletedTask;
    }

    private Task ThrowNotFound(HttpResponseMessage response, CancellationToken __ = default)
    {
        CaughtException.Throw("IDP_NOT_FOUND",
            "The requested resource was not found. Please verify the user identifier and try again.");
        return Task.CompletedTask;
    }

    private Task ThrowInternalServerError(HttpResponseMessage response, CancellationToken __ = default)
    {
        UncaughtException.Throw("IDP_INTERNAL_ERROR",
            "An unexpected error occurred on the server. Please try again later. If the problem persists, contact support.");
        return Task.CompletedTask;
    }

    public void SetConfig(string key, string value)
    {
        _maps[key] = value;
    }

    protected string GetConfig(string key)
    {
        // Missing keys and null values both come back as an empty string, never null.
        return _maps.GetValueOrDefault(key) ?? string.Empty;
    }

    private class ExceptionResponse
    {
        public string error { get; set; } = string.Empty;
        public string error_description { get; set; } = string.Empty;
    }
}
