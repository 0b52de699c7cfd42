// STAND-IN: servidor Spyserver de mentira, com um receptor simulado, para rodar o AirDX sem SDR.
// Uso: dotnet run --project stubs/SpyServer -- [porta] [--locked]
using AirDX.Windows.Stubs.SpyServer;

var locked = args.Contains("--locked");
var port = args.Where(a => !a.StartsWith("--")).Select(int.Parse).DefaultIfEmpty(5555).First();

using var server = new StandInServer(locked);
server.Start(port);
Console.WriteLine($"Stand-in SpyServer em 127.0.0.1:{port}{(locked ? " (travado por outro cliente)" : "")} — Ctrl+C encerra");
var done = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.Set(); };
done.Wait();
