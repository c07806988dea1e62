/*
 * Carries the input for creating a client in a realm, with its secret and two lists of role names.
 */
namespace Norrabex.Keycloak.Requests;

public class CreateRealmClientRequestModel
{
    public string Realm { get; set; } = string.Empty;
    public string ClientId { get; set; } = string.Empty;
    public string Secret { get; set; } = string.Empty;
    public List<string> ClientRoles { get; set; } = [];
    public List<string> RealmManagementRoles { get; set; } = [];
}
