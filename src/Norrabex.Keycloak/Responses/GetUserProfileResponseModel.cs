/*
 * Holds a user's profile as returned to callers; the example program prints its id, first name and
 * last name.
 */
namespace Norrabex.Keycloak.Responses;

public class GetUserProfileResponseModel
{
    public string Id { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public bool Enabled { get; set; }
}
