/*
 * Group creation input; ClientRoles starts as an empty map, not null.
 */
using System.Collections.Generic;

namespace Norrabex.Keycloak.Requests;

public class CreateGroupRequestModel
{
    public string GroupName { get; set; } = string.Empty;

    public Dictionary<string, string[]> ClientRoles { get; set; } = [];
}
