/*
 * Carries the refresh token for a logout; defaults to an empty string.
 */
namespace Norrabex.Keycloak.Requests;

public class LogoutRequestModel
{
    public string RefreshToken { get; set; } = string.Empty;
}
