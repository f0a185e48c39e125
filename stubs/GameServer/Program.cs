// Stands in for the game server: runs GameServer on 127.0.0.1 until Ctrl+C or SIGTERM; reads operator commands on stdin.
// dotnet run --project stubs/GameServer -- [--port 7770] [--data path/to/gamedata.json]
using System.Runtime.InteropServices;
using TalleNo.Server;

int port = 7770;
string data = Path.Combine(AppContext.BaseDirectory, "gamedata.json");
for (int i = 0; i + 1 < args.Length; i++)
{
    if (args[i] == "--port") port = int.Parse(args[++i]);
    else if (args[i] == "--data") data = args[++i];
}
var server = new GameServer(port, data);
server.Start();
Console.WriteLine($"game server stand-in on http://127.0.0.1:{port} (data {data})");
// The operator's console: one command a line on standard input (GameServer.Command).
new Thread(() => { for (string line; (line = Console.ReadLine()) != null;) if (line.Trim().Length > 0) Console.WriteLine(server.Command(line)); }) { IsBackground = true }.Start();
var done = new ManualResetEventSlim();
using var onInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; done.Set(); });
using var onTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; done.Set(); });
done.Wait();
server.Stop();
