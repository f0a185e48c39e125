using System;
using System.Collections.Generic;

namespace TalleNo.Core
{
    #region 펫 / 파견
    [Serializable] public class PetEff { public string skill; public string label; public string unit; public string sp; public string name; public float value; public int r; }
    [Serializable] public class PetSpecies { public string id; public string name; public string skill; public string label; public string unit; public float[] vals; }

    /// <summary>파견 중인 일감 하나 (남은 시간 = due - 서버 시각).</summary>
    [Serializable] public class DispatchJob
    {
        public string id;          // 파견 id — cancel 핸들용
        public string place, name;
        public string pet;
        public int min;
        public float petPct;
        public long at;            // 시작 — 서버 유닉스초
        public long due;           // 완료 — 서버 유닉스초
        /// <summary>
        /// When the server sends both fields, leftSec is a snapshot taken at send time, while due
        /// stays valid as time passes.
        /// </summary>
        public int leftSec;        // 남은 초 — 서버가 보낼 때 due-now
    }
    /// <summary>파견 일감(장소) 한 줄.</summary>
    [Serializable] public class DispatchPlaceRow
    {
        public string id;
        public string name;
        public int lv;          // 레벨
        public float mul;       // 현재 레벨의 보상배수
        public bool free;       // 무료인가?
        public string[] loot;   // 보상 후보 id
        public bool open;       // 해금(레벨)됐는가?
        public int floor;       // 최소요구 펫 등급(이 이상만)
        public string[] rare;
    }
    /// <summary>파견 철회 결과.</summary>
    [Serializable] public class DispCancelRes { public string id, name; public int min; }
    [Serializable] public class DispatchTimeRow { public int min; public float k; public string name; }
    [Serializable] public class DispatchPetRow
    {
        public string u;      // UID — 파견 요청에 이 값을 담는다
        public string sp;     // 종류
        /// <summary>
        /// -1 marks an egg, so comparisons against a place's floor treat it as lowest.
        /// </summary>
        public int r;         // 등급(-1=알)
        public float pct;     // 최종 파견 지속력(%)
    }
    #endregion

    #region 방치 농사(cart)
    /// <summary>광주리에 담긴 아이템 한 칸 (id · 개수).</summary>
    [Serializable] public class CartItem { public string id; public int n; }
    /// <summary>약탈 중인 광주리 — 도둑의 이름 + 귀환까지 남은 초.</summary>
    [Serializable] public class RobPending { public string name; public int leftSec; }
    /// <summary>내 광주리 — 쌓인 아이템과 숙성 상태.</summary>
    [Serializable] public class CartView
    {
        public CartItem[] items;   // 생긴 순서. 비었으면 빈 배열
        public long at;            // 시작 시각 (서버 유닉스초)
        public float mature;       // 숙성도 0.0~1.0
        public int matureMin;      // 다 자라기까지의 분
        public int agedSec;        // 지금까지 자란 시간(초)
        public bool robbable;      // 지금 약탈할 수 있나?
        public RobPending rob;     // 지금 누가 훔쳐 가는 중인가? 없으면 null
    }
    /// <summary>농원(이웃) 한 줄 — 남의 광주리.</summary>
    [Serializable] public class CartRow
    {
        public string name;        // 닉네임
        public string why;         // 표시 사유
        public int n;              // 광주리에 담긴 아이템 칸수
        public int agedSec;        // 자란 시간(초)
        public int waitSec;        // 약탈 대기까지 남은 초 (0이면 보호 없음)
        public bool can;           // 지금 약탈 가능한가?
        public CartItem[] items;   // 안을 보고 있는 중일 때만 서버가 채워줌
        // 내가 훔쳐 오는 중인지
        public bool mine;          // 내가 지금 훔쳐 오는 중
        public int mineLeftSec;    // 복귀까지 남은 초 (mine일 때만)
    }
    /// <summary>거두기 결과.</summary>
    [Serializable] public class CartGot
    {
        public bool ok;
        public CartItem[] items;
        public float mature;       // 거둔 광주리의 자란 정도 (0~1) — 토스트용
    }
    /// <summary>파견 보내기 결과 — 자동 배정된 펫 이름이 돌아온다.</summary>
    [Serializable] public class DispatchSent
    {
        public string place;
        public string name;   // 보낸 펫 이름
        public int min;       // 걸린 시간
        public long due;      // 보상 도착 예정 서버 시각
        public int cost;      // 선금(골드)
    }
    /// <summary>"도둑이 내 광주리를 훔쳐 가는 중" 알림.</summary>
    [Serializable] public class RobInfo { public string name; public long until; public CartItem[] items; }
    #endregion

    #region 파견 결과 · 던전 · 보상
    /// <summary>완료된 파견 일감 하나.</summary>
    [Serializable] public class DispatchDone
    {
        public string id, place, name, pet, eventName, eventDesc, @event;
        public int min;
        public float petPct;
        public CartItem[] items;
        public long at;
    }
    /// <summary>펫 파견 화면에 필요한 것 전부 한 번에.</summary>
    [Serializable] public class DispatchView
    {
        public int slots;           // 동시에 굴릴 수 있는 칸수
        public int[] slotLv;        // 칸별 레벨 (0=해금 전)
        public DispatchJob[] jobs;  // 파견 중
        public DispatchPlaceRow[] places;  // 일감 목록
        public DispatchTimeRow[] times;    // 선택 가능한 시간
        public DispatchPetRow[] pets;      // 대기 중인 펫
        // 방치 농사 — 광주리·약탈·제한
        public CartView cart;        // 내 광주리
        public int robLeft, robPerDay;       // 오늘 남은 약탈 / 하루 한도
        public int blockLeft, blockPerDay;   // 오늘 남은 차단 / 하루 한도
        public int robbedToday, robbedPerDay;// 오늘 당한 횟수 / 하루 한도
        // 서버가 내려주는 상수
        public float @base;          // base
        public float farmRef;        // farmRef
        public float costRate;       // costRate — 시간당 선금 비율
        public float robShare;       // 약탈 몫
        public float matureFrom;     // 이 자람 정도부터 도둑맞는다
        public int robAfterMin;      // 도둑질 가능 시간(분)
        public int robGraceMin;      // 주인의 보호 시간(분)
    }

    /// <summary>되사기 목록 한 줄</summary>
    [Serializable] public class BuybackRow
    {
        public string k;                 // 키
        public string id;                // 아이템 id
        public int plus;                 // 강화 단계
        public bool graded;              // 등급 여부
        public float[] roll, opt, bon;   // 옵션 값
        public long price;               // 되사기 가격
        public long at;                  // 시각
    }

    /// <summary>던전 목록 한 줄</summary>
    [Serializable] public class DungeonView
    {
        public int left;            // 오늘 남은 횟수
        public int perDay;          // 일일 횟수
        public int timeSec;         // 런 제한 시간(초)
        public int tickets;         // 입장권 보유
        public float atk;           // 내 전투력
        public float crit;          // 크리 확률
        public float critMul;       // 크리 피해 배수
        public DungeonInfo[] list;
        public int raidLeft;        // 오늘 남은 레이드 횟수
        public int raidPerDay;
        public WeekView week;       // 요일 던전(없으면 null)
    }

    /// <summary>요일 던전</summary>
    [Serializable] public class WeekView
    {
        public int left;            // 오늘 남은 횟수
        public int perDay;          // 하루 횟수
        public int dow;             // 오늘(0=일..6=토)
        public WeekDay[] days;      // 요일 칸
        public DungeonInfo[] list;  // 오늘 던전(없으면 null)
    }
    /// <summary>요일 칸 하나</summary>
    [Serializable] public class WeekDay
    {
        public int dow;             // 0=일..6=토
        public string id, name;     // 그 요일 던전(없으면 비움)
        public bool today;          // 이 칸이 오늘인가
    }
    /// <summary>
    /// 던전 한 줄 (이름 · 보스 · 기록 · 보상).
    /// </summary>
    [Serializable] public class DungeonInfo
    {
        public string id;
        public string name;
        public string boss;
        public long hp;
        public int est;             // 예상 시간(초)
        public float last;          // 지난번 런 클리어 시간(초, 0=기록 없음)
        public float best;          // 최고 기록(초)
        public DReward[] rewards;   // 보상 목록
        // 요일 던전용(없으면 기본값)
        public int needLv;          // 해금 요구 레벨
        public bool locked;         // 레벨로 잠김
        public bool open;           // 쓸 수 있는 런이 있음
        public int[] days;          // 출현 요일(0=일..6=토)
    }

    /// <summary>보물상자 확률표 — 서버가 내려준 값.</summary>
    [Serializable] public class ChestInfo
    {
        public float scroll, equip, ore, reopt, ticket, reoptTicket, reoptPick, pick, pickSpecial, gold;
        public float[] rarity;             // 등급별 확률
        public float[] equipRarity;        // 장비 등급별 확률
        public float[] pickRarity;         // 곡괭이 등급별 확률
        public GoldChestCfg goldChest;     // 골드 보물상자
        public string[] oreIds;            // 광석 id
        public float[] oreW;               // 광석 무게
        public int[] oreLo, oreHi;         // 광석 개수 범위
    }
    [Serializable] public class GoldChestCfg
    {
        public int minMinutes, maxMinutes; // 대기 범위(분)
        public int doubleMax;              // 2배 보물상자 보유 상한
        public float[] muls, weights;      // 배율별 무게
    }

    /// <summary>던전 보상 한 줄</summary>
    [Serializable] public class DReward
    {
        public string id;           // 아이템 id
        public string name;         // 표시 이름
        public int n;               // 개수
        public float pct, min;      // 확률(%) · 최소
    }

    /// <summary>출석 현황</summary>
    [Serializable] public class AttendInfo
    {
        public int month, count, cells;  // 월 · 찍은 칸 수 · 표 칸 수
        public int dayOfMonth, daysInMonth; // 서버 날짜
        public int streak, streakEvery, every; // 연속 일수 · 연속 보상 주기 · 보상 주기
        public bool today;               // 오늘 이미 찍었나
        public bool perfectOk;           // 개근 보상 조건 충족
        public RewardItem[] table;       // 칸별 보상
        public RewardItem streakBonus, perfectBonus;
    }

    /// <summary>능력치 옵션 화면용 한 줄</summary>
    [Serializable] public class OptionInfo
    {
        public string name, unit;   // 이름 · 단위(%)
        public float baseAmt, refAmt; // 기본값 · 기준치
        public float added;         // 추가치 합
        public float bonus;         // 보너스
        public float gear;          // 장비 합
        public float total;         // 합계
    }

    /// <summary>장비 강화 정보 한 줄.</summary>
    [Serializable] public class GearEnh
    {
        public int slot;           // EquipSlot 값
        public string item;        // 장비 id
        public int plus;           // 강화 단계
        public int opt;            // 옵션 번호
        public string optName, unit; // 옵션 이름 · 단위
        public float added;        // 추가치
        public long cost, costPlain; // 비용 · 기본 비용
        public float[] chanceBy;   // 단계별 성공 확률(%)
        public float gainFixed;    // 고정 상승치
        public float gainMin, gainMax; // 상승 범위
        public float rarityCostMul;   // 등급별 비용 배율
        public int breakFrom;      // 이 단계부터 파괴 확률 적용
        public float[] breakBy;    // 단계별 파괴 확률(%)
        /// <summary>
        /// Clamps the step into the table, so it never indexes out of range. With 10 entries, n =
        /// 15 reads entry 9 and n = -2 reads entry 0.
        /// </summary>
        public float ChanceWith(int n) // 단계별 성공 확률 — 표가 없으면 0
        {
            if (chanceBy == null || chanceBy.Length == 0) return 0f;
            if (n < 0) n = 0;
            if (n >= chanceBy.Length) n = chanceBy.Length - 1;
            return chanceBy[n];
        }
    }
    public static class PickOptions
    {
        public static OptionInfo Fallback(PickOption opt) // 서버 이름이 없을 때 쓰는 기본 이름
        {
            switch (opt)
            {
                case PickOption.Gold: return new OptionInfo { name = "골드 획득량", unit = "" };
                case PickOption.Crit: return new OptionInfo { name = "크리티컬 확률", unit = "%" };
                // Any option other than Gold and Crit gets the farming name and the % unit.
                default: return new OptionInfo { name = "아이템 파밍률", unit = "%" };
            }
        }
        /// <summary>옵션 값 + 단위 (골드·크리 소수 2자리, 나머지 소수 3자리)</summary>
        public static string Text(PickOption opt, float v, string unit = "")
        {
            // Gold and Crit share two decimals and everything else gets three, with trailing zeros
            // dropped. For example, 12.3456 becomes "12.35" or "12.346", and 5 becomes "5".
            string num = opt == PickOption.Gold ? v.ToString("0.##")
                       : opt == PickOption.Crit ? v.ToString("0.##")
                       : v.ToString("0.###");
            return num + unit;
        }
        public static readonly PickOption[] All = {
            PickOption.Gold, PickOption.Crit, PickOption.Farm };
    }
    #endregion

    #region 아이템
    /// <summary>아이템 정의 하나 — 이름·가격·종류·옵션을 한 줄로.</summary>
    [Serializable] public class ItemDef
    {
        public string id;
        public string name;
        public string kind;    // ore/chest/scroll/equip/costume/pet/ticket/egg/lotto/cash
        public long price;     // 판매가
        public bool noSell;    // 판매 불가
        public long shop;      // 상점 구매가
        // 상점 교환 대가(id, 개수)
        public string swapId;
        public int swapN;
        public bool deep;
        public string swap2Id;
        public int swap2N;
        public int swap2Day;
        public int swapWeek;
        public int slot;       // 장비 칸 (장비가 아니면 -1)
        public int rarity;     // 등급 0~8
        public float drop;     // 드랍 확률(0~1)
        public bool noShop;    // true = 상점에 올리지 않음
        public float[] baseOpt;  // 장비 옵션 기본값
        public float[] optMin, optMax; // 장비 옵션 뽑기 범위
        public bool CanAppraise // 옵션 중 하나라도 범위가 있으면 감정 가능
        {
            get
            {
                if (optMin == null || optMax == null) return false;
                // Only the first three option slots are checked. A missing entry counts as 0, and
                // hi equal to lo means a fixed value, so it doesn't allow appraisal.
                for (int i = 0; i < 3; i++)
                {
                    float lo = i < optMin.Length ? optMin[i] : 0f;
                    float hi = i < optMax.Length ? optMax[i] : 0f;
                    if (hi > lo) return true;
                }
                return false;
            }
        }
        /// <summary>
        /// A null or unlisted kind string falls to Unknown. Matching is exact and case-sensitive.
        /// </summary>
        public ItemKind Kind => kind switch
        {
            "ore" => ItemKind.Ore, "chest" => ItemKind.Chest, "scroll" => ItemKind.Scroll, "equip" => ItemKind.Equip, "costume" => ItemKind.Costume, "pet" => ItemKind.Pet, "ticket" => ItemKind.Ticket, "egg" => ItemKind.Egg, "lotto" => ItemKind.Lotto, "cash" => ItemKind.Cash, _ => ItemKind.Unknown };
        /// <summary>
        /// The cast is unchecked: a non-equipment slot of -1 passes through as (EquipSlot)(-1).
        /// </summary>
        public EquipSlot Slot => (EquipSlot)slot;
        public Rarity Rarity => (Rarity)rarity;
    }
    public static class Items
    {
        // 서버 CatalogItems와 id가 같아야 한다
        public const string Scroll = "scroll", RerollTicket = "tk_reroll", ResetTicket = "tk_reset";
        public const string PickTicket = "tk_pick", Prism = "prism", Moon = "ore_moon";
        public const string DungeonTicket = "tk_dungeon", Shiba = "shiba_coin", HotTicket = "tk_hot";
        public const string Lotto = "lotto_ticket", Chest = "chest", BasicPick = "eq_pick_basic";
        public static System.Collections.Generic.IReadOnlyList<ItemDef> All => _all;
        /// <summary>서버 카탈로그를 받기 전이면 false.</summary>
        public static bool Ready => _all.Count > 0;
        public static void SetTable(ItemDef[] list)
        {
            // Both collections are cleared before the null check, so passing null empties the
            // catalog and Ready turns false. An entry with a repeated id is added to All twice,
            // while lookups keep the last one.
            _all.Clear(); _byId.Clear();
            if (list == null) return;
            foreach (var d in list)
                if (d != null && !string.IsNullOrEmpty(d.id)) { _all.Add(d); _byId[d.id] = d; }
        }
        public static ItemDef Get(string id)
            => string.IsNullOrEmpty(id) ? null : _byId.TryGetValue(id, out var d) ? d : null;
        /// <summary>
        /// This must stay in step with IsUnknown and UnknownRarity: the prefix "unk_" and the
        /// integer rarity are parsed back from this exact shape.
        /// </summary>
        public static string Unknown(Rarity r) => "unk_" + (int)r; // 감정 전 장비 — 등급만 드러나는 id
        public static bool IsUnknown(string id) => id != null && id.StartsWith("unk_");
        /// <summary>
        /// Skips the four characters of "unk_" and clamps the number to 0..8, so unk_12 reads as 8
        /// and unk_-3 as 0. A suffix that isn't an integer makes int.Parse throw, and so does a
        /// bare "unk_".
        /// </summary>
        private static Rarity UnknownRarity(string id) => (Rarity)Math.Max(0, Math.Min(8, int.Parse(id.Substring(4))));
        public static string NameOf(string id)
            => IsUnknown(id) ? Rarities.Name(UnknownRarity(id)) + " 장비" : Get(id)?.name ?? id;
        public static long PriceOf(string id) => Get(id)?.price ?? 0;
        public static Rarity RarityOf(string id)
            => IsUnknown(id) ? UnknownRarity(id) : Get(id)?.Rarity ?? Rarity.일반;
        public static float BaseOption(string id, PickOption opt)
        {
            var d = Get(id);
            if (d?.baseOpt == null) return 0;
            // The option's enum integer value is used directly as the array index. A short array
            // yields 0 instead of throwing.
            int i = (int)opt;
            return i < d.baseOpt.Length ? d.baseOpt[i] : 0;
        }
        public static bool CanAppraise(string id) => Get(id)?.CanAppraise ?? false;
        public static void Range(string id, PickOption opt, out float lo, out float hi)
        {
            // Both outputs are set to 0 first, so every early return leaves lo = hi = 0.
            lo = hi = 0;
            var d = Get(id);
            if (d?.optMin == null || d.optMax == null) return;
            int i = (int)opt;
            if (i < d.optMin.Length) lo = d.optMin[i];
            if (i < d.optMax.Length) hi = d.optMax[i];
        }
        /// <summary>옵션 아이콘 색 (골드 노랑 · 크리 빨강 · 파밍 초록).</summary>
        public static UnityEngine.Color OptionColor(PickOption opt)
            => opt == PickOption.Gold ? new UnityEngine.Color(0.95f, 0.72f, 0.12f)
             : opt == PickOption.Crit ? new UnityEngine.Color(0.90f, 0.30f, 0.26f)
             : new UnityEngine.Color(0.30f, 0.72f, 0.36f);
        /// <summary>옵션 아이콘의 그림 id.</summary>
        public static string OptionIconOf(PickOption opt)
            => opt == PickOption.Gold ? "gold" : opt == PickOption.Crit ? "opt_crit" : "opt_farm";
        /// <summary>"옵션 이름 값단위" — 이름·단위는 기본 이름표에서.</summary>
        public static string OptionText(string id, PickOption opt, float v)
        {
            var info = PickOptions.Fallback(opt);
            return info.name + " " + PickOptions.Text(opt, v, info.unit);
        }
        /// <summary>강화 한 번 뒤의 값 — 장비의 기본 옵션만큼 더한다.</summary>
        public static string OptionTextStepFrom(string id, PickOption opt, float v)
            => OptionText(id, opt, v + BaseOption(id, opt));
        private static readonly Dictionary<string, ItemDef> _byId = new Dictionary<string, ItemDef>();
        private static readonly List<ItemDef> _all = new List<ItemDef>();
    }
    #endregion

    #region 우리말
    /// <summary>단어 마지막 글자의 받침에 맞는 조사 고르기</summary>
    public static class Josa
    {
        static bool HasFinal(string word)
        {
            if (string.IsNullOrEmpty(word)) return false;
            char c = word[word.Length - 1];
            // A precomposed Hangul syllable is 0xAC00 + (initial × 21 + medial) × 28 + final, so
            // the remainder mod 28 is the final-consonant index and 0 means no final. For example,
            // 0xAC00 gives 0, so no final; 0xAC01 gives 1, so it has one.
            if (c >= 0xAC00 && c <= 0xD7A3) return (c - 0xAC00) % 28 != 0; // 한글이면 받침 유무
            // Digits count by their Sino-Korean reading. Latin letters, other characters, null and
            // empty all return false, so they get the no-final form such as 를 or 가.
            return c >= '0' && c <= '9' // 숫자는 읽는 소리 기준 (영·일·삼·육·칠·팔)
                && "1360678".IndexOf(c) >= 0;
        }
        public static string Eul(string word) => HasFinal(word) ? "을" : "를"; // 을/를
        public static string Ee(string word) => HasFinal(word) ? "이" : "가"; // 이/가
        public static string Eun(string word) => HasFinal(word) ? "은" : "는"; // 은/는
        public static string Gwa(string word) => HasFinal(word) ? "과" : "와"; // 과/와
        public static string Ro(string word) => HasFinal(word) ? "으로" : "로"; // 로 (받침 있음=으로)
    }
    #endregion

    #region 등급 색
    /// <summary>등급별 색 팔레트</summary>
    public static class Rarities
    {
        static readonly UnityEngine.Color32[] Colors = {
            new(138,148,160,255), new( 34,164, 93,255), new( 45,127,249,255), new(155, 61,224,255), new(232,168,  0,255),
            new(232, 54,125,255), new(  8,145,178,255), new( 18,181,198,255), new(255, 90, 31,255) };
        public static UnityEngine.Color Color(Rarity r)
        {
            switch (r)
            {
                // Breath and Rainbow depend on the current time, so callers must re-read the
                // colour every frame. A cached value stays frozen.
                case Rarity.태초: return Breath(Colors[8], 0.28f); // 숨쉬듯 밝기가 바뀌는 등급색
                case Rarity.스페셜: return Rainbow(0.7f, 0.8f);
                // The palette index is the rarity's integer value, clamped to 0..8, so
                // out-of-range rarities reuse the nearest end colour.
                default: return Colors[UnityEngine.Mathf.Clamp((int)r, 0, Colors.Length - 1)];
            }
        }
        static readonly UnityEngine.Color32[] Tints = {
            new(243,245,247,255), new(230,246,236,255), new(230,240,255,255), new(241,231,252,255), new(255,245,204,255),
            new(253,231,240,255), new(220,245,250,255), new(224,250,252,255), new(255,233,223,255) };
        public static UnityEngine.Color Tint(Rarity r) // 배경 틴트
        {
            switch (r)
            {
                case Rarity.태초: return Breath(Tints[8], 0.1f); // 틴트는 숨 진폭의 1/3
                case Rarity.스페셜: return Rainbow(0.16f, 1f); // 틴트도 강하게(약하면 순백 풍경에 안 보임)
                default: return Tints[UnityEngine.Mathf.Clamp((int)r, 0, Tints.Length - 1)];
            }
        }
        /// <summary>색을 숨쉬듯 밝게·어둡게 바꾼다
        /// (시간 Time.realtimeSinceStartup 기반).</summary>
        public static UnityEngine.Color Breath(UnityEngine.Color c, float amt)
        {
            // Uses real time rather than scaled time, so the pulse keeps going while timeScale is
            // 0. With amt 0.28 it brightens up to 22.4% toward white and darkens up to 16.8%
            // toward black.
            float k = UnityEngine.Mathf.Sin(UnityEngine.Time.realtimeSinceStartup * UnityEngine.Mathf.PI * 2f / 2.2f); // -1~1 (주기 2.2초)
            return k >= 0 ? UnityEngine.Color.Lerp(c, UnityEngine.Color.white, k * amt * 0.8f)
                          : UnityEngine.Color.Lerp(c, UnityEngine.Color.black, -k * amt * 0.6f);
        }
        /// <summary>무지개색 (한 바퀴 2.5초). s: 채도, v: 밝기, offset: 색상 위상.</summary>
        public static UnityEngine.Color Rainbow(float s, float v, float offset = 0f)
            => UnityEngine.Color.HSVToRGB(UnityEngine.Mathf.Repeat(UnityEngine.Time.realtimeSinceStartup / 2.5f + offset, 1f), s, v);
        /// <summary>테두리 네 변과 배경을 무지개색으로 칠한다.</summary>
        public static void RainbowBorder(UnityEngine.UIElements.VisualElement ve)
        {
            // Each side is offset by 0.15 of the hue wheel, which is 0.375 s behind the previous
            // side, so the colour appears to travel around the border. This sets the style only
            // once, so it has to be called again to keep animating.
            ve.style.borderTopColor = Rainbow(0.75f, 0.92f);
            ve.style.borderRightColor = Rainbow(0.75f, 0.92f, 0.15f);
            ve.style.borderBottomColor = Rainbow(0.75f, 0.92f, 0.3f);
            ve.style.borderLeftColor = Rainbow(0.75f, 0.92f, 0.45f);
            ve.style.backgroundColor = Rainbow(0.16f, 1f, 0.1f);
        }
        public static string Name(Rarity r) => r.ToString();
        /// <summary>
        /// Produces a style class name such as rare-3 for rarity 3.
        /// </summary>
        public static string Cls(Rarity r) => "rare-" + (int)r;
    }
    #endregion
}
