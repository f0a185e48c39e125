using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using TalleNo.Host;
using TalleNo.Net;
using TalleNo.Server;
using UnityEngine.UIElements;
using Xunit;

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
            if (Host != null) { Host.Quit(); CheckScripts(); }
            return Host = new ChatHost();
        }

        public bool LoginShown => Host.Root.Q("login").resolvedStyle.display != DisplayStyle.None;
        /// <summary>In and the state has come: the login view also hides while a stored token is tried.</summary>
        public bool LoggedIn => !LoginShown && !string.IsNullOrEmpty(Host.Root.Q<Label>("stat-gold").text);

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
            h.WaitFor(() => LoggedIn, 5000);
            return h;
        }

        /// <summary>A returning player: the account was made earlier, this computer has shown its tutorial (the tutorial has
        /// its own test; it closes the sheets), simple mode is on unless not asked for, and the program starts again on
        /// the stored login. Unless named, the nickname dialog that comes a few seconds in is put off: the login name stays.</summary>
        public ChatHost Returning(string name, bool named = false, bool simple = true)
        {
            if (simple) SimpleMode();
            UnityEngine.PlayerPrefs.SetInt("TalleNo.TutorialDone." + name, 1);
            UnityEngine.PlayerPrefs.Save();
            // A new account is shown the tutorial whatever the prefs say: the program starts again before it comes.
            Join(name);
            var h = Start();
            Assert.True(h.WaitFor(() => LoggedIn, 5000));
            if (!named)
            {
                Assert.True(h.WaitFor(() => h.Find("나중에") != null, 8000));
                h.Click("나중에");
            }
            return h;
        }

        /// <summary>Another player beside the program, on a client of its own: a new account, logged in.</summary>
        public ChatClient Other(string name)
        {
            var other = new ChatClient();
            other.Login(name, "secret1", "");
            Assert.True(Host.WaitFor(() =>
            {
                other.NetTick();
                while (other.Poll(out var p)) if (p.t == "loginfail") other.Login(name, "secret1", "");
                return other.Now == ChatClient.State.로그인됨;
            }));
            return other;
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
            if (!sw.ClassListContains("sw-on")) h.Tap(sw);
            h.Click("scrim");
            h.Step();
        }

        // ───────── what the screen and the server hold ─────────

        /// <summary>A text element under e (of class cls, if given) whose text holds part; with whole, is just it.</summary>
        public static bool Has(VisualElement e, string part, string cls = null, bool whole = false)
            => e.Query<TextElement>(className: cls).ToList().Any(l => l.text != null && (whole ? l.text == part : l.text.Contains(part)));

        /// <summary>Said anywhere: the chat log, its notices and toasts (any label, shown or not).</summary>
        public static bool Said(ChatHost h, string part) => Has(h.Root, part);

        /// <summary>Said in the chat log.</summary>
        public static bool InLog(ChatHost h, string part) => Has(h.Root.Q<ScrollView>("log"), part);

        /// <summary>In the open sheet.</summary>
        public static bool Sheet(ChatHost h, string part, string cls = null, bool whole = false)
            => Has(h.Root.Q("sheet-body"), part, cls, whole);

        /// <summary>A big toast that says just this.</summary>
        public static bool Toast(ChatHost h, string text) => Has(h.Root, text, "toast-big", whole: true);

        /// <summary>Shown anywhere (log, notices, popups, overlays).</summary>
        public static bool Shows(ChatHost h, string part) => h.Show().Contains(part);

        /// <summary>A number of the server state, whatever type it was stored as.</summary>
        public static long Num(JsonNode n) => long.Parse(n.ToJsonString());

        /// <summary>How many of the item the bag holds, over all its stacks.</summary>
        public static int Count(JsonObject st, string id)
            => st["bag"].AsArray().OfType<JsonObject>().Where(x => (string)x["id"] == id).Sum(x => (int)Num(x["count"]));

        /// <summary>Ends the run; a script exception the engine logged on the way fails the test.</summary>
        public void Dispose()
        {
            Host?.Quit();
            Server.Stop();
            try { Directory.Delete(Prefs, true); } catch (IOException) { }
            if (Host != null) CheckScripts();
        }

        static void CheckScripts()
        {
            if (UnityEngine.EngineHost.ExceptionCount > 0) throw new InvalidOperationException("script exception", UnityEngine.EngineHost.LastException);
        }
    }
}
