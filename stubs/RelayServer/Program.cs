// Stand-in for the relay server, which can't be had here: started on its own with
// `dotnet run --project stubs/RelayServer -- --urls http://127.0.0.1:<port>`.
RelayServer.RelayStandIn.Build(args, new RelayServer.RelayState()).Run();
