// STAND-IN for the vendor's server (online control, billing, licensing), which commands other machines and
// sells subscriptions: it is not rebuilt. Start it with: dotnet VendorServer.dll --urls http://127.0.0.1:5080
VendorServer.Build(args, new VendorState()).Run();
