/*
 * Holds a parent group id and the details of the subgroup under it.
 */
namespace Norrabex.Keycloak.Requests;

public class CreateSubGroupRequestModel
{
    public string        ParentId  { get; set; } = string.Empty;
    public CreateGroupRequestModel GroupInfo { get; set; } = new();
}
