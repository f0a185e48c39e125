// Stands in for the game server: runs GameServer on 127.0.0.1 until Ctrl+C or SIGTERM.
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
var done = new ManualResetEventSlim();
using var onInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; done.Set(); });
using var onTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; done.Set(); });
done.Wait();
server.Stop();
