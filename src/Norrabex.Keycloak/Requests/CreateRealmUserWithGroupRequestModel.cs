/*
 * Carries the fields for creating a user in a named realm and placing that user in one group.
 */
namespace Norrabex.Keycloak.Requests;

public class CreateRealmUserWithGroupRequestModel
{
    public string Realm { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    /// <summary>
    /// Both flags default to false unless the caller sets them.
    /// </summary>
    public bool EmailVerified { get; set; }
    public bool Enabled { get; set; }
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string GroupId { get; set; } = string.Empty;
}
