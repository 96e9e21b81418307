// Starts the catalog stand-in: dotnet run --project stubs/CatalogServer [-- --port 5080 --data <folder>]
using Tortarix.CatalogServer;

int port = 5080;
string data = Path.Combine(AppContext.BaseDirectory, "catalog-data");
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--data": data = args[i + 1]; break;
        default:
            Console.Error.WriteLine("usage: Tortarix.CatalogServer [--port N] [--data folder]");
            return 1;
    }
}

using var server = new CatalogStandIn(data, port);
Console.WriteLine($"Catalog stand-in serving {data} at {server.BaseUri} (Ctrl+C stops it)");
var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
await stopped.Task;
return 0;
