using System.Linq;
using TalleNo.Host;
using UnityEngine.UIElements;
using Xunit;
using static ChatWindow.Tests.World;

namespace ChatWindow.Tests
{
    // Other players, mining, the bag, the shop, appraising and rerolling through the host's own setup against the game-server stand-in, in simple mode.
    [Collection("items")]
    public class JobsBagTests
    {
        // The n-th filled item cell of the open sheet's first grid (bag or shop sale grid).
        static VisualElement Cell(ChatHost h, int n)
            => h.Root.Q("sheet-body").Q(className: "bag-grid").Query(className: "cell").ToList()[n];

        [Fact]
        public void AnotherPlayerCanBeInspectedReportedAndBlocked()
        {
            using (var w = new World())
            {
                // Each test uses its own player name, so its server state does not mix with
                // another test's.
                var h = w.Returning("보는광부");
                var other = w.Other("옆광부");
                // The room subtitle must count two people before the other player's name can be
                // clicked, so the host has seen that player join.
                Assert.True(h.WaitFor(() => h.Root.Q<Label>("room-sub").text.Contains("2명")));
                h.Click("room-sub");
                h.Click("옆광부");
                // The inspect answer fills the record rows.
                Assert.True(h.WaitFor(() => h.Find("총 채굴") != null));

                h.Click("신고하기");
                h.Click("신고");
                // Said is only checked after the report is confirmed in the pop, so it waits on
                // the server's answer line.
                Assert.True(h.WaitFor(() => Said(h, "옆광부 님을 [기타] 사유로 신고했습니다")));

                h.Click("room-sub");
                h.Click("옆광부");
                h.Click("차단하기");
                Assert.True(h.WaitFor(() => Said(h, "옆광부 님을 차단했습니다")));
                // After blocking, the other client sends a line and pushes it with one NetTick.
                // The host then waits a fixed 800 ms, so the block is only proven if the line had
                // time to arrive and still was not shown.
                other.Say("차단된 뒤의 말");
                other.NetTick();
                h.Wait(800);
                Assert.False(Said(h, "차단된 뒤의 말"));
                // The extra client is stopped by hand, since it is not part of the host the World
                // disposes.
                other.Stop();
            }
        }

        [Fact]
        public void TicksMineGoldAndOreAndGoDownAFloor()
        {
            using (var w = new World())
            {
                // Turns simple mode off for this player, unlike the other tests in this class.
                var h = w.Returning("캐는광부", simple: false);
                // The client ticks every 10 seconds; two ores of floor 1 reach floor 2 and level 2.
                Assert.True(h.WaitFor(() => h.Root.Q<Label>(className: "hdr-floor").text == "2층", 16000));
                // The level-up's bonus chips pop in and its reward caption shows.
                Assert.True(h.WaitFor(() => h.Root.Query(className: "lvfx-chip").ToList().Any(c => c.style.scale.value.value.x > 0.9f), 8000));
                // The ?. keeps the wait polling while the caption element is not there yet,
                // because a null opacity compares as false.
                Assert.True(h.WaitFor(() => h.Root.Q(className: "lvfx-cap")?.style.opacity.value > 0.9f, 8000));
                Assert.Equal("구리 갱도", h.Root.Q<Label>("room-name").text);
                Assert.Contains("Lv.2", h.Root.Q<Label>("notice-xp").text);
                // Only a change from the starting 1,000 is checked, not the exact mined gold.
                Assert.NotEqual("1,000", h.Root.Q<Label>("stat-gold").text);
                var st = w.Server.StateOf("캐는광부");
                // First throws if the saved bag has no ore_stone entry at all.
                Assert.Equal(22, st["bag"].AsArray().First(x => (string)x["id"] == "ore_stone")["count"].GetValue<int>());
            }
        }

        [Fact]
        public void BagEquipsAndLocks()
        {
            using (var w = new World())
            {
                var h = w.Returning("가방광부");
                h.Click("btn-bag");
                h.Click("나");                           // 끼고 시작하는 나무 곡괭이
                h.Click("해제");
                Assert.True(h.WaitFor(() => Said(h, "나무 곡괭이를 해제했습니다.")));
                h.Click("나");
                h.Click("교체");
                Assert.True(h.WaitFor(() => Said(h, "나무 곡괭이를 장착했습니다.")));
                // Re-equipping must put the same pickaxe back in the first equipped slot on the
                // server.
                Assert.Equal("eq_pick_basic", (string)w.Server.StateOf("가방광부")["equipped"][0]["itemId"]);

                // The helmet is picked by its one-letter cell label rather than by position.
                var helmet = h.Root.Q("sheet-body").Q(className: "bag-grid").Query(className: "cell").ToList()
                    .First(c => c.Query<Label>().ToList().Any(l => l.text == "가"));
                h.Tap(helmet);
                h.Click("잠금");
                Assert.True(h.WaitFor(() => Said(h, "가죽 모자를 잠갔습니다.")));
            }
        }

        [Fact]
        public void ShopBuysSellsAndBuysBack()
        {
            using (var w = new World())
            {
                var h = w.Returning("상점광부");
                h.Click("btn-market");
                h.Click("아이템 상점");
                h.Click("보물상자");
                // The dialog stands in the middle of the window.
                var dialog = h.Root.Query(className: "confirm").ToList().Last();
                // Exact equality: the dialog's left edge must be half the leftover width.
                Assert.Equal((h.Root.layout.width - dialog.layout.width) / 2f, dialog.layout.x);
                h.Click("구매");
                Assert.True(h.WaitFor(() => Said(h, "보물상자 1개를 개당 1,000 골드에 샀습니다")));
                // One chest at 1,000 leaving "0" means the player starts with exactly 1,000 gold.
                Assert.Equal("0", h.Root.Q<Label>("stat-gold").text);
                // With no gold left the dialog offers none, buying is off and nothing changes.
                h.Click("보물상자");
                Assert.True(Said(h, "살 수 있을 만큼의 돈이 없습니다."));
                h.Click("구매");
                h.Click("취소");
                // Two chests means the one just bought plus one already held; the refused second
                // purchase added none.
                Assert.Equal(2, Count(w.Server.StateOf("상점광부"), "chest"));

                h.Click("가");                           // 판매 칸의 가죽 모자
                h.Click("판매");
                Assert.True(h.WaitFor(() => Said(h, "1개 팔았습니다")));
                // Selling the helmet raises gold from 0 to 27.
                Assert.Equal("27", h.Root.Q<Label>("stat-gold").text);
                h.Tap(h.Root.Q("sheet-body").Q(className: "shop-bb-grid").Q(className: "cell"));
                // The buy-back price equals the sale price, so gold drops back to exactly 0.
                h.Click("재구매 27 골드");
                Assert.True(h.WaitFor(() => h.Root.Q<Label>("stat-gold").text == "0"));
                Assert.Contains(w.Server.StateOf("상점광부")["bag"].AsArray(), x => (string)x["id"] == "eq_helmet_1");
            }
        }

        [Fact]
        public void AppraiseThenRerollMovesTheOption()
        {
            using (var w = new World())
            {
                var h = w.Returning("감정광부");
                h.Click("btn-bag");
                // A local function re-queries the grid on each call, so every tap finds the cell
                // as it is drawn at that moment.
                VisualElement Helmet() => h.Root.Q("sheet-body").Q(className: "bag-grid").Query(className: "cell").ToList()
                    .First(c => c.Query<Label>().ToList().Any(l => l.text == "가"));
                h.Tap(Helmet());
                h.Click("감정");
                Assert.True(h.WaitFor(() => Said(h, "감정 완료")));
                h.Tap(Helmet());
                string Shown() => h.Root.Q(className: "item-pop").Q<Label>(className: "opt-v").text;
                string appraised = Shown();
                // "재설정 1" opens the reroll and "재설정" confirms it.
                h.Click("재설정 1");
                h.Click("재설정");
                Assert.True(h.WaitFor(() => Said(h, "옵션 재설정 완료")));
                h.Tap(Helmet());
                // The option text read after appraising must differ once the reroll is done.
                Assert.NotEqual(appraised, Shown());
            }
        }
    }
}
