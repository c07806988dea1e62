/*
 * Looks up a named secret value for a given tenant, asynchronously.
 */
namespace Norrabex.Secret;

public interface ISecret
{
    Task<string> Get(string tenant, string name);
}
