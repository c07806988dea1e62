/*
 * Holds the access token to revoke; empty by default.
 */
namespace Norrabex.Keycloak.Requests;

public class RevokeTokenRequestModel
{
    public string AccessToken { get; set; } = string.Empty;
}
