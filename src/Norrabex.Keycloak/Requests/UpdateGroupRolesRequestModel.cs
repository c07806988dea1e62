/*
 * Carries a group id and the roles for a group role update.
 */
namespace Norrabex.Keycloak.Requests;

public class UpdateGroupRolesRequestModel
{
    public string                      Id    { get; set; } = string.Empty;
    public List<GetRoleRequestModel> Roles { get; set; } = [];
}
