/*
 * Carries the single realm name needed to create a realm.
 */
namespace Norrabex.Keycloak.Requests;

public class CreateRealmRequestModel
{
    public string Realm { get; set; } = string.Empty;
}
