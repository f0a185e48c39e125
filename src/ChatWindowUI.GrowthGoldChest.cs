/*
 * Builds the gold chest reveal overlay and the growth UI: the floor chip on the header avatar, the
 * XP notice label, floating gold gains, badge pops and level-up or floor-up handling. GoldChestFx
 * creates every overlay element and hands them, with the chest settings, to a GoldChestFxRun. That
 * object's Tick runs every 16 ms, its DrawCoins paints the canvas, and its OnDouble and OnTake
 * serve the two buttons. GrowthInit creates _hdrFloor, _noticeXp and _noticeGain; until it has
 * run, the other methods find these null and skip them. GrowthOnProg reads _s and _xpShownK, which
 * GrowthRefresh keeps current, to start level-up effects from the fraction last shown.
 */
using TalleNo.Core;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        void GoldChestFx(System.Action send)
        {
            // _gacha acts as a one-overlay guard: while an overlay is up, a second call returns at
            // once without invoking send. An open toast and popup are closed first so they do not
            // sit under the new overlay.
            if (_gacha != null) return; CloseToast(); ClosePop();
            // Resets these three fields for the new run, and this happens on the Simple path too.
            _gcOpen = _gcDouble = _gcTake = null;
            // 간단한 모드: 연출 없이 바로 연다(결과는 goldChest 처리에서 바로 받기).
            if (Simple) { send?.Invoke(); return; }
            // The multiplier row uses the server's chest info only when the array exists and is
            // non-empty; otherwise it uses GcMulsFallback. doubleMax falls back to 2 when it is
            // missing or not positive.
            var muls = (_s.chestInfo != null && _s.chestInfo.goldChest != null
                        && _s.chestInfo.goldChest.muls != null
                        && _s.chestInfo.goldChest.muls.Length > 0)
                ? _s.chestInfo.goldChest.muls : GcMulsFallback;
            int doubleMax = (_s.chestInfo != null && _s.chestInfo.goldChest != null
                             && _s.chestInfo.goldChest.doubleMax > 0)
                ? _s.chestInfo.goldChest.doubleMax : 2;
            var over = new VisualElement(); over.AddToClassList("gacha"); over.AddToClassList("goldfx");
            // Stops clicks from bubbling past the overlay, so handlers on the sheet behind it do
            // not fire.
            over.RegisterCallback<ClickEvent>(e => e.StopPropagation());
            var cv = new FxCanvas(); over.Add(cv);
            var frames = new Texture2D[6]; bool hasFrames = true;
            // Loads goldchest/f1 to f6. If even one frame is missing, hasFrames becomes false and
            // the whole run switches to the ItemArt fallback.
            for (int i = 0; i < 6; i++) { frames[i] = Resources.Load<Texture2D>("goldchest/f" + (i + 1)); if (frames[i] == null) hasFrames = false; }
            int curFrame = -1; VisualElement chest;
            if (hasFrames) { chest = new VisualElement(); chest.style.width = 112; chest.style.height = 112; chest.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Contain)); }
            else chest = new ItemArt("chest_gold", 72f);
            chest.style.position = Position.Absolute; chest.pickingMode = PickingMode.Ignore; over.Add(chest);
            // bed(f) takes a frame index from 0 to 5. With frames, it shows frames[f]. Without
            // them, only two looks exist: f == 5 shows chest_gold and every other index shows
            // chest_closed, so bed(0) gives the closed chest.
            void bed(int f) { if (hasFrames) { var tx = frames[f]; if (tx != null) chest.style.backgroundImage = new StyleBackground(tx); } else ((ItemArt)chest).ItemId = f == 5 ? "chest_gold" : "chest_closed"; }
            bed(0);
            var amt = new Label(""); amt.AddToClassList("gc-amt"); amt.style.position = Position.Absolute; amt.style.left = 0; amt.style.right = 0; over.Add(amt);
            var row = new VisualElement(); row.AddToClassList("gc-row"); row.style.position = Position.Absolute; row.style.left = 0; row.style.right = 0; over.Add(row);
            var cells = new Label[muls.Length];
            for (int i = 0; i < muls.Length; i++)
            {
                // The "0.#" format drops a zero fraction, so 2.0 prints as "×2" and 1.5 as "×1.5".
                // Only the last cell gets the jackpot class gc-jack.
                var sl = new Label("×" + muls[i].ToString("0.#")); sl.AddToClassList("gc-cell");
                if (i == muls.Length - 1) sl.AddToClassList("gc-jack");
                row.Add(sl); cells[i] = sl;
            }
            var cap = new Label(""); cap.AddToClassList("gacha-cap"); cap.style.position = Position.Absolute; cap.style.left = 0; cap.style.right = 0; cap.style.unityTextAlign = TextAnchor.MiddleCenter; over.Add(cap);
            var cap2 = new Label(""); cap2.AddToClassList("gacha-cap"); cap2.style.fontSize = 11; cap2.style.color = new Color(0.79f, 0.82f, 0.85f); cap2.style.position = Position.Absolute; cap2.style.left = 0; cap2.style.right = 0; cap2.style.unityTextAlign = TextAnchor.MiddleCenter; over.Add(cap2);
            // The button row starts hidden; the run object decides when to show it.
            var btns = new VisualElement(); btns.AddToClassList("gc-btns"); btns.style.position = Position.Absolute; btns.style.left = 0; btns.style.right = 0; btns.style.display = DisplayStyle.None; over.Add(btns);
            var bDouble = new Button { text = "더블!  (50:50 · 지면 절반)" }; bDouble.AddToClassList("gc-double"); btns.Add(bDouble);
            var bTake = new Button { text = "받기" }; bTake.AddToClassList("gc-take"); btns.Add(bTake);
            // Setting _gacha here blocks new chest overlays and the Simple-mode level and floor
            // toasts for as long as it stays set.
            _gacha = over; _sheet.Add(over);
            var gold = new Color(1f, 0.85f, 0.29f); var gold2 = new Color(0.79f, 0.63f, 0.08f);
            var coins = new System.Collections.Generic.List<(float hx, float hy, float ang, float speed, float life, float maxL)>();
            var rnd = new System.Random();
            string phase = "shake";
            // 단계 시계는 실제 시각(GoldChestFxRun.Next/Sp) — 흔들기는 t0부터 잰다.
            float t0 = Time.realtimeSinceStartup, now = 0f, phaseT0 = t0;
            bool sent = false, done = false;
            float W = 0, H = 0, cx = 0, cy = 0;
            long shown = 0; int target = 0;
            int lit = -1, doubles = 0; long amount = 0;
            bool flipWin = false;
            var seq = new System.Collections.Generic.List<int>();
            // Every local declared above is copied into the run object as its starting state. Only
            // cv, over, the two buttons and fx are used after this point, so the run object holds
            // the live state.
            var fx = new GoldChestFxRun
            {
                owner = this, send = send, muls = muls, doubleMax = doubleMax, over = over, cv = cv, frames = frames, hasFrames = hasFrames,
                curFrame = curFrame, chest = chest, amt = amt, row = row, cells = cells, cap = cap, cap2 = cap2, btns = btns, bDouble = bDouble,
                gold = gold, gold2 = gold2, coins = coins, rnd = rnd, phase = phase, t0 = t0, now = now, sent = sent, done = done,
                W = W, H = H, cx = cx, cy = cy, shown = shown, target = target, lit = lit, doubles = doubles, amount = amount, flipWin = flipWin, seq = seq,
                phaseT0 = phaseT0,
            };
            cv.Draw = fx.DrawCoins;
            bDouble.clicked += fx.OnDouble;
            bTake.clicked += fx.OnTake;
            // The scheduled item is kept on fx.job, and it ticks on over's scheduler every 16 ms.
            fx.job = over.schedule.Execute(fx.Tick).Every(16);
        }
        /// <summary>
        /// Clamps before casting, so an out-of-range rarity such as 9 becomes 7 and -1 becomes 0.
        /// </summary>
        static TalleNo.Core.Rarity PetRar(int r) => (TalleNo.Core.Rarity)UnityEngine.Mathf.Clamp(r, 0, 7);
        static Texture2D PetTex(string sp) => !string.IsNullOrEmpty(sp) ? Resources.Load<Texture2D>("pets/" + sp) : null;
        /// <summary>
        /// Tries pets/&lt;sp&gt;_big first, then falls back to pets/&lt;sp&gt;. A null or empty sp
        /// yields null.
        /// </summary>
        static Texture2D PetTexBig(string sp) { var t = !string.IsNullOrEmpty(sp) ? Resources.Load<Texture2D>("pets/" + sp + "_big") : null; return t != null ? t : PetTex(sp); }
        VisualElement PetPic(string sp, int r, float size, bool ring = true)
        {
            var box = new VisualElement(); box.AddToClassList("pet-pic"); box.style.width = size; box.style.height = size; box.pickingMode = PickingMode.Ignore;
            // Without a ring, the box gets zero border widths and a transparent background, so
            // only the pet image shows.
            if (ring) RarityBox(box, PetRar(r)); else { box.style.borderTopWidth = box.style.borderRightWidth = box.style.borderBottomWidth = box.style.borderLeftWidth = 0f; box.style.backgroundColor = new StyleColor(new Color(0, 0, 0, 0)); }
            var img = new VisualElement(); img.pickingMode = PickingMode.Ignore;
            // The image takes 82% of the box, leaving the rarity ring visible around it; a 20 px
            // box holds a 16.4 px image.
            img.style.width = size * 0.82f; img.style.height = size * 0.82f;
            var tx = PetTex(sp);
            if (tx != null) { img.style.backgroundImage = new StyleBackground(tx); img.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Contain)); }
            box.style.alignItems = Align.Center; box.style.justifyContent = Justify.Center;
            box.Add(img); return box;
        }
        VisualElement PetMini(string sp, int r, float size = 20f)
        {
            var box = PetPic(sp, r, size); box.AddToClassList("pet-mini");
            // A radius of half the size turns the box into a circle, for example 10 px for the
            // default 20 px.
            box.style.borderTopLeftRadius = box.style.borderTopRightRadius = box.style.borderBottomRightRadius = box.style.borderBottomLeftRadius = size / 2f;
            // PetPic set the box to ignore picking, so picking is turned back on here; otherwise
            // the tooltip could never receive hover.
            _tip.Attach(box, PetName(sp) + " (" + PetRarNames[UnityEngine.Mathf.Clamp(r, 0, 7)] + ")"); box.pickingMode = PickingMode.Position;
            return box;
        }
        /// <summary>
        /// Linear search over the species list; an unknown id or missing data returns the generic
        /// "펫".
        /// </summary>
        string PetName(string sp) { if (_s.pet != null && _s.pet.species != null) foreach (var p in _s.pet.species) if (p.id == sp) return p.name; return "펫"; }
        /// <summary>
        /// Returns the owned pet whose u matches the active id _s.pet.on, or null when no pet is
        /// active or none matches.
        /// </summary>
        TalleNo.Core.PetRow MyPet() { if (_s.pet == null || string.IsNullOrEmpty(_s.pet.on) || _s.pet.list == null) return null; foreach (var p in _s.pet.list) if (p.u == _s.pet.on) return p; return null; }
        static Label LvChip(int lv, bool light = false) { var c = new Label("Lv." + lv); c.AddToClassList("lv-chip"); if (light) c.AddToClassList("lv-chip-light"); c.pickingMode = PickingMode.Ignore; return c; }
        void GrowthInit()
        {
            _hdrAvatar = _root.Q<VisualElement>("hdr-avatar");
            if (_hdrAvatar != null)
            {
                _hdrFloor = new Label(""); _hdrFloor.AddToClassList("hdr-floor"); _hdrFloor.pickingMode = PickingMode.Ignore; _hdrFloor.style.display = DisplayStyle.None;
                _hdrAvatar.Add(_hdrFloor);
                _hdrAvatar.RegisterCallback<ClickEvent>(e =>
                {
                    // Stops propagation so the click does not reach the header's own handlers. The
                    // sheet opens only after state has loaded and the user is logged in.
                    e.StopPropagation(); if (_s.loaded && _loggedIn) OpenFloorSheet();
                });
                _tip.Attach(_hdrAvatar, "광산 층 — 누르면 자세히");
            }
            var nb = _root.Q<VisualElement>("notice");
            if (nb != null)
            {
                _noticeXp = new Label(""); _noticeXp.name = "notice-xp"; _noticeXp.AddToClassList("notice-xp"); _noticeXp.style.display = DisplayStyle.None;
                _noticeXp.RegisterCallback<ClickEvent>(e =>
                {
                    e.StopPropagation(); if (_s.loaded && _loggedIn) OpenLevelSheet();
                });
                _tip.Attach(_noticeXp, "광부 레벨 — 누르면 자세히");
                // Puts the XP label after the notice bar's first child, or at index 0 when the bar
                // is empty.
                nb.Insert(Mathf.Min(1, nb.childCount), _noticeXp);
                _noticeGain = new Label(""); _noticeGain.AddToClassList("notice-gain"); _noticeGain.pickingMode = PickingMode.Ignore; _noticeGain.style.display = DisplayStyle.None;
                // The gain label hangs off _root rather than the notice bar, so GoldGain can
                // position it in root coordinates over any target.
                _root.Add(_noticeGain);
            }
        }
        void GrowthRefresh()
        {
            var lv = _s.level;
            if (lv != null && lv.lv > 0)
            {
                if (_hdrLv != null) { _hdrLv.text = "Lv." + lv.lv; _hdrLv.style.display = DisplayStyle.Flex; }
                // k is the XP fraction clamped to 0..1. With xp 300 and need 1200, k is 0.25; when
                // need is 0, k stays 0 and nothing divides by zero.
                float k = lv.need > 0 ? Mathf.Clamp01((float)lv.xp / lv.need) : 0f;
                float now = Time.realtimeSinceStartup;
                // While now is before the hold time, the bar keeps its current width and is not
                // overwritten by this refresh.
                if (_noticeBarFill != null && now >= _lvHoldBarUntil) { _noticeBarFill.style.width = Length.Percent(k * 100f); _noticeBarFill.AddToClassList("notice-bar-xp"); }
                if (_noticeXp != null && now >= _lvHoldLabelUntil) _xpShownK = k;
                // For Lv.5 with 300 of 1200 XP, the label reads 25% with 900 XP to go. The
                // remaining amount is floored at 0.
                if (_noticeXp != null && now >= _lvHoldLabelUntil) { _noticeXp.text = "<b>Lv." + lv.lv + "</b> · " + (k * 100f).ToString("0") + "% · 다음 레벨까지 " + Mathf.Max(0f, lv.need - lv.xp).ToString("N0") + " 경험치"; _noticeXp.style.display = DisplayStyle.Flex; }
            }
            var fv = _s.floor;
            if (fv != null && fv.n > 0 && _hdrFloor != null) { _hdrFloor.text = fv.n + "층"; _hdrFloor.style.display = DisplayStyle.Flex; }
            if (fv != null && fv.n > 0) _miner?.SetFloor(fv.n);
            // Banner art reloads only when the floor changes. _bannerFloor is updated only once
            // art is actually applied, so a missing texture is retried on the next refresh.
            if (fv != null && fv.n > 0 && fv.n != _bannerFloor)
            {
                var bn = _root.Q<VisualElement>("banner");
                var art = FloorArt.Tex(fv.n);
                if (bn != null && art != null) { bn.style.backgroundImage = new StyleBackground(art); bn.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Cover)); _bannerFloor = fv.n; }
            }
            if (_roomName != null)
            {
                // The room subtitle falls back to "광산" and gets a test-server suffix. The text is
                // assigned only when it differs.
                var sub = fv != null && fv.n > 0 && !string.IsNullOrEmpty(fv.name) ? fv.name : "광산";
                if (ChatClient.IsTestServer) sub += " (테스트)";
                if (_roomName.text != sub) _roomName.text = sub;
            }
        }
        void GoldGain(long gold, int crits)
        {
            // _noticeGold must be attached to a panel, because its worldBound anchors the label
            // below.
            if (gold <= 0 || _noticeGain == null || _noticeGold == null || _noticeGold.panel == null) return;
            _noticeGain.text = "+" + gold.ToString("N0");
            _noticeGain.style.color = crits > 0 ? new Color(0.93f, 0.66f, 0.05f) : new Color(0.13f, 0.64f, 0.36f);
            var panel = _root.worldBound; var msg = _noticeGold.worldBound;
            // Aligns the right edges of the gain label and _noticeGold, and places the label 13 px
            // above it in root space. With a root xMax of 800 and a target xMax of 700, right
            // becomes 100.
            _noticeGain.style.right = Mathf.Max(0f, panel.xMax - msg.xMax); _noticeGain.style.top = msg.y - panel.y - 13f;
            _noticeGain.style.display = DisplayStyle.Flex;
            // Pausing the previous job lets a new gain restart the animation instead of two jobs
            // fighting over the same label.
            _gainJob?.Pause();
            float t0 = Time.realtimeSinceStartup;
            IVisualElementScheduledItem job = null;
            job = _noticeGain.schedule.Execute(() =>
            {
                float t = (Time.realtimeSinceStartup - t0) / 1.3f;
                // At the end, or if the label leaves the panel, both elements are restored to
                // their rest state before the job stops itself.
                if (t >= 1f || _noticeGain.panel == null) { _noticeGain.style.display = DisplayStyle.None; _noticeGain.style.translate = new Translate(0f, 0f); _noticeGold.style.scale = new Scale(Vector2.one); job.Pause(); return; }
                // Quadratic ease-out lift: at t = 0.5, e = 0.75, so the label sits 13.5 px up.
                float e = 1f - Mathf.Pow(1f - t, 2f); _noticeGain.style.translate = new Translate(0f, -18f * e);
                // Fades in over the first 0.12 of the 1.3 s, then fades out quadratically.
                _noticeGain.style.opacity = t < 0.12f ? t / 0.12f : 1f - Mathf.Pow((t - 0.12f) / (1f - 0.12f), 2f);
                // The gold label swells to 1.16 at t = 0.15 (about 0.2 s) and returns to 1 by t =
                // 0.3.
                float pop = (t < 0.3f) ? (1f + 0.16f * Mathf.Sin(t / 0.3f * Mathf.PI)) : 1f; _noticeGold.style.scale = new Scale(new Vector2(pop, pop));
            }).Every(16);
            _gainJob = job;
        }
        void BadgePop(VisualElement badge, Color col)
        {
            if (badge == null || badge.panel == null) return;
            float t0 = Time.realtimeSinceStartup;
            IVisualElementScheduledItem job = null;
            job = badge.schedule.Execute(() =>
            {
                float u = (Time.realtimeSinceStartup - t0) / 0.6f;
                if (u >= 1f || badge.panel == null) { badge.style.scale = new Scale(Vector2.one); job.Pause(); return; }
                // The scale peaks early and decays to 1 at the end; at u = 0.5 it is 1.25.
                var s = 1f + 0.5f * Mathf.Sin(u * Mathf.PI) * (1f - u); badge.style.scale = new Scale(new Vector2(s, s));
            }).Every(16);
            // badge.layout is in the parent's coordinates, which is why the sparks are spawned on
            // the parent at the badge's centre.
            var parent = badge.parent; if (parent == null) return; var r = badge.layout;
            var rnd = new System.Random();
            for (int i = 0; i < 10; i++)
            {
                // Ten sparks fly at 40 to 90 px/s in random directions, with a 20 px/s upward
                // bias, alternating white and the given colour.
                float ang = (float)(rnd.NextDouble() * Mathf.PI * 2), sp = 40f + (float)rnd.NextDouble() * 50f;
                FxSpark(parent, r.center.x, r.center.y, UnityEngine.Mathf.Cos(ang) * sp, UnityEngine.Mathf.Sin(ang) * sp - 20f, 0.6f, (i % 2 == 0) ? Color.white : col, 3f, true);
            }
        }
        void GrowthOnProg(TalleNo.Net.ProgPacket p)
        {
            if (p.lvUp != null && p.lvUp.to > 0)
            {
                var lv = _s.level;
                var status = lv != null ? "채굴 골드 +" + lv.goldPct.ToString("0.#") + "% · 파밍률 +" + lv.farm.ToString("0.##") + "%p" : "";
                var got = new System.Collections.Generic.List<string>(); string rewardArt = null;
                // got lists every valid reward, while rewardArt ends up holding the last one's id
                // for the toast icon.
                if (p.lvUp.rewards != null) foreach (var rw in p.lvUp.rewards) if (rw != null && !string.IsNullOrEmpty(rw.id)) { got.Add("Lv." + rw.lv + " 보상 " + TalleNo.Core.Items.NameOf(rw.id) + " ×" + rw.n); rewardArt = rw.id; }
                var giftMsg = got.Count > 0 ? "\n" + string.Join("\n", got) : "";
                Sys("광부 레벨 " + p.lvUp.to + " 달성! " + status + giftMsg);
                if (Simple)
                {
                    // The last Toast argument is 1 on every tenth level (10, 20, …) and 0
                    // otherwise.
                    if (_gacha == null)
                        Toast("Lv." + p.lvUp.to + " 달성!", status + (got.Count > 0 ? "\n" + string.Join(" · ", got) : ""), true, LvBlue, rewardArt, (p.lvUp.to % 10 == 0) ? 1 : 0);
                }
                else
                {
                    // from falls back to to - 1 when the packet omits it. The start fraction falls
                    // back to 0.5 when no XP has been shown yet.
                    int from = p.lvUp.from > 0 ? p.lvUp.from : p.lvUp.to - 1; int to = p.lvUp.to;
                    float oldK = _xpShownK >= 0 ? _xpShownK : 0.5f;
                    string rid = null; int rn = 0, rlv = 0;
                    // Only the first valid reward is passed to LevelUpFx.
                    if (p.lvUp.rewards != null) foreach (var rw in p.lvUp.rewards) if (rw != null && !string.IsNullOrEmpty(rw.id)) { rid = rw.id; rn = rw.n; rlv = rw.lv; break; }
                    GrowEnqueue(() =>
                    {
                        // GrowSheetOpen is checked when the queued action runs, not when the
                        // packet arrives.
                        if (GrowSheetOpen)
                            Toast("Lv." + to + " 달성!", status + (got.Count > 0 ? "\n" + string.Join(" · ", got) : ""), true, LvBlue, rewardArt, (to % 10 == 0) ? 1 : 0);
                        LevelUpFx(from, to, oldK, rid, rn, rlv);
                    });
                }
                // The OS notification fires in both modes whenever the window is hidden.
                if (TalleNo.App.WindowShell.IsHidden) Notifier.Show("광부 레벨 " + p.lvUp.to + " 달성!", "레벨업", status, ToColor32(LvBlue), null);
            }
            if (p.floorUp != null && p.floorUp.n > 0)
            {
                Sys("광산 " + p.floorUp.n + "층 (" + p.floorUp.name + ")에 도달했습니다. " + p.floorUp.desc);
                if (Simple)
                {
                    if (_gacha == null)
                        Toast(p.floorUp.n + "층 " + p.floorUp.name + " 도달!", p.floorUp.desc, true, FloorTeal, null, p.floorUp.notice ? 2 : 1);
                    BadgePop(_hdrFloor, FloorTeal);
                }
                else
                {
                    // Copied into a local so the queued action uses this packet's floor data.
                    var fu = p.floorUp;
                    GrowEnqueue(() => FloorUpFx(fu));
                }
                if (TalleNo.App.WindowShell.IsHidden) Notifier.Show("광산 " + p.floorUp.n + "층 도달", "새 층", p.floorUp.name, ToColor32(FloorTeal), null);
            }
        }

    }
}
