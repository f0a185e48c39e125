using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json;
using System.Threading;
using TalleNo.Net;
using TalleNo.Server;
using Xunit;

namespace ChatWindow.Tests
{
    // ChatClient against the game-server stand-in on 127.0.0.1: join, login, chat, reconnect.
    // CHAT_SERVER is process-wide, so these share the collection with the other tests that touch statics.
    [Collection("items")]
    public class NetTests
    {
        const string Pw = "secret1";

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
                Thread.Sleep(10);
            }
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
        public void JoinThenLoginGivesHiAndProg()
        {
            var srv = StartServer();
            try
            {
                var a = new ChatClient();
                Assert.Equal(ChatClient.State.끊김, a.Now);
                a.Login("광부", Pw, "beta");
                var hi = WaitT(a, "hi");
                Assert.True(hi.fresh);
                Assert.Equal("광부", hi.name);
                Assert.False(string.IsNullOrEmpty(hi.token));
                Assert.Equal(hi.uid, a.MyUid);
                Assert.Equal("광부", a.MyName);
                Assert.False(a.NickSet);
                Assert.Equal(ChatClient.State.로그인됨, a.Now);
                var prog = WaitT(a, "prog");
                using (var doc = JsonDocument.Parse(prog.raw))
                {
                    Assert.True(doc.RootElement.GetProperty("items").GetArrayLength() > 0);
                    Assert.Equal(1000, doc.RootElement.GetProperty("gold").GetInt64());
                    Assert.True(doc.RootElement.GetProperty("bag").GetArrayLength() > 0);
                }
                a.Logout();
                Assert.Equal(ChatClient.State.끊김, a.Now);
                Assert.Null(a.MyUid);

                var b = new ChatClient();
                b.Login("광부", Pw, "");
                var hi2 = WaitT(b, "hi");
                Assert.False(hi2.fresh);
                Assert.Equal(hi.uid, hi2.uid);
                WaitT(b, "prog");

                // The token it gave logs in too.
                var c = new ChatClient();
                c.LoginWithToken(hi.token);
                Assert.Equal(hi.uid, WaitT(c, "hi").uid);
                b.Stop(); c.Stop();
            }
            finally { srv.Stop(); }
        }

        [Fact]
        public void WrongPasswordUnknownNameAndBadTokenGiveLoginfail()
        {
            var srv = StartServer();
            try
            {
                Join("광부").Stop();
                var c = new ChatClient();
                c.Login("광부", "wrong-pw", "");
                var f = WaitT(c, "loginfail");
                Assert.Equal("pw", f.field);
                Assert.False(string.IsNullOrEmpty(f.text));

                c.Login("", Pw, "");
                Assert.Equal("name", WaitT(c, "loginfail").field);

                // An unknown name is refused once (the UI opens its join tab); pressing again makes it.
                c.Login("새얼굴", Pw, "");
                Assert.Equal("join", WaitT(c, "loginfail").field);
                c.Login("새얼굴", Pw, "");
                Assert.True(WaitT(c, "hi").fresh);
                c.Stop();

                var d = new ChatClient();
                d.LoginWithToken("no-such-token");
                Assert.Equal("token", WaitT(d, "loginfail").field);
                d.Stop();
            }
            finally { srv.Stop(); }
        }

        [Fact]
        public void WhatOneSaysReachesTheOtherInTheSameChannel()
        {
            var srv = StartServer();
            try
            {
                var a = Join("하나");
                var b = Join("둘");
                // a hears that b came in
                var who = Wait(a, p => p.t == "who" && p.users != null && p.users.Length == 2);
                Assert.Contains("둘", who.users);
                Assert.Equal(1, who.ch);

                a.Say("안녕하세요");
                var m = WaitT(b, "msg");
                Assert.Equal("안녕하세요", m.text);
                Assert.Equal("하나", m.name);
                Assert.Equal(a.MyUid, m.uid);
                Assert.True(m.at > 0);
                Assert.Equal(a.MyUid, WaitT(a, "msg").uid);   // the sayer gets its own line back

                // b moves to channel 2 and finds its history there empty; a's next line stays in channel 1.
                b.SetChannel(2);
                var mv = WaitT(b, "chmoved");
                Assert.Equal(2, mv.ch);
                a.Say("거기 있어요?");
                WaitT(a, "msg");
                b.Say("여기는 2번");
                var mine = WaitT(b, "msg");
                Assert.Equal("여기는 2번", mine.text);
                a.Stop(); b.Stop();
            }
            finally { srv.Stop(); }
        }

        [Fact]
        public void SecondLoginKicksTheOlderConnection()
        {
            var srv = StartServer();
            try
            {
                var a = Join("광부");
                var b = new ChatClient();
                b.Login("광부", Pw, "");
                WaitT(b, "hi");
                WaitT(a, "kicked");
                a.Backoff(86400);   // as the UI does: the kicked window does not come back
                WaitT(a, "netdown");
                Assert.Equal(ChatClient.State.붙는중, a.Now);
                a.Stop(); b.Stop();
            }
            finally { srv.Stop(); }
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
                srv.Start();
                var hi = WaitT(a, "hi", null, 15000);   // logged back in with its token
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
