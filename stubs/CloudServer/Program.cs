// Stand-in for the MineLia cloud backend: entry point for `dotnet run --project stubs/CloudServer`.

CloudServer.CloudServerApp.Build(args).Run();
