/*
 * Identifies the group to remove by id; empty by default.
 */
namespace Norrabex.Keycloak.Requests;

public class RemoveGroupRequestModel
{
    public string GroupId { get; set; } = string.Empty;
}
