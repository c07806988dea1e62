/*
 * Registers Keycloak services only when configuration has a keycloak section with a non-empty url:
 * url, realm, client and secret become keyed string singletons, alongside a named HttpClient, the
 * option store and the config resolver, before the client and handler registrations run. AppendUri
 * joins a base url and a path with one slash between them.
 */
using Norrabex.Helpers;
using Norrabex.Keycloak.Clients;
using Norrabex.Keycloak.Handlers;
using Norrabex.Keycloak.Resolvers;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

using Newtonsoft.Json;

using System.Security.Cryptography.X509Certificates;

namespace Norrabex.Keycloak;

internal static class KeycloakUtils
{
    internal static WebApplicationBuilder ConfigureKeycloak(WebApplicationBuilder builder)
    {
        // Without a keycloak section, or with an empty url below, nothing at all is registered.
        if (builder.Configuration.GetSection("keycloak").Exists() is false)
        {
            return builder;
        }

        var _keycloak__url = builder.Configuration.GetValue<string>("keycloak:url") ?? string.Empty;

        if (string.IsNullOrEmpty(_keycloak__url))
        {
            return builder;
        }

        builder.Services.AddKeyedSingleton("keycloak__url", _keycloak__url);

        builder.Services
            .AddHttpClient("keycloak")
            .ConfigurePrimaryHttpMessageHandler(sp => new HttpClientHandler());

        builder.Services.AddSingleton<KeycloakStore>();

        var _keycloak__realm = builder.Configuration.GetValue<string>("keycloak:realm") ?? string.Empty;
        var _keycloak__client = builder.Configuration.GetValue<string>("keycloak:client") ?? string.Empty;
        // Missing realm, client or secret values become empty strings rather than null, so the
        // resolver's keyed lookups still succeed.
        var _keycloak__secret = builder.Configuration.GetValue<string>("keycloak:secret") ?? string.Empty;

        builder.Services.AddKeyedSingleton("keycloak__realm", _keycloak__realm);
        builder.Services.AddKeyedSingleton("keycloak__client", _keycloak__client);
        builder.Services.AddKeyedSingleton("keycloak__secret", _keycloak__secret);
        builder.Services.AddScoped<IKeycloakConfigResolver, NorrabexKeycloakConfigResolver>();

        builder.ConfigureClients()
               .ConfigureHandlers();

        return builder;
    }
    internal static Uri AppendUri(this string url, string path)
        => new Uri((url.TrimEnd('/') + "/" + path?.TrimStart('/')).Trim('/', ' '));

    internal static Uri AppendUri(this Uri uri, string path)
        => AppendUri(uri.ToString().TrimEnd('/'), path);
}
