using System;
using System.IO;
using System.Linq;
using TalleNo.Host;
using UnityEngine.UIElements;
using Xunit;
using static ChatWindow.Tests.World;

namespace ChatWindow.Tests
{
    // Carts, lotto, dungeon and raid, guild, profile, menu, tutorial, updates and admin commands through the host's own setup against the game-server stand-in.
    [Collection("items")]
    public class JobsWorldTests
    {
        // A returning player whose account and nickname were made from another client: no nickname dialog comes.
        static ChatHost Ready(World w, string name)
        {
            var c = new TalleNo.Net.ChatClient();
            // Logs in with the "join" mode, so the account is made by this throwaway client.
            c.Login(name, "secret1", "join");
            var until = DateTime.UtcNow.AddSeconds(5);
            // Pumps the network and drains every queued message each 20 ms until logged in or 5
            // seconds pass. On timeout it goes on without failing.
            while (c.Now != TalleNo.Net.ChatClient.State.로그인됨 && DateTime.UtcNow < until)
            {
                c.NetTick();
                while (c.Poll(out _)) { }
                System.Threading.Thread.Sleep(20);
            }
            // The rename is sent only after login, and the 200 ms sleep lets it go out before the
            // client is stopped.
            c.Rename(name);
            System.Threading.Thread.Sleep(200);
            c.Stop();
            // named: true tells the host the nickname already exists.
            return w.Returning(name, named: true);
        }

        /// <summary>
        /// Returns the first sheet button whose text starts with the given prefix, skipping buttons
        /// with null text; null if none.
        /// </summary>
        static Button SheetButton(ChatHost h, string start)
            => h.Root.Q("sheet-body").Query<Button>().ToList().FirstOrDefault(b => b.text != null && b.text.StartsWith(start));

        [Fact]
        public void CollectingTheCartPutsItsOresInTheBag()
        {
            using (var w = new World())
            {
                var h = Ready(w, "광차주인");
                int before = Count(w.Server.StateOf("광차주인"), "ore_copper");
                h.Click("btn-disp");
                // The sheet's button appears only once the server's cart data arrives, hence the
                // wait.
                Assert.True(h.WaitFor(() => SheetButton(h, "지금 걷기") != null, 5000));
                h.Tap(SheetButton(h, "지금 걷기"));
                Assert.True(h.WaitFor(() => Shows(h, "광차를 걷었습니다 (100%)"), 5000));
                // Collecting the cart must add exactly 10 copper ore to the saved bag.
                Assert.Equal(before + 10, Count(w.Server.StateOf("광차주인"), "ore_copper"));
            }
        }

        [Fact]
        public void ABoughtTicketShowsAndItsDrawReplays()
        {
            using (var w = new World())
            {
                var h = Ready(w, "복권광부");
                h.Click("btn-market");
                h.Click("복권");
                Assert.True(h.WaitFor(() => SheetButton(h, "복권 사기") != null, 5000));
                // The button is found by its prefix, then clicked by its full text.
                h.Click(SheetButton(h, "복권 사기").text);
                h.Click("자동");
                h.Click("구매 · 100");
                Assert.True(h.WaitFor(() => Sheet(h, "1 / 5장"), 5000));
                // A 100-gold ticket leaves 900, so the player began with 1,000.
                Assert.Equal(900, Num(w.Server.StateOf("복권광부")["gold"]));
                h.Click("경주 다시 보기");
                Assert.True(h.WaitFor(() => Shows(h, "광석 복권 · "), 5000));
                // The winners fill the slots one by one before the replay settles.
                Assert.True(h.WaitFor(() => h.Find("당 첨 광 석").parent[1].Query(className: "item-art").ToList().Count is > 0 and < 6, 15000));
                // Its skip button does nothing until the replay has run to its end and settled; then it closes it.
                Assert.True(h.WaitFor(() => { h.Click("안 볼래요"); return !Shows(h, "광석 복권 · "); }, 30000));
            }
        }

        [Fact]
        public void ADungeonRunIsWonAndPaid()
        {
            using (var w = new World())
            {
                var h = Ready(w, "던전광부");
                h.Click("btn-dungeon");
                Assert.True(h.WaitFor(() => h.Find("입장") != null, 5000));
                h.Click("입장");
                // The dungeon result is awaited on the gold label, up to 10 seconds.
                Assert.True(h.WaitFor(() => Sheet(h, "싸우며 캔 골드 +200", "dg-gold", whole: true), 10000));
                // Read without waiting, because the result text shows together with the gold that
                // was just awaited.
                Assert.True(Sheet(h, "초 만에 쓰러뜨렸습니다!", "dg-result"));
            }
        }

        [Fact]
        public void AWorldRaidAttackShowsItsResult()
        {
            using (var w = new World())
            {
                var h = Ready(w, "레이드광부");
                h.Click("btn-dungeon");
                h.Click("레이드");
                Assert.True(h.WaitFor(() => h.Find("도전") != null, 5000));
                h.Click("도전");
                Assert.True(h.WaitFor(() => Sheet(h, "싸우며 캔 골드 +300", "dg-gold", whole: true), 15000));
            }
        }

        [Fact]
        public void AGuildIsMadeAndItsChatReachesTheGuildTab()
        {
            using (var w = new World())
            {
                var h = Ready(w, "길드장");
                h.Click("seg-log");
                h.Tap(h.Root.Q<Label>("room-sub"));
                // A player without a guild may see either a search button or the create button
                // first.
                Assert.True(h.WaitFor(() => h.Find("길드 찾기") != null || SheetButton(h, "길드 만들기") != null, 5000));
                // Go through search only when the create button is not already shown.
                if (SheetButton(h, "길드 만들기") == null) h.Click("길드 찾기");
                Assert.True(h.WaitFor(() => SheetButton(h, "길드 만들기") != null, 5000));
                // The guild packet that follows login redraws this sheet (and closes pops) when it lands.
                h.Wait(400);
                h.Click(SheetButton(h, "길드 만들기").text);
                // Last takes the newest confirm pop titled "길드 만들기" and throws if there is none.
                var pop = h.Root.Query(className: "confirm").ToList().Last(p => p.Q<Label>(className: "item-name")?.text == "길드 만들기");
                // The name is set straight on the field, not typed.
                pop.Q<TextField>().value = "광부단";
                h.Click("만들기");
                Assert.True(h.WaitFor(() => Sheet(h, "멤버 1/20"), 5000));
                // Making the guild leaves 500 gold.
                Assert.Equal(500, Num(w.Server.StateOf("길드장")["gold"]));
                h.Type("input", "길드 첫 인사");
                h.Click("btn-send");
                // A line sent while in the guild must come back into the log tab.
                Assert.True(h.WaitFor(() => InLog(h, "길드 첫 인사"), 5000));
            }
        }

        [Fact]
        public void AttendanceStampsTheDayAndPays()
        {
            using (var w = new World())
            {
                var h = Ready(w, "출석광부");
                h.Click("btn-quest");
                Assert.True(h.WaitFor(() => h.Find("출석") != null, 5000));
                h.Click("출석");
                // The claim button shares the text "출석" with the tab just clicked, so it is looked
                // up among q-claim buttons in the sheet.
                var go = h.Root.Q("sheet-body").Query<Button>(className: "q-claim").ToList().FirstOrDefault(b => b.text == "출석");
                Assert.NotNull(go);
                h.Tap(go);
                Assert.True(h.WaitFor(() => Shows(h, "출석 1칸째"), 5000));
                // The stamp pays, leaving 2,000 gold on the server.
                Assert.Equal(2000, Num(w.Server.StateOf("출석광부")["gold"]));
            }
        }

        [Fact]
        public void TheRankingKeepsItsArrowsWhenShownAgain()
        {
            using (var w = new World())
            {
                var h = Ready(w, "랭킹광부");
                var others = new[] { w.Other("랭킹둘"), w.Other("랭킹셋"), w.Other("랭킹넷") };
                // Ranks seen on an earlier update: all four were 9th.
                UnityEngine.PlayerPrefs.SetString("TalleNo.RankSeen.gear", "랭킹광부=9|랭킹둘=9|랭킹셋=9|랭킹넷=9");
                h.Click("btn-menu");
                h.Click("랭킹");
                Assert.True(h.WaitFor(() => Sheet(h, "▲5", "rank-delta", whole: true), 5000));
                // The same update drawn again (its tab pressed) compares with the same earlier ranks.
                h.Click("장비값");
                // Checked at once after the tab press; the arrow must survive the redraw.
                Assert.True(Sheet(h, "▲5", "rank-delta", whole: true));
                // The three extra clients are stopped by hand.
                foreach (var o in others) o.Stop();
            }
        }

        [Fact]
        public void SentInquiryIsAnswered()
        {
            using (var w = new World())
            {
                var h = Ready(w, "문의광부");
                h.Click("btn-menu");
                h.Click("문의하기");
                // The inquiry text is set straight on the field before sending.
                h.Root.Q("sheet-body").Q<TextField>(className: "inq-text").value = "광차가 안 보여요";
                h.Click("전송");
                Assert.True(h.WaitFor(() => InLog(h, "문의를 보냈습니다"), 5000));
            }
        }

        // A new account's tutorial, as the user goes through it: the free try enhances the worn pickaxe, the
        // chest opens, "시작하기" ends it and the nickname dialog comes.
        [Fact]
        public void ANewAccountsTutorialRunsToItsEnd()
        {
            using (var w = new World())
            {
                w.SimpleMode();   // as in the other job tests: the chest opens without its reel
                var h = w.Join("새내기");
                Assert.True(h.WaitFor(() => h.Root.Q(className: "tut") != null, 5000));
                while (h.Root.Q<Label>(className: "tut-title").text != "직접 해 보기 ① 강화") Assert.True(h.Click("다음"));
                h.Click("btn-plus");
                // Click returns whether a matching element was pressed, so each required step is
                // asserted.
                Assert.True(h.Click("체험 · 무료"));
                Assert.True(h.WaitFor(() => h.Find("다음") != null, 5000));
                h.Click("다음");
                h.Click("btn-bag");
                // The chest is found by its ItemArt's ItemId, and the tap goes to its parent cell.
                h.Tap(h.Root.Q("sheet-body").Query<TalleNo.App.ItemArt>().ToList().First(a => a.ItemId == "chest").parent);
                Assert.True(h.Click("열기"));
                Assert.True(h.WaitFor(() => h.Find("시작하기") != null, 10000));
                h.Click("시작하기");
                // The tutorial overlay must be gone right after "시작하기".
                Assert.Null(h.Root.Q(className: "tut"));
                // "나중에" belongs to the nickname dialog that follows.
                Assert.True(h.WaitFor(() => h.Find("나중에") != null, 5000));
            }
        }

        [Fact]
        public void ANewVersionIsFetchedUpToTheLauncher()
        {
            using (var w = new World())
            {
                var h = Ready(w, "패치광부");
                string zip = Path.Combine(Path.GetTempPath(), "talleno-update", "talleno-2.0.350.zip");
                // An old zip is deleted first, so the check at the end proves a fresh download.
                if (File.Exists(zip)) File.Delete(zip);
                w.Server.Release("2.0.350", "2.0.349", "2.0.350");
                Assert.True(h.WaitFor(() => h.Find("업데이트") is Button, 5000));
                h.Click("업데이트");
                // No launcher is found, so the update stops after the download.
                Assert.True(h.WaitFor(() => h.Show().Contains("런처를 찾지 못했습니다"), 10000));
                Assert.True(File.Exists(zip));
            }
        }

        [Fact]
        public void AnAdminCommandIsRefusedToAPlayer()
        {
            using (var w = new World())
            {
                var h = Ready(w, "보통광부");
                h.Type("input", "/공지 모두 모여라");
                h.Click("btn-send");
                Assert.True(h.WaitFor(() => InLog(h, "운영자만 쓸 수 있는 명령입니다."), 5000));
                // The refused command must not also be shown as a notice.
                Assert.False(InLog(h, "[공지] 모두 모여라"));
            }
        }
    }
}
