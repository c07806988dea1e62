/*
 * Group id plus status; Active defaults to true, unlike SetStatusUserRequestModel's false.
 */
namespace Norrabex.Keycloak.Requests;

public class UpdateGroupStatusRequestModel
{
    public string GroupId { get; set; } = string.Empty;
    public bool Active { get; set; } = true;
}
