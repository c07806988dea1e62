/*
 * Returned client id, internal id and secret, each empty by default.
 */
namespace Norrabex.Keycloak.Responses;

public class CreateRealmClientResponseModel
{
    public string ClientId { get; set; } = string.Empty;
    public string InternalId { get; set; } = string.Empty;
    public string Secret { get; set; } = string.Empty;
}
