/*
 * Holds the refresh token for a refresh request, empty by default.
 */
namespace Norrabex.Keycloak.Requests;

public class RefreshTokenRequestModel
{
    public string RefreshToken { get; set; } = string.Empty;
}
