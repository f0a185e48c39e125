using System;
using System.Collections.Generic;
using TalleNo.Net;

namespace TalleNo.Core
{
    #region 내 상태
    /// <summary>
    /// 내 상태 전체 — 서버의 prog 패킷이 통째로 보내 온다(ProgPacket이 이것을 잇는다).
    /// 시장·짐마차는 바뀔 때만 오고, 나머지는 매번 새로 온다.
    /// </summary>
    [Serializable] public class GameState
    {
        public bool loaded;             // 첫 prog를 받았나 (클라이언트가 켠다)

        // 골드 · 누적
        public long gold;
        public float goldFrac;          // 골드 소수점 아래 몫
        public int days;                // 접속한 날 수
        public long totalMined, totalChests, totalOre;
        public long cheerGot, cheerGiven;

        // 가방 · 장착
        public List<ItemStack> bag = new List<ItemStack>();
        public EquipSlotEntry[] equipped;
        public GearEnh[] gearEnh;       // 곡괭이 밖의 부위별 강화 정보
        public string[] got;            // 한 번이라도 가져 본 아이템 id (도감)
        public BoughtRow[] bought;      // 상점에서 산 광석 (거래소에 못 올림)
        public ItemCount[] swapWk;      // 이번 주 교환 횟수
        public ItemCount[] swap2;       // 오늘 교환 횟수
        public BuybackRow[] buyback;
        public int avatar;
        public int[] avatarOwned;

        // 옵션 (PickOption 순서)
        public OptionInfo[] opts;

        // 곡괭이 강화
        public int plus;
        public long cost, costPlain;    // 랜덤 강화 · 일반 강화 비용
        public float costGrowth;        // 연타 한 번마다 비용 배율
        public float[] chanceBy;        // 스크롤 수별 성공 확률
        public float[] gainMin, gainMax, gainFixed; // 옵션별 상승 범위 · 일반 강화 고정 상승치
        public float[] bonusMin, bonusMax;
        public int bonusEvery;          // 보너스 룰렛 주기
        public float[] weights;         // 옵션별 뽑힐 확률
        public int breakFrom;
        public float[] breakBy;
        public float dropChance;
        public int dropFrom;
        public int gearEnhanceMax;
        public float gearEnhanceMul, rarityGainMul, critMul;
        public int scrolls, scrollMax;  // 가진 스크롤 · 한 번에 쓸 수 있는 수
        public bool tutEnh;             // 신규 계정 체험 강화

        // 감정 · 재련
        public float[] rerollShift;     // 재설정 범위 이동
        public float refineMul, refinePity;
        public int refineMax;
        public float[] refineChance, refineGoldMul;
        public long[] refineGold;
        public string[] refineOreId;
        public int[] refineOreN;

        // 합성 · 승급
        public int fuseCount;
        public float fuseEquipBurst, fuseEquipDown, fuseEquipUp, fuseEquipUpMythic;
        public float ascendChance, legendChance, taechoChance;
        public int ascendFail, legendFail, taechoFail; // 연속 실패 수
        public int ascendNeed, legendNeed, taechoNeed, taechoOre, prismNeed, prism;
        public int moonFloor;           // 월장석이 나오는 층

        // 상자 · 제작
        public ChestInfo chestInfo;
        public CraftRow[] chestCraft;
        public int craftToday;
        public int scrollBoxMin, scrollBoxMax;
        public int[] chestOreMin, chestOreMax;
        public string[] pick3;          // 고르다 만 3택 후보

        // 채굴 효율 · 시간
        public float eff, effFull, effOff, effSpent;
        public float fullDay, fullLeft; // 하루 100% 시간 · 남은 초
        public float carry;             // 다음 틱까지 쌓인 초
        public float rate, farmRate, tickSeconds;

        // 상점 · 판매
        public float fee, shopFee, sellEnhanceRefund;
        public long renameCost;

        // 핫타임 · 후원
        public HotInfo hot, hotMe;
        public float hotAll, hotSolo;
        public int hotTicketMins;
        public float sponsorMul;
        public long sponsorUntil;
        public int sponsorCoinDays;

        // 화면별 묶음
        public PetView pet;
        public MarketView market;
        public LevelView level;
        public FloorView floor;
        public QuestView quest;
        public TitlesView titles;
        public FuelView fuel;
        public DungeonView dungeon;
        public DispatchView dispatch;
        public AttendInfo attend;
        public CartRow[] carts;

        // 파견 · 광차 결과
        public CartGot cartGot;
        public DispCancelRes dispCanceled;
        public DispatchDone[] dispatchDone;
        public RobInfo robBlocked, robStarted, robTook;

        /// <summary>옵션 한 줄 — 서버가 안 보냈거나 이름이 비면 기본 이름표.</summary>
        public OptionInfo Opt(PickOption o)
        {
            int i = (int)o;
            var oi = opts != null && i >= 0 && i < opts.Length ? opts[i] : null;
            if (oi == null) return PickOptions.Fallback(o);
            if (string.IsNullOrEmpty(oi.name))
            {
                var f = PickOptions.Fallback(o);
                oi.name = f.name;
                if (oi.unit == null) oi.unit = f.unit;
            }
            return oi;
        }
        /// <summary>옵션 합계 (10초마다 골드 · 크리 % · 파밍 %).</summary>
        public float PickTotal(PickOption o) => Opt(o).total;

        /// <summary>가방에 있는 그 아이템의 개수 합.</summary>
        public int CountItem(string id)
        {
            int n = 0;
            if (bag == null || string.IsNullOrEmpty(id)) return 0;
            foreach (var st in bag) if (st != null && st.id == id) n += st.count;
            return n;
        }
        /// <summary>가방의 그 아이템 개수를 n으로 맞춘다 (0 이하면 뺀다).</summary>
        public void SetItem(string id, int n)
        {
            if (string.IsNullOrEmpty(id)) return;
            if (bag == null) bag = new List<ItemStack>();
            // Every stack of the item folds into one at the first one's place, so the total is n.
            int at = bag.FindIndex(st => st != null && st.id == id);
            bag.RemoveAll(st => st != null && st.id == id);
            if (n > 0) bag.Insert(at >= 0 ? at : bag.Count, new ItemStack { id = id, count = n });
        }

        public EquipSlotEntry EquippedEntry(EquipSlot slot)
        {
            if (equipped == null) return null;
            foreach (var e in equipped) if (e != null && e.slot == slot) return e;
            return null;
        }
        /// <summary>그 칸에 낀 아이템 id (없으면 null).</summary>
        public string GetEquipped(EquipSlot slot)
        {
            var e = EquippedEntry(slot);
            return e == null || string.IsNullOrEmpty(e.itemId) ? null : e.itemId;
        }
        /// <summary>낀 곡괭이.</summary>
        public EquipSlotEntry Pick() => EquippedEntry(EquipSlot.Pickaxe);
        public GearEnh GearEnhOf(EquipSlot slot)
        {
            if (gearEnh == null) return null;
            foreach (var g in gearEnh) if (g != null && g.slot == (int)slot) return g;
            return null;
        }
        /// <summary>곡괭이 강화 성공 확률 — 스크롤 수를 표 안으로 당겨 읽는다. 표가 없으면 0.</summary>
        public float ChanceWith(int n)
        {
            if (chanceBy == null || chanceBy.Length == 0) return 0f;
            if (n < 0) n = 0;
            if (n >= chanceBy.Length) n = chanceBy.Length - 1;
            return chanceBy[n];
        }

        /// <summary>상점에서 사서 가진 개수.</summary>
        public int BoughtOf(string id)
        {
            var b = BoughtRowOf(id);
            return b == null ? 0 : Math.Max(0, Math.Min(b.n, CountItem(id)));
        }
        /// <summary>상점에서 산 값의 평균 (없으면 0).</summary>
        public long AvgBuyOf(string id) => BoughtRowOf(id)?.avg ?? 0;
        /// <summary>팔거나 거래소에 올릴 수 있는 개수 — 상점에서 산 몫은 뺀다.</summary>
        public int SellableOf(string id) => Math.Max(0, CountItem(id) - BoughtOf(id));
        BoughtRow BoughtRowOf(string id)
        {
            if (bought == null || string.IsNullOrEmpty(id)) return null;
            foreach (var b in bought) if (b != null && b.id == id) return b;
            return null;
        }

        public int SwapWkUsed(string id) => CountOf(swapWk, id);
        public int Swap2Used(string id) => CountOf(swap2, id);
        static int CountOf(ItemCount[] list, string id)
        {
            if (list == null || string.IsNullOrEmpty(id)) return 0;
            foreach (var c in list) if (c != null && c.id == id) return c.n;
            return 0;
        }

        /// <summary>지금 도는 핫타임의 알림 글 — 없으면 null. 혼자 핫타임이 더 셀 때만 그것을.</summary>
        public string TimeNoticeRollText()
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            float all = hot != null && hot.until > now ? hot.mult : 1f;
            float me = hotMe != null && hotMe.until > now ? hotMe.mult : 1f;
            if (Math.Max(all, me) <= 1f) return null;
            return me > all ? "혼자 핫타임 ×" + me.ToString("0.#") : "핫타임 ×" + all.ToString("0.#");
        }
    }

    /// <summary>아이템 id · 개수 한 줄.</summary>
    [Serializable] public class ItemCount { public string id; public int n; }
    /// <summary>상점에서 산 광석 — 개수와 평균 구매가.</summary>
    [Serializable] public class BoughtRow { public string id; public int n; public long avg; }
    #endregion

    #region 화면별 묶음
    /// <summary>퀘스트 화면.</summary>
    [Serializable] public class QuestView
    {
        public QuestItem[] list;
        public bool allDone, allClaimed;    // 셋 다 했나 · 그 보상을 받았나
        public string allReward;
        public int allRewardCount;
    }
    /// <summary>칭호 화면.</summary>
    [Serializable] public class TitlesView
    {
        public int claimable;           // 받을 수 있는 칭호 수
        public string title;            // 단 칭호 id
        public TitleRow[] list;
    }
    [Serializable] public class TitleRow
    {
        public string id, name, desc;
        public int tier;
        public bool ok, got;            // 조건을 채웠나 · 받았나
        public long cur, goal;
        public RewardItem[] reward;
    }
    /// <summary>광차 연료 — 태우는 동안 효율 배율.</summary>
    [Serializable] public class FuelView
    {
        public float mul;
        public long until;              // 끝나는 시각 (유닉스 ms)
        public int capH;                // 쌓을 수 있는 최대 시간
        public FuelRow[] table;         // 태울 수 있는 광석
    }
    /// <summary>화로에 태울 광석 한 줄 — n개에 hours시간.</summary>
    [Serializable] public class FuelRow { public string id; public int n, have; public float hours; }
    #endregion

    #region 장착 · 시세 · 제작
    /// <summary>장착 칸 하나.</summary>
    [Serializable] public class EquipSlotEntry
    {
        public EquipSlot slot;
        public string itemId;
        public int plus, star, sf;
        public float[] roll, opt, bon;  // 감정값 · 강화 추가치 · 보너스
        public int[] cnt;
        public bool graded;
        public long spent;
        public float Rolled(PickOption o) => ValueAt(roll, o);
        public float Added(PickOption o) => ValueAt(opt, o);
        static float ValueAt(float[] a, PickOption o)
        {
            int i = (int)o;
            return a == null || i < 0 || i >= a.Length ? 0f : a[i];
        }
    }
    /// <summary>거래소 시세 한 줄 (광석).</summary>
    [Serializable] public class MarketRow
    {
        public string id;
        public long price, prev, basePrice; // 지금 · 직전 · 기준 시세
        public long[] hist;             // 시세 기록
        public float depth;             // 거래량이 미는 힘의 분모
        public float eff, mult;         // 기준 대비 배율
    }
    /// <summary>상자 제작 한 줄.</summary>
    [Serializable] public class CraftRow
    {
        public string id, oreId;
        public int oreN, have, max;     // 하나에 드는 광석 · 가진 광석 · 지금 만들 수 있는 수
        public int cap, today;          // 하루 한도 · 오늘 만든 수
        public float p;                 // 성공률
    }
    #endregion
}
