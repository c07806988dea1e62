/*
 * Pairs one user id with the list of groups for that update.
 */
namespace Norrabex.Keycloak.Requests;

public class UpdateUserGroupRequestModel
{
    public string UserId { get; set; } = string.Empty;
    public List<string> Groups { get; set; } = [];
}
