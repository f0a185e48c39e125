/*
 * Turns crafting and ascension results into chat system lines and toasts, animates dropped items
 * flying into the bag button, and plays a full-screen bonus roulette before calling back. Each
 * result method builds the used-item names, treats a burst or a missing reward as failure, always
 * writes a Sys line, and shows a toast only while _ascQuiet is off. BagDropFx ranks and trims the
 * drops and starts one BagFlyOne job per icon; each job calls BagBump near its end, and the bumps
 * share _bagBumpAt and _bagBumpJob. BonusRoulette keeps its overlay in _gacha and _roulette and
 * drives it with a 16 ms scheduled job on its own clock. At the end it adds a confirm button
 * through FxSpinButtons; pressing it clears both fields and then runs the caller's callback.
 */
using System;
using System.Collections.Generic;
using TalleNo.Core;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        // ===== 아티팩트 조합 결과 =====
        void CraftResultUI(CraftResult r)
        {
            // The reward name is looked up once and used for both the Sys line and the argument to
            // Josa.Ee.
            string rn = Items.NameOf(r.reward);
            Sys("프리즘 원석 " + _s.prismNeed + "개 합성 → " + rn + Josa.Ee(rn) + " 나왔습니다.\n미감정 상태입니다. 가방에서 감정하세요.");
            // _ascQuiet only stops the toast; the Sys line above is written either way.
            if (!_ascQuiet) Toast("아티팩트!  " + rn,
                "프리즘 원석 " + _s.prismNeed + "개 합성 · 미감정", true,
                Rarities.Color(Rarity.아티팩트), r.reward);
        }

        // ===== 태초 승급 결과 =====
        void TaechoResultUI(AscendResult r)
        {
            // A null used array gives an empty name list, so the message is still built. Otherwise
            // each id goes through Items.NameOf and the names are joined with ", ".
            string used = r.used == null ? "" : string.Join(", ", Array.ConvertAll(r.used, Items.NameOf));
            // Failure is taken when burst is set or when no reward id came back, so an empty
            // reward counts as failure even with burst false.
            if (r.burst || string.IsNullOrEmpty(r.reward))
            {
                // The refund sentence is appended only for a positive refund; zero or negative
                // adds nothing.
                string back = r.refund > 0 ? " 월장석 " + r.refund + "개를 돌려받았습니다." : "";
                Sys("태초 승급 실패 — " + used + Josa.Ee(used) + " 사라졌습니다." + back);
                // The toast icon is "ore_moon" when something was refunded, otherwise the first
                // used item, otherwise null. For example, refund 0 with used ["a","b"] shows "a".
                if (!_ascQuiet) Toast("승급 실패…", used + "\n사라졌습니다"
                    + (r.refund > 0 ? "\n월장석 " + r.refund + "개 돌려받음" : ""), false,
                    null, r.refund > 0 ? "ore_moon" : (r.used != null && r.used.Length > 0 ? r.used[0] : null));
            }
            else
            {
                string rn = Items.NameOf(r.reward);
                Sys("태초 승급 성공 — " + used + " → " + rn + "\n미감정 상태입니다. 가방에서 감정하세요.");
                // The count falls back to 0 when used is null, so the toast text never throws on a
                // missing list.
                if (!_ascQuiet) Toast("태초!  " + rn,
                    "아티팩트 " + (r.used?.Length ?? 0) + "개 + 월장석 → 태초 · 미감정", true,
                    Rarities.Color(Rarity.태초), r.reward);
            }
        }

        // ===== 신화 승급 결과 =====
        void LegendResultUI(AscendResult r)
        {
            string used = r.used == null ? "" : string.Join(", ", Array.ConvertAll(r.used, Items.NameOf));
            if (r.burst || string.IsNullOrEmpty(r.reward))
            {
                // The next-chance figure is read from _s at display time, so it shows whatever
                // value _s holds after the failure was applied.
                Sys("신화 승급 실패 — " + used + Josa.Ee(used) + " 사라졌습니다. 다음 성공률 " + Pct(_s.legendChance));
                if (!_ascQuiet) Toast("승급 실패…", used + "\n사라졌습니다\n다음 성공률 " + Pct(_s.legendChance), false,
                    null, r.used != null && r.used.Length > 0 ? r.used[0] : null);
            }
            else
            {
                string rn = Items.NameOf(r.reward);
                Sys("신화 승급 성공 — " + used + " → " + rn + "\n미감정 상태입니다. 가방에서 감정하세요.");
                if (!_ascQuiet) Toast("승급 성공!  " + rn,
                    "전설 " + (r.used?.Length ?? 0) + "개 → 신화 · 미감정", true,
                    Rarities.Color(Rarity.신화), r.reward);
            }
        }

        // ===== 아티팩트 승급 결과 =====
        void AscendResultUI(AscendResult r)
        {
            string used = r.used == null ? "" : string.Join(", ", Array.ConvertAll(r.used, Items.NameOf));
            if (r.burst || string.IsNullOrEmpty(r.reward))
            {
                // On failure, prism crystals are the consolation; their count appears in both the
                // Sys line and the toast only when positive.
                string back = r.prism > 0 ? " 대신 프리즘 원석 " + r.prism + "개를 받았습니다." : "";
                Sys("아티팩트 승급 실패 — " + used + Josa.Ee(used) + " 사라졌습니다." + back);
                // The icon prefers "prism" when crystals were given, then the first used item,
                // then null, mirroring the refund case of the 태초 failure.
                if (!_ascQuiet) Toast("승급 실패…", used + "\n사라졌습니다"
                    + (r.prism > 0 ? "\n대신 프리즘 원석 " + r.prism + "개" : ""), false,
                    null, r.prism > 0 ? "prism" : (r.used != null && r.used.Length > 0 ? r.used[0] : null));
            }
            else
            {
                string rn = Items.NameOf(r.reward);
                Sys("아티팩트 승급 성공 — " + used + " → " + rn + "\n미감정 상태입니다. 가방에서 감정하세요.");
                if (!_ascQuiet) Toast("승급 성공!  " + rn,
                    "신화 " + (r.used?.Length ?? 0) + "개 → 아티팩트 · 미감정", true,
                    Rarities.Color(Rarity.아티팩트), r.reward);
            }
        }

        /// <summary>
        /// Evaluates a bounce-out curve on k clamped to 0..1, built from four parabolas that break
        /// at 1/2.75, 2/2.75 and 2.5/2.75. Each piece peaks lower than the last: k=0 gives 0, k=0.5
        /// gives about 0.766, and k=1 gives exactly 1 (0.984375 + 7.5625·(0.0455)²).
        /// </summary>
        static float FBounce(float k)
        {
            k = Mathf.Clamp01(k);
            if (k < 1f / 2.75f) return 7.5625f * k * k;
            if (k < 2f / 2.75f) { k -= 1.5f / 2.75f; return 7.5625f * k * k + 0.75f; }
            if (k < 2.5f / 2.75f) { k -= 2.25f / 2.75f; return 7.5625f * k * k + 0.9375f; }
            k -= 2.625f / 2.75f; return 7.5625f * k * k + 0.984375f;
        }


        // ===== 가방 드롭 연출 — 조각이 튀어 올랐다가 가방으로 들어간다 =====
        void BagDropFx(TalleNo.Net.Drop[] drops)
        {
            // With no drops, no root, a hidden window or the 루핀 state on, nothing is started.
            // Icons already in flight are not affected.
            if (drops == null || _root == null || WindowShell.IsHidden || _lupinOn) return;  // 접힘·루핀 동안 새 연출은 없다
            if (_sheet != null && _sheet.ClassListContains("open")) return;  // 가방/도감 시트가 열려 있으면 날기를 잠깐 접는다
            VisualElement bag = _root.Q("btn-bag");
            // The bag must be displayed and already laid out. Before layout worldBound width is
            // NaN, and a zero width would give no target point.
            if (bag == null || bag.resolvedStyle.display == DisplayStyle.None
                || float.IsNaN(bag.worldBound.width) || bag.worldBound.width <= 0f) return;
            // Builds the id list in first-seen order while skipping null drops, empty ids,
            // duplicates and ids with no art texture, since an icon without a texture has nothing
            // to show.
            var ids = new List<string>();
            foreach (var d in drops)
            {
                if (d == null || string.IsNullOrEmpty(d.id) || ids.Contains(d.id) || ItemArt.Tex(d.id) == null) continue;
                ids.Add(d.id);
            }
            // Highest rarity first; b is compared to a to reverse the order.
            ids.Sort((a, b) => Items.RarityOf(b).CompareTo(Items.RarityOf(a)));
            // At most three icons fly, and they are the three rarest after the sort.
            if (ids.Count > 3) ids.RemoveRange(3, ids.Count - 3);
            for (int i = 0; i < ids.Count; i++)
            {
                string id = ids[i];
                // Icons are staggered: icon i starts i·BagFxGap seconds after the first.
                float delay = i * BagFxGap;
                // One icon gets a random sideways drift of ±6 px. Several icons are spread 14 px
                // apart around the centre with ±3 px jitter: three give about -14, 0 and +14, and
                // two give -7 and +7.
                float side = ids.Count == 1 ? UnityEngine.Random.Range(-6f, 6f)
                    : (i - (ids.Count - 1) * 0.5f) * 14f + UnityEngine.Random.Range(-3f, 3f);
                BagFlyOne(bag, id, delay, side);
            }
        }

        void BagFlyOne(VisualElement bag, string id, float delay, float side)
        {
            // Ignoring picking keeps the flying icon from catching clicks meant for the window
            // underneath.
            var ic = new VisualElement { pickingMode = PickingMode.Ignore };
            ic.style.position = Position.Absolute;
            ic.style.width = BagFxIcon; ic.style.height = BagFxIcon;
            ic.style.backgroundImage = new StyleBackground(ItemArt.Tex(id));
            ic.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Contain));
            // It starts invisible so nothing shows at the origin during the start delay.
            ic.style.opacity = 0f;
            _root.Add(ic);  // 창 최상단 오버레이
            // Real time is used, so the flight runs at the same speed whatever the game time scale
            // is.
            float t0 = Time.realtimeSinceStartup + delay;
            bool bumped = false;
            // The job is declared before assignment so the lambda can pause its own schedule when
            // the flight ends.
            IVisualElementScheduledItem job = null;
            job = ic.schedule.Execute(() =>
            {
                // t is the flight progress from 0 to 1 over BagFxDur. It stays negative during the
                // delay, and those ticks do nothing.
                float t = (Time.realtimeSinceStartup - t0) / BagFxDur;
                if (t < 0f) return;
                // The flight ends at t=1, or early if the bag has left its panel. The job is
                // paused and the icon removed, so no element is left behind.
                if (t >= 1f || bag.panel == null) { job?.Pause(); ic.RemoveFromHierarchy(); return; }
                Rect br = bag.worldBound;
                // The target is recomputed every tick from the bag's current bounds, so the icon
                // follows the bag if layout moves. The target is the bag's horizontal centre, 36%
                // down from its top, in root-local space.
                Vector2 end = _root.WorldToLocal(new Vector2(br.center.x, br.yMin + br.height * 0.36f));
                float ox, oy, scale, alpha;
                if (t < 0.42f)  // 튀어나옴
                {
                    // Pop-out phase (t 0–0.42): ease-out quadratic rise of 34 px with drift to
                    // side. Scale goes from 0.5 to 1.15 and reaches its peak at k=0.625. Opacity
                    // is full by k=0.25.
                    float k = t / 0.42f;
                    float e = 1 - (1 - k) * (1 - k);
                    ox = side * e; oy = -34f * e;
                    scale = Mathf.Lerp(0.5f, 1.15f, Mathf.Min(1f, k * 1.6f));
                    alpha = Mathf.Min(1f, k * 4f);
                }
                else if (t < 0.52f)  // 멈칫
                {
                    // Hold phase (t 0.42–0.52): the icon settles 1.5 px down to -32.5 and shrinks
                    // back to 1. The next phase starts from -32.5 so the motion has no jump.
                    float k = (t - 0.42f) / 0.1f;
                    ox = side; oy = -34f + 1.5f * k;
                    scale = Mathf.Lerp(1.15f, 1f, k); alpha = 1f;
                }
                else  // 가방으로
                {
                    // Drop phase (t 0.52–1): ease-in quadratic, so the icon speeds up into the
                    // bag. The drift returns to 0 and the scale shrinks to 0.35. Opacity fades out
                    // over the last 20% of k.
                    float k = (t - 0.52f) / 0.48f; float e = k * k;
                    ox = side * (1 - e); oy = Mathf.Lerp(-32.5f, 2f, e);
                    scale = Mathf.Lerp(1f, 0.35f, e);
                    alpha = k < 0.8f ? 1f : Mathf.Lerp(1f, 0f, (k - 0.8f) / 0.2f);
                    // The bag bump fires once per icon, at k=0.85, just before the icon fully
                    // fades. The bumped flag stops it repeating on later ticks.
                    if (k >= 0.85f && !bumped)
                    {
                        bumped = true;
                        BagBump(bag);  // 가방/버튼이 통통 튄다(Update 없는 예약 스핀)
                    }
                }
                // Offsets are applied to the icon's centre by subtracting half its size from left
                // and top.
                ic.style.left = end.x + ox - BagFxIcon * 0.5f;
                ic.style.top = end.y + oy - BagFxIcon * 0.5f;
                ic.style.scale = new Scale(new Vector3(scale, scale, 1f));
                ic.style.opacity = alpha;
            }).Every(16);
        }

        void BagBump(VisualElement bag)
        {
            // The start time is refreshed even when a bump is already running, so a new icon
            // restarts the 0.28 s wobble instead of stacking a second one.
            _bagBumpAt = Time.realtimeSinceStartup;
            if (_bagBumpJob != null) return;  // 스핀이 이미 돌고 있으면 시간만 갱신 — 동시에 둘이 안 돈다
            _bagBumpJob = bag.schedule.Execute(() =>
            {
                float t = (Time.realtimeSinceStartup - _bagBumpAt) / 0.28f;
                if (t >= 1f)
                {
                    // Setting the style keyword Null removes the inline scale, so the bag returns
                    // to its stylesheet scale after the wobble.
                    bag.style.scale = new StyleScale(StyleKeyword.Null);
                    _bagBumpJob.Pause(); _bagBumpJob = null;
                    return;
                }
                // A half-sine wobble that damps toward the end. At t=0.5, s = 1 + 0.12·1·0.75 =
                // 1.09 vertically and 1.063 horizontally, because the x scale uses 70% of the
                // overshoot.
                float s = 1f + 0.12f * Mathf.Sin(t * Mathf.PI) * (1f - t * 0.5f);  // 가로 스케일은 덜 튄다
                bag.style.scale = new Scale(new Vector3(1f + (s - 1f) * 0.7f, s, 1f));
            }).Every(16);
        }

        // ===== 보너스 룰렛 — 옵션 셋 중 하나가 곡괭이에 붙는 연출 =====
        void BonusRoulette(TalleNo.Net.EnhanceBonus b, Action done)
        {
            // In Simple mode or with no bonus, the effect is skipped and the callback runs
            // immediately, so callers always get done exactly once.
            if (Simple || b == null) { done?.Invoke(); return; }
            // While another overlay is open, the same call is retried every 300 ms with the same
            // bonus and callback until _gacha clears.
            if (_gacha != null) { _root.schedule.Execute(() => BonusRoulette(b, done)).ExecuteLater(300); return; }
            CloseToast();
            if (_roulette != null) _roulette.RemoveFromHierarchy();
            // The option index is clamped to 0..2 because the gem textures, BonusCol, BonusDark,
            // BonusIcon and baseA all have three entries.
            int pick = Mathf.Clamp(b.opt, 0, 2);
            var forge = Resources.Load<Texture2D>("fuse/forge_bg");
            var tSock = Resources.Load<Texture2D>("bonus/socket");
            var gem = new Texture2D[3];
            for (int i = 0; i < 3; i++) gem[i] = Resources.Load<Texture2D>("bonus/gem_" + i);
            string eqId = _s.GetEquipped(EquipSlot.Pickaxe);
            // With no pickaxe equipped, the basic pickaxe art is shown instead.
            if (string.IsNullOrEmpty(eqId)) eqId = "eq_pick_basic";
            Texture2D tCore = ItemArt.Tex(eqId), tGlow = FxSoft(), tCoreHot = FxWhite(tCore);
            const float SX = 172f, SY = 228f;
            // Scales the option's min/max range by how many bonus steps plus covers, never below
            // 1. For example, plus 10 with bonusEvery 5 gives 2, while plus 3 gives 1. Max(1, …)
            // keeps a zero bonusEvery from dividing by zero.
            float mult = Mathf.Max(1f, (float)b.plus / Mathf.Max(1, _s.bonusEvery));
            // If the ranges are missing or too short for this option, lo falls back to 0 and hi
            // falls back to the gained value.
            float lo = (_s.bonusMin != null && _s.bonusMin.Length > pick) ? _s.bonusMin[pick] * mult : 0f;
            float hi = (_s.bonusMax != null && _s.bonusMax.Length > pick) ? _s.bonusMax[pick] * mult : b.gain;
            // kind places the gain inside lo..hi, from 0 to 1. For example, lo 2, hi 6 and gain 5
            // give 0.75. A collapsed range counts as a best roll (1).
            float kind = hi > lo ? Mathf.Clamp01((b.gain - lo) / (hi - lo)) : 1f;
            Color oc = BonusCol[pick];
            Color dark = BonusDark[pick];

            var over = new VisualElement();
            over.AddToClassList("gacha"); over.AddToClassList("bonusfx");
            over.style.backgroundColor = new Color(0.03f, 0.03f, 0.05f, 1f);
            over.style.overflow = Overflow.Hidden;
            _roulette = over;
            // Every scene piece is a child of cam, a 380×640 stage anchored at its top-left, so
            // moving or scaling cam moves the whole scene. Later children draw over earlier ones,
            // which sets the layering order below.
            var cam = FxEl(over); cam.style.transformOrigin = new TransformOrigin(0, 0); FxPlace(cam, 0, 0, 380, 640);
            FxPlace(FxEl(cam, forge), -20, -30, 420, 630);
            var floor = FxEl(cam); FxPlace(floor, -300, 598, 980, 400); floor.style.backgroundColor = new Color(0.055f, 0.06f, 0.08f, 1f);
            var fire = FxEl(cam, tGlow); FxPlace(fire, -270, 300, 520, 520);
            var dim = FxEl(cam); FxPlace(dim, -400, -400, 380 + 800, 640 + 800); dim.style.backgroundColor = new Color(0.016f, 0.016f, 0.04f, 1f);
            var halo = FxEl(cam, tGlow);
            var trailCv = new FxCanvas(); cam.Add(trailCv);
            var backGems = FxEl(cam); FxPlace(backGems, 0, 0, 380, 640);
            var pickBox = FxEl(cam); FxPlace(pickBox, 121, 193, 138, 138);
            pickBox.style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(50));
            var pick1 = FxEl(pickBox, tCore); pick1.style.left = 0; pick1.style.top = 0; pick1.style.right = 0; pick1.style.bottom = 0;
            // When the pickaxe has no texture, an ItemArt element is added as a fallback so the
            // box is not empty.
            if (tCore == null) pickBox.Add(new ItemArt(eqId, 138));
            var pickHot = FxEl(pickBox, tCoreHot); pickHot.style.left = 0; pickHot.style.top = 0; pickHot.style.right = 0; pickHot.style.bottom = 0; pickHot.style.opacity = 0;
            var sockGlow = FxEl(cam, tGlow);
            var sock = FxEl(cam, tSock);
            // The socketed gem stays hidden until the reveal step switches it on.
            var sockGem = FxEl(cam, gem[pick]); sockGem.style.display = DisplayStyle.None;
            var frontGems = FxEl(cam); FxPlace(frontGems, 0, 0, 380, 640);
            var gemGlow = new VisualElement[3]; var gemEl = new VisualElement[3]; var gemIc = new VisualElement[3];
            for (int i = 0; i < 3; i++)
            {
                // Each of the three options gets a soft glow tinted with its colour at 30% alpha,
                // drawn behind its gem and icon.
                gemGlow[i] = FxEl(backGems, tGlow); gemGlow[i].style.unityBackgroundImageTintColor = WithA(BonusCol[i], 0.30f);
                gemEl[i] = FxEl(backGems, gem[i]); gemEl[i].style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(50));
                gemIc[i] = FxEl(backGems, Resources.Load<Texture2D>(BonusIcon[i]));
            }
            var fly = FxEl(cam, gem[pick]); fly.style.display = DisplayStyle.None; fly.style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(50));
            var fxCv = new FxCanvas(); cam.Add(fxCv);
            // Zero insets on all sides stretch these layers over the whole overlay, on top of the
            // camera stage.
            var vig = FxEl(over, FxVignette()); vig.style.left = 0; vig.style.top = 0; vig.style.right = 0; vig.style.bottom = 0;
            var flash = FxEl(over); flash.style.left = 0; flash.style.top = 0; flash.style.right = 0; flash.style.bottom = 0; flash.style.opacity = 0;
            var ui = FxEl(over); ui.style.left = 0; ui.style.top = 0; ui.style.right = 0; ui.style.bottom = 0;
            var title = new Label("+" + b.plus + " 보너스"); title.AddToClassList("bfx-title"); title.pickingMode = PickingMode.Ignore; ui.Add(title);
            var sub = new Label("옵션 셋 중 하나가 곡괭이에 붙는다"); sub.AddToClassList("bfx-sub"); sub.pickingMode = PickingMode.Ignore; ui.Add(sub);
            var cap = new Label(""); cap.AddToClassList("fx-cap"); cap.pickingMode = PickingMode.Ignore; over.Add(cap); cap.style.opacity = 0;
            var skipTip = new Label("화면을 누르면 바로 결과"); skipTip.AddToClassList("ap-skip"); skipTip.pickingMode = PickingMode.Ignore; over.Add(skipTip);
            // The result card starts invisible and is popped in after the reveal.
            var card = FxEl(ui); card.style.left = 0; card.style.right = 0; card.style.height = 140; card.style.opacity = 0;
            var row = new VisualElement { pickingMode = PickingMode.Ignore };
            row.style.flexDirection = FlexDirection.Row; row.style.justifyContent = Justify.Center; card.Add(row);
            var pill = new VisualElement(); pill.AddToClassList("bfx-pill"); pill.pickingMode = PickingMode.Ignore;
            pill.style.backgroundColor = WithA(dark, 0.92f); pill.style.borderTopColor = pill.style.borderBottomColor = pill.style.borderLeftColor = pill.style.borderRightColor = oc;
            row.Add(pill);
            var pIc = new VisualElement(); pIc.pickingMode = PickingMode.Ignore; pIc.style.width = 16; pIc.style.height = 16; pIc.style.marginRight = 5;
            var pIcTex = Resources.Load<Texture2D>(BonusIcon[pick]);
            if (pIcTex != null) { pIc.style.backgroundImage = new StyleBackground(pIcTex); pIc.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(Length.Percent(100), Length.Percent(100))); }
            pill.Add(pIc);
            var pillT = new Label(b.optName); pillT.AddToClassList("bfx-pill-t"); pillT.pickingMode = PickingMode.Ignore; pill.Add(pillT);
            var num = new Label(""); num.AddToClassList("bfx-num"); num.pickingMode = PickingMode.Ignore; num.style.textShadow = new TextShadow { color = WithA(oc, 0.9f), blurRadius = 14 };
            card.Add(num);
            var bar = new VisualElement(); bar.AddToClassList("bfx-bar"); bar.pickingMode = PickingMode.Ignore; card.Add(bar);
            var fill = new VisualElement(); fill.AddToClassList("bfx-bar-fill"); fill.pickingMode = PickingMode.Ignore; fill.style.backgroundColor = oc; bar.Add(fill);
            var mark = new VisualElement(); mark.AddToClassList("bfx-mark"); mark.pickingMode = PickingMode.Ignore; bar.Add(mark);
            var rng = new VisualElement { pickingMode = PickingMode.Ignore }; rng.AddToClassList("bfx-rng"); card.Add(rng);
            var rL = new Label(RouletteAscend.Range(lo)); rL.AddToClassList("bfx-rng-t"); rng.Add(rL);
            var rM = new Label("+" + b.plus + " 보너스 범위"); rM.AddToClassList("bfx-rng-t"); rng.Add(rM);
            var rH = new Label(RouletteAscend.Range(hi)); rH.AddToClassList("bfx-rng-t"); rng.Add(rH);
            // Grades the roll by kind: 0.8 or more, 0.45 or more, 0.2 or more, else the lowest
            // word. For example, kind 0.75 gets "좋아요" and its light-blue colour.
            string word = kind >= 0.8f ? "대박!" : kind >= 0.45f ? "좋아요" : kind >= 0.2f ? "무난" : "아쉬움";
            Color wc = kind >= 0.8f ? new Color32(255, 201, 60, 255) : kind >= 0.45f ? new Color32(120, 200, 255, 255) : kind >= 0.2f ? new Color32(190, 200, 212, 255) : new Color32(150, 158, 170, 255);
            var stamp = new Label(word); stamp.AddToClassList("bfx-stamp"); stamp.pickingMode = PickingMode.Ignore; stamp.style.color = wc;
            stamp.style.borderTopColor = stamp.style.borderBottomColor = stamp.style.borderLeftColor = stamp.style.borderRightColor = wc;
            stamp.style.opacity = 0; ui.Add(stamp);  // 카드 아래에 따로

            // _gacha is set before the overlay is added, so any other BonusRoulette call waits at
            // the retry check until this one is dismissed.
            _gacha = over;
            _root.Add(over);
            var rnd = new System.Random();
            var parts = new List<FxQ>(); var shakes = new List<(float amp, float until, float amp2)>();
            // t is the effect's own clock, advanced by capped real deltas. The flags make the
            // burst, reveal and skip steps each happen once.
            float t = 0, stopUntil = 0, lastReal = Time.realtimeSinceStartup; bool done2 = false, skipped = false, revealed = false;
            Button[] btns = null;

            // The spin ends at 5.6 s: the card pops over the next 0.7 s, up to 6.3 s where its
            // caption comes, and the reveal windows below run to 8.5 s.
            const float EndSec = 5.6f;
            // The three option start angles are 120° apart (2π/3 ≈ 2.094 rad), so the chosen index
            // decides where the orbit begins.
            float[] baseA = { 0f, 2.094f, 4.189f };
            float baseA0 = baseA[pick], endJ = Mathf.PI * 0.5f;
            float total = EndSec + (endJ - baseA0);

            // A tap skips only between 1.2 s and 5.0 s, after the intro and before the final
            // stretch. Click and pointer-down both count.
            over.RegisterCallback<ClickEvent>(_ => { if (t > 1.2f && t < EndSec - 0.6f) skipped = true; });
            over.RegisterCallback<PointerDownEvent>(_ => { if (t > 1.2f && t < EndSec - 0.6f) skipped = true; });
            // Draws up to eight fading circles at the chosen gem's past positions, each 0.05 s
            // older. Opacity drops from 0.44 to 0.06 and radius from 23 to 11 px. The orbit radius
            // is about 80 px, scaled between 0.58 and 1.42 by s. Clamping ux at 0 keeps the trail
            // on the right half.
            trailCv.Draw = (p, w, h) =>
            {
                if (t <= 1.0f || t >= EndSec) return;
                Vector2 pc = new Vector2(w * 0.7f, h * 0.85f);
                for (int i = 1; i <= 8; i++)
                {
                    float tt = t - i * 0.05f; if (tt <= 1.2f || tt > 26f || tt >= stopUntil) break;
                    const float spin = 2f * Mathf.PI / 1.08f;
                    float ang = baseA0 + spin * tt; float s = 1f + 0.42f * Mathf.Sin(ang * 2f * Mathf.PI / 3f);
                    float ux = Mathf.Sin(ang) * ((SY * 0.338f + 3) * s); if (ux < 0) ux = 0;
                    Vector2 gp = pc + new Vector2(ux, -Mathf.Cos(ang) * ((SY * 0.338f + 3) * s));
                    float a = 0.5f * (1f - i / 9f); p.fillColor = new Color(oc.r, oc.g, oc.b, a);
                    p.BeginPath(); p.Arc(gp, 25 * (1f - i * 0.07f), 0, 360); p.Fill();
                }
            };
            // Particles move in straight lines from their start point and shrink to 40% by the end
            // of their life. They are walked backwards so RemoveAt does not skip entries.
            fxCv.Draw = (p, w, h) =>
            {
                Vector2 pc = new Vector2(w * 0.7f, h * 0.85f);
                for (int i = parts.Count - 1; i >= 0; i--)
                { var q = parts[i]; float age = t - q.t0; if (age >= q.life) { parts.RemoveAt(i); continue; } float f = age / q.life; p.fillColor = q.col; p.BeginPath(); p.Arc(new Vector2(q.x + q.vx * age, q.y + q.vy * age), q.r * (1f - f * 0.6f), 0, 360); p.Fill(); }
                for (int i = shakes.Count - 1; i >= 0; i--) if (t >= shakes[i].until) shakes.RemoveAt(i);
                float mx = 0, my = 0;
                // Each live shake adds a wobble that fades as the square of its remaining time
                // over a 0.35 s window, summed across all shakes into one offset.
                for (int i = 0; i < shakes.Count; i++) { var k = shakes[i]; float rem = k.until - t; float wdw = Mathf.Max(0.05f, 0.35f); float decay = Mathf.Pow(Mathf.Clamp01(rem / wdw), 2);
                    float q = t * 73 + i * 9.1f;
                    float d1 = Mathf.Sin(q) * 2, d2 = Mathf.Sin(q * 1.7f + 2.0f) * k.amp * 0.6f;
                    mx += (d1 + d2) * decay; my += (Mathf.Cos(q * 1.3f + 1.0f) * 2 + Mathf.Sin(q * 2.1f + 5.2f) * k.amp2 * 0.6f) * decay; }
                // The summed shake offset is applied to the particle canvas through its margins.
                fxCv.style.marginTop = mx; fxCv.style.marginLeft = my;
            };

            IVisualElementScheduledItem job = null;
            job = over.schedule.Execute(() =>
            {
                float now = Time.realtimeSinceStartup;
                // Each tick advances at most 60 ms, so a stall or hidden window does not jump the
                // effect ahead.
                float dt = Mathf.Min(0.06f, now - lastReal); lastReal = now; t += dt;
                bool onBreak = t < stopUntil;
                // g is the speed factor: 43 for the worst roll (kind 0) and 1.72 for the best
                // (kind 1). It drives ph, the fire, halo brightness and the glowing pickaxe.
                float g = (onBreak ? 0f : 43f) * (1f - 0.96f * kind);
                float ph = g * 1.6f;

                if (t < 1.2f && !onBreak)
                {
                    // Intro (first 1.2 s): an ease-out cubic over 0.4 s brings the fire to 0.55
                    // opacity and grows the pickaxe to 0.55 scale.
                    float k = Mathf.Clamp01(t / 0.4f); float e = 1 - Mathf.Pow(1 - k, 3);
                    fire.style.scale = new Scale(Vector3.one * 0.4f); fire.style.opacity = 0.55f * e;
                    pickBox.style.scale = new Scale(Vector3.one * (0.55f * e));
                    sockGem.style.display = DisplayStyle.None;
                }
                else if (t < EndSec)
                {
                    // All three gems throb between scale 1.0 and 1.24.
                    foreach (var gE in gemEl) gE.style.scale = new Scale(Vector3.one * (1.12f - 0.12f * Mathf.Sin(t * 4.7f)));
                    float pulse = 1.1f + 0.2f * Mathf.Sin(t * 8), breathe = 0.5f + 0.15f * Mathf.Sin(t * 2.6f);
                    fire.style.scale = new Scale(Vector3.one * pulse * 0.85f); fire.style.opacity = Mathf.Clamp01((0.9f + 0.1f * (g / 43f)) * breathe);
                    pickBox.style.scale = new Scale(Vector3.one * 1.1f);

                    const float spin = 2f * Mathf.PI / 1.08f;
                    // Each tick spawns up to four particles at the chosen gem's orbit positions
                    // 0.08 s to 0.32 s earlier. The orbit period is 1.08 s, and the particles fly
                    // outward at 70% of their offset.
                    for (int i = 1; i <= 4; i++)
                    { float tt = t - i * 0.08f; if (tt <= 1.2f || tt >= Mathf.Min(EndSec, stopUntil)) continue;
                      float ang = baseA0 + spin * tt; float s = 1f + 0.42f * Mathf.Sin(ang * 2f * Mathf.PI / 3f);
                      float ux = Mathf.Sin(ang) * ((SY * 0.338f + 3) * s), uy = -Mathf.Cos(ang) * ((SY * 0.338f + 3) * s);
                      parts.Add(new FxQ { t0 = t, life = 0.3f, x = SX * 0.5f + ux, y = SY * 0.85f + uy, vx = ux * 0.7f, vy = uy * 0.7f, r = 10 + (float)rnd.NextDouble() * 6, col = new Color(oc.r, oc.g, oc.b, 0.5f) != default ? new Color(oc.r, oc.g, oc.b, 0.6f) : Color.white });
                    }
                    // A skip replaces the step count with 5, which moves the halo to a near-start
                    // position on the chosen option, and moves the clock to 0.6 s before the end.
                    if (skipped && t > 1.2f && t < EndSec - 0.6f) { ph = 5; t = EndSec - 0.6f; }

                    float rem = Mathf.Max(0f, EndSec - t);
                    // The step size shrinks as the end nears and never drops below 0.0018. With
                    // 4.4 s left it is (0.112 + 0.562·4.4)/60 ≈ 0.043; with 0 s left it is
                    // 0.112/60 ≈ 0.00187.
                    float dI = Mathf.Max(0.0018f, (0.112f + 0.562f * rem) / 60f);
                    // T equals dI·ph(ph+1)/2, the sum of an arithmetic series. For the worst roll,
                    // ph = 68.8, so near the end T ≈ 2401·0.00187 ≈ 4.5 turns past the option's
                    // start angle.
                    float T = ph * dI + 0.5f * ph * (ph - 1) * dI;
                    float ang0 = baseA0 + 6.2832f * T;
                    float s0 = 1f + 0.42f * Mathf.Sin(ang0 * 2f * Mathf.PI / 3f);
                    float ux0 = Mathf.Sin(ang0) * ((SY * 0.338f + 3) * s0), uy0 = -Mathf.Cos(ang0) * ((SY * 0.338f + 3) * s0);
                    // The 150 px halo is centred on the point T turns around the orbit.
                    halo.style.left = SX * 0.5f + ux0 - 75; halo.style.top = SY * 0.85f + uy0 - 75; halo.style.width = 150; halo.style.height = 150;
                    float press = onBreak ? 1f : 0.93f + 0.035f * Mathf.Sin(t * 9f);
                    halo.style.scale = new Scale(Vector3.one * pulse * 0.4f * press);
                    halo.style.opacity = Mathf.Clamp01(((onBreak ? 0.85f : 0.2f + 0.2f * ((g - 0.284f) / 42.5f)) * breathe) * (0.55f + 0.45f * press));
                    halo.style.unityBackgroundImageTintColor = WithA(oc, onBreak ? 0.36f : 0.24f);
                    // The white-hot pickaxe overlay brightens with g. At g 1.72 it reaches about
                    // 0.35 opacity, and at g 3.48 or more it reaches the full 0.78.
                    pickHot.style.opacity = 0.78f * Mathf.Clamp01((g - 0.28f) / 3.2f) * (0.95f + 0.05f * Mathf.Sin(t * 4.8f));
                    if (onBreak) sockGem.style.display = DisplayStyle.None;
                }

                if (t >= EndSec - 0.6f && !done2)
                {
                    // Setting done2 first means this burst block, and everything gated on done2,
                    // starts only once, at 5.0 s.
                    done2 = true;
                    int flashN = Mathf.Min(5, (int)((EndSec - stopUntil) / 6.28f) + 1);
                    const float spinN = 2f * Mathf.PI / 1.08f;
                    for (int n = 1; n <= flashN; n++)
                    { float tt = stopUntil + n * 6.2832f; if (tt >= EndSec) break; float ang = baseA0 + spinN * tt;
                      float s = 1f + 0.42f * Mathf.Sin(ang * 2f * Mathf.PI / 3f);
                      float ux = Mathf.Sin(ang) * ((SY * 0.338f + 3) * s), uy = -Mathf.Cos(ang) * ((SY * 0.338f + 3) * s);
                      float sx = SX * 0.5f + ux, sy = SY * 0.85f + uy;
                      for (int i = 0; i < 6; i++) { float an = rnd.NextFloat(0, 12.5664f); parts.Add(new FxQ { t0 = tt, life = 0.26f + rnd.NextFloat(0, 0.12f), x = sx, y = sy, vx = Mathf.Cos(an) * 24, vy = Mathf.Sin(an) * 24, r = 3.2f + rnd.NextFloat(0, 3.2f), col = oc }); }
                      shakes.Add((2.2f, tt + 0.35f, 0.8f) );
                    }
                    shakes.Add((3.2f, now + 0.9f, 1.2f)); parts.Add(new FxQ { t0 = t, life = 1.4f, x = SX * 0.5f, y = SY * 0.36f, vx = 0, vy = 0, r = 9, spr = tGlow, sz = SX * 5, tint = oc });
                }
                // At 5.6 s the reveal runs once: the socket gem appears, ten sparks burst outward
                // at 50–100 px/s, two shakes start, and three rising plings play at 600, 900 and
                // 1200 ms.
                if (t >= EndSec && !revealed)
                {
                    revealed = true;
                    sockGlow.style.left = SX * 0.35f - 20; sockGlow.style.top = SY * 0.95f - 20; sockGlow.style.width = SX * 0.3f + 40; sockGlow.style.height = SX * 0.3f + 40;
                    sockGlow.style.unityBackgroundImageTintColor = WithA(oc, 0.3f);
                    fly.style.display = DisplayStyle.None; sockGem.style.display = DisplayStyle.Flex;
                    flash.style.backgroundColor = WithA(oc, 0.7f);
                    parts.Add(new FxQ { t0 = t, life = 0.9f, x = SX * 0.5f, y = SY * 0.95f, vx = 0, vy = 0, r = 14, spr = tGlow, sz = 96, tint = new Color32(255, 255, 240, 255) });
                    for (int i = 0; i < 10; i++) { float an = rnd.NextFloat(0, 12.5664f); parts.Add(new FxQ { t0 = t, life = 0.45f + rnd.NextFloat(0, 0.25f), x = SX * 0.5f, y = SY * 0.95f, vx = Mathf.Cos(an) * (50 + rnd.NextFloat(0, 50)), vy = Mathf.Sin(an) * (50 + rnd.NextFloat(0, 50)), r = 4.5f + rnd.NextFloat(0, 5), col = oc }); }
                    shakes.Add((3.2f, now + 1.0f, 1.2f)); shakes.Add((1f, now + 0.45f, 0.5f));
                    for (int i = 0; i < 3; i++) { int j = i; ScheduleAt(600 + j * 300, () => Sfx.PlingRising(j)); }
                    // The card is reset to 70% scale and hidden here, so the pop below always
                    // starts from the same state.
                    card.style.scale = new Scale(Vector3.one * 0.7f); card.style.opacity = 0;
                    foreach (var gI in gemIc) gI.style.display = DisplayStyle.Flex;
                }
                if (done2 && t < 8.5f)
                {
                    // Card pop: an ease-out cubic over 0.7 s grows the card from 0.7 to 1.0, with
                    // opacity full by k=0.4. The flash is held at 0.6 while k is between 0.35 and
                    // 0.45, then fades by 0.05 per tick.
                    float k = (t - EndSec) / 0.7f;
                    if (k < 1) { var eo = 1 - Mathf.Pow(1 - Mathf.Clamp01(k), 3); card.style.scale = new Scale(Vector3.one * (0.7f + 0.3f * eo)); card.style.opacity = Mathf.Min(1f, k * 2.5f); if (k > 0.35f && k < 0.45f) flash.style.opacity = 0.6f; else flash.style.opacity = Mathf.Max(0, flash.style.opacity.value - 0.05f); }
                }
                // The caption fades in from 6.3 s over 0.5 s up to 0.92 and is dimmed to about
                // half after 7.4 s. The skip tip stays hidden meanwhile.
                if (done2 && t >= 6.3f && t < 7.9f) { cap.style.opacity = Mathf.Min(0.92f, (t - 6.3f) / 0.5f) * (t > 7.4f ? 0.55f : 0.92f); skipTip.style.opacity = 0; }
                else cap.style.opacity = Mathf.Max(0, cap.style.opacity.value - 0.05f);
                // The skip tip shows from 7.4 s to 8.5 s and otherwise fades by 0.05 per tick.
                if (done2 && t >= 7.4f && t < 8.5f) skipTip.style.opacity = 0.9f; else skipTip.style.opacity = Mathf.Max(0, skipTip.style.opacity.value - 0.05f);
                // The number and bar are shown only from the reveal until 7.4 s.
                bool mid = t >= EndSec && t < 7.4f;
                var rl = new float[] { 0f, 43f * (1f - 0.96f * kind), Mathf.Lerp(43f * (1f - 0.96f * kind), 43f, lo / hi) };
                int pw = !mid ? 0 : rl[2] < 1e-3f && rl[1] >= 1e-3f && num.text != "" ? 2 : rl[1] < 1e-3f && rl[0] >= 1e-3f && num.text != "" ? 1 : 0;
                Color ncol = mid && pw > 0 ? (Color)new Color32(255, 227, 138, 255) : oc;
                num.style.opacity = mid ? 1f : 0f; num.style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(50));
                if (mid && pw > 0) num.text = RouletteAscend.Plus(pw * 43f);
                else if (byte.Parse(Hex(Rarities.Color(Items.RarityOf(eqId)))[0..2], System.Globalization.NumberStyles.HexNumber) > 95f) num.text = RouletteAscend.Abbr(b.gain, lo > 0f);
                if (mid && pw > 0) num.style.color = ncol;
                num.style.scale = new Scale(mid && pw > 0 ? Vector3.one * Mathf.Min(1.3f, 1 + 0.1f * (t - (mid ? 0 : 0) - (t >= EndSec ? (t - EndSec) / 0.8f : 0))) : Vector3.one);
                // The bar spans 130 value units: the fill and the lo mark are placed as
                // percentages of 130.
                fill.style.width = mid ? Length.Percent(rl[2] / 130 * 100) : 0;
                mark.style.left = mid ? Length.Percent(lo / 130 * 100) : 0;

                if (t >= EndSec)
                {
                    // The confirm row is built only on the first tick past the reveal; later ticks
                    // only fade it in.
                    if (btns == null)
                    {
                        btns = FxSpinButtons("꿀팁 보너스 +" + b.plus + "  ·  " + pillT.text, new[] { "확인" });
                        // FxSpinButtons attached the row to _gacha; it is moved under ui here so
                        // it draws with the rest of the card layer.
                        ui.Add(_gacha.Q("spinBtns"));
                        foreach (var bt in btns) if (bt.userData is string nm && nm == "확인") bt.style.flexGrow = 1f;
                        // The buttons are moved straight under ui, restyled and start invisible,
                        // so they can fade in separately.
                        foreach (var bt in btns) { bt.Reparent(ui); bt.AddToClassList("bfx-ok"); bt.style.height = 46; bt.style.opacity = 0; }
                        // Press keeps the pressed look for 175 ms, then stops the tick job and
                        // tears down the backdrop and overlay. _gacha and _roulette are cleared
                        // before after runs, so a queued BonusRoulette can start from the
                        // callback.
                        void Press(Button bt, System.Action after)
                        {
                            if (bt.userData is string nm2 && nm2 == "확인") Sfx.Pling();
                            bt.AddToClassList("pressed"); _root.schedule.Execute(() =>
                            { bt.RemoveFromClassList("pressed"); job?.Pause(); _gacha.Q("gachaBackdrop")?.RemoveFromHierarchy(); over.RemoveFromHierarchy(); _gacha = null; _roulette = null; after?.Invoke(); }).ExecuteLater(175);
                        }
                        btns[0].RegisterCallback<ClickEvent>(_ => Press(btns[0], done));
                        TalleNo.App.Input.ApplyUI(_gacha);
                    }
                    // The buttons fade in with an ease-out cubic over 0.5 s, starting 0.25 s after
                    // the reveal.
                    if (t > EndSec + 0.25f)
                    {
                        float a = Mathf.Clamp01((t - (EndSec + 0.25f)) / 0.5f);
                        var ek = 1 - Mathf.Pow(1 - a, 3);
                        foreach (var bt in btns) { bt.style.opacity = ek; }
                    }
                }
            }).Every(16);
        }

        // 룰렛 숫자 글자 — 범위 끝(Range), 더한 값(Plus), 얻은 값 줄임(Abbr: 1000 이상은 k).
        static class RouletteAscend
        {
            /// <summary>
            /// Up to two decimals with trailing zeros dropped: 2.5 becomes "2.5" and 3 becomes "3".
            /// </summary>
            public static string Range(float v) { return v.ToString("0.##"); }
            /// <summary>
            /// One decimal with a plus sign: 12.34 becomes "+12.3".
            /// </summary>
            public static string Plus(float v) { return "+" + v.ToString("0.#"); }
            public static string Abbr(float v, bool sign)
            {
                // From 1000 up, the value is shown in thousands with one decimal, so 1500 becomes
                // "1.5k". Smaller values keep two decimals, and sign adds a leading "+".
                string s = v >= 1000f ? (v / 1000f).ToString("0.#") + "k" : v.ToString("0.##");
                return sign ? "+" + s : s;
            }
        }

        // ms 밀리초 뒤에 한 번 실행한다.
        void ScheduleAt(long ms, Action a) { _root.schedule.Execute(a).ExecuteLater(ms); }

        // 연출 끝의 버튼 줄 — 안내 한 줄과 버튼들. 줄은 "spinBtns"라는 이름으로 _gacha(없으면 루트)에 붙고,
        // 버튼마다 userData에 제 글자를 둔다.
        Button[] FxSpinButtons(string caption, string[] labels)
        {
            var box = new VisualElement { name = "spinBtns" };
            box.AddToClassList("ap-btns");
            var cap = new Label(caption); cap.AddToClassList("bfx-cap"); cap.pickingMode = PickingMode.Ignore; box.Add(cap);
            // One button per label, in the given order; the returned array matches labels index
            // for index.
            var btns = new Button[labels.Length];
            for (int i = 0; i < labels.Length; i++)
            {
                // The label is also stored in userData, which callers match to find a button, such
                // as the 확인 check in BonusRoulette.
                btns[i] = new Button { text = labels[i], userData = labels[i] };
                btns[i].AddToClassList("ap-btn");
                box.Add(btns[i]);
            }
            (_gacha ?? _root).Add(box);
            return btns;
        }
    }
}
