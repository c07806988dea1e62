/*
 * User id plus target state; a model with only UserId set carries Enabled false.
 */
namespace Norrabex.Keycloak.Requests;

public class SetStatusUserRequestModel
{
    public string UserId { get; set; } = string.Empty;
    public bool Enabled { get; set; } = false;
}
