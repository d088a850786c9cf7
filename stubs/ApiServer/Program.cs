// Stand-in for the studio's team server (api.php), for running and testing the client here: it answers
// the client's calls from src/Api.cs. Users, projects and permissions come from seed.json; everything
// else (tokens, files, messages, avatars) is made by the client's calls and lives in memory only.
//   dotnet run --project stubs/ApiServer -- --urls http://127.0.0.1:8080
ApiServer.StandIn.Create(args).Run();
