/*
 * Holds a group id and, for each client id, the role models to add to that group.
 */
namespace Norrabex.Keycloak.Clients.UpdateGroupRoles;

using Responses;

internal class UpdateGroupRolesRequest
{
    public string                                     Id    { get; set; } = string.Empty;
    public Dictionary<string, List<RoleResponseModel>> Roles { get; set; } = [];
}
