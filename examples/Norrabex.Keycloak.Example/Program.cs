// Wires Norrabex.Keycloak as a caller would, then creates a user, logs in as that user and reads the
// profile back. appsettings.json points at the Keycloak stand-in's seeded realm and client.
// Usage: dotnet run --project examples/Norrabex.Keycloak.Example -- <user name> <password> <first name> <last name>
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Norrabex.Json;
using Norrabex.Keycloak;
using Norrabex.Keycloak.Handlers;
using Norrabex.Keycloak.Requests;
using Norrabex.Keycloak.Responses;
using Norrabex.Tenants;

if (args.Length < 4)
{
    Console.WriteLine("usage: <user name> <password> <first name> <last name>");
    return 1;
}

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
builder.Services.AddMemoryCache();
builder.Services.AddSingleton<IJsonSerializer, NewtonsoftJsonSerializer>();
builder.Services.AddScoped<ITenant, Tenant>();
builder.ConfigureKeycloak();

using var scope = builder.Build().Services.CreateScope();
var services = scope.ServiceProvider;

var userId = await services.GetRequiredService<IKeycloakHandler<CreateUserRequestModel, string>>().Handle(new CreateUserRequestModel
{
    Username = args[0], Password = args[1], FirstName = args[2], LastName = args[3], Enabled = true
}, default);

var tokens = await services.GetRequiredService<IKeycloakHandler<LoginRequestModel, LoginResponseModel>>()
    .Handle(new LoginRequestModel { Username = args[0], Password = args[1] }, default);

var profile = await services.GetRequiredService<IKeycloakHandler<GetUserProfileRequestModel, GetUserProfileResponseModel>>()
    .Handle(new GetUserProfileRequestModel { Username = args[0] }, default);

Console.WriteLine($"user id:    {userId}");
Console.WriteLine($"profile:    {profile.Id} {profile.FirstName} {profile.LastName}");
Console.WriteLine($"token type: {tokens.TokenType}");
return 0;
