/*
 * Checks that a ChatClient logged in to a local game server logs itself back in after the server
 * stops and starts again. Wait drives the client's NetTick and Poll in a loop, as the UI would,
 * until a packet matches. Join logs in and waits for a fresh hi and then prog. The test then stops
 * the server, waits for netdown, restarts it, and checks a message round trip.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using TalleNo.Net;
using TalleNo.Server;
using Xunit;

namespace ChatWindow.Tests
{
    // ChatClient against the game-server stand-in on 127.0.0.1: the reconnect.
    // CHAT_SERVER is process-wide, so these share the collection with the other tests that touch statics.
    [Collection("items")]
    public class NetTests
    {
        const string Pw = "secret1";

        /// <summary>
        /// World's helper also sets CHAT_SERVER to this server's port, so new clients reach it.
        /// </summary>
        static GameServer StartServer() => World.StartServer();

        // Pumps NetTick/Poll like the UI's Update until a packet matches, or fails after the timeout.
        static Packet Wait(ChatClient c, Func<Packet, bool> match, List<Packet> seen = null, int ms = 5000)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms)
            {
                c.NetTick();
                while (c.Poll(out Packet p))
                {
                    seen?.Add(p);
                    if (match(p)) return p;
                }
                // The timeout is only checked between rounds, so one long round can run past ms.
                Thread.Sleep(10);
            }
            // Packet types are listed only if the caller passed seen; otherwise the list is empty.
            throw new TimeoutException("no matching packet; got: " + string.Join(",", (seen ?? new List<Packet>()).ConvertAll(x => x.t)));
        }

        static Packet WaitT(ChatClient c, string t, List<Packet> seen = null, int ms = 5000) => Wait(c, p => p.t == t, seen, ms);

        static ChatClient Join(string name)
        {
            var c = new ChatClient();
            c.Login(name, Pw, "beta");
            var hi = WaitT(c, "hi");
            Assert.True(hi.fresh);
            WaitT(c, "prog");
            return c;
        }

        [Fact]
        public void ReconnectsByItselfAfterTheServerComesBack()
        {
            var srv = StartServer();
            try
            {
                var a = Join("광부");
                Assert.False(a.JustReconnected);
                srv.Stop();
                WaitT(a, "netdown");
                Assert.NotEqual(ChatClient.State.로그인됨, a.Now);
                // The same GameServer object starts again, so its port and the client's address
                // still match.
                srv.Start();
                var hi = WaitT(a, "hi", null, 15000);   // logged back in with its token
                // A hi that is not fresh tells this resumed login apart from the first one in
                // Join.
                Assert.False(hi.fresh);
                Assert.True(a.JustReconnected);
                Assert.Equal(ChatClient.State.로그인됨, a.Now);
                a.JustReconnected = false;
                a.Say("다시 왔다");
                Assert.Equal("다시 왔다", WaitT(a, "msg").text);
                a.Stop();
            }
            finally { srv.Stop(); }
        }
    }
}
