// Starts the local server as App.OnStartup does, for machines where the WPF window can't run.
// Usage: dotnet run --project examples/ServerHost [port]   (0 or none picks a free port)
using HeadlinerLibrary.Server;

var port = args.Length > 0 ? int.Parse(args[0]) : 0;
using var server = new LocalServer(port, LocalServer.EnsureRegistry());
server.Start();
Console.WriteLine("Headliner Library Manager is serving its page at " + server.Url);
Console.WriteLine("Press Ctrl+C to stop.");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
await stop.Task;
