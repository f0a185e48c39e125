/*
 * Declares the data shapes carried back for the player's actions and progress. ProgPacket carries
 * the full player state it inherits from GameState, the last action's name in act, and one field
 * for each kind of outcome. The other classes are plain containers of public fields, and several
 * are shared by more than one field, such as AscendResult for three actions and MkTrade for four.
 * EnhanceBonus.Str and the RaidHit-to-int conversion are the only logic here. In a newly built
 * object, fields that are not set stay null, 0 or false, which is what an empty slot looks like.
 */
using System;
using TalleNo.Core;

namespace TalleNo.Net
{
    #region 진행 (prog)
    /// <summary>
    /// prog 패킷: 내 상태 전체(GameState) + 방금 한 행동(act)과 그 결과.
    /// 결과 칸은 act에 맞는 하나만 채워 온다.
    /// </summary>
    [Serializable] public class ProgPacket : GameState
    {
        public ItemDef[] items;         // 아이템 표 (바뀔 때만)
        public string act;              // 방금 한 행동
        // 채굴
        public string[] lines;
        public Drop[] drops;
        public int dropAt;
        public long tickGold;
        public int tickCrits;
        public bool tooLong;            // 3일 넘게 비움
        public int away;                // 비운 초
        /// <summary>
        /// The away group mirrors the mining group above it field for field: awayGold with
        /// tickGold, awayCrits with tickCrits, awayLines with lines, awayDrops with drops and
        /// awayDropAt with dropAt.
        /// </summary>
        public long awayGold;
        public int awayCrits;
        public string[] awayLines;
        public Drop[] awayDrops;
        public int awayDropAt;
        public string[] mailed;         // 지급함에서 받은 줄
        public LevelUp lvUp;
        public FloorUp floorUp;
        // 행동 결과
        public EnhanceResult enhance;
        /// <summary>
        /// This is the array form of enhance. The EnhanceResult summary puts one element per
        /// repeated attempt here, and batch holds the EnhanceBatch summary of such a run.
        /// </summary>
        public EnhanceResult[] enhanceAll;
        public EnhanceBatch batch;
        /// <summary>
        /// A single declaration makes two fields of the same EquipResult shape, so equipping and
        /// unequipping both report only an id and the swapped flag.
        /// </summary>
        public EquipResult equip, unequip;
        public FuseResult fuse;
        public FuseResult[] fuseAll;
        /// <summary>
        /// Each FuseAgg keeps the reward, tier and burst of a FuseResult and adds n for the group.
        /// fuseN is a separate int, and nothing in the type ties it to either array.
        /// </summary>
        public FuseAgg[] fuseAgg;
        public int fuseN;
        public int batchFull;           // 가방이 차서 멈춘 칸수
        public AvatarSetResult avatarSet;
        public RecombResult recombDone;
        /// <summary>
        /// FuseEquipAllResult wraps an array of FuseEquipOne. That type has the fields of
        /// FuseEquipResult without ok and with an extra rarity.
        /// </summary>
        public FuseEquipAllResult fuseEquipAllDone;
        public FuseEquipResult fuseEquipDone;
        public AppraiseResult appraise;
        public AppraiseResult[] appraiseAll;
        public RerollResult reroll;
        public EnhResetResult enhreset;
        public QuestDoneResult questDone;
        public AttendResult attendDone;
        /// <summary>
        /// The @ prefix lets the C# keyword lock serve as a field name. The member's real name is
        /// lock, and the @ is not part of it.
        /// </summary>
        public LockResult @lock;
        public DungeonResult dungeonDone;
        public RaidResult raidDone;
        public Pick3Open pick3Open;
        public Pick3Done pick3Done;
        public TitleClaimResult titleClaim;
        public TitleSetResult titleSet;
        public CraftResult craft;
        /// <summary>
        /// Three fields share the AscendResult shape, and its summary names the three actions it
        /// covers. Which one is filled depends on the field, not on any value inside the result.
        /// </summary>
        public AscendResult legendRes, ascend, taechoRes;
        public RefineResult refineRes;
        public OptResetResult optreset;
        public ChestResult chest;
        public bool nearMiss;
        public string[] chestAll;
        public int[] chestAllN;
        public int chestOpened;
        /// <summary>
        /// Four market outcomes use one MkTrade shape, declared as four fields on one line.
        /// </summary>
        public MkTrade mkpost, mkcancel, mkbuy, mksold;
        public HatchResult hatched;
        /// <summary>
        /// petEquipped and petFreed are both PetEquipResult, so each reports only ok and the PetRow
        /// involved.
        /// </summary>
        public PetEquipResult petEquipped, petFreed;
        public PetFeedResult petFed;
        public PetFuseResult petFused;
        public ChestCraftResult chestCrafted;
        public FuelResult fueled;
        public GoldChestResult goldChest;
        public LottoBuyResult lottoBought;
        public HotBuyResult hotBought;
        public DispatchSentResult dispatchSent;
        public HotUseResult hotUsed;
        public RenameResult renamed;
        public BuyResult buy;
        public GraidHitResult graidHit;
        public BuybackResult buybackDone;
        public SellResult sell;
    }

    /// <summary>
    /// rewards reuses MileRow, the same row type that LevelView.miles lists. FloorUp shares n, desc
    /// and notice with FloorRow and adds from and name.
    /// </summary>
    [Serializable] public class LevelUp { public int from, to; public MileRow[] rewards; }
    [Serializable] public class FloorUp { public int n, from; public string name, desc; public bool notice; }
    #endregion

    #region 강화
    /// <summary>강화 한 번의 결과 (연타면 enhanceAll에 한 번씩).</summary>
    [Serializable] public class EnhanceResult
    {
        /// <summary>
        /// ok and attempted are separate flags. reason is documented for the case where no attempt
        /// was made at all.
        /// </summary>
        public bool ok, attempted;
        public string reason;           // 시도조차 못 한 까닭
        public string mode;             // plain/random
        public int slot;                // EquipSlot 값 (0=곡괭이)
        public int plus;
        public int opt;                 // PickOption 값
        public string optName, unit;
        public float gain, value;
        public int scrolls;
        public long cost;
        /// <summary>
        /// EnhanceBonus repeats the option fields of this result (plus, opt, optName, unit, gain),
        /// but without value.
        /// </summary>
        public EnhanceBonus bonus;
        public bool guarded;
        public int guardLeft;
        public bool broken;
        public string brokenId;
        public int brokenPlus;
        /// <summary>
        /// The drop fields repeat the option fields under a drop prefix (dropOpt, dropOptName,
        /// dropUnit) and add dropFrom and dropAmount.
        /// </summary>
        public bool dropped;
        public int dropFrom;
        public string dropOptName, dropUnit;
        public int dropOpt;
        public float dropAmount;
        public float breakChance;
        public RewardItem consol;       // 터졌을 때 대신 받은 것
        public int shards;
    }
    /// <summary>강화 연타 요약.</summary>
    [Serializable] public class EnhanceBatch
    {
        public int tried, wins, fails;
        public int plusFrom, plusTo;
        public long spent;
        public string stopped;
        public bool broken;
    }
    /// <summary>강화 성공에 붙은 보너스 옵션.</summary>
    [Serializable] public class EnhanceBonus
    {
        public int plus;
        public int opt;
        public string optName, unit;
        public float gain;
        /// <summary>
        /// Formats with the custom pattern 0.##: at most two decimals and no trailing zeros. For
        /// example, 2f gives "2", 1.5f gives "1.5" and 1.234f gives "1.23". The decimal separator
        /// follows the current culture.
        /// </summary>
        public static string Str(float v) => v.ToString("0.##"); // 보너스 값 글자
    }
    [Serializable] public class EnhResetResult { public bool ok; public string id; public int plusBefore; }
    [Serializable] public class OptResetResult
    {
        public bool ok;
        public string id;
        public int opt;
        public string optName, unit;
        public float value;
        public int count, plusBefore, plus;
    }
    #endregion

    #region 장착 · 잠금 · 감정
    [Serializable] public class EquipResult { public string id; public bool swapped; }
    [Serializable] public class LockResult { public bool ok; public string id; public bool @lock; }
    [Serializable] public class AppraiseResult
    {
        public bool ok;
        public string id;
        public float[] roll;
        public float top;               // 순위 값 (0=없음)
        public int tier;
    }
    [Serializable] public class RerollResult
    {
        public bool ok;
        public string id;
        /// <summary>
        /// RerollResult is AppraiseResult plus before, a second float array stored next to roll.
        /// </summary>
        public float[] roll, before;
        public float top;
        public int tier;
    }
    #endregion

    #region 합성 · 제작 · 승급
    [Serializable] public class FuseResult { public string id; public int used; public string reward; public int tier; public bool burst; }
    /// <summary>같은 결과끼리 묶은 합성 결과.</summary>
    [Serializable] public class FuseAgg { public string reward; public int tier; public bool burst; public int n; }
    /// <summary>
    /// Unlike FuseResult, whose used is an int, used here is an array of strings.
    /// </summary>
    [Serializable] public class FuseEquipResult { public bool ok; public string[] used; public string reward; public int tier; public bool burst; }
    [Serializable] public class FuseEquipOne { public string[] used; public string reward; public int tier, rarity; public bool burst; }
    [Serializable] public class FuseEquipAllResult { public bool ok; public int n; public FuseEquipOne[] results; }
    [Serializable] public class RecombResult { public bool ok; public string[] used; public string reward; }
    [Serializable] public class CraftResult { public bool ok; public string reward; }
    /// <summary>승급(신화→아티팩트) · 전설 승급 · 태초 결과.</summary>
    [Serializable] public class AscendResult
    {
        public bool ok, burst;
        public string[] used;
        public string reward;
        public int refund;              // 돌려받은 월장석
        public int prism;               // 대신 받은 프리즘 원석
        public float nextChance;
    }
    [Serializable] public class RefineResult
    {
        public bool ok, success;
        public string id;
        public int star;
        public string ore;
        public int oreN;
        public long gold;
        public float chance, nextChance;
    }
    [Serializable] public class ChestCraftResult
    {
        public bool ok, success;
        public string id, oreId;
        public int oreN, oreUsed;
        public int tries, made, failed;
        public float p;                 // 성공률
        public int cap, today;
    }
    #endregion

    #region 상자
    [Serializable] public class ChestResult
    {
        public string chest;            // 연 상자 id
        public string reward;
        public int count;
        public bool mimic;
        public int jackpot;             // 대박 배수 (0=아님)
    }
    [Serializable] public class Pick3Open { public bool ok, resumed; public string chest; public string[] cands; }
    /// <summary>
    /// Pick3Done sends cands again together with the chosen index i and the resulting reward.
    /// </summary>
    [Serializable] public class Pick3Done { public bool ok; public int i; public string reward; public string[] cands; }
    [Serializable] public class GoldChestResult
    {
        public bool ok;
        public string act;              // open/double/take
        public long amount, @base;
        public float mul;
        public int doubles;
        public int minutes;
        public int mulIdx;              // open: 룰렛 배율표(muls) 칸
        public bool win;                // double: 더블 성공
    }
    #endregion

    #region 상점 · 판매
    [Serializable] public class BuyResult
    {
        public string id;
        public int count;
        public long each, cost;
        public string swapId;
        public int swapN;
    }
    [Serializable] public class BuybackResult { public bool ok; public string id; public int plus; public long price; }
    [Serializable] public class SellResult { public int count; public long payout, fee; public string[] sold; }
    [Serializable] public class FuelResult { public bool ok; public string id; public int used; }
    [Serializable] public class LottoBuyResult { public bool ok; public string label; public int left; }
    [Serializable] public class HotBuyResult { public bool ok; public int coins; }
    [Serializable] public class HotUseResult { public bool ok; public string mode; public float mult; public long until; }
    [Serializable] public class RenameResult { public bool ok, free; public string name; public long cost; }
    #endregion

    #region 프로필 · 퀘스트 · 출석
    [Serializable] public class AvatarSetResult { public bool ok; public int avatar; }
    [Serializable] public class TitleClaimResult { public bool ok; public string name; public int tier; public RewardItem[] reward; }
    [Serializable] public class TitleSetResult { public bool ok; public string title, name; }
    [Serializable] public class QuestDoneResult { public bool ok; public string which, name, reward; public int count; }
    [Serializable] public class AttendResult
    {
        public bool ok;
        public int cell, streak;
        public RewardItem[] rewards;
        public AttendExtra[] extras;
    }
    /// <summary>출석 덤 보상 (연속·개근).</summary>
    [Serializable] public class AttendExtra { public string why; public string id; public int n; }
    [Serializable] public class QuestItem
    {
        public string id, name, art;
        public long cur, goal;
        public string unit;             // time이면 초
        public bool claimed;
        public string reward;
        public int rewardCount;
    }
    #endregion

    #region 펫
    [Serializable] public class HatchResult { public bool ok; public string egg; public PetRow pet; }
    [Serializable] public class PetEquipResult { public bool ok; public PetRow pet; }
    [Serializable] public class PetFeedResult { public bool ok; public PetRow pet; public int lvFrom, lvTo; public long value; }
    [Serializable] public class PetFuseResult { public bool ok, up; public PetRow pet; }
    [Serializable] public class PetView
    {
        public string mode;             // own = 내 펫
        public PetRow[] list;
        public PetSpecies[] species;
        public int max;                 // 사육장 칸수
        public int eggs, eggsOdd;       // 가진 알
        public int lvMax;
        public string on;               // 데리고 다니는 펫 UID
        public float[] fuseUp;          // 등급별 합성 성공률
        public float[] oddW;
        public int oddFloor;            // 이상한 알이 나오는 층
        public int oddCap, oddToday;    // 하루 한도 · 오늘 나온 수
    }
    [Serializable] public class DispatchSentResult { public string place, name; public int min; public long due; }
    #endregion

    #region 성장
    [Serializable] public class LevelView
    {
        public int lv;
        public long xp, need;
        public float goldPct, perLvGold, farm, perLvFarm;
        public int nextMile;
        public MileRow[] miles;
        public long today;
        public XpSrc[] src;
    }
    [Serializable] public class MileRow { public int lv; public string id; public int n; public bool done; }
    [Serializable] public class XpSrc { public string k; public long n; }
    [Serializable] public class FloorView
    {
        public int n, z, step;
        public string name, desc;
        public long mined, need, next;
        public string nextName;
        public FloorZone[] zones;
        public FloorRow[] list;
    }
    [Serializable] public class FloorZone { public int z, from, to; public string name, desc; public long need; public bool done, cur; }
    [Serializable] public class FloorRow { public int n; public string desc; public long need; public bool notice; }
    #endregion

    #region 던전 · 레이드
    [Serializable] public class DungeonResult
    {
        public bool ok, win;
        public string id, name, boss;
        public long hp;
        public long[] dmg;
        public long dealt;
        public float ratio;
        public int seconds;
        public long gold;
    }
    [Serializable] public class RaidResult
    {
        public bool ok, killed;
        public string name, boss;
        public int hpBefore, hpAfter, hpMax;
        /// <summary>
        /// Each RaidHit converts to int implicitly, so elements can be used where an int is
        /// expected.
        /// </summary>
        public RaidHit[] dmg;
        public bool[] crits;
        public long total, myDmg;
        public float myShare;
        public int rank, joined;
        public long gold;
        public int seconds;
        public int phaseFrom, phaseTo;
    }
    /// <summary>레이드 타격 한 번.</summary>
    [Serializable] public class RaidHit
    {
        public int amt;
        /// <summary>
        /// This lets a RaidHit stand wherever an int is needed. int x = hit gives hit.amt, or 0
        /// when hit is null, so adding up a RaidHit[] with null elements does not fail.
        /// </summary>
        public static implicit operator int(RaidHit h) => h != null ? h.amt : 0; // 피해량만 읽는 곳
    }
    [Serializable] public class RaidView
    {
        public bool alive;
        public string name, boss;
        public int n;                   // 몇 번째 용
        public long hp, hpMax;
        public int phase;
        public string phaseName;
        public RaidPhase[] phases;
        public long killedAt, nextAt, until;
        public long myDmg;
        public float myShare;
        public int myRank, joined;
        public RaidTop[] top;
        public string lastName;
        public RaidReward[] rewards;
    }
    [Serializable] public class RaidPhase { public string name; public float from, mult, critBonus; }
    [Serializable] public class RaidTop { public string name; public long dmg; public float share; }
    /// <summary>레이드 처치 보상 한 칸 (기여 구간 이름 + 아이템).</summary>
    [Serializable] public class RaidReward { public string tag; public RewardItem[] items; }
    [Serializable] public class GraidHitResult
    {
        public bool ok;
        public string boss, bossId;
        public long hp0;
        public float mul;
        public long before, after;
        public int hits;
        public long[] hitDmg;
        /// <summary>
        /// hits is stored apart from the lengths of hitDmg and hitCrit, and nothing here keeps them
        /// equal.
        /// </summary>
        public bool[] hitCrit;          // hitDmg 칸별 크리 여부
        public long dmg;                // 이번 피해 합
        public int crits;               // 크리 횟수
        public int stageFrom, stageTo;  // 전투 전/후 단계
        public float pct;               // 지금 단계 진행도 0..1
        public long gold;               // 싸우며 캔 골드
    }
    #endregion
}
