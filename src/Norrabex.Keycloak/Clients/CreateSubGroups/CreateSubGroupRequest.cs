/*
 * Converts a sub-group request model into an internal request that pairs a parent group id with
 * group details, delegating the nested details to CreateGroupRequest's own conversion.
 */
using Norrabex.Keycloak.Clients.CreateGroups;
using Norrabex.Keycloak.Requests;

namespace Norrabex.Keycloak.Clients.CreateSubGroups;

internal class CreateSubGroupRequest
{
    internal static CreateSubGroupRequest FromRequestModel(CreateSubGroupRequestModel model)
    {
        return new CreateSubGroupRequest
        {
            GroupInfo = CreateGroupRequest.FromRequestModel(model.GroupInfo),
            ParentId = model.ParentId
        };
    }

    /// <summary>
    /// Defaults keep both properties non-null when the object is built without the factory.
    /// </summary>
    public string ParentId { get; set; } = string.Empty;
    public CreateGroupRequest GroupInfo { get; set; } = new CreateGroupRequest();
}
