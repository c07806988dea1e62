/*
 * Carries the fields for creating a user; its string fields start empty, never null.
 */
namespace Norrabex.Keycloak.Requests;

public class CreateUserRequestModel
{
    public string Username { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public bool EmailVerified { get; set; }
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to false; the example program sets it to true.
    /// </summary>
    public bool Enabled { get; set; }
    public string Password { get; set; } = string.Empty;
}
