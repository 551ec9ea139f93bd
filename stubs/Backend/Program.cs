// Stand-in for the cashier backend that the program talks to (REST under /api/, the realtime
// socket at /ws/cashier/). In-memory state, seeded from seed.json (or --seed PATH).
// Start: dotnet run --project stubs/Backend -- --urls http://127.0.0.1:5080 [--seed path]
using EldeVex.Stubs.Backend;

var seed = args.SkipWhile(a => a != "--seed").Skip(1).FirstOrDefault();
var rest = args.Where((a, i) => a != "--seed" && (i == 0 || args[i - 1] != "--seed")).ToArray();
if (!rest.Contains("--urls")) rest = [.. rest, "--urls", "http://127.0.0.1:5080"];
var app = BackendHost.Build(rest, seed);
await app.RunAsync();
