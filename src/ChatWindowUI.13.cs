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
            // Only one chest overlay at a time. A second call while one is open does nothing.
            if (_gacha != null) return; CloseToast(); ClosePop();
            // Clear results from any earlier chest, so a stale _gcOpen cannot end this shake.
            _gcOpen = _gcDouble = _gcTake = null;
            // An absent or empty multiplier list falls back to GcMulsFallback. The last entry is
            // always styled and captioned as the jackpot.
            var muls = (_s.chestInfo != null && _s.chestInfo.goldChest != null
                        && _s.chestInfo.goldChest.muls != null
                        && _s.chestInfo.goldChest.muls.Length > 0)
                ? _s.chestInfo.goldChest.muls : GcMulsFallback;
            // A missing or non-positive cap falls back to 2, so doubleMax is always at least 1
            // here.
            int doubleMax = (_s.chestInfo != null && _s.chestInfo.goldChest != null
                             && _s.chestInfo.goldChest.doubleMax > 0)
                ? _s.chestInfo.goldChest.doubleMax : 2;
            var over = new VisualElement(); over.AddToClassList("gacha"); over.AddToClassList("goldfx");
            over.RegisterCallback<ClickEvent>(e => e.StopPropagation());
            var cv = new FxCanvas(); over.Add(cv);
            var frames = new Texture2D[6]; bool hasFrames = true;
            // Frame art is used only if all six textures load. Otherwise the chest is ItemArt, and
            // bed switches it between the closed and open art.
            for (int i = 0; i < 6; i++) { frames[i] = Resources.Load<Texture2D>("goldchest/f" + (i + 1)); if (frames[i] == null) hasFrames = false; }
            int curFrame = -1; VisualElement chest;
            if (hasFrames) { chest = new VisualElement(); chest.style.width = 112; chest.style.height = 112; chest.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Contain)); }
            else chest = new ItemArt("chest_gold", 72f);
            chest.style.position = Position.Absolute; chest.pickingMode = PickingMode.Ignore; over.Add(chest);
            void bed(int f) { if (hasFrames) { var tx = frames[f]; if (tx != null) chest.style.backgroundImage = new StyleBackground(tx); } else ((ItemArt)chest).Art = f == 5 ? "chest_gold" : "chest_closed"; }
            bed(0);
            var amt = new Label(""); amt.AddToClassList("gc-amt"); amt.style.position = Position.Absolute; amt.style.left = 0; amt.style.right = 0; over.Add(amt);
            var row = new VisualElement(); row.AddToClassList("gc-row"); row.style.position = Position.Absolute; row.style.left = 0; row.style.right = 0; over.Add(row);
            var cells = new Label[muls.Length];
            for (int i = 0; i < muls.Length; i++)
            {
                var sl = new Label("×" + muls[i].ToString("0.#")); sl.AddToClassList("gc-cell");
                if (i == muls.Length - 1) sl.AddToClassList("gc-jack");
                row.Add(sl); cells[i] = sl;
            }
            var cap = new Label(""); cap.AddToClassList("gacha-cap"); cap.style.position = Position.Absolute; cap.style.left = 0; cap.style.right = 0; cap.style.unityTextAlign = TextAnchor.MiddleCenter; over.Add(cap);
            var cap2 = new Label(""); cap2.AddToClassList("gacha-cap"); cap2.style.fontSize = 11; cap2.style.color = new Color(0.79f, 0.82f, 0.85f); cap2.style.position = Position.Absolute; cap2.style.left = 0; cap2.style.right = 0; cap2.style.unityTextAlign = TextAnchor.MiddleCenter; over.Add(cap2);
            var btns = new VisualElement(); btns.AddToClassList("gc-btns"); btns.style.position = Position.Absolute; btns.style.left = 0; btns.style.right = 0; btns.style.display = DisplayStyle.None; over.Add(btns);
            var bDouble = new Button { text = "더블!  (50:50 · 지면 절반)" }; bDouble.AddToClassList("gc-double"); btns.Add(bDouble);
            var bTake = new Button { text = "받기" }; bTake.AddToClassList("gc-take"); btns.Add(bTake);
            _gacha = over; _sheet.Add(over);
            var gold = new Color(1f, 0.85f, 0.29f); var gold2 = new Color(0.79f, 0.63f, 0.08f);
            var coins = new System.Collections.Generic.List<(float hx, float hy, float ang, float speed, float life, float maxL)>();
            var rnd = new System.Random();
            string phase = "shake";
            float t0 = Time.realtimeSinceStartup, now = 0f, phaseT0 = 0f;
            bool sent = false, done = false;
            float W = 0, H = 0, cx = 0, cy = 0;
            long shown = 0; int target = 0;
            int lit = -1, doubles = 0; long amount = 0;
            bool flipWin = false;
            var seq = new System.Collections.Generic.List<int>();
            cv.Draw = (p, w, h) =>
            {
                W = w; H = h; now = Time.realtimeSinceStartup - t0;
                if (hasFrames)
                {
                    int want = -1;
                    if (phase == "shake" || (phase == "burst" && now - phaseT0 < 0.25f)) want = 5;
                    else if (phase == "pick" && doubles == 0) want = 1;
                    if (want != curFrame) { curFrame = want; if (want >= 0) bed(want); }
                }
                if (phase == "burst")
                {
                    int want = lit < 0 ? 2 : 3;
                    if (want != curFrame) { curFrame = want; bed(want); }
                }
                // The chest centre sits at 22% of the height but never above 44. Example: h=400
                // gives cy=88.
                cx = w / 2f; cy = UnityEngine.Mathf.Max(44f, h * 0.22f);
                // 56 is half of the 112-unit frame size.
                chest.style.left = cx - 56f; chest.style.top = cy - 56f;
                // Shake is ±5° at full strength until 0.9 s, then decays by e^(-1.6·t). By 1.9 s
                // it is about 1°.
                chest.style.rotate = new Rotate(phase == "shake" ? Mathf.Sin(now * 24f) * 5f * Mathf.Exp(-Mathf.Max(0f, now - 0.9f) * 1.6f) : 0f);
                row.style.top = cy + 62f; cap.style.top = cy + 88f; cap2.style.top = cy + 106f;
                var cs = row.resolvedStyle; float cw = cs.width > 0 ? cs.width : Mathf.Min(252f, 46f * muls.Length); float gap = 4f;
                // This centres the cells with 4-unit gaps. Example: w=400, cw=46, 5 cells gives
                // 246 wide and x0=77.
                float x0 = (w - (cw + gap * (muls.Length - 1))) / 2f;
                // During pick the moving highlight is lit. During reveal the landed cell stays
                // lit.
                for (int i = 0; i < muls.Length; i++) { var sl = cells[i]; sl.style.left = x0 + i * (cw + gap); sl.style.top = 0; sl.style.width = cw; sl.style.height = 32; bool on = phase == "pick" ? lit == i : (phase == "reveal" && seq.Count > 0 ? seq[seq.Count - 1] == i : false); sl.EnableInClassList("gc-lit", on); }
                amt.style.top = cy + 54f; amt.style.fontSize = Mathf.Min(40f, w * 0.22f);
                // Prizes of 200 or less are shown as "+0" with the gc-zero style and spawn no
                // coins.
                if (phase == "burst" && target <= 200) { amt.text = "+0"; amt.AddToClassList("gc-zero"); row.style.display = DisplayStyle.None; }
                else if (phase == "burst" && target > 200) { amt.text = "+" + target.ToString("N0"); amt.RemoveFromClassList("gc-zero"); row.style.display = DisplayStyle.None; }
                else if (phase == "reveal") { amt.text = "+" + shown.ToString("N0") + "G"; amt.RemoveFromClassList("gc-zero"); row.style.display = DisplayStyle.None; }
                else { amt.text = ""; row.style.display = DisplayStyle.Flex; }
                p.fillColor = new Color(0f, 0f, 0f, 0.9f); p.BeginPath(); p.MoveTo(new Vector2(0, 0)); p.LineTo(new Vector2(w, 0)); p.LineTo(new Vector2(w, h)); p.LineTo(new Vector2(0, h)); p.ClosePath(); p.Fill();
                if (phase == "burst")
                {
                    if (!(target <= 200)) for (int k = 0; k < 40; k++)
                        {
                            // Each of the 40 tries spawns with chance 0.185, about 7.4 coins per
                            // draw.
                            if (rnd.NextDouble() >= 0.185f) continue;
                            // Base speed 110–300 is scaled by 0.8 plus target/10000, capped at
                            // 1.8. Example: a target of 5000 gives ×1.3.
                            float ang = (float)rnd.NextDouble() * Mathf.PI * 2f, sp = (110f + (float)rnd.NextDouble() * 190f) * (0.8f + Mathf.Min(target, 10000) / 10000f * 1.0f);
                            coins.Add((cx, cy, ang, sp, 0.9f + (float)rnd.NextDouble() * 0.6f, 1.5f));
                        }
                }
                // Walk backwards so RemoveAt does not skip the next coin.
                for (int i = coins.Count - 1; i >= 0; i--)
                {
                    // Motion uses a fixed 0.016 step per draw, not the real elapsed time.
                    var c = coins[i]; float nx = c.hx + Mathf.Cos(c.ang) * c.speed * 0.016f, ny = c.hy + Mathf.Sin(c.ang) * c.speed * 0.016f + 420f * 0.016f * c.speed * 0.16f;
                    // The tuple is a value copy, so it must be written back into the list.
                    c.hx = nx; c.hy = ny; c.life -= 0.016f; coins[i] = c;
                    if (c.life <= 0f) { coins.RemoveAt(i); continue; }
                    // Alpha fades over the last 0.5 s of a coin's life.
                    float a = Mathf.Min(1f, c.life / 0.5f); float cy2 = (float)rnd.NextDouble(); var col = cy2 < 0.3f ? p.fillColor : (cy2 < 0.6f ? gold : gold2);
                    // Radius is 1% of the shorter side, kept within 1–3.5.
                    p.fillColor = new Color(col.r, col.g, col.b, a); p.BeginPath(); p.Arc(new Vector2(c.hx, c.hy), Mathf.Max(1f, Mathf.Min(3.5f, Mathf.Min(w, h) * 0.01f)), 0f, 360f); p.Fill();
                }
            };
            IVisualElementScheduledItem job = null;
            bDouble.clicked += () =>
            {
                // Doubling is allowed only while the prize is shown (burst or reveal), before
                // taking, and below the cap.
                if (done || doubles >= doubleMax || (phase != "burst" && phase != "reveal")) return;
                // phaseT0 is measured from t0 so it matches the tick's el. The pick spin restarts
                // from cell 0.
                doubles++; seq.Clear(); lit = 0; phase = "pick"; phaseT0 = Time.realtimeSinceStartup - t0; cap2.text = "";
            };
            bTake.clicked += () =>
            {
                // done makes Take act once, and it also blocks any further doubles.
                if (done) return; done = true;
                btns.style.display = DisplayStyle.None; cap2.text = "";
                // The result stays up for 900 ms before removal. _gacha is cleared only if it
                // still points at this overlay.
                over.schedule.Execute(() => { job?.Pause(); if (_gacha == over) _gacha = null; over.RemoveFromHierarchy(); }).ExecuteLater(900);
            };
            job = over.schedule.Execute(() =>
            {
                // Stop ticking once the overlay has left the panel.
                if (over.panel == null) { job?.Pause(); return; }
                float el = Time.realtimeSinceStartup - t0;
                // The request goes out on the first tick, once, after the overlay is already on
                // screen.
                if (!sent) { sent = true; send?.Invoke(); }
                // Burst needs both one second of shaking and a server result in _gcOpen. Until
                // that result arrives, the chest keeps shaking.
                if (phase == "shake" && el >= 1f && _gcOpen != null)
                {
                    target = (int)_gcOpen.amount; amount = target; shown = 0; phase = "burst"; phaseT0 = el;
                    cap.text = "그냥 받기  +" + target.ToString("N0") + "G    더블!  →  최대 ×" + muls[muls.Length - 1];
                    btns.style.display = DisplayStyle.Flex;
                    if (doubleMax > 0) cap2.text = "(더블해도 지면 절반만)";
                }
                else if (phase == "pick")
                {
                    // The highlight moves one cell per 90 ms and wraps. Example: with 5 cells, 0.5
                    // s gives 5 % 5, which is cell 0.
                    lit = (int)((el - phaseT0) / 0.09f) % muls.Length;
                    if (el - phaseT0 >= 1.2f)
                    {
                        // The landing cell is the double count clamped to the last index, so the
                        // first double lands on muls[1] and later ones on muls[2] and on. Nothing
                        // random is involved in the shown code.
                        seq.Clear(); seq.Add(Mathf.Min(doubles, muls.Length - 1));
                        flipWin = muls[seq[0]] >= 1f;
                        // A multiplier of 1 or more multiplies and rounds. Below 1, the amount is
                        // halved by integer division, whatever the multiplier is. Example: 1000 at
                        // ×1.5 gives 1500, and 1001 on a loss gives 500.
                        amount = flipWin ? (long)System.Math.Round(amount * (double)muls[seq[0]]) : amount / 2;
                        // shown restarts at 0 and counts up by amount/40 (at least 1) per 16 ms
                        // tick, about 40 ticks to reach amount.
                        shown = 0; lit = -1; phase = "reveal"; phaseT0 = el;
                        cap.text = "+" + amount.ToString("N0") + "G";
                        if (doubles >= doubleMax) bDouble.style.display = DisplayStyle.None;
                    }
                }
                else if (phase == "reveal" && shown < amount) shown = System.Math.Min(amount, shown + System.Math.Max(1L, amount / 40));
                cv.MarkDirtyRepaint();
            }).Every(16);
        }
        /// <summary>
        /// Server rarity values are clamped into 0..7 before casting.
        /// </summary>
        static TalleNo.Core.Rarity PetRar(int r) => (TalleNo.Core.Rarity)UnityEngine.Mathf.Clamp(r, 0, 7);
        static Texture2D PetTex(string sp) => !string.IsNullOrEmpty(sp) ? Resources.Load<Texture2D>("pets/" + sp) : null;
        /// <summary>
        /// Falls back to the small texture when no "_big" variant exists.
        /// </summary>
        static Texture2D PetTexBig(string sp) { var t = !string.IsNullOrEmpty(sp) ? Resources.Load<Texture2D>("pets/" + sp + "_big") : null; return t != null ? t : PetTex(sp); }
        VisualElement PetPic(string sp, int r, float size, bool ring = true)
        {
            var box = new VisualElement(); box.AddToClassList("pet-pic"); box.style.width = size; box.style.height = size; box.pickingMode = PickingMode.Ignore;
            // Without a ring, the border and background are cleared so only the picture shows.
            if (ring) RarityBox(box, PetRar(r)); else { box.style.borderTopWidth = box.style.borderRightWidth = box.style.borderBottomWidth = box.style.borderLeftWidth = 0f; box.style.backgroundColor = new StyleColor(new Color(0, 0, 0, 0)); }
            var img = new VisualElement(); img.pickingMode = PickingMode.Ignore;
            img.style.width = size * 0.82f; img.style.height = size * 0.82f;
            var tx = PetTex(sp);
            if (tx != null) { img.style.backgroundImage = new StyleBackground(tx); img.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Contain)); }
            box.style.alignItems = Align.Center; box.style.justifyContent = Justify.Center;
            box.Add(img); return box;
        }
        VisualElement PetMini(string sp, int r, float size = 20f)
        {
            var box = PetPic(sp, r, size); box.AddToClassList("pet-mini");
            box.style.borderTopLeftRadius = box.style.borderTopRightRadius = box.style.borderBottomRightRadius = box.style.borderBottomLeftRadius = size / 2f;
            // PetPic ignores picking, so the mini badge turns picking back on for its tooltip to
            // receive hover.
            _tip.Attach(box, PetName(sp) + " (" + PetRarNames[UnityEngine.Mathf.Clamp(r, 0, 7)] + ")"); box.pickingMode = PickingMode.Position;
            return box;
        }
        /// <summary>
        /// Unknown species, or no species list, gives the generic name.
        /// </summary>
        string PetName(string sp) { if (_s.pet != null && _s.pet.species != null) foreach (var p in _s.pet.species) if (p.id == sp) return p.name; return "펫"; }
        /// <summary>
        /// Returns null when no pet is active or the active id is not in the list.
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
                // Goes in as the second child, or the first when the notice is empty.
                nb.Insert(Mathf.Min(1, nb.childCount), _noticeXp);
                _noticeGain = new Label(""); _noticeGain.AddToClassList("notice-gain"); _noticeGain.pickingMode = PickingMode.Ignore; _noticeGain.style.display = DisplayStyle.None;
                // Parented to the root because GoldGain positions it from root-relative bounds.
                _root.Add(_noticeGain);
            }
        }
        void GrowthRefresh()
        {
            var lv = _s.level;
            if (lv != null && lv.lv > 0)
            {
                if (_hdrLv != null) { _hdrLv.text = "Lv." + lv.lv; _hdrLv.style.display = DisplayStyle.Flex; }
                // The fraction is 0 when need is not positive. Example: 30 of 120 XP is 0.25.
                float k = lv.need > 0 ? Mathf.Clamp01((float)lv.xp / lv.need) : 0f;
                float now = Time.realtimeSinceStartup;
                // Until a hold time passes, the bar and label keep what they show and ignore new
                // values.
                if (_noticeBarFill != null && now >= _lvHoldBarUntil) { _noticeBarFill.style.width = Length.Percent(k * 100f); _noticeBarFill.AddToClassList("notice-bar-xp"); }
                // Remembers the fraction on screen. A level-up uses it as the bar's start point.
                if (_noticeXp != null && now >= _lvHoldLabelUntil) _xpShownK = k;
                if (_noticeXp != null && now >= _lvHoldLabelUntil) { _noticeXp.text = "<b>Lv." + lv.lv + "</b> · " + (k * 100f).ToString("0") + "% · 다음 레벨까지 " + Mathf.Max(0f, lv.need - lv.xp).ToString("N0") + " 경험치"; _noticeXp.style.display = DisplayStyle.Flex; }
            }
            var fv = _s.floor;
            if (fv != null && fv.n > 0 && _hdrFloor != null) { _hdrFloor.text = fv.n + "층"; _hdrFloor.style.display = DisplayStyle.Flex; }
            if (fv != null && fv.n > 0) _miner?.SetFloor(fv.n);
            if (fv != null && fv.n > 0 && fv.n != _bannerFloor)
            {
                var bn = _root.Q<VisualElement>("banner");
                var art = FloorArt.Tex(fv.n);
                // _bannerFloor changes only when art is applied, so a failed load is retried on
                // the next refresh.
                if (bn != null && art != null) { bn.style.backgroundImage = new StyleBackground(art); bn.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Cover)); _bannerFloor = fv.n; }
            }
            if (_roomName != null)
            {
                var sub = fv != null && fv.n > 0 && !string.IsNullOrEmpty(fv.name) ? fv.name : "광산";
                if (ChatClient.IsTestServer) sub += " (테스트)";
                if (_roomName.text != sub) _roomName.text = sub;
            }
        }
        void GoldGain(long gold, int crits)
        {
            // Skips zero gains and the case where the gold label is not on a panel, since its
            // bounds are needed.
            if (gold <= 0 || _noticeGain == null || _noticeGold == null || _noticeGold.panel == null) return;
            _noticeGain.text = "+" + gold.ToString("N0");
            _noticeGain.style.color = crits > 0 ? new Color(0.93f, 0.66f, 0.05f) : new Color(0.13f, 0.64f, 0.36f);
            var panel = _root.worldBound; var msg = _noticeGold.worldBound;
            // The right edge aligns with the gold label's right edge, 13 units above it.
            _noticeGain.style.right = Mathf.Max(0f, panel.xMax - msg.xMax); _noticeGain.style.top = msg.y - panel.y - 13f;
            _noticeGain.style.display = DisplayStyle.Flex;
            // Only one gain animation runs. A new gain cuts the previous one short.
            _gainJob?.Pause();
            float t0 = Time.realtimeSinceStartup;
            IVisualElementScheduledItem job = null;
            job = _noticeGain.schedule.Execute(() =>
            {
                float t = (Time.realtimeSinceStartup - t0) / 1.3f;
                // On finish or detach, offset and scale are reset so the next run starts clean.
                if (t >= 1f || _noticeGain.panel == null) { _noticeGain.style.display = DisplayStyle.None; _noticeGain.style.translate = new Translate(0f, 0f); _noticeGold.style.scale = new Scale(Vector2.one); job.Pause(); return; }
                float e = 1f - Mathf.Pow(1f - t, 2f); _noticeGain.style.translate = new Translate(0f, -18f * e);
                // Fades in over the first BagFxGap of the 1.3 s, then fades out quadratically.
                _noticeGain.style.opacity = t < BagFxGap ? t / BagFxGap : 1f - Mathf.Pow((t - BagFxGap) / (1f - BagFxGap), 2f);
                // The gold label swells up to 1.16× during the first 30%.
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
                // Peaks near 1.25× at mid-point and settles to 1× at 0.6 s.
                var s = 1f + 0.5f * Mathf.Sin(u * Mathf.PI) * (1f - u); badge.style.scale = new Scale(new Vector2(s, s));
            }).Every(16);
            // badge.layout is relative to the parent, so sparks are placed in the parent.
            var parent = badge.parent; if (parent == null) return; var r = badge.layout;
            var rnd = new System.Random();
            for (int i = 0; i < 10; i++)
            {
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
                if (p.lvUp.rewards != null) foreach (var rw in p.lvUp.rewards) if (rw != null && !string.IsNullOrEmpty(rw.id)) { got.Add("Lv." + rw.lv + " 보상 " + TalleNo.Core.Items.NameOf(rw.id) + " ×" + rw.n); rewardArt = rw.id; }
                var giftMsg = got.Count > 0 ? "\n" + string.Join("\n", got) : "";
                Sys("광부 레벨 " + p.lvUp.to + " 달성! " + status + giftMsg);
                // Simple mode toasts at once, but not over an open chest overlay. The system
                // message is always posted.
                if (Simple)
                {
                    if (_gacha == null)
                        Toast("Lv." + p.lvUp.to + " 달성!", status + (got.Count > 0 ? "\n" + string.Join(" · ", got) : ""), true, LvBlue, rewardArt, (p.lvUp.to % 10 == 0) ? 1 : 0);
                }
                else
                {
                    // Without a from level, assume a single-level jump.
                    int from = p.lvUp.from > 0 ? p.lvUp.from : p.lvUp.to - 1; int to = p.lvUp.to;
                    // With no recorded fraction, the old bar starts at half.
                    float oldK = _xpShownK >= 0 ? _xpShownK : 0.5f;
                    string rid = null; int rn = 0, rlv = 0;
                    // Only the first valid reward is animated, while the toast lists all of them.
                    if (p.lvUp.rewards != null) foreach (var rw in p.lvUp.rewards) if (rw != null && !string.IsNullOrEmpty(rw.id)) { rid = rw.id; rn = rw.n; rlv = rw.lv; break; }
                    GrowEnqueue(() =>
                    {
                        if (GrowSheetOpen)
                            Toast("Lv." + to + " 달성!", status + (got.Count > 0 ? "\n" + string.Join(" · ", got) : ""), true, LvBlue, rewardArt, (to % 10 == 0) ? 1 : 0);
                        LevelUpFx(from, to, oldK, rid, rn, rlv);
                    });
                }
                // The desktop notice is sent only while the window is hidden.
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
                    // Captured in a local for the queued action.
                    var fu = p.floorUp;
                    GrowEnqueue(() => FloorUpFx(fu));
                }
                if (TalleNo.App.WindowShell.IsHidden) Notifier.Show("광산 " + p.floorUp.n + "층 도달", "새 층", p.floorUp.name, ToColor32(FloorTeal), null);
            }
        }

    }
}
