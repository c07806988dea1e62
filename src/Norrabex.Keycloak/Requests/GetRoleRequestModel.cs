/*
 * Role name plus client id for a role lookup; both default empty.
 */
namespace Norrabex.Keycloak.Requests;

public class GetRoleRequestModel
{
    public string Role { get; set; } = string.Empty;
    public string ClientId { get; set; } = string.Empty;
}
