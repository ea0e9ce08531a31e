// Stand-in for the Vehicle Log API (the real server is not in the repo). Start: dotnet run [-- --urls URL --AdminPassword X]
VehicleLogApi.ApiServer.Build(args).Run();
