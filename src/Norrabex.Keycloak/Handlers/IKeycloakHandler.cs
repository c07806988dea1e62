using System.Threading;
using System.Threading.Tasks;

namespace Norrabex.Keycloak.Handlers;

public interface IKeycloakHandler<in TRequest, TResponse>
    where TRequest : class
{
    /// <summary>
    /// Handles the specified request and returns a response.
    /// </summary>
    Task<TResponse> Handle(TRequest request, CancellationToken cancellationToken);
}

public interface IKeycloakRequestHandler<in TRequest>
    where TRequest : class
{
    /// <summary>
    /// Handles the specified request without returning a response.
    /// </summary>
    Task Handle(TRequest request, CancellationToken cancellationToken);
}
