/*
 * Holds the chat window's static lookup tables (label strings, palettes, colour ramps, animation
 * paths and per-grade effect strengths) along with small helpers that build UI Toolkit elements.
 * Every ChatWindowUI instance shares these tables. Several of them are parallel: entries at the
 * same index belong together, so array lengths must stay matched when editing. The helpers create
 * absolutely positioned elements and labels that ignore pointer events, attach them to the given
 * parent and return them for further styling. The easing functions map elapsed time or a 0–1
 * progress value to a position or fraction.
 */
using System;
using System.Collections.Generic;
using TalleNo.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>
        /// Runs parallel to ApWordCols: both hold four entries, and index i of one pairs with index
        /// i of the other.
        /// </summary>
        static readonly string[] ApWords = { "아쉬워요", "괜찮아요", "훌륭해요", "완벽 감정!" };
        static readonly Color[] ApWordCols = { new Color32(0x7A,0x8A,0x97,0xFF), new Color32(0x2F,0xA8,0x4F,0xFF), new Color32(0xF0,0x8C,0x00,0xFF), new Color32(0xE0,0x39,0x39,0xFF) };
        /// <summary>
        /// Nine points that end at the origin (0, 0), so anything following the path finishes on
        /// its anchor.
        /// </summary>
        static readonly Vector2[] ApPath = {
            new Vector2(170, 240), new Vector2(110, 140), new Vector2(45, 50), new Vector2(-40, 25),
            new Vector2(-30, -45), new Vector2(45, -38), new Vector2(55, 35), new Vector2(-20, 35),
            new Vector2(0, 0)
        };
        static readonly Vector2[] ApChipAt = { new Vector2(-120, -54), new Vector2(122, -14), new Vector2(-116, 50) };
        /// <summary>
        /// Matches ApChipAt one to one (three entries each). The fractions ascend, so the chips are
        /// ordered by these values.
        /// </summary>
        static readonly float[] ApChipK = { 0.35f, 0.6f, 0.82f };
        /// <summary>
        /// Static cache keyed by source texture, shared across all instances and kept for the life
        /// of the domain.
        /// </summary>
        static readonly Dictionary<Texture2D, Texture2D> _fxWhite = new Dictionary<Texture2D, Texture2D>();
        /// <summary>
        /// BonusCol, BonusDark and BonusIcon are parallel three-entry arrays. Index 1 of each
        /// describes the same bonus.
        /// </summary>
        static readonly Color[] BonusCol = { new Color32(0xFF,0xC7,0x33,0xFF), new Color32(0xFF,0x60,0x50,0xFF), new Color32(0x50,0xDC,0x82,0xFF) };
        static readonly Color[] BonusDark = { new Color32(0x96,0x60,0x0A,0xFF), new Color32(0x96,0x1E,0x1E,0xFF), new Color32(0x14,0x6E,0x3C,0xFF) };
        static readonly string[] BonusIcon = { "ui/gold_coin", "ui/flame", "items/chest" };
        /// <summary>
        /// Packed 24-bit RGB values with no alpha byte. Eight entries.
        /// </summary>
        static readonly uint[] SkinTcol = { 0x9AA5B1u, 0x22A45Du, 0x2D7FF9u, 0x9B3DE0u, 0xE8A800u, 0xE8367Du, 0x0891B2u, 0xB47BFFu };
        /// <summary>
        /// Seven weekday labels, starting from Sunday.
        /// </summary>
        static readonly string[] DowName = { "일", "월", "화", "수", "목", "금", "토" };
        static readonly Color FxGold = new Color(1.0f, 0.82f, 0.10f);
        static readonly Color FxRed = new Color(0.9f, 0.2f, 0.16f);
        static readonly Color FxBlue = new Color(0.25f, 0.55f, 1.0f);
        static readonly Color FxGray = new Color(0.55f, 0.6f, 0.66f);
        static readonly Color FxOrange = new Color(1.0f, 0.55f, 0.05f);
        static readonly string[] ForgeTabNames = { "장비 합성", "재조합", "광석 조합", "승급", "상자 제작" };
        /// <summary>
        /// Colour stops as (position, colour), with positions ascending from 0 to 1. The GoldRamp
        /// below follows the same layout.
        /// </summary>
        static readonly ValueTuple<float, Color>[] HeatRamp = {
            (0f, (Color)new Color32(0x3A,0x0D,0x05,0xFF)), (0.25f, (Color)new Color32(0x8F,0x1D,0x06,0xFF)), (0.5f, (Color)new Color32(0xE0,0x47,0x0A,0xFF)),
            (0.72f, (Color)new Color32(0xFF,0x9A,0x1F,0xFF)), (0.88f, (Color)new Color32(0xFF,0xD3,0x5A,0xFF)), (1f, (Color)new Color32(0xFF,0xF4,0xCF,0xFF)),
        };
        static readonly ValueTuple<float, Color>[] GoldRamp = {
            (0f, (Color)new Color32(0x9A,0x64,16,0xFF)), (0.45f, (Color)new Color32(0xFF,0xC9,0x3A,0xFF)), (0.8f, (Color)new Color32(0xFF,0xF0,0xA0,0xFF)), (1f, (Color)new Color32(0xFF,0xF3,0xB8,0xFF)),
        };
        /// <summary>
        /// Six ascending multipliers, used when no other list is supplied.
        /// </summary>
        static readonly float[] GcMulsFallback = { 1, 2, 3, 5, 10f, 50 };
        static readonly string[] PetRarNames = { "일반", "고급", "희귀", "에픽", "전설", "신화", "아티팩트", "스페셜" };
        static readonly Color LvBlue = new Color(0.30f, 0.47f, 0.95f);
        static readonly Color FloorTeal = new Color(0.16f, 0.62f, 0.55f);
        static readonly ValueTuple<string, string, string>[] XpSrcNames = {
            ("mine", "채굴", "틱마다 1 · 크리티컬 +1 · 미접속 0.3"), ("enhance", "강화", "시도 5 · 성공 +5"),
            ("fuse", "광석 조합", "묶음마다 3"), ("chest", "상자 열기", "하나에 2"),
            ("dungeonDone", "던전", "도전 30 · 클리어 +30"), ("questDone", "일일 퀘스트", "받을 때 20"),
            ("attendDone", "출석", "50"),
        };
        // 길드 문장색 8색.
        static readonly Color32[] GuildColors = {
            new Color32(0xFE,0xE5,0x00,0xFF), new Color32(0x7D,0xD3,0xFC,0xFF), new Color32(0xFD,0xA4,0xAF,0xFF), new Color32(0xC4,0xB5,0xFD,0xFF),
            new Color32(0x86,0xEF,0xAC,0xFF), new Color32(0xFD,0xBA,0x74,0xFF), new Color32(0xA5,0xF3,0xFC,0xFF), new Color32(0xFD,0xE6,0x8A,0xFF),
        };
        // 로또 광석풀 10종.
        static readonly string[] LottoOresDefault = { "ore_coal", "ore_iron", "ore_silver", "ore_gold", "ore_emerald", "ore_diamond", "ore_moon", "ore_nebula", "ore_prime", "prism" };
        static readonly Color LottoGold = new Color(1f, 0.83f, 0.36f);
        static readonly Color LottoDark = new Color(0.23f, 0.16f, 0.07f);
        /// <summary>
        /// One shared generator for every instance. Being static, it is seeded once per domain
        /// rather than once per window.
        /// </summary>
        static readonly System.Random _mournRnd = new System.Random();
        static readonly Color NcDark = new Color(0.043f, 0.067f, 0.100f);
        /// <summary>
        /// Named tuples, so callers can read .key, .name, .desc and .color directly. The four keys
        /// are distinct strings.
        /// </summary>
        static readonly (string key, string name, string desc, Color32 color)[] NotifyKinds = {
            ("disp", "파견 복귀", "파견 나간 광부가 돌아오면", new Color32(0x22,0xA4,0x5D,0xFF)),
            ("rob", "광차 털림", "누가 내 광차를 뒤지기 시작하면 (5분 안에 막아야 해요)", new Color32(0xE0,0x39,0x39,0xFF)),
            ("raid", "월드 레이드 등장", "흑요석 드래곤이 깨어나면", new Color32(0x8B,0x6C,0xFF,0xFF)),
            ("sold", "거래소 판매", "내가 올린 물건이 팔리면", new Color32(0xE8,0xA8,0x00,0xFF)),
        };
        /// <summary>
        /// Eight rows of six values each.
        /// </summary>
        static readonly float[][] FrontLayout = {
            new[]{ 25.5f,25.5f, 61f,57f, 94f,30.5f }, new[]{ 26f,26f, 60f,55.5f, 94.5f,30f }, new[]{ 26.5f,26f, 59.5f,56f, 94f,30.5f },
            new[]{ 26.5f,25f, 58.5f,54.5f, 92.5f,33f }, new[]{ 27.5f,25.5f, 57f,53.5f, 94.5f,26f }, new[]{ 28f,26f, 56.5f,53f, 97f,22.5f },
            new[]{ 30f,27f, 52.5f,51.5f, 98.5f,23f }, new[]{ 30f,27f, 53.5f,51.5f, 98.5f,22.5f },
        };
        static readonly Color[] RainbowCols = {
            new Color(1f,0.37f,0.37f), new Color(1f,0.85f,0.3f), new Color(0.3f,1f,0.53f),
            new Color(0.3f,0.65f,1f), new Color(0.77f,0.42f,1f), new Color(1f,1f,1f),
        };
        static readonly string[] StampText = { "COMMON", "UNCOMMON", "RARE", "EPIC", "LEGENDARY!", "MYTHIC!!", "ARTIFACT!!!" };
        static readonly Color RaidColor = new Color(0.66f, 0.56f, 1f);
        /// <summary>
        /// The first field of each step is an element name, and it is not unique: "btn-plus" and
        /// "btn-bag" each appear twice, and the last step has an empty name. A step cannot be
        /// located by name alone, so order in this array is what distinguishes steps. Only the two
        /// steps with true as their last argument differ from the rest in that flag.
        /// </summary>
        static readonly TutStep[] TutSteps = {
            new TutStep("notice", "채굴 현황", "여기가 광산 현황판이에요. 10초마다 골드가 들어오고, 접속 중에는 하루 9시간 동안 효율 150%, 그 뒤로는 100%, 게임을 꺼 두면 80%로 계속 캐요. 효율 옆 작은 불꽃을 눌러 광석을 태우면 정해진 시간 동안 효율이 더 올라가요.", false),
            new TutStep("notice-xp", "광부 레벨", "채굴·강화·상자·던전, 뭘 해도 경험치가 쌓여요. 레벨이 오르면 채굴 골드와 파밍률이 영구히 올라가고, 10레벨마다 상자나 펫 알을 드려요. 경험치 바를 누르면 자세히 볼 수 있어요.", false),

            new TutStep("hdr-avatar", "광산 층", "뒤에 깔린 그림이 지금 캐고 있는 층이에요. 총 채굴 골드가 쌓이면 더 깊은 층으로 내려가고, 층마다 나오는 광석이 좋아지고 상자·펫 알 확률도 올라요. 눌러서 다음 층까지 얼마나 남았는지 보세요.", false),
            new TutStep("btn-disp", "파견", "광부를 갱도로 보내 재료를 캐 오게 해요. 장소와 시간을 골라 보내면, 돌아온 재료는 광차에 실려요. 광차는 오래 둘수록 가득 차지만 다른 광부가 털어 갈 수도 있어요 — 이 아이콘에 빨간 점이 뜨면 누군가 뒤지는 중이니 5분 안에 들어와 막으세요!", false),
            new TutStep("btn-market", "상점 · 거래소 · 시세", "광석은 시세가 오르내려요 — 쌀 때 사서 비쌀 때 파는 재미가 있어요. 남는 장비는 아이템 상점에 팔거나 거래소에 올려 다른 광부에게 넘길 수 있어요.", false),
            new TutStep("btn-pick", "길드", "최대 20명이 함께하는 길드에 들어가 보세요. 아래 입력칸 옆 [길드] 탭은 길드원끼리만 보는 채팅이고, 매주 길드 레이드에서 다른 길드와 누가 보스를 더 깎는지 겨뤄 보상을 받아요.", false),
            new TutStep("btn-quest", "퀘스트 · 출석", "매일 퀘스트 셋을 다 하면 장비 상자! 출석은 매일 한 번, 달력 칸을 채우면 큰 보상이 있어요.", false),
            new TutStep("btn-lupin", "루팡 모드", "회사나 학교에서 몰래 하고 싶을 땐 이 가면 단추! 창이 작은 카드로 바뀌어 골드 · 광차 · 채팅만 보여요. 가면을 다시 누르면 원래 창으로 돌아와요.", false),
            new TutStep("btn-plus", "장비 강화", "곡괭이를 강화하면 10초당 골드가 늘어요. 일반 강화는 조금씩 확실하게, 랜덤 강화는 크게 오를 수도 있어요. +10마다 보너스 룰렛! 곡괭이 말고 다른 부위도 강화할 수 있어요.", false),
            new TutStep("btn-forge", "조합", "모루에서는 장비를 키워요 — 같은 등급 장비 셋을 합쳐 윗 등급 노리기, 부위 바꾸는 재조합, 광석 열 개를 윗 광석으로, 신화 셋을 아티팩트로 · 아티팩트 셋과 월장석으로 태초로 승급, 신화 이상 장비에 별을 새기는 재련, 그리고 광석으로 상자·펫 알 만들기.", false),
            new TutStep("btn-dungeon", "던전", "1분 동안 보스를 때려 체력을 깎을수록 보상이 커져요. 던전은 하루 세 번, 요일 던전은 요일마다 보상이 달라요(펫 알 · 골드 · 강화 재료). 레이드 탭에서는 모두가 함께 잡는 용과, 매주 길드끼리 겨루는 길드 레이드가 열려요.", false),
            new TutStep("btn-bag", "가방", "캔 광석과 상자, 장비가 여기 모여요 — 캐는 순간 작은 그림이 이 가방으로 쏙 들어가요. 상자는 눌러서 열고, 장비는 감정한 뒤 끼우세요. 내 레벨과 능력치도 여기서 한눈에 볼 수 있어요.", false),
            new TutStep("btn-pet", "펫", "펫 알을 부화하면 펫이 생겨요. 종마다 가장 좋은 한 마리의 특기가 보유 효과로 적용돼요 — 파밍률, 크리티컬, 상자 확률 같은 것들이요. 광석을 먹여 키우고, 같은 등급 셋은 합쳐서 윗 등급을 노려요. 깊은 층에서만 나오는 '이상한 알'에서는 신화급 펫도 나와요!", false),
            new TutStep("btn-plus", "직접 해 보기 ① 강화", "아래 강화 단추를 눌러 곡괭이를 랜덤 강화해 보세요. 이번 한 번은 공짜예요!", true),
            new TutStep("btn-bag", "직접 해 보기 ② 보물상자", "보물상자를 하나 드렸어요. 가방을 열고 상자를 눌러 [열기] 해 보세요.", true),
            new TutStep("", "아깝다…", "한 칸만 더 갔으면 신화 곡괭이였는데 석탄 한 조각이라니! 상자는 늘 이런 맛이에요. 창 밖 알림(좋은 아이템 · 파견 복귀 · 광차 털림)은 오른쪽 위 메뉴 > 알림 설정에서 고를 수 있어요. 궁금한 게 생기면 채팅으로 물어보세요 — 다른 광부들이 알려 줄 거예요. 이제 진짜 채굴을 시작해 볼까요?", false),
        };

        /// <summary>
        /// Not readonly, and it starts as StyleKeyword.Null. That means no font override is applied
        /// until something assigns a real font definition.
        /// </summary>
        static StyleFontDefinition BoldFont = StyleKeyword.Null;
        /// <summary>
        /// A set, so membership checks by element name are constant time and duplicate names
        /// collapse.
        /// </summary>
        static readonly HashSet<string> HeaderButtons = new HashSet<string> {
            "btn-min", "btn-lupin", "btn-close", "btn-disp", "btn-market", "btn-pick", "btn-quest", "btn-menu"
        };
        /// <summary>
        /// Six names. PetRarNames has eight and StampText seven, so indexes cannot be shared freely
        /// between these tables.
        /// </summary>
        static readonly string[] TierNames = { "일반", "고급", "희귀", "에픽", "전설", "스페셜" };
        static readonly EquipSlot[] EnhSlots = { EquipSlot.Pickaxe, EquipSlot.Glove, EquipSlot.Necklace, EquipSlot.Helmet, EquipSlot.Belt, EquipSlot.Boots };
        static readonly string[] BagSortNames = { "기본", "등급순", "부위순" };
        /// <summary>
        /// Static cache keyed by an int, shared across instances like _fxWhite.
        /// </summary>
        static readonly Dictionary<int, Texture2D> _bandTex = new Dictionary<int, Texture2D>();
        static readonly Color BonusColor = new Color(0.85f, 0.45f, 0f);
        static readonly Color InkColor = new Color32(0x33,0x41,0x4D,0xFF);
        static readonly Color MaxRollColor = new Color32(0xE0,0x39,0x39,0xFF);

        /// <summary>
        /// GradeNames, GradeColors, GradeColorsDark and every Wow array below hold five entries, so
        /// one grade index selects a consistent set across all of them.
        /// </summary>
        static readonly string[] GradeNames = { "최하", "하", "중", "상", "최상" };
        static readonly Color[] GradeColors = {
            new Color32(0x2D,0x7F,0xF9,0xFF), new Color32(0x4F,0xB3,0xE8,0xFF), new Color32(0x2F,0xA8,0x4F,0xFF), new Color32(0xF0,0x8C,0x00,0xFF), new Color32(0xE0,0x39,0x39,0xFF),
        };
        static readonly Color[] GradeColorsDark = {
            new Color32(0x7F,0xB4,0xFF,0xFF), new Color32(0x8E,0xDB,0xFF,0xFF), new Color32(0x7C,0xF0,0x8E,0xFF), new Color32(0xFF,0xB8,0x4A,0xFF), new Color32(0xFF,0x7A,0x7A,0xFF),
        };
        /// <summary>
        /// Index 0 is zero in every Wow array, so the lowest grade gets no effect at all. WowRay2A
        /// and WowFlash also stay zero at index 1.
        /// </summary>
        static readonly float[] WowVeil = { 0, .20f, .30f, .40f, .50f };
        static readonly int[] WowRayN = { 0, 16, 20, 24, 28 };
        static readonly float[] WowRayA = { 0, .30f, .38f, .45f, .55f };
        static readonly float[] WowRay2A = { 0, 0, .22f, .30f, .38f };
        static readonly float[] WowGlowA = { 0, .30f, .40f, .55f, .70f };
        static readonly int[] WowStars = { 0, 15, 25, 40, 60 };
        static readonly int[] WowDust = { 0, 10, 18, 30, 45 };
        static readonly int[] WowParts = { 0, 30, 50, 70, 100 };
        static readonly int[] WowRings = { 0, 2, 3, 3, 4 };
        static readonly float[] WowFlash = { 0, 0, .35f, .55f, .70f };
        static readonly float[] WowSpin = { 0, 16f, 20, 24, 30 };

        /// <summary>
        /// Delegates to SmoothDamp with fixed parameters 2.3 and 1.15, so every caller gets the
        /// same curve.
        /// </summary>
        static float Smooth01(float tt) { return SmoothDamp(tt, 2.3f, 1.15f); }
        /// <summary>
        /// Clamps k to 0..1 and returns 1 − (1 − k)^5. For example, k = 0.5 gives 1 − 0.03125 =
        /// 0.96875, so most of the movement happens early.
        /// </summary>
        static float OutCubic5(float k) { k = Mathf.Clamp01(k); return 1f - Mathf.Pow(1f - k, 5f); }

        internal static float SlideInX(float tt)
        {
            // Progress over the 0.3 s to 1.7 s window, clamped: it holds at 0 before 0.3 s and at
            // 1 after 1.7 s.
            float k = Mathf.Clamp01((tt - 0.3f) / (1.7f - 0.3f));
            // Progress through a 0.35 s settle phase that starts at 1.7 s.
            float w = Mathf.Clamp01((tt - 1.7f) / 0.35f);
            // Eases from −160 to 190 with exponent 2.2. At tt = 1.0, k = 0.5 and 1 − 0.5^2.2 ≈
            // 0.782, giving about 113.8. After 1.7 s a damped sine adds a bounce: at tt = 1.875, w
            // = 0.5, so 6 · 1 · 0.5 = 3 is added, giving 193. From 2.05 s onward, w = 1 and sin(π)
            // = 0, so the result rests at 190.
            return Mathf.Lerp(-160f, 190f, 1f - Mathf.Pow(1f - k, 2.2f)) + (tt > 1.7f ? Mathf.Sin(w * Mathf.PI) * 6f * (1f - w) : 0f);
        }

        /// <summary>
        /// Builds an absolutely positioned element at (l, t) with size w × h and appends it to p.
        /// Because picking is ignored, pointer events reach the elements underneath.
        /// </summary>
        internal static VisualElement MakeBox(VisualElement p, float l, float t, float w, float h)
        {
            var box = new VisualElement { pickingMode = PickingMode.Ignore };
            box.style.position = Position.Absolute;
            box.style.left = l;
            box.style.top = t;
            box.style.width = w;
            box.style.height = h;
            p.Add(box);
            return box;
        }

        /// <summary>
        /// Produces the same kind of element as MakeBox, with the properties set one by one instead
        /// of through an initializer.
        /// </summary>
        internal static VisualElement PlaceBox(VisualElement parent, float l, float t, float w, float h)
        {
            var box = new VisualElement();
            box.pickingMode = PickingMode.Ignore;
            box.style.position = Position.Absolute;
            box.style.left = l;
            box.style.top = t;
            box.style.width = w;
            box.style.height = h;
            parent.Add(box);
            return box;
        }

        /// <summary>
        /// Rich text is off, so tag-like text in the string shows literally. The label ignores
        /// pointer events, and the class names the style to apply.
        /// </summary>
        internal static Label AddLabel(VisualElement parent, string text, string cls)
        {
            var label = new Label(text) { enableRichText = false };
            label.pickingMode = PickingMode.Ignore;
            label.AddToClassList(cls);
            parent.Add(label);
            return label;
        }

        /// <summary>
        /// Same as the overload above with the arguments reordered, letting call sites pass the
        /// parent last.
        /// </summary>
        internal static Label AddLabel(string text, string cls, VisualElement parent) => AddLabel(parent, text, cls);

        internal static void SetRadius(VisualElement e, float r)
        {
            // The chained assignment gives all four corners the same radius r.
            e.style.borderTopLeftRadius = e.style.borderTopRightRadius = e.style.borderBottomLeftRadius = e.style.borderBottomRightRadius = r;
        }
    }
}
