/*
 * Carries a user's id together with the user name, first name and last name to write to the
 * profile.
 */
namespace Norrabex.Keycloak.Requests;

public class UpdateUserProfileRequestModel
{
    public string UserId { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
}
