/*
 * Token settings for a realm; each timeout or lifespan is null by default, which stays distinct
 * from zero.
 */
namespace Norrabex.Keycloak.Requests;

public class UpdateRealmTokenRequestModel
{
    public string Realm { get; set; } = string.Empty;
    public int? SsoSessionIdleTimeout { get; set; } = null;
    public int? SsoSessionMaxLifespan { get; set; } = null;
    public int? AccessTokenLifespan { get; set; } = null;
}
