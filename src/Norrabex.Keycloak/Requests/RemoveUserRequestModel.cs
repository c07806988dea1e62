/*
 * Identifies the user to remove by id; empty by default.
 */
namespace Norrabex.Keycloak.Requests;

public class RemoveUserRequestModel
{
    public string UserId { get; set; } = string.Empty;
}
