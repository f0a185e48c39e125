using System.Linq;
using TalleNo.Host;
using UnityEngine.UIElements;
using Xunit;
using static ChatWindow.Tests.World;

namespace ChatWindow.Tests
{
    // Chests, the forge, the exchange and pets through the host's own setup against the game-server stand-in.
    [Collection("items")]
    public class JobsForgeTests
    {
        // Opens the bag and taps the cell of the first stack of that item.
        static void TapBagItem(World w, ChatHost h, string name, string id)
        {
            h.Click("btn-bag");
            var bag = w.Server.StateOf(name)["bag"].AsArray();
            int at = bag.Select((x, i) => (x, i)).First(p => (string)p.x["id"] == id).i;
            h.Tap(h.Root.Q("sheet-body").Query(className: "bag-cell2").ToList()[at]);
        }

        // Opens the exchange's post dialog, which lists the bag.
        static void OpenPost(ChatHost h)
        {
            h.Click("btn-market");
            h.Click("거래소");
            Assert.True(h.WaitFor(() => h.Find("+ 내 아이템 등록") != null, 5000));
            h.Click("+ 내 아이템 등록");
        }

        // The start bag's chest is opened from the bag: it goes, and what it held shows and lands in the bag.
        [Fact]
        public void AChestOpensFromTheBag()
        {
            using (var w = new World())
            {
                var h = w.Returning("상자광부");
                TapBagItem(w, h, "상자광부", "chest");
                Assert.True(h.Click("열기"));
                Assert.True(h.WaitFor(() => Toast(h, "펫 알"), 5000));
                var st = w.Server.StateOf("상자광부");
                Assert.Equal(0, Count(st, "chest"));
                Assert.Equal(1, Count(st, "pet_egg"));
            }
        }

        // With the effects on (the default), the chest's reel spins, lands and closes on a tap; what it held is in the bag.
        [Fact]
        public void AChestOpensThroughItsReel()
        {
            using (var w = new World())
            {
                var h = w.Returning("릴광부", simple: false);
                TapBagItem(w, h, "릴광부", "chest");
                Assert.True(h.Click("열기"));
                Assert.True(h.WaitFor(() => h.FindClass("reel-skip") != null, 15000));
                h.Click(".toast");
                Assert.True(h.Click(".gacha-reel"));
                Assert.Null(h.Root.Q(className: "gacha-reel"));
                var st = w.Server.StateOf("릴광부");
                Assert.Equal(0, Count(st, "chest"));
                Assert.Equal(1, Count(st, "pet_egg"));
            }
        }

        // Plain enhances, as many as the gold pays for (at the seeded rolls some succeed and one fails): the alert log
        // tells a success and a failure as the player reads them.
        [Fact]
        public void PlainEnhancesShowASuccessAndAFailure()
        {
            using (var w = new World())
            {
                var h = w.Returning("강화광부");
                h.Click("btn-plus");
                h.Click("일반 강화");
                for (int tries = 1; tries <= 6; tries++)
                {
                    h.Tap(h.Root.Q("sheet-body").Q<Button>(className: "enh-go"));
                    Assert.True(h.WaitFor(() => h.Root.Q<Label>("stat-gold").text == (1000 - 150 * tries).ToString("N0"), 5000));
                }
                h.Click("btn-menu");
                h.Click("알림 기록");
                Assert.True(h.WaitFor(() => Sheet(h, "일반 강화 성공 (+1)"), 5000));
                Assert.True(Sheet(h, "일반 강화 실패 (150골드 소모, 단계 유지)"));
            }
        }

        // Scrolls are put up on the exchange, show under my listings, and come back when taken down.
        [Fact]
        public void AListingIsPostedAndTakenDown()
        {
            using (var w = new World())
            {
                var h = w.Returning("거래광부");
                OpenPost(h);
                // 가방 칸은 그림이 없으면 이름의 첫 글자를 보인다 — 강화 주문서
                h.Tap(h.Root.Q("sheet-body").Query(className: "bag-cell2").ToList().First(c => c.Q<Label>()?.text == "강"));
                h.Type(".qty-wide", "600");
                Assert.NotNull(h.Find("2개 팔리면 570골드 · 개당 285"));   // the payout at the 5% fee, rounded down
                h.Click("올리기");
                Assert.True(h.WaitFor(() => Sheet(h, "강화 주문서 ×2", "mk-name", whole: true) && h.Find("내리기") != null, 5000));
                Assert.Equal(0, Count(w.Server.StateOf("거래광부"), "scroll"));
                h.Click("내리기");
                Assert.True(h.WaitFor(() => !Sheet(h, "강화 주문서 ×2", "mk-name", whole: true), 5000));
                Assert.Equal(2, Count(w.Server.StateOf("거래광부"), "scroll"));
            }
        }

        // A post the server refuses leaves the bag as the server has it: the next cell tapped posts its own item.
        [Fact]
        public void ARefusedPostLeavesTheNextPostItsItem()
        {
            using (var w = new World())
            {
                var h = w.Returning("거절광부");
                OpenPost(h);
                VisualElement Cell(string first) => h.Root.Q("sheet-body").Query(className: "bag-cell2").ToList().First(c => c.Q<Label>()?.text == first);
                h.Tap(Cell("재"));                       // 재설정권, which the exchange refuses
                h.Click("올리기");
                Assert.True(h.WaitFor(() => Said(h, "거래소에 올릴 수 없는 물건입니다."), 5000));
                h.Tap(Cell("가"));
                Assert.NotNull(h.Find("가죽 모자"));     // the dialog of the cell tapped
                h.Click("올리기");
                Assert.True(h.WaitFor(() => Sheet(h, "가죽 모자", "mk-name"), 5000));
                Assert.Equal(0, Count(w.Server.StateOf("거절광부"), "eq_helmet_1"));
            }
        }

        // The chest's egg hatches from the bag into a pet, which then leads.
        [Fact]
        public void AnEggHatchesAndThePetLeads()
        {
            using (var w = new World())
            {
                var h = w.Returning("펫광부");
                TapBagItem(w, h, "펫광부", "chest");
                h.Click("열기");
                Assert.True(h.WaitFor(() => Count(w.Server.StateOf("펫광부"), "pet_egg") == 1, 5000));
                TapBagItem(w, h, "펫광부", "pet_egg");
                Assert.True(h.Click("부화"));
                Assert.True(h.WaitFor(() => Toast(h, "두더지 부화!"), 5000));
                h.Click("btn-pet");
                Assert.True(h.WaitFor(() => Sheet(h, "두더지", "pet-tile-n", whole: true), 5000));
                h.Click("두더지");
                Assert.True(h.Click("대표로"));
                Assert.True(h.WaitFor(() => (string)w.Server.StateOf("펫광부")["pet"]["on"] == "p1", 5000));
                Assert.True(h.WaitFor(() => Sheet(h, "대표", "pet-tile-rep", whole: true), 5000));
            }
        }
    }
}
