/*
 * Carries a group id and the user ids that GroupUnAssignUserHttpClient serializes as its JSON
 * body; both factories fill the same two fields, so one shape serves both assigning and
 * unassigning users.
 */
using System.Collections.Generic;

namespace Norrabex.Keycloak.Clients.GroupUsers;

#region ">> Request Message"

/// <summary>
/// 
/// </summary>
internal class GroupUserRequest
{
    /// <summary>
    /// 
    /// </summary>
    public string GroupId { get; set; } = string.Empty;

    /// <summary>
    /// 
    /// </summary>
    public List<string> Users { get; set; } = [];

    /// <summary>
    /// 
    /// </summary>
    /// <param name="model"></param>
    /// <returns></returns>
    internal static GroupUserRequest FromRequestModel(Requests.GroupAssignUserRequestModel model)
    {
        return new()
        {
            GroupId = model.GroupId,
            Users = model.Users
        };
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="model"></param>
    /// <returns></returns>
    internal static GroupUserRequest FromUnAssignRequestModel(Requests.GroupUnAssignUserRequestModel model)
    {
        // Same mapping as FromRequestModel, but it takes the unassign request model.
        return new()
        {
            GroupId = model.GroupId,
            Users = model.Users
        };
    }
}
#endregion
