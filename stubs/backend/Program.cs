// Starts the community portal stand-in by hand: dotnet run --project stubs/backend [-- PORT]
using var server = new Backend.PortalServer(args.Length > 0 ? int.Parse(args[0]) : 0);
Console.WriteLine(server.Origin);
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
