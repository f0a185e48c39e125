/*
 * Drives the whole program only through its UI. Each World gives a test its own server on a free
 * local port and its own prefs directory. Tests then check the screen, or the server's stored
 * state. Calling w.Start() again quits the old host and builds a new one on the same prefs, which
 * is how stored logins are exercised.
 */
using UnityEngine.UIElements;
using Xunit;
using static ChatWindow.Tests.World;

namespace ChatWindow.Tests
{
    // Start, join, log in and chat through the host's own setup against the game-server stand-in.
    [Collection("items")]
    public class StartTests
    {
        [Fact]
        public void JoinLogsInAndTheStoredTokenLogsInAgain()
        {
            using (var w = new World())
            {
                var h = w.Start();
                Assert.True(w.LoginShown);
                w.Join("새광부");
                Assert.True(w.LoggedIn);

                // A restart logs in with nothing typed, so the join stored a token in prefs.
                h = w.Start();
                Assert.True(h.WaitFor(() => w.LoggedIn, 5000));

                h.Click("btn-menu");
                h.Click("로그아웃");
                h.Click("로그아웃");
                Assert.True(w.LoginShown);
                Assert.Equal("로그아웃했습니다.", h.Root.Q<Label>("login-msg").text);
                // After logout, a restart stays on the login view through 300 ms, so the stored
                // token was dropped.
                h = w.Start();
                h.Wait(300);
                Assert.True(w.LoginShown);
            }
        }

        [Fact]
        public void ShortNameShowsItsMessageAndSendsNothing()
        {
            using (var w = new World())
            {
                var h = w.Start();
                h.Click("login-tab-new");
                Assert.Equal(DisplayStyle.Flex, h.Root.Q("login-join").resolvedStyle.display);
                h.Type("login-user", "a");
                h.Type("login-pw", "secret1");
                h.Type("login-join", "beta");   // with a join code one press would make the account
                h.Click("login-go");
                Assert.Equal("아이디는 2자 이상이어야 합니다.", h.Root.Q<Label>("login-msg").text);
                Assert.True(w.LoginShown);
                // The half second lets any request reach the server; no state for "a" means
                // nothing was sent.
                h.Wait(500);
                Assert.Null(w.Server.StateOf("a"));
            }
        }

        [Fact]
        public void WhatIsSaidShowsInTheLog()
        {
            using (var w = new World())
            {
                var h = w.Join("수다광부");
                h.Type("input", "안녕하세요 여러분");
                h.Click("btn-send");
                // The line has to come back through the server into the log, so the check polls
                // for up to five seconds.
                Assert.True(h.WaitFor(() => InLog(h, "안녕하세요 여러분"), 5000));
            }
        }

        // Another player's enhance comes into the chat as a news card; its tap asks for the item as it is now and shows it.
        [Fact]
        public void AnotherPlayersEnhanceCardShowsTheItem()
        {
            using (var w = new World())
            {
                var h = w.Returning("구경광부");
                var other = w.Other("강화광부");
                other.Enhance(0, "plain", 1, 0, false);
                Assert.True(h.WaitFor(() => InLog(h, "+1 달성"), 5000));
                h.Click(".nc");
                // The card has finished loading once the item's name and level show and the
                // loading text is gone.
                Assert.True(h.WaitFor(() => Shows(h, "\"나무 곡괭이\"") && Shows(h, "\"+1\"") && !Shows(h, "지금 값을 불러오는 중"), 5000));
                other.Stop();
            }
        }
    }
}
