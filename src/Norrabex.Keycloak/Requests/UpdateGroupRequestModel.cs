/*
 * Carries a group's id, its new name and role names keyed by client.
 */
namespace Norrabex.Keycloak.Requests;

public class UpdateGroupRequestModel
{
    public string GroupId { get; set; } = string.Empty;
    public string GroupName { get; set; } = string.Empty;
    public Dictionary<string, string[]> ClientRoles { get; set; } = [];
}
