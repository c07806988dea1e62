/*
 * Names the realm that DeleteRealmRequestHandler deletes; empty unless set.
 */
namespace Norrabex.Keycloak.Requests;

public class DeleteRealmRequestModel
{
    public string Realm { get; set; } = string.Empty;
}
