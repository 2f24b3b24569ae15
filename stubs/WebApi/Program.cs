// Starts the web API stand-in (StandInServer.cs) on 127.0.0.1 until Ctrl+C, to try its endpoints by hand.
// It serves the tests (LicenceUpdateTests start it in-process); the app talks only to the API address it ships with.
// Usage: dotnet run --project stubs/WebApi -- <port> <release-folder>
// (or the environment variables STANDIN_PORT and STANDIN_RELEASES).
var port = int.Parse(args.ElementAtOrDefault(0) ?? Environment.GetEnvironmentVariable("STANDIN_PORT") ?? "5080");
var releases = args.ElementAtOrDefault(1) ?? Environment.GetEnvironmentVariable("STANDIN_RELEASES") ?? "releases";

using var server = new WebApiStandIn.StandInServer(port, releases);
Console.WriteLine($"Web API stand-in on {server.BaseAddress}, releases from {Path.GetFullPath(releases)}");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
