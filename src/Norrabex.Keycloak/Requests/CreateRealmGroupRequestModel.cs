/*
 * Realm-scoped group creation input; strings default to empty and ClientRoles to an empty map.
 */
using System.Collections.Generic;

namespace Norrabex.Keycloak.Requests;

public class CreateRealmGroupRequestModel 
{
    public string Realm { get; set; } = string.Empty;
    public string GroupName { get; set; } = string.Empty;

    public Dictionary<string, string[]> ClientRoles { get; set; } = [];
}
