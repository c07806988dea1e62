/*
 * Identifies a user by id or name; the example sets only the name.
 */
namespace Norrabex.Keycloak.Requests;

public class GetUserProfileRequestModel
{
    public string UserId { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
}
