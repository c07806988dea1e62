/*
 * Starts one StandIn web app on a loopback port picked at start, then builds a separate service
 * provider whose in-memory settings point at that app's first URL, with ConfigureKeycloak adding
 * the library's handlers. InitializeAsync must finish before Library, Settings or Send are used,
 * because the port is only known once the app is running. Each Send resolves its handler from a
 * new scope carrying the tenant code given. Read and the Add helpers reach the shared StandInState
 * only under a lock on that object.
 */
using KeycloakStandIn;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Norrabex.Json;
using Norrabex.Keycloak.Handlers;
using Norrabex.Tenants;

namespace Norrabex.Keycloak.Tests;

/// <summary>
/// One Keycloak stand-in on a free loopback port, and the library joined to it as a caller joins it.
/// </summary>
public sealed class StandInFixture : IAsyncLifetime
{
    public const string Realm = "tests";

    /// <summary>A fresh name, so that tests sharing the stand-in never meet.</summary>
    public static string Name() => "n" + Guid.NewGuid().ToString("N")[..10];

    /// <summary>
    /// Port 0 lets the system choose a free port; the real address appears in App.Urls only after
    /// StartAsync.
    /// </summary>
    public StandIn StandIn { get; } = StandIn.Build(
        ["--urls", "http://127.0.0.1:0", "--standin:realm=" + Realm, "--standin:client=tests-api", "--standin:secret=tests-secret"]);

    public StandInState State => StandIn.State;

    public IServiceProvider Library { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        await StandIn.App.StartAsync();
        // Settings reads App.Urls, so this must come after the app has started.
        Library = Build(Settings());
    }

    public async Task DisposeAsync() => await StandIn.App.DisposeAsync();

    /// <summary>
    /// Client and secret repeat the values passed to StandIn.Build, so the library authenticates as
    /// the client the app was started with.
    /// </summary>
    public Dictionary<string, string?> Settings() => new()
    {
        ["keycloak:url"] = StandIn.App.Urls.First(),
        ["keycloak:realm"] = Realm,
        ["keycloak:client"] = "tests-api",
        ["keycloak:secret"] = "tests-secret",
    };

    /// <summary>
    /// The configure callback runs after ConfigureKeycloak, so a service it registers again is the
    /// one a single GetRequiredService returns.
    /// </summary>
    public static IServiceProvider Build(Dictionary<string, string?> settings, Action<IServiceCollection>? configure = null)
    {
        var builder = WebApplication.CreateBuilder();
        builder.Configuration.AddInMemoryCollection(settings);
        builder.Services.AddMemoryCache();
        builder.Services.AddSingleton<IJsonSerializer, NewtonsoftJsonSerializer>();
        builder.Services.AddScoped<ITenant, Tenant>();
        builder.ConfigureKeycloak();
        configure?.Invoke(builder.Services);
        // Only the root provider is returned; the built app is never started.
        return builder.Build().Services;
    }

    /// <summary>A scope per call, like a request of the caller's, for the tenant given.</summary>
    public static IServiceProvider Scope(IServiceProvider library, string tenant = "")
    {
        var scope = library.CreateScope().ServiceProvider;
        ((Tenant)scope.GetRequiredService<ITenant>()).TenantCode = tenant;
        // Handlers resolved from this scope share its Tenant; the cast needs ITenant registered as
        // Tenant, as Build does.
        return scope;
    }

    public Task<TResponse> Send<TRequest, TResponse>(TRequest request, string tenant = "") where TRequest : class
        => Scope(Library, tenant).GetRequiredService<IKeycloakHandler<TRequest, TResponse>>().Handle(request, default);

    public Task Send<TRequest>(TRequest request, string tenant = "") where TRequest : class
        => Scope(Library, tenant).GetRequiredService<IKeycloakRequestHandler<TRequest>>().Handle(request, default);

    public T Read<T>(Func<KeycloakStandIn.Realm, T> read, string realm = Realm)
    {
        // The same lock guards every Add helper; an unknown realm name throws from the dictionary
        // lookup.
        lock (State)
        {
            return read(State.Realms[realm]);
        }
    }

    public User AddUser(string username, string password = "secret-1", bool enabled = true)
    {
        var user = new User { Username = username, Password = password, Enabled = enabled, FirstName = "First", LastName = "Last" };
        lock (State)
        {
            // Users always go into the fixture's own realm, unlike groups.
            State.Realms[Realm].Users.Add(user);
        }
        return user;
    }

    public Group AddGroup(string name, string realm = Realm)
    {
        var group = new Group { Name = name };
        lock (State)
        {
            State.Realms[realm].Groups.Add(group);
        }
        return group;
    }

    /// <summary>A client with the roles given; its internal id is what the role-mapping URLs use.</summary>
    public Client AddClient(string clientId, params string[] roles)
    {
        var client = new Client { ClientId = clientId };
        client.Roles.AddRange(roles.Select(role => new Role { Name = role }));
        lock (State)
        {
            State.Realms[Realm].Clients.Add(client);
        }
        return client;
    }
}

/// <summary>
/// Test classes join this collection by the same name to share one fixture instance.
/// </summary>
[CollectionDefinition(nameof(StandInFixture))]
public class StandInCollection : ICollectionFixture<StandInFixture>;
