using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using TalleNo.Host;
using TalleNo.Server;
using UnityEngine.UIElements;

namespace ChatWindow.Tests
{
    /// <summary>The game-server stand-in on a free port of 127.0.0.1, and fresh prefs, for one test.</summary>
    public sealed class World : IDisposable
    {
        public readonly GameServer Server;
        public readonly string Prefs;
        public ChatHost Host;

        public World()
        {
            Server = StartServer();
            Prefs = Path.Combine(Path.GetTempPath(), "chatwindow-test-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("PREFS_DIR", Prefs);
        }

        public static GameServer StartServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var srv = new GameServer(port, Path.Combine(AppContext.BaseDirectory, "gamedata.json"));
            srv.Start();
            Environment.SetEnvironmentVariable("CHAT_SERVER", "http://127.0.0.1:" + port);
            return srv;
        }

        /// <summary>Starts the program as Unity would: a new host on the same prefs.</summary>
        public ChatHost Start()
        {
            Host?.Quit();
            return Host = new ChatHost();
        }

        public bool LoginShown => Host.Root.Q("login").resolvedStyle.display != DisplayStyle.None;

        /// <summary>Joins a new account from the login view, as a new user would, and waits for the chat view.</summary>
        public ChatHost Join(string name, string pw = "secret1")
        {
            var h = Host ?? Start();
            h.Type("login-user", name);
            h.Type("login-pw", pw);
            h.Click("login-go");
            // The server asks to confirm a new name once: the same again makes the account.
            h.WaitFor(() => !LoginShown || h.Root.Q<Button>("login-go").enabledSelf, 5000);
            if (LoginShown) h.Click("login-go");
            h.WaitFor(() => !LoginShown, 5000);
            return h;
        }

        /// <summary>Turns the program's simple mode on (effects skipped) as the user does: once logged in, through
        /// 메뉴 → 연출 줄이기 and closing the sheet; before that, stored as if turned on earlier.</summary>
        public void SimpleMode()
        {
            var h = Host;
            if (h == null || h.Find("btn-menu") == null)
            {
                UnityEngine.PlayerPrefs.SetInt("talleno.simple", 1);
                UnityEngine.PlayerPrefs.Save();
                return;
            }
            h.Click("btn-menu");
            var sw = h.Root.Q("sheet-body").Query<Label>(className: "menu-row-n").ToList()
                .First(l => l.text == "연출 줄이기").parent.Q(className: "sw");
            if (!sw.ClassListContains("sw-on"))
                using (var ev = ClickEvent.GetPooled()) { ev.target = sw; sw.SendEvent(ev); }
            h.Click("scrim");
            h.Step();
        }

        public void Dispose()
        {
            Host?.Quit();
            Server.Stop();
            try { Directory.Delete(Prefs, true); } catch (IOException) { }
        }
    }
}
