/*
 * Public entry point that lets an app call builder.ConfigureKeycloak(); it forwards to the
 * internal KeycloakUtils setup and returns the same builder.
 */
using Norrabex.Keycloak;

using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;

namespace Norrabex.Keycloak;

public static class KeycloakExtensions
{
    public static WebApplicationBuilder ConfigureKeycloak(this WebApplicationBuilder builder)
        => KeycloakUtils.ConfigureKeycloak(builder);
}
