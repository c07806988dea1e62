/*
 * Names one user and the groups to remove it from.
 */
namespace Norrabex.Keycloak.Requests;

public class RemoveUserGroupRequestModel
{
    public string UserId { get; set; } = string.Empty;
    public List<string> Groups { get; set; } = [];
}
