// Starts the BCOP Management Server stand-in (see BcopServer.cs).
// Usage: BcopServer [settings file], by default appsettings.json beside the program.
using System.Text.Json;
using BcopServerStandIn;

var settingsFile = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "appsettings.json"));
var settings = JsonSerializer.Deserialize<StandInSettings>(File.ReadAllText(settingsFile)) ?? new StandInSettings();

using var server = new BcopServer(settings, Path.GetDirectoryName(settingsFile)!);
server.Start();

var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, eventArgs) => { eventArgs.Cancel = true; stopped.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stopped.TrySetResult();
await stopped.Task;
