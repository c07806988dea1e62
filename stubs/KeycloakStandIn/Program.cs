// A stand-in for Keycloak and its norrabex-plugin extension, so that Norrabex.Keycloak can run here.
// Start: dotnet run --project stubs/KeycloakStandIn --urls http://127.0.0.1:8080
KeycloakStandIn.StandIn.Build(args).App.Run();
