/*
 * Holds a group id and, for each client id, the role models that should be removed from that
 * group.
 */
namespace Norrabex.Keycloak.Clients.RemoveGroupRoles;

using Responses;

internal class RemoveGroupRolesRequest
{
    public string                                      Id    { get; set; } = string.Empty;
    public Dictionary<string, List<RoleResponseModel>> Roles { get; set; } = [];
}
