/*
 * Holds a role's id and name; GetRoleResponse.ToResponseModel fills it.
 */
namespace Norrabex.Keycloak.Responses;

public class RoleResponseModel
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}
