/*
 * Replays a guild-raid hit result as an animated fight, plays the hot-time ticket celebration
 * overlay and keeps the hot-time countdown pill in sync, and supplies the lotto display helpers
 * plus two small notice and texture helpers. Most animation runs as UI Toolkit scheduled jobs that
 * re-read real time on each tick and stop themselves with Pause. The raid replay funnels every way
 * of finishing (last hit, tap, skip hook) into a single end routine that hands over to
 * GraidFightRun. The hot-time overlay claims _gacha as a busy slot and sets _hotHold to hide the
 * pill. Its cleanup clears both and calls HotPillRefresh to bring the pill back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalleNo.Core;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>
        /// Splits a cumulative damage total into raid stages whose HP grows by mul each stage,
        /// returning the stage number, the damage already dealt into that stage (front) and that
        /// stage's HP (cap). Example with hp0=500000, mul=1.6 and dmg=1,000,000: stage 1 is cleared
        /// with 500,000 left over, stage 2 has cap 800,000, so the result is (2, 500000, 800000).
        /// </summary>
        private static (int stage, long front, long cap) GStage(long dmg, long hp0, float mul)
        {
            int stage = 1;
            // A missing or non-positive base HP still gives a cap of 1, and negative damage counts
            // as none, so the loop always starts from sane values.
            long cap = Math.Max(1L, hp0);
            long front = Math.Max(0L, dmg);
            // The stage count stops at 99, which bounds the loop even when caps stop growing; at
            // stage 99 front may be larger than cap.
            while (front >= cap && stage < 99)
            {
                front -= cap;
                stage++;
                // Each next cap is the previous one times mul, rounded half away from zero, so
                // caps build on rounded values rather than on hp0 times a power of mul.
                cap = (long)Math.Round((double)cap * mul, MidpointRounding.AwayFromZero);
            }
            return (stage, front, cap);
        }

        /// <summary>
        /// Builds the raid sheet and replays r.hitDmg one hit per second on top of r.before, then
        /// settles on r.after. tick, feedback and end are local functions that share cur, i, ended
        /// and the scheduled jobs.
        /// </summary>
        private void PlayGRaid(GraidHitResult r)
        {
            OpenSheet("길드 레이드", null);
            _reopen = null;
            // Stage HP and growth come from the hit result first, then from the cached _graid
            // info, then from fixed defaults (500000 and 1.6).
            long hp0 = r.hp0 > 0 ? r.hp0 : _graid != null && _graid.hp0 > 0 ? _graid.hp0 : 500000L;
            float mul = r.mul > 0f ? r.mul : _graid != null && _graid.mul > 0f ? _graid.mul : 1.6f;
            string gname = _graid != null ? _graid.guildName : "";

            var wrap = new VisualElement(); wrap.AddToClassList("dg-fight");
            var stage = new VisualElement(); stage.AddToClassList("dg-stage"); stage.AddToClassList("gr-stage");
            var sbg = Resources.Load<Texture2D>("dungeon/graid");
            if (sbg != null) { stage.style.backgroundImage = new StyleBackground(sbg); stage.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Cover)); }
            var dim = new VisualElement(); dim.AddToClassList("gr-stage-dim"); dim.pickingMode = PickingMode.Ignore; stage.Add(dim);
            // An empty boss id falls back to the "graid" art, the same fallback later passed to
            // FightOpen.
            var boss = new BossArt(string.IsNullOrEmpty(r.bossId) ? "graid" : r.bossId, 128f);
            boss.AddToClassList("dg-fight-boss"); stage.Add(boss);
            var tag = new Label(); tag.AddToClassList("gr-stage-tag"); tag.pickingMode = PickingMode.Ignore; stage.Add(tag);
            wrap.Add(stage);

            float bob0 = Time.realtimeSinceStartup;
            float fade = 1f;
            IVisualElementScheduledItem bobJob = null;
            // Pans the stage background up and down on a sine wave, 28% ± 8% vertical position
            // with a period of about 12.6 s, refreshed every 16 ms.
            bobJob = boss.schedule.Execute(() =>
            {
                float t = Time.realtimeSinceStartup - bob0;
                stage.style.backgroundPositionY = new StyleBackgroundPosition(new BackgroundPosition(BackgroundPositionKeyword.Center, Length.Percent(28f + Mathf.Sin(t * 0.5f) * 8f)));
            }).Every(16);

            var nm = new Label(r.boss); nm.AddToClassList("dg-fight-name"); wrap.Add(nm);
            var bar = new VisualElement(); bar.AddToClassList("dg-hp");
            var fill = new VisualElement(); fill.AddToClassList("dg-hp-fill"); fill.AddToClassList("gr-hp-fill"); bar.Add(fill);
            var hpl = new Label(); hpl.AddToClassList("dg-hp-t"); bar.Add(hpl);
            wrap.Add(bar);
            // cur is the running damage total. Everything shown is derived from it through GStage,
            // so the bar and labels only need cur to be updated.
            long cur = Math.Max(0L, r.before);
            long shownStage = GStage(cur, hp0, mul).stage;
            // The fill width is the share of the current stage already dealt, and the text shows
            // the stage and the HP still remaining. Example: front 500,000 of cap 800,000 gives a
            // 62.5% fill and "300,000 / 800,000" in Big's format.
            void refresh()
            {
                var g = GStage(cur, hp0, mul);
                fill.style.width = new StyleLength(new Length(Math.Min(100f, g.front * 100f / g.cap), LengthUnit.Percent));
                hpl.text = "단계 " + g.stage + "   " + Big(Math.Max(0L, g.cap - g.front)) + " / " + Big(g.cap);
            }
            refresh();

            // The time limit in seconds equals the hit count, with 60 as the fallback, which
            // matches the one-hit-per-second tick below.
            int limit = r.hits > 0 ? r.hits : 60;
            var tbar = new VisualElement(); tbar.AddToClassList("dg-tbar");
            var tfill = new VisualElement(); tfill.AddToClassList("dg-tbar-fill"); tbar.Add(tfill);
            var tl = new Label(limit + "초"); tl.AddToClassList("dg-tbar-t"); tbar.Add(tl);
            wrap.Add(tbar);
            float tStart = Time.realtimeSinceStartup;
            IVisualElementScheduledItem tjob = null;
            // Shrinks the time bar from full to empty over limit seconds and shows whole seconds
            // left, truncated toward zero.
            tjob = tbar.schedule.Execute(() =>
            {
                float f = Mathf.Clamp01((Time.realtimeSinceStartup - tStart) / limit);
                tfill.style.width = new StyleLength(new Length((1f - f) * 100f, LengthUnit.Percent));
                tl.text = (int)Mathf.Max(0f, limit - (Time.realtimeSinceStartup - tStart)) + "초";
                // Once the time is used up, the timer job pauses itself and drops its handle so
                // end does not pause it again.
                if (f >= 1f) { tjob?.Pause(); tjob = null; }
            }).Every(33);

            _sheetBody.Add(wrap);

            // n is the number of hits to replay and i is the index of the next one.
            int n = r.hitDmg == null ? 0 : r.hitDmg.Length, i = 0;
            var rnd = new System.Random();
            IVisualElementScheduledItem job = null;
            bool ended = false;
            // The optional fight view starts from the stage split of the starting damage. If
            // FightOpen returns null, every fv update below is skipped.
            var fv = FightOpen("길드 레이드" + (string.IsNullOrEmpty(gname) ? "" : " · " + gname), r.boss, string.IsNullOrEmpty(r.bossId) ? "graid" : r.bossId, GStage(cur, hp0, mul).front, GStage(cur, hp0, mul).cap, limit);
            bool fvEnded = false;
            // Tapping the fight, the shared _dgSkip hook and the fight view's skip button all lead
            // to the same end, so a skip jumps straight to the final result.
            FightTapSkip(wrap, () => end());
            _dgSkip = () => end();
            if (fv != null) fv.Skip = () => end();
            // With no hits there is nothing to replay, so the fight ends at once and the tick job
            // is never created.
            if (n == 0)
            {
                end();
                return;
            }
            job = wrap.schedule.Execute(tick).Every(1000);

            // Runs once per second. It guards against ticks that arrive after end and ends the
            // fight if it runs past the last hit.
            void tick()
            {
                if (ended) return;
                if (i >= n) { end(); return; }
                long hit = r.hitDmg[i];
                i++;
                feedback(hit, i >= n);
            }

            // Applies one hit to the running total. It plays a stage-up cue when the stage changes
            // and a normal hit cue otherwise, then ends the fight after the last hit.
            void feedback(long hit, bool lastHit)
            {
                cur += hit;
                var now = GStage(cur, hp0, mul);
                refresh();
                if (fv != null && !fvEnded) fv.Set(now.front, now.cap);
                // A stage change shows the new stage tag and the crit sound in place of the
                // per-hit effect for that hit.
                if (now.stage != shownStage)
                {
                    shownStage = now.stage;
                    tag.text = "단계 " + now.stage;
                    Sfx.Play("crit");
                }
                else
                {
                    // A hit counts as big when it is at least 15% of the current stage HP.
                    // Example: with cap 800,000, a hit of 120,000 or more plays boss_hit.
                    bool big = hit >= now.cap * 0.15f;
                    Sfx.Play(big ? "boss_hit" : "click");
                    // rnd.Next(6) <= 2 covers 0, 1 and 2, so about half the hit popups read "강타!"
                    // and the rest show the damage.
                    if (fv != null && !fvEnded) fv.Fx(big ? "crit" : "hit", rnd.Next(6) <= 2 ? "강타!" : "-" + Big(hit));
                }
                if (lastHit) end();
            }

            // Finishes the replay. It can be reached several times through the skip paths, but
            // only the first call does the work.
            void end()
            {
                // The jobs are paused before the ended check, so even a repeat call leaves no job
                // running.
                job?.Pause(); job = null;
                tjob?.Pause(); tjob = null;
                if (ended) return;
                ended = true;
                // The final total is taken from r.after, not from the summed hits, so a skipped
                // replay still lands on the recorded result.
                cur = r.after;
                refresh();
                tfill.style.width = new StyleLength(new Length(0f, LengthUnit.Percent));
                tl.text = "시간초과";
                _dgSkip = null;
                // The fight view is marked ended and its skip is detached, so feedback and later
                // taps stop touching it.
                if (fv != null && !fvEnded) { fvEnded = true; fv.Skip = null; }
                // The final record is the damage gained in this run. Example: before 1,200,000 and
                // after 1,450,000 show 250,000, and a negative gain shows 0.
                var fin = new Label("최종 기록 " + Big(Math.Max(0L, cur - Math.Max(0L, r.before))));
                fin.AddToClassList("dg-fight-name");
                wrap.Add(fin);
                // Hands the built elements and the settled stage values to GraidFightRun, which
                // takes over what follows the fight.
                new GraidFightRun { owner = this, r = r, hp0 = hp0, mul = mul, gname = gname, wrap = wrap, stage = stage, boss = boss, fill = fill, hpl = hpl, tl = tl, tfill = tfill, fv = fv, shownStage = (int)shownStage }.EndFight();
            }
        }

        /// <summary>
        /// Returns a 64-pixel white strip whose alpha rises from one end to the other, 1×64 when
        /// vertical and 64×1 otherwise. Each orientation is built once and kept in a static field.
        /// </summary>
        private static Texture2D HotRamp(bool vertical)
        {
            var tex = vertical ? _hotRampV : _hotRampH;
            if (tex != null) return tex;
            // Clamp wrapping and bilinear filtering let the strip stretch over a whole edge band
            // as a smooth gradient with no wrap-around at the ends.
            tex = new Texture2D(vertical ? 1 : 64, vertical ? 64 : 1, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            var px = new Color32[64];
            for (int i = 0; i < 64; i++)
            {
                // Alpha follows the square of the sample position. Example: i=0 gives f≈0.008 and
                // alpha 0, i=32 gives f≈0.51 and alpha 65, and i=63 gives alpha 251.
                float f = (i + 0.5f) / 64f;
                px[i] = new Color32(255, 255, 255, (byte)(255f * f * f));
            }
            tex.SetPixels32(px);
            tex.Apply();
            if (vertical) _hotRampV = tex; else _hotRampH = tex;
            return tex;
        }

        /// <summary>
        /// Plays the hot-time ticket animation on an overlay over the whole root. all picks the
        /// channel-wide variant with a glowing edge frame, mult and mins fill the texts, and one 16
        /// ms job drives every element until its cleanup removes the overlay.
        /// </summary>
        private void HotUseFx(bool all, float mult, int mins)
        {
            // Does nothing if there is no root or if another overlay already holds the _gacha
            // slot, so only one such overlay runs at a time.
            if (_root == null || _gacha != null) return;
            // _hotHold keeps HotPillRefresh from showing the pill while the animation plays. The
            // final cleanup clears it.
            _hotHold = true;
            float W = Mathf.Max(300f, _root.layout.width);
            float H = Mathf.Max(480f, _root.layout.height);
            // U scales every size against a 380-wide layout. Example: a 760-wide root gives U=2,
            // so the 160-unit ticket is drawn at 320.
            float U = W / 380f;
            var over = new VisualElement();
            over.style.position = Position.Absolute;
            over.style.left = 0f; over.style.top = 0f; over.style.right = 0f; over.style.bottom = 0f;
            _root.Add(over);
            over.BringToFront();
            // Claiming _gacha here is what makes the guard above reject a second call until the
            // cleanup clears it.
            _gacha = over;

            var dim = MakeBox(over, 0f, 0f, W, H);
            dim.style.backgroundColor = new StyleColor(new Color(0.03f, 0.04f, 0.05f, 1f));
            dim.style.opacity = new StyleFloat(0f);
            float cx = W / 2f, cy = H * 0.48f, S = 160f * U;
            var glow = MakeBox(over, cx - 170f * U, cy - 170f * U, 340f * U, 340f * U);
            glow.style.backgroundImage = new StyleBackground(FxSoft());
            glow.style.unityBackgroundImageTintColor = new StyleColor(new Color(1f, 0.62f, 0.2f));
            glow.style.opacity = new StyleFloat(0f);
            var tex = Resources.Load<Texture2D>("items/tk_hot");
            var ticket = MakeBox(over, cx - S / 2f, cy - S / 2f, S, S);
            if (tex != null) ticket.style.backgroundImage = new StyleBackground(tex);
            var cap = new Label((all ? "다같이 핫타임" : "혼자 핫타임") + " ×" + mult.ToString("0.#")) { pickingMode = PickingMode.Ignore };
            cap.AddToClassList("hotfx-cap");
            cap.style.position = Position.Absolute; cap.style.left = 0f; cap.style.width = W; cap.style.top = cy + S * 0.62f;
            over.Add(cap);
            cap.style.opacity = new StyleFloat(0f);
            // 글귀 양옆에서 안쪽을 가리키는 금빛 삼각 장식
            VisualElement Tri(bool left)
            {
                float ts = 12f * U;
                var t = new Tri(ts, new Color(1f, 0.82f, 0.35f), new Color(0.6f, 0.35f, 0.05f)) { pickingMode = PickingMode.Ignore };
                t.style.left = left ? cx - 120f * U - ts : cx + 120f * U;
                t.style.top = cy + S * 0.62f + 4f * U;
                t.style.rotate = new Rotate(new Angle(left ? 90f : -90f));
                over.Add(t);
                return t;
            }
            VisualElement hl = Tri(true), hr = Tri(false);
            var flash = MakeBox(over, 0f, 0f, W, H);
            flash.style.backgroundColor = new StyleColor(new Color(1f, 0.95f, 0.8f));
            flash.style.opacity = new StyleFloat(0f);

            var rnd = new System.Random();
            var fl = new List<(VisualElement, Vector2, float, float)>();
            for (int i = 0; i < 34; i++)
            {
                // Flare directions spread about ±1.6 rad around straight up, so the sparks fan out
                // mostly upward from the ticket.
                float ang = -Mathf.PI / 2f + ((float)rnd.NextDouble() - 0.5f) * 3.2f;
                float dist = (160f + (float)rnd.NextDouble() * 260f) * 1.2f * U;
                float size = (18f + (float)rnd.NextDouble() * 30f) * U;
                var p = MakeBox(over, cx - size / 2f, cy - size / 2f, size, size);
                p.style.backgroundImage = new StyleBackground(FxSoft());
                p.style.unityBackgroundImageTintColor = new StyleColor(rnd.NextDouble() < 0.4 ? new Color(1f, 0.93f, 0.7f) : rnd.NextDouble() < 0.6 ? new Color(1f, 0.62f, 0.18f) : new Color(1f, 0.32f, 0.1f));
                p.style.opacity = new StyleFloat(0f);
                // Each flare stores its element, its final offset from the centre, its life in
                // seconds (0.5 to 1.1) and its size, which is used to centre it.
                fl.Add((p, new Vector2(Mathf.Cos(ang) * dist, Mathf.Sin(ang) * dist), 0.5f + (float)rnd.NextDouble() * 0.6f, size));
            }

            // The ticket flies toward the notice line if it has been laid out, otherwise toward a
            // fixed area near the top left. The target point is the middle of at most the first
            // 90U of that area.
            Rect at = (_noticeLine != null && _noticeLine.worldBound.width > 0f) ? RootRect(_noticeLine) : new Rect(60f * U, 120f * U, 90f * U, 24f * U);
            var tgt = new Vector2(at.x + Mathf.Min(at.width, 90f * U) * 0.5f, at.center.y);
            var orbs = new List<(VisualElement, Vector2, float, float)>();
            for (int i = 0; i < 10; i++)
            {
                float os = 30f * U;
                var o = MakeBox(_root, 0f, 0f, os, os);
                o.style.backgroundImage = new StyleBackground(FxSoft());
                o.style.unityBackgroundImageTintColor = new StyleColor(new Color(1f, 0.7f, 0.22f));
                o.style.opacity = new StyleFloat(0f);
                // Orbs are parented to the root, not the overlay, and carry a start delay of 30 ms
                // per index and a travel distance of 80U to 140U.
                orbs.Add((o, new Vector2(cx + ((float)rnd.NextDouble() - 0.5f) * 120f * U, cy), i * 0.03f, (80f + (float)rnd.NextDouble() * 60f) * U));
            }
            var puff = new List<(VisualElement, Vector2, float)>();

            var frame = new List<VisualElement>();
            // Only the channel-wide variant gets the four orange edge bands. The solo variant
            // leaves frame empty, which changes the path taken at 0.55 s.
            if (all)
            {
                var tint = new Color(1f, 0.45f, 0.12f);
                var tT = MakeBox(_root, 0f, 0f, W, 70f * U);
                tT.style.backgroundImage = new StyleBackground(HotRamp(true));
                tT.style.unityBackgroundImageTintColor = new StyleColor(tint);
                // The top and left bands are flipped with a negative scale so their ramps mirror
                // those of the bottom and right bands.
                tT.style.scale = new StyleScale(new Scale(new Vector2(1f, -1f)));
                var tB = MakeBox(_root, 0f, H - 100f * U, W, 100f * U);
                tB.style.backgroundImage = new StyleBackground(HotRamp(true));
                tB.style.unityBackgroundImageTintColor = new StyleColor(tint);
                var tL = MakeBox(_root, 0f, 0f, 56f * U, H);
                tL.style.backgroundImage = new StyleBackground(HotRamp(false));
                tL.style.unityBackgroundImageTintColor = new StyleColor(tint);
                tL.style.scale = new StyleScale(new Scale(new Vector2(-1f, 1f)));
                var tR = MakeBox(_root, W - 56f * U, 0f, 56f * U, H);
                tR.style.backgroundImage = new StyleBackground(HotRamp(false));
                tR.style.unityBackgroundImageTintColor = new StyleColor(tint);
                foreach (var t in new[] { tT, tB, tL, tR })
                {
                    t.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(Length.Percent(100), Length.Percent(100)));
                    t.style.opacity = new StyleFloat(0f);
                    frame.Add(t);
                }
            }

            var log = _root.Q("log");
            // The announcement band sits just below the top of the chat log if it has a height,
            // otherwise at 24% of the root height.
            float bandY = (log != null && log.worldBound.height > 0f) ? RootRect(log).y + 8f * U : H * 0.24f;
            var band = MakeBox(_root, 18f * U, bandY, W - 36f * U, 54f * U);
            band.AddToClassList("hotfx-band");
            band.style.opacity = new StyleFloat(0f);
            var bi = MakeBox(band, 8f * U, 5f * U, 44f * U, 44f * U);
            if (tex != null) bi.style.backgroundImage = new StyleBackground(tex);
            var bt = new Label(all ? "다같이 핫타임!" : "혼자 핫타임!") { pickingMode = PickingMode.Ignore };
            bt.AddToClassList("hotfx-band-t");
            bt.style.position = Position.Absolute;
            bt.style.left = 60f * U;
            bt.style.top = 7f * U;
            band.Add(bt);
            // Durations that are whole hours are shown in hours and the rest in minutes. Example:
            // 120 shows "2시간" and 90 shows "90분".
            var bs = new Label((all ? "채널 모두 채굴 골드 ×" : "나만 채굴 골드 ×") + mult.ToString("0.#") + " · " + (mins >= 60 && mins % 60 == 0 ? (mins / 60) + "시간" : mins + "분")) { pickingMode = PickingMode.Ignore };
            bs.AddToClassList("hotfx-band-s");
            bs.style.position = Position.Absolute;
            bs.style.left = 60f * U;
            bs.style.top = 29f * U;
            band.Add(bs);
            float tOpen = -1f;
            bool overGone = false, done = false;
            bool landed = false;
            float t0 = Time.realtimeSinceStartup, jump = 0f;
            over.RegisterCallback<PointerDownEvent>(_ => { if (jump < 0.55f) { jump = 0.55f; Sfx.Play("click"); } }, TrickleDown.NoTrickleDown);
            IVisualElementScheduledItem job = null;
            // The animation timeline is keyed to real time since t0. The dim and glow fade in over
            // the first 0.32 s, and the ticket flies to the notice line from 0.55 s to 2.8 s.
            // About 2.3 s in it lands with a burst, and the band stays up for 3 s before
            // everything is removed.
            job = _root.schedule.Execute(() =>
            {
                float t = Time.realtimeSinceStartup - t0;
                jump = Mathf.Clamp01(jump + 0.016f / 2.8f);

                // inT ramps from 0 to 1 over 0.32 s, and settleT ramps from 0.8 s to 1.3 s to damp
                // the wobble.
                float inT = Mathf.Clamp01(t / 0.32f);
                float settleT = Mathf.Clamp01((t - 0.8f) / 0.5f);
                float shake = Mathf.Sin(t * 16f) * (1f - settleT) * Mathf.Min(t, 0.7f) * 14f * U;
                dim.style.opacity = new StyleFloat(Mathf.Min(0.7f, 0.7f * inT));
                var gscale = new Vector2(1f, 1f);
                glow.style.scale = new StyleScale(new Scale(gscale));
                glow.style.opacity = new StyleFloat(Mathf.Min(0.95f, inT) + Mathf.Sin(t * 6f) * 0.1f);
                ticket.style.left = cx - S / 2f + shake;
                ticket.style.top = cy - S / 2f;
                ticket.style.scale = new StyleScale(new Scale(new Vector2(1f, 1f)));
                ticket.style.rotate = new StyleRotate(new Rotate(Mathf.Sin(t * 7f) * 8f * (1f - settleT)));

                // At 0.55 s the overlay stops taking pointer input so the chat below can be used.
                // The solo variant also hides the dim, glow and ticket there.
                if (!overGone && t > 0.55f)
                {
                    overGone = true;
                    over.pickingMode = PickingMode.Ignore;
                    if (frame.Count == 0)
                    {
                        dim.style.opacity = new StyleFloat(0f);
                        glow.style.display = ticket.style.display = DisplayStyle.None;
                    }
                    else
                        foreach (var f in frame) f.style.opacity = new StyleFloat(1f);
                }
                // In the channel-wide variant the dim fades to 0.7 over 0.3 s, and the frame stays
                // lit until 2.85 s and then fades out over 0.35 s.
                if (frame.Count > 0)
                {
                    float fi = Mathf.Clamp01((t - 0.55f) / 0.3f);
                    dim.style.opacity = new StyleFloat(0.7f * fi);
                    float fo = overGone ? Mathf.Clamp01((t - (0.55f + 2.3f)) / 0.35f) : 0f;
                    foreach (var f in frame)
                        f.style.opacity = new StyleFloat((overGone ? 1f - fo : 0f));
                }

                // cash marks the flight window from 0.55 s to 2.8 s, and tk is the normalised
                // flight time within it.
                bool cash = t > 0.55f && t <= 2.8f;
                float tk = cash ? (t - 0.55f) / 2.25f : 2.25f;
                // rise eases the flight with smoothstep. Example: t=1.675 gives tk=0.5 and
                // rise=0.5, so the ticket is halfway, scaled to 0.59, with opacity 0.56.
                float rise = cash ? tk * tk * (3f - 2f * tk) : 1f;
                float bx = cx + (tgt.x - cx) * rise;
                // At rise 0 the ticket starts 210U above the centre, and it ends on the target
                // point.
                float by = cy - 210f * U * (1f - rise) + (tgt.y - cy) * rise;
                float s = 1f - rise * 0.82f;
                // During the flight the ticket fades from 1 to 0.12 and shrinks to 0.18 of its
                // size. The glow fades further over the second half of the flight.
                float co = cash ? 1f - rise * (1f - 0.12f) : (t > 0.55f ? 1f : 0f);
                ticket.style.left = bx - S / 2f;
                ticket.style.top = by - S / 2f;
                ticket.style.scale = new StyleScale(new Scale(new Vector2(s, s)));
                ticket.style.rotate = new StyleRotate(new Rotate(0f));
                ticket.style.opacity = new StyleFloat(co);
                glow.style.scale = new StyleScale(new Scale(new Vector2(1f, 1f)));
                glow.style.opacity = new StyleFloat(co * (cash && rise > 0.5f ? 1f - (rise - 0.5f) / 0.5f : 1f));

                // Each orb waits for its delay, then moves out from the ticket's current position
                // along the angle of its stored vector with an ease-in-out curve over 0.55 s. Orbs
                // are only visible during the flight, fading in over their first 0.5 s.
                for (int i = 0; i < orbs.Count; i++)
                {
                    var (o, vel, delay, dist) = orbs[i];
                    float ot = t - 0.55f - delay;
                    float ofade = cash && ot >= 0f && ot < 0.5f ? ot / 0.5f * (1f - (rise - 0.55f) / 0.45f) : 0f;
                    float on = Mathf.Clamp01(ot / 0.55f), om = on < 0.5f ? 2f * on * on : 1f - Mathf.Pow(-2f * on + 2f, 2f) / 2f;
                    float rad = dist * om;
                    float os = 30f * U;
                    o.style.left = bx + Mathf.Cos(Mathf.Atan2(vel.y, vel.x)) * rad - os / 2f;
                    o.style.top = by + Mathf.Sin(Mathf.Atan2(vel.y, vel.x)) * rad - os / 2f;
                    o.style.scale = new StyleScale(new Scale(new Vector2(1f - om * 0.12f, 1f - om * 0.12f)));
                    o.style.opacity = new StyleFloat(ofade);
                }
                // The landing fires once, when the eased flight passes 0.88 (about 2.3 s in).
                // tOpen records that moment for the burst, spark and close timings that follow.
                if (cash && rise > 0.88f && !landed)
                {
                    landed = true;
                    tOpen = Time.realtimeSinceStartup;
                    over.pickingMode = PickingMode.Ignore;
                    if (!overGone) { overGone = true; frame.Clear(); dim.style.opacity = new StyleFloat(0f); glow.style.display = ticket.style.display = DisplayStyle.None; }
                    flash.style.opacity = new StyleFloat(0.7f);
                    // The notice line and sheet body are squashed to 112% width and 88% height for
                    // 110 ms, together with the flash, to make the impact visible.
                    var sq = new Vector2(1f + 0.12f, 1f - 0.12f);
                    _noticeLine.style.scale = _sheetBody.style.scale = new StyleScale(new Scale(sq));
                    _root.schedule.Execute(() => { flash.style.opacity = new StyleFloat(0f); _noticeLine.style.scale = _sheetBody.style.scale = new StyleScale(new Scale(Vector2.one)); }).ExecuteLater(110);
                    Sfx.Play("crit");
                    var hpos = new Vector2(tgt.x, tgt.y);
                    float hrad = 14f * U;
                    // Twelve thin sparks are placed in a ring 30° apart around the target and
                    // rotated to point outward. They go into puff, which scales and fades them out
                    // over 0.26 s.
                    for (int i = 0; i < 12; i++)
                    {
                        float a = Mathf.PI * 2f / 12f * i;
                        var sparks = MakeBox(_root, hpos.x - 1f, hpos.y - hrad * 0.25f, 2f, hrad * 0.5f);
                        sparks.style.position = Position.Absolute;
                        sparks.style.left = hpos.x + Mathf.Cos(a) * hrad * 0.4f + (float)(rnd.NextDouble() - 0.12f) * 4f;
                        sparks.style.top = hpos.y + Mathf.Sin(a) * hrad * 0.4f + (float)(rnd.NextDouble() - 0.12f) * 4f;
                        sparks.style.width = new StyleLength(2f);
                        sparks.style.height = new StyleLength(hrad * 0.5f);
                        sparks.style.backgroundColor = new StyleColor(new Color(1f, 0.95f, 0.7f, 0.9f));
                        sparks.style.borderTopLeftRadius = sparks.style.borderTopRightRadius = sparks.style.borderBottomLeftRadius = sparks.style.borderBottomRightRadius = new StyleLength(1f);
                        sparks.style.scale = new StyleScale(new Scale(new Vector2(1f, 1f)));
                        sparks.style.rotate = new StyleRotate(new Rotate(a * 180f / Mathf.PI + 90f));
                        puff.Add((sparks, new Vector2(1f, 1f), 0.26f));
                    }
                    // The burst dots are inserted at the front of fl so their stagger starts
                    // first. This pushes the earlier flares 26 × 4 ms later.
                    for (int i = 0; i < 26; i++)
                    {
                        float ang = -Mathf.PI / 2f + ((float)rnd.NextDouble() - 0.5f) * 3.3f;
                        float pdist = (140f + (float)rnd.NextDouble() * 240f) * 1.2f * U;
                        float psize = (7f + (float)rnd.NextDouble() * 9f) * U;
                        var pd = MakeBox(over, cx - 4f * U, cy - 4f * U, 8f * U, 8f * U);
                        pd.style.backgroundColor = new StyleColor(rnd.NextDouble() < 0.35 ? new Color(1f, 0.93f, 0.7f) : rnd.NextDouble() < 0.55 ? new Color(1f, 0.6f, 0.2f) : new Color(1f, 0.3f, 0.12f));
                        pd.style.width = pd.style.height = new StyleLength(psize);
                        pd.style.opacity = new StyleFloat(1f);
                        fl.Insert(0, (pd, new Vector2(Mathf.Cos(ang) * pdist, Mathf.Sin(ang) * pdist), 0.45f + (float)rnd.NextDouble() * 0.3f, 0.16f + (float)rnd.NextDouble() * 0.12f));
                    }
                    var ring = MakeBox(over, cx - 40f * U, cy - 40f * U, 80f * U, 80f * U);
                    ring.style.backgroundImage = new StyleBackground(Frame(new Color(1f, 0.85f, 0.4f, 0.75f)));
                    ring.style.opacity = new StyleFloat(0.8f);
                    // The ring is added with no movement and zero life, which the flare loop
                    // treats as already finished.
                    fl.Add((ring, new Vector2(0f, 0f), 0f, 0.6f));
                    band.style.opacity = new StyleFloat(1f);
                }
                for (int i = 0; i < fl.Count; i++)
                {
                    var (p, vel, life, size) = fl[i];
                    // Before landing, raw is fixed past every flare's life, so the flares stay
                    // invisible. After landing, each flare starts 4 ms after the one before it and
                    // moves linearly from the centre to its offset while fading out.
                    float raw = landed ? Time.realtimeSinceStartup - tOpen - i * 0.004f : (2.8f - 0.55f) + 0.02f;
                    if (raw < 0f) continue;
                    float pt = Mathf.Clamp01(raw / life);
                    float fo = 1f - pt;
                    p.style.left = cx + vel.x * pt - size / 2f;
                    p.style.top = cy + vel.y * pt - size / 2f;
                    p.style.scale = new StyleScale(new Scale(Vector2.one));
                    p.style.opacity = new StyleFloat(fo);
                }
                // The loop runs backwards so RemoveAt does not shift entries that have not been
                // visited yet. Each spark grows from 0.8 to 1.3 of its scale and fades from 0.7 to
                // 0, then leaves the tree.
                for (int k = puff.Count - 1; k >= 0; k--)
                {
                    var (ring, grow, life) = puff[k];
                    float pt = Mathf.Clamp01((Time.realtimeSinceStartup - tOpen) / life);
                    ring.style.scale = new StyleScale(new Scale(grow * (0.8f + pt * 0.5f)));
                    ring.style.opacity = new StyleFloat(0.7f * (1f - pt));
                    if (pt >= 1f) { ring.RemoveFromHierarchy(); puff.RemoveAt(k); }
                }

                // Three seconds after landing, done makes this run once. The band and flares are
                // removed after 400 ms, and the rest of the teardown waits 520 ms.
                if (tOpen > 0f && !done && Time.realtimeSinceStartup - tOpen >= 3f)
                {
                    done = true;
                    band.schedule.Execute(() => { band.style.opacity = new StyleFloat(0f); }).ExecuteLater(400);
                    foreach (var (p, _, _, _) in fl) p.schedule.Execute(() => p.RemoveFromHierarchy()).ExecuteLater(400);
                    // The teardown stops the animation job and removes the overlay pieces. It then
                    // releases the _gacha and _hotHold flags, restores the pill and shows the
                    // current rolling notice if there is one.
                    orbs[0].Item1.schedule.Execute(() =>
                    {
                        foreach (var o in orbs) o.Item1.RemoveFromHierarchy();
                        job?.Pause(); job = null;
                        dim.parent?.Remove(dim);
                        glow.parent?.Remove(glow);
                        ticket.parent?.Remove(ticket);
                        cap.parent?.Remove(cap);
                        hl.parent?.Remove(hl); hr.parent?.Remove(hr);
                        flash.parent?.Remove(flash);
                        foreach (var p in puff) p.Item1.parent?.Remove(p.Item1);
                        over.parent?.Remove(over);
                        _gacha = null;
                        _hotHold = false;
                        HotPillRefresh();
                        string live = _s.TimeNoticeRollText();
                        if (live != null) ShowNotice(live, false);
                    }).ExecuteLater(520);
                }
            }).Every(16);
        }

        /// <summary>
        /// Shows or hides the hot-time pill above the chat log and reschedules itself every second
        /// while a hot time is active.
        /// </summary>
        private void HotPillRefresh()
        {
            if (_root == null || _s == null) return;
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // An expired or missing hot time counts as multiplier 1, so only a live boost above 1
            // can make the pill active.
            float mMine = _s.hot != null && _s.hot.until > now ? _s.hot.mult : 1f;
            float mMe = _s.hotMe != null && _s.hotMe.until > now ? _s.hotMe.mult : 1f;
            // The personal boost wins only when its multiplier is strictly higher. Example: a
            // shared ×2 and a personal ×1.5 use the shared end time, and a tie also uses the
            // shared one.
            long until = mMe > mMine ? _s.hotMe.until : (mMine > 1f ? _s.hot.until : 0L);
            bool active = Mathf.Max(mMine, mMe) > 1f && until > now && !_hotHold;
            var log = _root.Q("log");
            // When inactive, held by the overlay, or with no attached log, the pill is hidden and
            // the self-repeating job is stopped. HotUseFx's cleanup calls this method again to
            // resume.
            if (!active || log == null || log.parent == null)
            {
                if (_hotPill != null) _hotPill.style.display = DisplayStyle.None;
                _hotPillJob?.Pause(); _hotPillJob = null;
                return;
            }
            // The pill is recreated if it was never made or has left its panel, for example after
            // the log area was rebuilt.
            if (_hotPill == null || _hotPill.panel == null)
            {
                _hotPill = new Label { pickingMode = PickingMode.Ignore };
                _hotPill.AddToClassList("hot-pill");
                log.parent.Add(_hotPill);
            }
            _hotPill.style.display = DisplayStyle.Flex;
            _hotPill.style.top = log.layout.y + 6f;
            // Remaining whole seconds are shown as minutes:seconds. Example: 305 s shows 05:04...
            // 05:05, and 7,200 s shows 120:00, because minutes are not capped at two digits.
            long left = (until - now) / 1000L;
            _hotPill.text = (mMe > mMine ? "혼자 핫타임 ×" + mMe.ToString("0.#") : "핫타임 ×" + mMine.ToString("0.#")) + "  ·  " + (left / 60).ToString("00") + ":" + (left % 60).ToString("00");
            // Only one repeating job is created, and it keeps calling this method until the pill
            // becomes inactive.
            if (_hotPillJob == null) _hotPillJob = _root.schedule.Execute(HotPillRefresh).Every(1000);
        }

        /// <summary>
        /// The server's ore list is used only when it has exactly 10 entries, one for each ball
        /// index 0 to 9; anything else falls back to the defaults.
        /// </summary>
        private string[] LottoOres => _lotto != null && _lotto.ores != null && _lotto.ores.Length == 10 ? _lotto.ores : LottoOresDefault;

        /// <summary>
        /// Turns a comma-separated string into ints. Null or empty input gives an empty array.
        /// </summary>
        private static int[] LottoParse(string csv)
        {
            if (string.IsNullOrEmpty(csv)) return new int[0];
            var parts = csv.Split(',');
            var a = new int[parts.Length];
            // An entry that fails to parse leaves a 0 in its slot rather than failing the whole
            // string. Example: "3,7,x" gives [3, 7, 0].
            for (int i = 0; i < parts.Length; i++) int.TryParse(parts[i], out a[i]);
            return a;
        }

        /// <summary>
        /// Counts how many ticket numbers appear in the winning set and maps the count to a rank: 1
        /// for five hits, 2 or 3 for four, 0 otherwise, and -1 for missing data.
        /// </summary>
        private static int LottoRank(int[] lt, int[] win, int bonus)
        {
            // Fewer than five winning numbers means the draw data is incomplete, so -1 tells the
            // caller no rank is known.
            if (lt == null || win == null || win.Length < 5) return -1;
            int hit = 0;
            foreach (int x in lt) if (Array.IndexOf(win, x) >= 0) hit++;
            if (hit == 5) return 1;
            // With four hits the bonus decides the rank. Example: ticket [1,2,3,4,9], winning
            // [1,2,3,4,5] and bonus 9 gives rank 2, and without the 9 the rank is 3.
            if (hit == 4) return Array.IndexOf(lt, bonus) < 0 ? 3 : 2;
            return 0;
        }

        /// <summary>
        /// Draws one lotto ball as a circle, using the radius of half the size, with the ore
        /// picture for index i inside it.
        /// </summary>
        private VisualElement LottoBall(int i, float size, bool hit = true, bool bonus = false)
        {
            var ball = new VisualElement { pickingMode = PickingMode.Ignore };
            ball.style.width = size; ball.style.height = size;
            ball.style.flexShrink = 0f;
            ball.style.borderTopLeftRadius = ball.style.borderTopRightRadius = ball.style.borderBottomLeftRadius = ball.style.borderBottomRightRadius = size / 2f;
            // A bonus ball is blue even when hit is true, a hit is gold and a miss is grey. The
            // border colours follow the same order.
            ball.style.backgroundColor = bonus ? new Color(0.55f, 0.78f, 0.95f) : hit ? new Color(1f, 0.93f, 0.7f) : new Color(0.9f, 0.92f, 0.94f);
            ball.style.borderTopWidth = ball.style.borderBottomWidth = ball.style.borderLeftWidth = ball.style.borderRightWidth = 1.5f;
            var border = bonus ? new Color(0.23f, 0.48f, 0.69f) : hit ? new Color(0.91f, 0.66f, 0.16f) : new Color(0.8f, 0.83f, 0.86f);
            ball.style.borderTopColor = ball.style.borderBottomColor = ball.style.borderLeftColor = ball.style.borderRightColor = border;
            ball.style.alignItems = Align.Center;
            ball.style.justifyContent = Justify.Center;
            // Indices outside 0 to 9 give an empty ball with no picture. A missed ball's picture
            // is drawn at 40% opacity.
            if (i >= 0 && i < 10)
            {
                var pic = new ItemArt(LottoOres[i], size * 0.72f) { pickingMode = PickingMode.Ignore };
                if (!hit) pic.style.opacity = 0.4f;
                ball.Add(pic);
            }
            return ball;
        }

        private VisualElement LottoRow(int[] lt, float size, int[] win = null)
        {
            var row = new VisualElement { pickingMode = PickingMode.Ignore };
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            foreach (int x in lt)
            {
                // With no winning set every ball is shown as a hit. Otherwise a ball is shown as a
                // hit only when its number is in win. Bonus styling is never set here.
                var b = LottoBall(x, size, win == null || Array.IndexOf(win, x) >= 0);
                b.style.marginRight = 3f;
                row.Add(b);
            }
            return row;
        }

        private Label LottoLabel(string text, int size, Color col, bool bold = true)
        {
            var l = new Label(text) { pickingMode = PickingMode.Ignore };
            l.style.fontSize = size;
            l.style.color = col;
            // Margins and padding are zeroed so the label takes up only its text's own size inside
            // the lotto cards.
            l.style.marginLeft = l.style.marginRight = l.style.marginTop = l.style.marginBottom = 0f;
            l.style.paddingLeft = l.style.paddingRight = l.style.paddingTop = l.style.paddingBottom = 0f;
            if (bold) l.style.unityFontDefinition = BoldFont;
            return l;
        }

        /// <summary>
        /// Makes a rounded card with the given background, inner padding and a 6-pixel gap below it
        /// for stacking cards.
        /// </summary>
        private VisualElement LottoCardBox(Color bg)
        {
            var box = new VisualElement();
            box.style.backgroundColor = bg;
            box.style.borderTopLeftRadius = box.style.borderTopRightRadius = box.style.borderBottomLeftRadius = box.style.borderBottomRightRadius = 12f;
            box.style.paddingLeft = box.style.paddingRight = 10f;
            box.style.paddingTop = box.style.paddingBottom = 8f;
            box.style.marginBottom = 6f;
            return box;
        }

        /// <summary>
        /// Formats the draw time for display. Without draw data it shows the fixed Sunday 19:00
        /// text.
        /// </summary>
        private string LottoWhen()
        {
            if (_lotto == null || _lotto.drawAt <= 0) return "일요일 19:00";
            // drawAt is epoch milliseconds shown at UTC+9. Only the hour and minute come from it;
            // the day word stays fixed.
            var t = DateTimeOffset.FromUnixTimeMilliseconds(_lotto.drawAt).ToOffset(TimeSpan.FromHours(9));
            return "일요일 " + t.Hour.ToString("00") + ":" + t.Minute.ToString("00");
        }

        /// <summary>
        /// Formats a remaining time with its two largest units. Zero or a negative value means the
        /// draw is due.
        /// </summary>
        private static string LottoLeft(long ms)
        {
            if (ms <= 0) return "곧 추첨";
            var t = TimeSpan.FromMilliseconds(ms);
            // Example: 90,061,000 ms is 1 day 1 h 1 min 1 s and shows "1일 1시간". 3,725,000 ms shows
            // "1시간 2분".
            if (t.TotalDays >= 1) return (int)t.TotalDays + "일 " + t.Hours + "시간";
            if (t.TotalHours >= 1) return t.Hours + "시간 " + t.Minutes + "분";
            return t.Minutes + "분 " + t.Seconds + "초";
        }

        // 알림 줄(notice-line)에 글을 띄운다. hot이면 핫타임 꾸밈을 켠다. 다음 RefreshStatus가 다시 덮어쓴다.
        void ShowNotice(string text, bool hot)
        {
            if (_noticeLine == null) return;
            _noticeLine.text = text;
            // hot set to false also removes the notice-hot class, so a plain notice clears an
            // earlier hot-time style.
            _noticeLine.EnableInClassList("notice-hot", hot);
        }

        // 가는 고리 텍스처(64×64) — 가장자리가 부드러운 c색 원 테두리.
        static Texture2D Frame(Color c)
        {
            const int S = 64;
            var tex = new Texture2D(S, S, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Bilinear;
            var px = new Color32[S * S];
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    // The ring is centred at radius 28 and about 4 px wide, fading over 1.5 px at
                    // each side.
                    float d = new Vector2(x + 0.5f - S / 2f, y + 0.5f - S / 2f).magnitude;
                    // Example values: distances from 26 to 30 get full alpha, 31 gives about 0.33,
                    // and at 24.5 or 31.5 and beyond the alpha is 0.
                    float a = Mathf.Clamp01(1f - (Mathf.Abs(d - 28f) - 2f) / 1.5f);
                    px[y * S + x] = new Color(c.r, c.g, c.b, c.a * a);
                }
            tex.SetPixels32(px); tex.Apply();
            return tex;
        }
    }
}
