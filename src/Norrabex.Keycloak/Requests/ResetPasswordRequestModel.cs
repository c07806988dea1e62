/*
 * Pairs a user id with the new password to set.
 */
namespace Norrabex.Keycloak.Requests;

public class ResetPasswordRequestModel
{
    public string UserId { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}
