// Stand-in for the GalvoLor hub and relay (not the real server): serves the paths the launcher's Core
// calls from a data folder, keeps its state in memory and writes mail into an outbox folder.
// Usage: dotnet run --project stubs/GalvoLor.Stub -- [data folder] [--urls URL] [--relay-port N]
//        [--relay-host HOST] [--state FOLDER]
using GalvoLor.Stub;

string? Arg(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
var data = args.Where((a, i) => !a.StartsWith("--") && (i == 0 || !args[i - 1].StartsWith("--"))).FirstOrDefault()
           ?? Path.Combine("stubs", "sample-data");
var options = new StubOptions(data, Arg("--urls") ?? "http://localhost:5280", int.Parse(Arg("--relay-port") ?? "5281"),
    Arg("--relay-host") ?? "localhost", Arg("--state") ?? Path.Combine(Path.GetTempPath(), "galvolor-stub"));
await using var server = await StubServer.StartAsync(options);
Console.WriteLine($"Stand-in hub on {server.BaseUrl}, relay on UDP {options.RelayHost}:{server.Relay.Port}");
Console.WriteLine($"Mail goes to {server.Outbox}, crash reports to {server.CrashDir}");
await server.App.WaitForShutdownAsync();
