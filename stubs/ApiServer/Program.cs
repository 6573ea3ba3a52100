// Stands in for the product's API server (not in the repo): starts the in-memory stand-in on 127.0.0.1.
using ZenveVan.StandIn.ApiServer;

var app = StandInServer.Build(args);
await app.RunAsync();
