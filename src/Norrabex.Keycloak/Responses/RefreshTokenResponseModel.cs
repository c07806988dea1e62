/*
 * Holds a token set: access and refresh tokens with integer lifetimes, plus token type, session
 * state and scope.
 */
namespace Norrabex.Keycloak.Responses;

public class RefreshTokenResponseModel
{
    public string AccessToken { get; set; } = string.Empty;
    public int ExpiresIn { get; set; }
    public string RefreshToken { get; set; } = string.Empty;
    public int RefreshExpiresIn { get; set; }
    public string TokenType { get; set; } = string.Empty;
    public string SessionState { get; set; } = string.Empty;
    public string Scope { get; set; } = string.Empty;
}
