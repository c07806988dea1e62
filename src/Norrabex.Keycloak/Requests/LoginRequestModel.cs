/*
 * Carries the user name and password that the example logs in with.
 */
namespace Norrabex.Keycloak.Requests;

public class LoginRequestModel
{
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}
