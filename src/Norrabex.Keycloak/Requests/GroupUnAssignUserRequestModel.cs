/*
 * Names one group and the users to take out of it.
 */
namespace Norrabex.Keycloak.Requests;

public class GroupUnAssignUserRequestModel
{
    public string GroupId { get; set; } = string.Empty;
    public List<string> Users { get; set; } = [];
}
