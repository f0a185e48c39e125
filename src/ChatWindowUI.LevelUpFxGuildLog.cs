/*
 * Plays three timed UI Toolkit effects and handles the guild chat packets. Level-up, floor-reached
 * and new-zone effects all work the same way: they build pointer-ignoring absolute elements under
 * GrowLayer(), set _growBusyUntil, and start a 16 ms scheduled job. Each job derives its elapsed
 * time from Time.realtimeSinceStartup, animates style values or repaints an FxCanvas, and removes
 * its elements when time runs out or the element leaves the panel. The particle helpers and easing
 * functions below serve only the level-up canvas. The guild handlers parse JSON into _guild, _gme,
 * _guildRows and _glist, then redraw the log or reopen the guild sheet.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Core;
using TalleNo.Net;

namespace TalleNo.App {
    public partial class ChatWindowUI : MonoBehaviour {
        /// <summary>
        /// Converts worldBound into _root's local space by subtracting the root's world origin;
        /// e.g. an element at world (120,300) under a root at (20,0) gives (100,300,w,h), which is
        /// what absolutely placed children of the FX layer need.
        /// </summary>
        Rect RootRect(VisualElement e) { var b = e.worldBound; var r = _root.worldBound; return new Rect(b.x - r.x, b.y - r.y, b.width, b.height); }
        /// <summary>
        /// Every FX element passes through here so it never takes pointer events from the UI below
        /// and is positioned by left/top instead of by flex layout.
        /// </summary>
        static VisualElement GIgnore(VisualElement v) { v.pickingMode = PickingMode.Ignore; v.style.position = Position.Absolute; return v; }
        static Label GLabel(string text, string cls, VisualElement parent) { var l = new Label(text); l.enableRichText = true; l.AddToClassList(cls); l.pickingMode = PickingMode.Ignore; parent.Add(l); return l; }

        // ==================== 레벨업 FX ====================
        void LevelUpFx(int from, int to, float oldK, string rewardId, int rewardN, int rewardLv) {
            // The level-up run needs the attached XP bar fill; without it there is nothing to
            // anchor the sparkles to.
            if (_noticeBarFill == null || _noticeBarFill.parent == null) return;
            var log = _root.Q("notice");
            // A zero-width notice log has not been laid out yet, so RootRect would return a
            // degenerate rectangle.
            if (log == null || _noticeXp == null || log.worldBound.width <= 0) return;

            // With the grow sheet open, only the full-screen sparkles and bursts play: the band,
            // chips and reward cell are skipped.
            var growing = GrowSheetOpen;
            var big = !string.IsNullOrEmpty(rewardId);
            var lv = _s.level;
            var newK = lv != null && lv.need > 0 ? Mathf.Clamp01((float)lv.xp / lv.need) : 0;
            // A run with a reward lasts 3.6 s so the reward cell can finish its flight to the bag;
            // without one it lasts 3.1 s.
            var END = big ? 3.6f : 3.1f;
            var t0 = Time.realtimeSinceStartup;
            // Marks the grow effects as busy until 0.2 s after this run ends; the label hold lasts
            // 0.55 s and the bar hold 0.45 s beyond that.
            _growBusyUntil = t0 + END + 0.2f;
            _lvHoldLabelUntil = t0 + 0.55f;
            _lvHoldBarUntil = t0 + 0.55f + 0.45f;
            var parent = GrowLayer();

            // ═══ FX 레이어 (화면 전체) ═══
            var layer = new VisualElement(); GIgnore(layer); layer.style.left = 0; layer.style.top = 0; layer.style.right = 0; layer.style.bottom = 0;
            parent.Add(layer);
            var cv = new FxCanvas(); layer.Add(cv);
            var blue = _noticeBarFill.resolvedStyle.backgroundColor;
            Color gold = new Color32(255, 201, 60, 255);
            var labCol = _noticeXp.resolvedStyle.color;
            _noticeXp.style.transformOrigin = new StyleTransformOrigin(new TransformOrigin(Length.Percent(0), Length.Percent(50)));

            var tr = RootRect(_noticeBarFill.parent); var lr = RootRect(log);
            VisualElement overlay = null, band = null, rew = null; Label rewCap = null;
            List<VisualElement> chips = new List<VisualElement>();
            if (!growing) {
                // 채팅 로그(notice) 바로 아래에 잘라 보이는 판
                overlay = new VisualElement(); GIgnore(overlay); overlay.style.overflow = Overflow.Hidden;
                // The clip panel sits directly under the notice log, is as wide as the log and 150
                // px tall; overflow is hidden so the band is cut at its edges.
                overlay.style.left = lr.x; overlay.style.top = lr.yMax; overlay.style.width = lr.width; overlay.style.height = 150;
                layer.Add(overlay);
                // 레벨업 띠
                band = new VisualElement(); band.AddToClassList("lvfx-band"); if (big) band.AddToClassList("lvfx-band-big"); GIgnore(band);
                // Centres the band in the log width, which assumes the band is 316 px wide.
                band.style.left = (lr.width - 316f) / 2f;
                overlay.Add(band);
                // 띠 위를 지나가는 부드러운 흰 반짝
                var sf = new VisualElement(); GIgnore(sf); sf.style.backgroundImage = new StyleBackground(FxSoft());
                sf.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(Length.Percent(100), Length.Percent(100)));
                sf.style.width = 90; sf.style.height = 90; sf.style.top = -20; sf.style.left = -120; band.Add(sf);
                band.userData = sf;
                var stripes = new VisualElement(); stripes.AddToClassList("lvfx-l"); stripes.pickingMode = PickingMode.Ignore; band.Add(stripes);
                GLabel("LEVEL UP", "lvfx-up", stripes);
                var lvLab = GLabel("Lv." + to, "lvfx-lv", stripes);
                if (big) lvLab.AddToClassList("lvfx-lv-big");
                // 칩 2개 — 레벨당 보너스 × 오른 레벨 수
                int perLv = Mathf.Max(1, to - from);
                float g1 = lv != null && lv.perLvGold > 0 ? lv.perLvGold : 0.5f;
                float g2 = lv != null && lv.perLvFarm > 0 ? lv.perLvFarm : 0.05f;
                foreach (var (n, v2) in new[] { ("채굴 골드", "+" + (g1 * perLv).ToString("0.##") + "%"), ("파밍률", "+" + (g2 * perLv).ToString("0.##") + "%p") }) {
                    var chip = new VisualElement(); chip.AddToClassList("lvfx-chip"); chip.pickingMode = PickingMode.Ignore;
                    GLabel(n, "lvfx-chip-n", chip); GLabel(v2, "lvfx-chip-v", chip);
                    // Chips start at zero scale; the timeline grows them in with the burst.
                    chip.style.scale = new StyleScale(new Scale(Vector2.zero));
                    band.Add(chip); chips.Add(chip);
                }
            }
            // 보상 셀 (가방)
            rewCap = null;
            var bagBtn = _root.Q("btn-bag");
            if (big && !growing) {
                // The cell's four borders take the reward item's rarity colour.
                var rc = Rarities.Color(Items.RarityOf(rewardId));
                rew = new VisualElement(); rew.AddToClassList("lvfx-cell"); GIgnore(rew);
                rew.style.borderTopColor = rew.style.borderRightColor = rew.style.borderBottomColor = rew.style.borderLeftColor = rc;
                rew.Add(new ItemArt(rewardId, 42)); rew.style.scale = new StyleScale(new Scale(Vector2.zero));
                layer.Add(rew);
                // The caption starts invisible and is faded in by the timeline from 2.06 s.
                rewCap = GLabel("Lv." + rewardLv + " 보상 · " + Items.NameOf(rewardId) + (rewardN > 1 ? " ×" + rewardN : ""), "lvfx-cap", layer);
                rewCap.style.position = Position.Absolute; rewCap.style.opacity = 0;
            }

            var rnd = new System.Random();
            var parts = new List<FxSp>();
            var confs = new List<FxConf>();
            // last begins at -0.08 so that the first frame's sparkle loop starts at tick 0.
            float last = -0.08f;
            float t = 0;
            // Without a bag button the cell flies to a point 400 px below the log; it always
            // starts 100 px below the log's centre.
            var bagC = bagBtn != null ? RootRect(bagBtn).center : new Vector2(lr.center.x, lr.yMax + 400);
            var rewFrom = new Vector2(lr.center.x, lr.yMax + 100);
            cv.Draw = (p, w, h) => {
                // 반짝임 (0.08s 간격 — 폭발 뒤에 멈춤)
                if (t < 2.9f)
                    for (int k = Mathf.Max(0, (int)(last * 12.5f) + 1); k <= (int)(Mathf.Min(t, 2.9f) * 12.5f); k++) {
                        // k counts 0.08 s ticks, 12.5 per second. last holds the previous frame's
                        // t, so each tick spawns exactly once; e.g. t going from 0.30 to 0.33
                        // covers only k=4. bx and by are per-tick fractions in [0,1).
                        var bx = (0.3f * 2654435761f + k * 999983f) % 1000f / 1000f;
                        var by = (0.3f * 40503f + k * 7919f) % 1000f / 1000f;
                        // Sparkles land between 2% and 80% of the bar width and 18% to 74% of a 48
                        // px height from the bar top, rise at 8 to 48 px/s, and are squares for 4
                        // of every 10 ticks.
                        parts.Add(FxSpawn(Mathf.Round(2 + bx * 78) / 100f * tr.width + tr.x, tr.y + Mathf.Round(18 + by * 56) / 100f * 48, 8 + (48 - 8) * ((k * 37) % 10) / 9f, size: 10, mode: ((k * 13) % 10) >= 6 ? 2 : 1));
                    }
                // 폭발
                float e0 = big ? 0.38f : 0.4f;
                // A new wave starts every 0.32 s after e0, and the loop stops at the first wave
                // that has not started yet. te is that wave's age in seconds.
                for (int n = 0;; n++) {
                    var te = (t - e0 - n * 0.32f) / 1.0f;
                    if (te < 0) break;
                    for (int j = 0; j < 20; j++) {
                        // Each of the 20 points in a wave gets a horizontal fraction of the canvas
                        // width from n and j, so the same point lands on the same x every frame.
                        var x0 = (((n ^ 0x243F6A88) & 0x7fffffff) * 9973f + j * 131071f) % 100000f / 100000f;
                        var X = x0 * w;
                        var Y = FSmooth(te) * h * 0.96f - 24;
                        // Burst alpha stays at 1 until te 0.15, then falls off quadratically to 0
                        // at te 1; e.g. te 0.575 gives ((0.575-0.15)/0.85)=0.5 and alpha 0.25.
                        var A = FImpDec((te - 0.15f) / 0.85f);
                        // Seeds are built from n and j, so calling again on later frames only
                        // moves the existing particles through FxReseed. Point 6 of each wave
                        // throws confetti and the rest throw gold bursts.
                        if (j == 6) AddConfetti(parts, confs, X + 16, Y - 24, (n * 31415926 + j * 65537) & 0x7fffffff, new Color32(251, 191, 36, 255));
                        else AddBurst(parts, X, Y, 38, 46, gold, 10, 3, 0.95f, A, (n * 31415926 + j * 65537) & 0x7fffffff);
                    }
                }
                // 보상 셀 베지어 비행
                if (rew != null && t >= 2.06f && t <= 2.95f) {
                    // t2 is the flight progress and e2 its sine-eased value, which drives both the
                    // position along the curve and one full turn of rotation.
                    float t2 = (t - 2.06f) / 0.95f, e2 = FInOutSine(t2);
                    // Both control points are 200 px above their end points, pulled slightly
                    // towards and away from the midpoint, so the cell arcs upward on its way to
                    // the bag.
                    var dx = (bagC.x - rewFrom.x) * 0.5f; var x1 = rewFrom.x + dx * 0.15f; var x2 = rewFrom.x - dx * 0.15f; var y1 = rewFrom.y - 200; var y2 = bagC.y - 200;
                    var s = FBez(e2, new Vector2(rewFrom.x, rewFrom.y), new Vector2(x1, y1), new Vector2(x2, y2), new Vector2(bagC.x, bagC.y));
                    // The 21 px offset centres the 42 px item art on the curve point.
                    rew.style.left = s.x - 21f; rew.style.top = s.y - 21f;
                    rew.style.rotate = new StyleRotate(new Rotate(360f * e2));
                    // The cell stays hidden for the first 12% of the flight, then pops up through
                    // an overshooting cubic-bezier capped at 1.4×.
                    var sc = t2 < 0.12f ? 0 : Mathf.Min(1.4f, Mathf.LerpUnclamped(0, 1.4f, FEase(t2 / 0.15f, "cubic-bezier(0.34,1.56,0.64,1)")));
                    // In the last 15% of the flight it shrinks by an ease-in factor as it reaches
                    // the bag.
                    if (t2 >= 0.85f) sc *= 1 - FEase((t2 - 0.85f) / 0.15f, "ease-in");
                    rew.style.scale = new StyleScale(new Scale(new Vector2(sc, sc)));
                }

                p.lineCap = LineCap.Round;
                foreach (var q in parts) {
                    var pp = q.pos(t); var r = q.r(t); var al = q.alpha(t);
                    // Particles that are nearly transparent or smaller than half a pixel are not
                    // drawn.
                    if (al <= 0.01f || r <= 0.5f) continue;
                    Color col = q.color; col.a *= al;
                    p.fillColor = col;
                    p.BeginPath();
                    if (q.mode == 2) {
                        // Mode 2 draws a square with side r+2 centred on the particle; any other
                        // mode draws a circle of radius r.
                        var rx = pp.x - r / 2 - 1; var ry = pp.y - r / 2 - 1; var rs = r + 2;
                        p.MoveTo(new Vector2(rx, ry)); p.LineTo(new Vector2(rx + rs, ry)); p.LineTo(new Vector2(rx + rs, ry + rs)); p.LineTo(new Vector2(rx, ry + rs)); p.ClosePath();
                    }
                    else p.Arc(pp, r, 0, 360);
                    p.Fill(FillRule.NonZero);
                }
            };

            // ═══ 타임라인 ═══
            IVisualElementScheduledItem job = null;
            job = layer.schedule.Execute(() => {
                var now = Time.realtimeSinceStartup;
                // last is taken before t moves forward, so the sparkle loop covers exactly the
                // interval (last, t].
                last = t;
                t = now - t0;
                // The job stops and removes the layer once the run is over or the layer has been
                // detached.
                if (layer.panel == null || t >= END) { job.Pause(); layer.RemoveFromHierarchy(); return; }
                // FX레이어가 뷰포트의 맨 위를 덮으므로 구역명·성공률 HUD는 그 위에
                // 다시 올린다.
                BringZoneHudToFront();
                // The bonus chips pop in one after the other with the burst (0.4 s); the reward
                // caption shows from the cell's flight to the bag (2.06 s) and fades out at the end.
                for (int i = 0; i < chips.Count; i++) { var k = FBack(Mathf.Clamp01((t - 0.4f - i * 0.12f) / 0.35f)); chips[i].style.scale = new StyleScale(new Scale(new Vector2(k, k))); }
                // Caption opacity is a fade-in over 0.2 s from 2.06 s multiplied by a fade-out
                // over the last 0.3 s.
                if (rewCap != null) rewCap.style.opacity = Mathf.Clamp01((t - 2.06f) / 0.2f) * (1f - Mathf.Clamp01((t - (END - 0.3f)) / 0.3f));
                cv.MarkDirtyRepaint();
            }).Every(16);
        }

        // ==================== 층 도달 FX ====================
        // 새 구역이면 ZoneFx, 성장 시트가 열려 있으면 토스트와 헤더 층 뱃지만,
        // 그 밖에는 채팅 로그 아래로 층 띠를 내렸다가 올려 보낸다.
        void FloorUpFx(FloorUp f) {
            var log = _root.Q("notice");
            if (log == null || log.worldBound.width <= 0) return;

            // 새 구역 = 25층 단위 구역 번호가 바뀐 경우
            var newZone = (f.n - 1) / 25 + 1 != (Mathf.Max(1, f.from) - 1) / 25 + 1;
            var zTrack = _root.Q("log");
            if (newZone && zTrack != null && !GrowSheetOpen) { ZoneFx(f, (f.n - 1) / 25 + 1, zTrack); return; }

            if (GrowSheetOpen) { Toast(f.n + "층 " + f.name + " 도달!", f.desc, true, FloorTeal, null, newZone ? 2 : 1); BadgePop(_hdrFloor, FloorTeal); return; }
            // Animation timing is blocked for the 2.6 s run plus 0.1 s.
            var t0 = Time.realtimeSinceStartup; _growBusyUntil = t0 + 2.6f + 0.1f;
            var notice = _root.Q("notice");
            var nr = RootRect(notice);
            var parent = GrowLayer();
            // 로그 아래 80px 높이로 잘라 보이는 띠
            var clip = new VisualElement(); GIgnore(clip); clip.style.overflow = Overflow.Hidden;
            // The band is cut to an 80 px strip right under the notice log and centred in it,
            // which assumes a 290 px width.
            clip.style.left = nr.x; clip.style.top = nr.yMax; clip.style.width = nr.width; clip.style.height = 80;
            parent.Add(clip);
            var band = new VisualElement(); band.AddToClassList("flfx-band"); GIgnore(band);
            band.style.left = (nr.width - 290f) / 2f;
            clip.Add(band);

            // A 30 px-wide canvas pinned to the band's left edge draws the bouncing triangle.
            var tri = new FxCanvas { style = { right = StyleKeyword.Auto, width = 30 } };
            band.Add(tri);
            GLabel(f.n + "층", "flfx-n", band);
            GLabel(f.name + (string.IsNullOrEmpty(f.desc) ? "" : " · " + f.desc), "flfx-d", band);

            float t = 0;
            bool popped = false;
            tri.Draw = (p, w, h) => {
                // The triangle bobs by up to 3 px with |sin(6t)|, which makes about two bounces a
                // second.
                var bob = Mathf.Abs(Mathf.Sin(t * 6f)) * 3f;
                p.fillColor = new Color(0.47f, 1f, 0.86f, 0.9f);
                p.BeginPath(); p.MoveTo(new Vector2(14, 12 + bob)); p.LineTo(new Vector2(26, 12 + bob)); p.LineTo(new Vector2(20, 22 + bob)); p.ClosePath(); p.Fill();
            };

            IVisualElementScheduledItem job = null;
            job = clip.schedule.Execute(() => {
                t = Time.realtimeSinceStartup - t0;
                if (clip.panel == null || t >= 2.6f) { job.Pause(); clip.RemoveFromHierarchy(); return; }
                // The band drops from -40 to 8 px with back-out easing between 0.15 s and 0.5 s.
                var up = FBack(Mathf.Clamp01((t - 0.15f) / 0.35f));           // back-out 0.15→0.5
                // From 2.1 s to 2.45 s the band rises 26 px while its opacity falls by the same
                // cubic factor.
                var out1 = Mathf.Pow(Mathf.Clamp01((t - 2.1f) / 0.35f), 3);    // out-cubic 2.1→2.45 → 위로 −26px
                band.style.top = Mathf.Lerp(-40, 8, up) - 26 * out1;
                band.style.opacity = Mathf.Clamp01((t - 0.15f) / 0.1f) * (1 - out1);
                // popped makes sure the header floor badge pops only once, at 0.35 s.
                if (!popped && t >= 0.35f) { popped = true; BadgePop(_hdrFloor, FloorTeal); }
                tri.MarkDirtyRepaint();
            }).Every(16);
        }

        // 새 구역 진입 연출: 로그 영역을 어둡게 덮고 구역 그림 위에 구역 번호·층 범위·이름·설명을 띄운다.
        void ZoneFx(FloorUp f, int z, VisualElement logEl) {
            // The run lasts until the name's last letter has come (from 3.34s, 0.5s a letter) and
            // a second more; animation timing is blocked for it plus 0.1s.
            var end = 3.34f + f.name.Replace(" ", "").Length * 0.5f + 1f;
            var t0 = Time.realtimeSinceStartup; _growBusyUntil = t0 + end + 0.1f;
            var lr = RootRect(logEl);
            var parent = GrowLayer();
            var root = new VisualElement(); GIgnore(root);
            root.style.left = lr.x; root.style.top = lr.y; root.style.width = lr.width; root.style.height = lr.height;
            parent.Add(root);

            // 어두운 바탕
            var dark = new VisualElement(); GIgnore(dark); dark.style.left = dark.style.top = 0; dark.style.right = dark.style.bottom = 0;
            dark.style.backgroundColor = new Color(0.02f, 0.024f, 0.04f, 1);
            root.Add(dark);

            // The reel is at most 196px tall and always leaves 60px of the log height free.
            var reelH = Mathf.Min(196f, lr.height - 60f);
            var plateTop = (lr.height - reelH) / 2f - 14f;
            var band = new VisualElement(); GIgnore(band); band.style.overflow = Overflow.Hidden;
            band.style.left = 0; band.style.right = 0; band.style.top = plateTop; band.style.height = reelH;
            root.Add(band);
            var tex = FloorArt.Tex(f.n);
            var artH = reelH + 30;
            // The art is 30 px taller than the reel and offset by -15, so it overhangs equally
            // above and below. Its width keeps the texture's aspect ratio, or fills the log width
            // when there is no texture.
            var artW = tex != null ? artH * tex.width / tex.height : lr.width;
            var art = new VisualElement(); GIgnore(art);
            if (tex != null) { art.style.backgroundImage = new StyleBackground(tex); art.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(Length.Percent(100), Length.Percent(100))); }
            art.style.top = -15; art.style.width = artW; art.style.height = artH;
            band.Add(art);
            // 위·아래를 어둡게 누르는 세로 비네트 (한 번 만들어 재사용)
            if (_zfxVig == null) {
                _zfxVig = new Texture2D(1, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
                var vp = new Color32[64];
                for (int k = 0; k < 64; k++) { var v = k / 63f; var a = v < 0.35f ? Mathf.Lerp(0.75f, 0.10f, v / 0.35f) : v > 0.65f ? Mathf.Lerp(0.10f, 0.65f, (v - 0.65f) / 0.35f) : 0.10f; vp[k] = new Color32(0, 0, 0, (byte)(a * 255)); }
                _zfxVig.SetPixels32(vp); _zfxVig.Apply();
            }
            var vig = new VisualElement(); GIgnore(vig);
            vig.style.left = vig.style.right = vig.style.top = vig.style.bottom = 0;
            vig.style.backgroundImage = new StyleBackground(_zfxVig);
            vig.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(Length.Percent(100), Length.Percent(100)));
            band.Add(vig);
            var sweep = new VisualElement(); GIgnore(sweep);
            sweep.style.backgroundImage = new StyleBackground(FxSoft());
            sweep.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(Length.Percent(100), Length.Percent(100)));
            sweep.style.top = -reelH * 0.3f; sweep.style.width = 160; sweep.style.height = reelH * 1.6f;
            band.Add(sweep);
            VisualElement Line(float y) { var c = new VisualElement(); GIgnore(c); c.style.left = 24; c.style.right = 24; c.style.top = y; c.style.height = 1; c.style.backgroundColor = new Color(16 / 255f, 42 / 255f, 56 / 255f); root.Add(c); return c; }
            // Thin lines mark the top and bottom edges of the reel.
            var l1 = Line(plateTop); var l2 = Line(plateTop + reelH);
            // h is the zone's first floor; e.g. zone 2 covers floors 26 to 50.
            var h = (z - 1) * 25 + 1;
            var sub = GLabel("제 " + z + " 구역   ·   " + h + " ~ " + (h + 24) + "층", "zfx-sub", root); sub.style.position = Position.Absolute; sub.style.left = 0; sub.style.right = 0; sub.style.top = plateTop + reelH - 78;
            // 구역 이름 — 한 글자씩 나타난다
            var nameRow = new VisualElement(); GIgnore(nameRow); nameRow.style.flexDirection = FlexDirection.Row; nameRow.style.justifyContent = Justify.Center;
            nameRow.style.left = 0; nameRow.style.right = 0; nameRow.style.top = plateTop + reelH - 60f;
            root.Add(nameRow);
            var chars = new List<Label>();
            foreach (var ch in f.name) {
                if (ch == ' ') {
                    // A space becomes a 10 px gap; it is not added to chars, so it has no fade-in
                    // slot.
                    var sp = new VisualElement(); sp.pickingMode = PickingMode.Ignore; sp.style.width = 10; nameRow.Add(sp);
                } else {
                    var ln = GLabel(ch.ToString(), "zfx-ch", nameRow);
                    ln.style.opacity = 0;
                    chars.Add(ln);
                }
            }
            var ul = new VisualElement(); GIgnore(ul); ul.style.top = plateTop + reelH - 14; ul.style.height = 2; ul.style.backgroundColor = new Color32(255, 201, 60, 255);
            root.Add(ul);
            // 설명
            var desc = GLabel(f.desc, "zfx-desc", root); desc.style.position = Position.Absolute; desc.style.left = 0; desc.style.right = 0; desc.style.top = plateTop + reelH + 12;

            float t = 0;
            IVisualElementScheduledItem job = null;
            job = root.schedule.Execute(() => {
                t = Time.realtimeSinceStartup - t0;
                if (root.panel == null || t >= end) { job.Pause(); root.RemoveFromHierarchy(); return; }

                // The subtitle fades in over 2.1 to 2.55 s and out over 3.75 to 4.2 s, as the
                // difference of two clamped ramps.
                sub.style.opacity = Mathf.Clamp01((t - 2.1f) / 0.45f) - Mathf.Clamp01((t - 3.75f) / 0.45f);
                for (int n = 0; n < chars.Count; n++) {
                    // Letter n fades in over 0.2 s starting at 3.34+0.5n s, growing from 0.7× to
                    // full size through FBack.
                    var ft = Mathf.Clamp01((t - (3.32f + n * 0.5f + 0.02f)) / 0.2f);
                    chars[n].style.opacity = ft;
                    chars[n].style.scale = new Scale(Vector2.LerpUnclamped(new Vector2(0.7f, 0.7f), Vector2.one, FBack(ft)));
                }
                // The gold underline grows from 0 to 40 px over the second after 3.64 s; the
                // description fades in from 3.92 s.
                ul.style.width = Mathf.Clamp01(t - 3.64f) * 40;
                desc.style.opacity = Mathf.Clamp01((t - 3.92f) / 0.3f);
            }).Every(16);
        }

        void OnGuildPacket(string raw) {
            GuildPacket p = null;
            // Malformed JSON leaves p null and the packet is ignored.
            try { p = JsonUtility.FromJson<GuildPacket>(raw); } catch { }
            if (p == null) return;
            var was = _guild != null;
            // A guild counts only when it has a non-empty id; anything else means the player is
            // guildless.
            _guild = p.g != null && !string.IsNullOrEmpty(p.g.id) ? p.g : null;
            _gme = p.me;
            // On leaving a guild, the old guild chat rows and the grouping key are dropped.
            if (was && _guild == null) { _guildRows.Clear(); _lastGuildSender = null; }
            if (!_showTalk) RedrawLog();
            // The guild sheet is rebuilt when it is the sheet currently open.
            if (_sheetTitleText == "길드") OpenGuild();
            RefreshStatus();
        }
        void OnGuildLog(string raw) {
            GLogPacket p = null;
            try { p = JsonUtility.FromJson<GLogPacket>(raw); } catch { }
            // The full log replaces the current rows, and the sender key is reset so the first
            // bubble starts a new group.
            _guildRows.Clear(); _lastGuildSender = null;
            if (p != null && p.log != null) foreach (var m in p.log) GuildLine(m, false);
            if (!_showTalk) RedrawLog();
        }
        void OnGuildMsg(string raw) {
            GMsg m = null;
            try { m = JsonUtility.FromJson<GMsg>(raw); } catch { }
            if (m == null) return;
            GuildLine(m, true);
            // 대화 탭을 보고 있을 때 남이 쓴 길드 말이 오면 길드 탭의 새 소식 점을 켠다.
            if (_showTalk && _guildDot != null && m.uid != _chat.MyUid) _guildDot.style.display = DisplayStyle.Flex;
        }
        void OnGList(string raw) {
            GListPacket p = null;
            try { p = JsonUtility.FromJson<GListPacket>(raw); } catch { }
            // A failed or empty list becomes an empty array, so _glist is never null after this.
            _glist = p != null && p.list != null ? p.list : Array.Empty<GListRow>();
            // While guildless with the guild sheet open, the sheet is rebuilt to show the new
            // list.
            if (_sheetTitleText == "길드" && _guild == null) OpenGuild();
        }

        // 길드 채팅 한 줄 — 시스템 줄 또는 말풍선
        void GuildLine(GMsg m, bool live) {
            // A system line breaks bubble grouping, so the next message starts a new group.
            if (m.sys) { var sl = new Label(m.text); sl.AddToClassList("sys"); _lastGuildSender = null; Push(_guildRows, sl); return; }
            var me = m.uid == _chat.MyUid;
            // Consecutive messages by the same key are drawn as a continuation; own messages share
            // the key "me" whatever name they carry.
            var key = me ? "me" : m.name;
            var cont = _lastGuildSender == key;
            _lastGuildSender = key;
            var b = me
                ? Bubble(null, m.text, true, cont, at: m.at,
                         pet: m.pet, pr: m.pr)
                : Bubble(m.name, m.text, false, cont, profile: m.name,
                         at: m.at, title: m.title,
                         titleTier: string.IsNullOrEmpty(m.title) ? -1 : m.tt,
                         lv: m.lv, avatar: m.avatar,
                         pet: m.pet, pr: m.pr);
            Push(_guildRows, b);
        }

        // 가입 전 — 길드 찾기 안내. 가입 후 빈 목록은 "첫 인사"
        VisualElement GuildEmpty() {
            var box = new VisualElement(); box.AddToClassList("guild-empty");
            if (_guild == null) {
                var hint = new Label("아직 길드에 가입하지 않았어요."); hint.AddToClassList("hint"); box.Add(hint);
                // The button opens the guild sheet, which is where the guild search lives while
                // guildless.
                var bt = new Button(OpenGuild) { text = "길드 찾기" }; bt.AddToClassList("guild-empty-btn"); box.Add(bt);
            } else {
                var hint = new Label("[" + _guild.name + "] 길드 채팅입니다.\n먼저 인사를 건네보세요."); hint.AddToClassList("hint"); box.Add(hint);
            }
            return box;
        }

        // 엠블럼 i번째(0부터) id: em01, em02, ...
        static string EmblemId(int i) { return "em" + (i + 1).ToString("00"); }
        static Texture2D EmblemTex(string id) {
            // Only four-character ids starting with "em" are loaded from Resources/emblems;
            // anything else returns null.
            if (string.IsNullOrEmpty(id) || id.Length != 4 || !id.StartsWith("em")) return null;
            return Resources.Load<Texture2D>("emblems/" + id);
        }

        // ---- 레벨업 FX 입자 — 처음 그려진 순간부터 나이를 센다 ----
        // mode 1 is a dot and mode 2 a small square (see the draw loop in LevelUpFx). Bursts and
        // confetti carry their seed, so re-adding the same seed moves the existing particles
        // instead of making new ones.
        sealed class FxSp
        {
            /// <summary>
            /// born stays at -1 until the first pos, r or alpha call stamps the current time, so
            /// age counts from the first draw and not from creation.
            /// </summary>
            public float x, y, vx, vy, g, life = 0.6f, size = 3f, amp = 1f, born = -1f;
            public int mode = 1, seed = -1;
            public Color color = Color.white;
            float Age(float t) { if (born < 0f) born = t; return t - born; }
            /// <summary>
            /// Constant velocity plus gravity g, in px/s².
            /// </summary>
            public Vector2 pos(float t) { float a = Age(t); return new Vector2(x + vx * a, y + vy * a + 0.5f * g * a * a); }
            /// <summary>
            /// The radius shrinks linearly to 40% of size at the end of life; e.g. halfway it is
            /// 0.7×size and alpha is 0.75×amp.
            /// </summary>
            public float r(float t) { float k = Age(t) / life; return k >= 1f ? 0f : size * (1f - 0.6f * k); }
            public float alpha(float t) { float k = Age(t) / life; return k >= 1f ? 0f : amp * (1f - k * k); }
        }

        // 반짝이 하나 — rise px/s로 떠오르며 사라진다. size는 지름.
        static FxSp FxSpawn(float x, float y, float rise, float size = 6f, int mode = 1)
        {
            // The given size is a diameter and is stored as a radius. A negative vy moves the
            // particle up, since UI y grows downward.
            return new FxSp { x = x, y = y, vy = -rise, life = 0.6f, size = size * 0.5f, mode = mode, color = new Color(1f, 0.97f, 0.82f) };
        }

        // 터지는 불꽃 n개: 수명 동안 d0~d1 px 퍼진다. 같은 seed면 원점과 알파만 갱신한다.
        static void AddBurst(List<FxSp> parts, float x, float y, float d0, float d1, Color c, int n, float sz, float life, float alpha, int seed)
        {
            if (FxReseed(parts, seed, x, y, alpha)) return;
            var rnd = new System.Random(seed);
            for (int i = 0; i < n; i++)
            {
                float an = (float)rnd.NextDouble() * Mathf.PI * 2f;
                // Speed is distance divided by life, so each spark travels between d0 and d1 px
                // over its lifetime; e.g. 38 to 46 px over 0.95 s is 40 to 48 px/s.
                float sp = (d0 + (float)rnd.NextDouble() * (d1 - d0)) / life;
                parts.Add(new FxSp { x = x, y = y, vx = Mathf.Cos(an) * sp, vy = Mathf.Sin(an) * sp, life = life, size = sz * (0.6f + 0.4f * (float)rnd.NextDouble()), amp = alpha, seed = seed, color = c });
            }
        }

        // 색종이 한 줌 — 위로 튀었다가 떨어지는 네모 12개. confs에는 터진 자리를 남긴다.
        static void AddConfetti(List<FxSp> parts, List<FxConf> confs, float x, float y, int seed, Color c)
        {
            // A repeated seed only moves the existing pieces, so confs gets one entry per seed.
            if (FxReseed(parts, seed, x, y, 1f)) return;
            confs.Add(new FxConf { x = x, y = y, c = c });
            var rnd = new System.Random(seed);
            for (int i = 0; i < 12; i++)
            {
                // Launch angles are within ±1.1 rad of straight up, at 90 to 200 px/s. Gravity of
                // 420 px/s² pulls the pieces back down over a 1.1 to 1.5 s life.
                float an = -Mathf.PI / 2f + ((float)rnd.NextDouble() - 0.5f) * 2.2f;
                float sp = 90f + (float)rnd.NextDouble() * 110f;
                // Every other piece is a lighter shade of the colour.
                Color pc = i % 2 == 0 ? c : Color.Lerp(c, Color.white, 0.45f);
                parts.Add(new FxSp { x = x, y = y, vx = Mathf.Cos(an) * sp, vy = Mathf.Sin(an) * sp, g = 420f, life = 1.1f + (float)rnd.NextDouble() * 0.4f, size = 3f + (float)rnd.NextDouble() * 2f, mode = 2, seed = seed, color = pc });
            }
        }

        /// <summary>
        /// Updates the origin and alpha of every particle carrying this seed and reports whether
        /// any matched. Age is not reset, so matched particles keep fading on their original clock.
        /// </summary>
        static bool FxReseed(List<FxSp> parts, int seed, float x, float y, float alpha)
        {
            bool found = false;
            foreach (var q in parts)
                if (q.seed == seed) { q.x = x; q.y = y; q.amp = alpha; found = true; }
            return found;
        }

        static float FInOutSine(float k) { k = Mathf.Clamp01(k); return -(Mathf.Cos(Mathf.PI * k) - 1f) / 2f; }
        // 1에서 0으로 빠르게 줄어드는 감쇠
        static float FImpDec(float k) { k = Mathf.Clamp01(k); return (1f - k) * (1f - k); }
        static Vector2 FBez(float t, Vector2 a, Vector2 b, Vector2 c, Vector2 d)
        {
            float u = 1f - t;
            // Standard cubic Bézier in Bernstein form: t=0 gives a and t=1 gives d.
            return u * u * u * a + 3f * u * u * t * b + 3f * u * t * t * c + t * t * t * d;
        }

        // CSS 이징 이름(linear, ease, ease-in, ease-out, ease-in-out) 또는 "cubic-bezier(x1,y1,x2,y2)".
        static float FEase(float k, string ease)
        {
            k = Mathf.Clamp01(k);
            float x1, y1, x2, y2;
            switch (ease)
            {
                case "linear": return k;
                case "ease": x1 = 0.25f; y1 = 0.1f; x2 = 0.25f; y2 = 1f; break;
                case "ease-in": x1 = 0.42f; y1 = 0f; x2 = 1f; y2 = 1f; break;
                case "ease-out": x1 = 0f; y1 = 0f; x2 = 0.58f; y2 = 1f; break;
                case "ease-in-out": x1 = 0.42f; y1 = 0f; x2 = 0.58f; y2 = 1f; break;
                default:
                    // Takes the four numbers inside the parentheses and parses them with the
                    // invariant culture, so the decimal point is always '.'.
                    var a = ease.Substring(ease.IndexOf('(') + 1).TrimEnd(')').Split(',');
                    var inv = System.Globalization.CultureInfo.InvariantCulture;
                    x1 = float.Parse(a[0], inv); y1 = float.Parse(a[1], inv); x2 = float.Parse(a[2], inv); y2 = float.Parse(a[3], inv);
                    break;
            }
            // Newton steps find the curve parameter whose x is k; its y is the eased value.
            float s = k;
            // Up to eight Newton steps starting at s=k. The loop stops early when the x error is
            // under 1e-5 or the slope is too flat to divide by, and s is clamped to [0,1].
            for (int i = 0; i < 8; i++)
            {
                float dx = FBzAt(s, x1, x2) - k, sl = FBzSlope(s, x1, x2);
                if (Mathf.Abs(dx) < 1e-5f || Mathf.Abs(sl) < 1e-6f) break;
                s = Mathf.Clamp01(s - dx / sl);
            }
            return FBzAt(s, y1, y2);
        }
        /// <summary>
        /// One coordinate of a cubic Bézier whose end points are fixed at 0 and 1.
        /// </summary>
        static float FBzAt(float s, float p1, float p2) { float u = 1f - s; return 3f * u * u * s * p1 + 3f * u * s * s * p2 + s * s * s; }
        /// <summary>
        /// Derivative of FBzAt with respect to s, used as the Newton slope.
        /// </summary>
        static float FBzSlope(float s, float p1, float p2) { float u = 1f - s; return 3f * u * u * p1 + 6f * u * s * (p2 - p1) + 3f * s * s * (1f - p2); }

        // 구역명·성공률 HUD가 든 맨 위 요소를 루트의 맨 앞으로 올린다.
        void BringZoneHudToFront()
        {
            // Each HUD element's ancestor that is a direct child of _root is raised. _statRate's
            // ancestor is raised second, so it ends up in front if the two differ.
            foreach (var e in new VisualElement[] { _hdrFloor, _statRate })
            {
                var top = e;
                while (top != null && top.parent != _root) top = top.parent;
                top?.BringToFront();
            }
        }
    }
}
