/*
 * Runs the mining effect as a timeline: Tick advances the float t each frame and positions UI
 * elements from it. StepFx fires one-shot events when t crosses fixed marks, and PaintBeams and
 * PaintFront redraw vector shapes from the same t on Painter2D canvases. Tick sends the request at
 * 0.3 s and waits for owner._rfxGot before calling Build; after that, ok and the HitTime,
 * RevealTime, TextAt and ButtonsTime marks pick the success or failure branch. Particles live in
 * the shared parts list: StepFx spawns, moves and removes them, and PaintFront draws them.
 * SoldCard holds a sold card's state, builds its rows and fast-forwards its clock when the player
 * taps.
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
        // ══════════════════════════════ 채굴 연출 ══════════════════════════════

        private sealed partial class RefineFxRun
        {
            /// <summary>
            /// Draws, back to front in call order, the stream of 60 ore particles, the charge
            /// spikes around tgt, the success flare, rings, rays and streak, and the crack ring
            /// where the ore broke.
            /// </summary>
            internal void PaintBeams(Painter2D p, float w, float h)
            {
                // The particle stream starts when the ore breaks at 1.25 s. Once Build has run it
                // stops at HitTime; before Build it keeps running.
                if (t >= 1.25f && (!built || t < HitTime()))
                {
                    // Only on failure does the stream fade, keyed to RevealTime; on success and
                    // before Build, fade stays 0.
                    float fade = built && !ok ? FK(t, RevealTime(), 0.3f) : 0f;
                    for (int i = 0; i < 60; i++)
                    {
                        // Each particle retires at its own mark, from 2.4 s for i = 0 to about
                        // 2.79 s for i = 59, so the stream empties gradually.
                        if (FK(t, 2.4f + i / 60f * 0.4f, 0.5f) >= 1f)
                            continue;
                        Vector2 pos = OrePath(i, 60, t);
                        // Every third particle uses OC2; the rest use OC.
                        Color col = i % 3 == 0 ? OC2 : OC;
                        // Each particle is a 5×5 halo at 25% alpha under a 2×2 core at 95%.
                        p.fillColor = WithA(col, 0.25f * (1f - fade));
                        FxRect(p, pos.x - 2.5f, pos.y - 2.5f, 5f, 5f);
                        p.fillColor = WithA(col, 0.95f * (1f - fade));
                        FxRect(p, pos.x - 1f, pos.y - 1f, 2f, 2f);
                    }
                }

                // charge is zero once the hit has happened; before that, and always before Build,
                // it is keyed to 2.55 s.
                float charge = !built || t < HitTime() ? FK(t, 2.5500002f, 0.7f) : 0f;
                // On failure the spikes are still drawn for 0.2 s past RevealTime, overlapping the
                // gem blink in Tick.
                if (charge > 0f && (!built || ok || t < RevealTime() + 0.2f))
                {
                    for (int i = 0; i < 8; i++)
                    {
                        // Eight spikes spaced 2π/8 apart rotate at 3 rad/s. Each is a triangle
                        // from radius 10 out to 18 + 22·charge (29 at charge 0.5), 0.24 rad wide
                        // at the tip.
                        float ang = t * 3f + i * 6.283f / 8f;
                        float inner = 10f;
                        float outer = 18f + 22f * charge;
                        float half = 0.12f;
                        p.fillColor = WithA(OC2, 0.55f * charge);
                        p.BeginPath();
                        p.MoveTo(tgt + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * inner);
                        p.LineTo(tgt + new Vector2(Mathf.Cos(ang - half), Mathf.Sin(ang - half)) * outer);
                        p.LineTo(tgt + new Vector2(Mathf.Cos(ang + half), Mathf.Sin(ang + half)) * outer);
                        p.ClosePath();
                        p.Fill(FillRule.NonZero);
                    }
                }

                // Success-only burst, measured from the hit through since.
                if (built && ok && t >= HitTime())
                {
                    float since = t - HitTime();
                    float fade = 1f - FK(since, 0f, 1.2f);
                    if (fade > 0f)
                    {
                        p.fillColor = WithA(GOLDL, 0.85f * fade);
                        // A cross flare centred on tgt. The horizontal bar shrinks from 180 px
                        // wide (fade 1) to 40 px, and the vertical bar from 112 px to 24 px.
                        FxRect(p, tgt.x - 70f * fade - 20f, tgt.y - 1.5f, (70f * fade + 20f) * 2f, 3f);
                        FxRect(p, tgt.x - 1.5f, tgt.y - 44f * fade - 12f, 3f, (44f * fade + 12f) * 2f);
                        for (int i = 0; i < 2; i++)
                        {
                            // Two rings start 0.12 s apart. Each grows from radius 8 toward 158
                            // while its width thins from 4.8 to 0.8 and its alpha drops.
                            float ring = FK(since, i * 0.12f, 0.8f);
                            if (ring > 0f && ring < 1f)
                            {
                                p.strokeColor = WithA(i == 0 ? GOLDL : OC, 1f - ring);
                                p.lineWidth = 4f * (1f - ring) + 0.8f;
                                p.BeginPath();
                                p.Arc(tgt, 8f + 150f * FOut(ring), 0f, 360f, ArcDirection.Clockwise);
                                p.Stroke();
                            }
                        }
                        for (int i = 0; i < 12; i++)
                        {
                            float ang = t * 0.8f + i * 6.283f / 12f;
                            // Twelve thin rays turn slowly at 0.8 rad/s and shorten from 110 to 66
                            // px as fade falls to 0.
                            float len = 110f * (0.6f + 0.4f * fade);
                            float half = 0.05f;
                            p.fillColor = WithA(GOLDL, 0.35f * fade);
                            p.BeginPath();
                            p.MoveTo(tgt);
                            p.LineTo(tgt + new Vector2(Mathf.Cos(ang - half), Mathf.Sin(ang - half)) * len);
                            p.LineTo(tgt + new Vector2(Mathf.Cos(ang + half), Mathf.Sin(ang + half)) * len);
                            p.ClosePath();
                            p.Fill(FillRule.NonZero);
                        }
                    }
                    // The streak is drawn even after the flare has faded out, since it sits
                    // outside the fade check.
                    float streak = FK(since, 0.1f, 0.45f);
                    if (streak > 0f && streak < 1f)
                    {
                        // The streak runs from tgt toward (190, 318), the point where Tick centres
                        // the item glow, as a 3 px bright line over a 10 px line at 30%.
                        Vector2 end = tgt + (new Vector2(190f, 318f) - tgt) * FOut(streak);
                        p.strokeColor = WithA(GOLDL, 1f - streak);
                        p.lineWidth = 3f;
                        p.BeginPath();
                        p.MoveTo(tgt);
                        p.LineTo(end);
                        p.Stroke();
                        p.strokeColor = WithA(GOLDL, 0.3f * (1f - streak));
                        p.lineWidth = 10f;
                        p.BeginPath();
                        p.MoveTo(tgt);
                        p.LineTo(end);
                        p.Stroke();
                    }
                }

                // At 1.25 s a ring expands from (190, 196), the point where the rising ore stops
                // and where StepFx bursts the ore particles.
                float crack = FK(t, 1.25f, 0.45f);
                if (crack > 0f && crack < 1f)
                {
                    p.strokeColor = WithA(OC, 1f - crack);
                    p.lineWidth = 3f * (1f - crack) + 0.5f;
                    p.BeginPath();
                    p.Arc(new Vector2(190f, 196f), 10f + 70f * FOut(crack), 0f, 360f, ArcDirection.Clockwise);
                    p.Stroke();
                }
            }

            /// <summary>
            /// Draws the particles in parts and, on success, a white glint that sweeps across after
            /// the hit.
            /// </summary>
            internal void PaintFront(Painter2D p, float w, float h)
            {
                foreach (FxQ q in parts)
                {
                    // StepFx removes a particle once age reaches life, so alpha here stays above
                    // 0. For example, age 0.5 of life 2 gives 0.75.
                    float alpha = 1f - q.age / q.life;
                    p.fillColor = WithA(q.c, alpha);
                    // Dull particles (the grey failure debris) are one plain square 2·sz wide. The
                    // others get a 1.2·sz core and a 3.2·sz halo at 20%.
                    if (q.dull)
                    {
                        FxRect(p, q.x - q.sz, q.y - q.sz, q.sz * 2f, q.sz * 2f);
                    }
                    else
                    {
                        FxRect(p, q.x - q.sz * 0.6f, q.y - q.sz * 0.6f, q.sz * 1.2f, q.sz * 1.2f);
                        p.fillColor = WithA(q.c, alpha * 0.2f);
                        FxRect(p, q.x - q.sz * 1.6f, q.y - q.sz * 1.6f, q.sz * 3.2f, q.sz * 3.2f);
                    }
                }
                if (built && ok)
                {
                    // The glint starts 0.35 s after the hit.
                    float sweep = FK(t, HitTime() + 0.35f, 0.5f);
                    if (sweep > 0f && sweep < 1f)
                    {
                        // It moves x from 120 to 260. Its three slanted quads between y 262 and
                        // 374 widen by 5 px each at alphas 0.35, 0.25 and 0.15, scaled by
                        // sin(π·sweep), which peaks mid-sweep.
                        float x = 120f + 140f * sweep;
                        for (int i = 0; i < 3; i++)
                        {
                            p.fillColor = new Color(1f, 1f, 1f, (0.35f - i * 0.1f) * Mathf.Sin(sweep * Mathf.PI));
                            p.BeginPath();
                            p.MoveTo(new Vector2(x - 6f - i * 5f, 262f));
                            p.LineTo(new Vector2(x + 6f + i * 5f, 262f));
                            p.LineTo(new Vector2(x - 14f + i * 5f, 374f));
                            p.LineTo(new Vector2(x - 26f - i * 5f, 374f));
                            p.ClosePath();
                            p.Fill(FillRule.NonZero);
                        }
                    }
                }
            }

            /// <summary>
            /// Each event fires only on the tick where the prev→tt step crosses its mark. Since t
            /// never moves back, each fires once, and a step of zero fires nothing.
            /// </summary>
            internal void StepFx(float prev, float tt, float dt)
            {
                // Ore break: the ore sprite is hidden in Tick at this same mark and replaced by
                // shards built from oreT.
                if (prev < 1.25f && tt >= 1.25f)
                {
                    HitStop(0.08f);
                    Shake(5f, 0.3f);
                    Burst(190f, 196f, 40, OC, OC2, 60f, 230f, 0f, 0.55f, false);
                    shards = PrismShards(oreT, 52, OC);
                    foreach (FxShard shard in shards)
                    {
                        shard.el = FxEl(shardBox, shard.tex);
                        // Shards start on the ore's last spot, a 52 px box centred on (190, 196),
                        // and rotate about their own origin sx, sy.
                        FxPlace(shard.el, 164f, 170f, 52f, 52f);
                        shard.el.style.transformOrigin = new TransformOrigin(shard.sx, shard.sy);
                    }
                }
                // Success hit at HitTime: hit-stop, shake, flash and two bursts at tgt.
                if (built && ok && prev < HitTime() && tt >= HitTime())
                {
                    HitStop(0.14f);
                    Shake(9f, 0.45f);
                    Flash(new Color(1f, 0.95f, 0.85f), 0.42f, 0.4f);
                    Burst(tgt.x, tgt.y, 50, GOLDL, Color.white, 100f, 320f, 120f, 0.8f, false);
                    Burst(tgt.x, tgt.y, 20, OC, GOLD, 60f, 180f, 0f, 0.6f, false);
                    // 26 slow, gravity-free gold motes rise from a 50×40 ellipse around (190,
                    // 318), the item's spot.
                    for (int i = 0; i < 26; i++)
                    {
                        float ang = Rand01() * 6.283f;
                        parts.Add(new FxQ
                        {
                            x = 190f + Mathf.Cos(ang) * 50f,
                            y = 318f + Mathf.Sin(ang) * 40f,
                            vx = 0f,
                            vy = -20f - Rand01() * 30f,
                            g = 0f,
                            life = 1f + Rand01(),
                            sz = 1f + Rand01(),
                            c = GOLDL
                        });
                    }
                }
                // Failure debris 0.35 s after RevealTime: 50 grey particles fall from around tgt
                // under gravity 40.
                if (built && !ok && prev < RevealTime() + 0.35f && tt >= RevealTime() + 0.35f)
                {
                    Shake(4f, 0.3f);
                    for (int i = 0; i < 50; i++)
                    {
                        parts.Add(new FxQ
                        {
                            x = tgt.x + RandSigned() * 40f,
                            y = tgt.y - 20f + RandSigned() * 40f,
                            vx = RandSigned() * 24f,
                            vy = 10f + Rand01() * 30f,
                            g = 40f,
                            life = 1.4f + Rand01(),
                            sz = 1f + Rand01(),
                            c = Color.Lerp(new Color(0.4f, 0.42f, 0.48f), new Color(0.6f, 0.62f, 0.68f), Rand01()),
                            dull = true
                        });
                    }
                }
                // Ambient dust rises from y 580. The chance per tick is dt·5, about five per
                // second. Tick caps dt at 0.05, so the chance stays at or below 0.25.
                if (Rand01() < dt * 5f)
                {
                    parts.Add(new FxQ
                    {
                        x = 60f + Rand01() * 260f,
                        y = 580f,
                        vx = RandSigned() * 8f,
                        vy = -16f - Rand01() * 20f,
                        g = 0f,
                        life = 4f + Rand01() * 2f,
                        sz = 0.7f + Rand01() * 0.8f,
                        c = new Color(0.6f, 0.72f, 1f, 0.6f)
                    });
                }
                // The loop walks backward so RemoveAt does not skip the next element.
                for (int i = parts.Count - 1; i >= 0; i--)
                {
                    FxQ q = parts[i];
                    q.age += dt;
                    q.vy += q.g * dt;
                    q.x += q.vx * dt;
                    q.y += q.vy * dt;
                    // Horizontal speed keeps 35% per second. Vertical speed keeps 50% per second
                    // only for gravity-free particles, so falling debris accelerates freely.
                    q.vx *= Mathf.Pow(0.35f, dt);
                    q.vy *= q.g == 0f ? Mathf.Pow(0.5f, dt) : 1f;
                    // The updated particle is stored back at index i before the expiry check.
                    parts[i] = q;
                    if (q.age >= q.life)
                        parts.RemoveAt(i);
                }
            }

            /// <summary>
            /// Per-frame driver. It runs the request/wait/build/skip logic, advances t, steps
            /// effects, then poses every element and requests a repaint of the three canvases.
            /// </summary>
            internal void Tick()
            {
                // If the overlay has lost its panel the run ends at once.
                if (over.panel == null)
                {
                    Close();
                    return;
                }
                float now = Time.realtimeSinceStartup;
                // Real time is used so the effect does not depend on Time.timeScale. The step is
                // capped at 0.05 s, so a 0.2 s hitch advances t by only 0.05.
                float step = Mathf.Min(0.05f, now - lastReal);
                lastReal = now;
                // During a hit-stop dt is 0. lastReal is still updated, so time lost to the stop
                // is not made up afterward.
                float dt = now < stopUntil ? 0f : step;
                // The request is sent once, 0.3 s in, through send.
                if (!sent && t >= 0.3f)
                {
                    sent = true;
                    send?.Invoke();
                }
                // Near RevealTime without a result, wait accumulates effective dt. After 6 s of it
                // the run closes. The same wait switches the caption to its longer message after
                // 0.3 s.
                if (!owner._rfxGot && t + dt >= RevealTime() - 0.05f)
                {
                    wait += dt;
                    if (wait > 6f)
                    {
                        Close();
                        return;
                    }
                }
                // Build runs once, on the first tick after the result arrives. The timing marks
                // and ok used below depend on it.
                if (owner._rfxGot && !built)
                    Build();
                // Skip is acted on only after Build. Earlier requests stay pending in skipReq.
                if (skipReq && built)
                {
                    skipReq = false;
                    if (t < ButtonsTime())
                    {
                        t = ButtonsTime();
                        parts.Clear();
                        flashes.Clear();
                        shakes.Clear();
                        stopUntil = 0f;
                        // Zeroing dt keeps prev equal to t below, so StepFx fires none of the hit
                        // or debris events that the jump passed over. Clearing parts, flashes and
                        // shakes removes anything already running.
                        dt = 0f;
                        fired.Add("skip");
                        if (shards != null)
                        {
                            foreach (FxShard shard in shards)
                                shard.el.style.display = DisplayStyle.None;
                        }
                    }
                }

                float prev = t;
                t += dt;
                StepFx(prev, t, dt);
                Rect area = over.layout;
                float w = area.width;
                float h = area.height;
                // Until the overlay has a layout width, nothing is posed. t and the particles
                // still advanced above.
                if (w <= 0f)
                    return;

                float shakeX = 0f;
                float shakeY = 0f;
                // shakes entries are read as (amplitude, start, duration). Each adds a random
                // offset up to 2·amplitude that shrinks linearly to 0 over its duration.
                foreach ((float, float, float) s in shakes)
                {
                    float u = (t - s.Item2) / s.Item3;
                    if (u >= 0f && u < 1f)
                    {
                        shakeX += RandSigned() * 2f * s.Item1 * (1f - u);
                        shakeY += RandSigned() * 2f * s.Item1 * (1f - u);
                    }
                }
                // Maps the stage point (190, 320) to the middle of the overlay, plus the shake
                // offset.
                cam.style.translate = new Translate(w / 2f - 190f + shakeX, h / 2f - 320f + shakeY);

                float fadeIn = FK(t, 0f, 0.5f);
                // hot is nonzero only on success around the hit. It drives the sky glow, item
                // highlight and item glow size below.
                float hot = built && ok ? FK(t, HitTime(), 0.2f) * (1f - FK(t, HitTime() + 0.4f, 1.6f)) : 0f;
                dim.style.opacity = 0.45f * (1f - fadeIn) + 0.12f;
                skyGlow.style.unityBackgroundImageTintColor = WithA(MOONB, 0.25f + 0.55f * hot);

                // On success the lit gem count switches from from to to at HitTime; otherwise from
                // stays lit.
                int lit = built && ok && t >= HitTime() ? to : from;
                for (int v = 0; v < 5; v++)
                {
                    bool on = v < lit;
                    gems[v].style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
                    // Only the gem at index to − 1 pops in on success, scaling from 2.2 down to 1.
                    float pop = built && ok && v == to - 1 ? FK(t, HitTime(), 0.35f) : 1f;
                    float scale = pop < 1f ? Mathf.Lerp(2.2f, 1f, FOut(pop)) : 1f;
                    gems[v].style.scale = new Scale(new Vector2(scale, scale));
                    // Only the gem socket at index to − 1 charges, with the same curve as the
                    // spikes in PaintBeams.
                    float charge = v == to - 1 && (!built || t < HitTime()) ? FK(t, 2.5500002f, 0.7f) : 0f;
                    // On failure the charged gem blinks as a square wave, full or 0.15 following
                    // the sign of sin(70t), and dies out after RevealTime + 0.2.
                    float blink = built && !ok && v == to - 1 && t >= RevealTime()
                        ? (Mathf.Sin(t * 70f) > 0f ? 1f : 0.15f) * (1f - FK(t, RevealTime() + 0.2f, 0.2f))
                        : 1f;
                    gemGlow[v].style.unityBackgroundImageTintColor = on
                        ? WithA(GOLD, 0.45f + 0.15f * Mathf.Sin(t * 4f + v))
                        : WithA(OC, (0.15f * Mathf.Max(0f, Mathf.Sin(t * 5f)) * (v == to - 1 ? 1f : 0f) + charge * 0.9f) * blink);
                    // Lit gems get a fixed 44 px glow. An unlit charging socket grows from 30 to
                    // 110 px at charge 1.
                    float size = on ? 44f : 30f + 80f * charge;
                    FxPlace(gemGlow[v], sock[v].x - size / 2f, sock[v].y - size / 2f, size, size);
                }

                float bob = Mathf.Sin(t * 2f) * 3f;
                itemBox.style.translate = new Translate(0f, bob);
                itemBox.style.opacity = fadeIn;
                itemHot.style.unityBackgroundImageTintColor = new Color(1f, 0.93f, 0.7f, 0.7f * hot);
                float glowSize = 190f * (1f + 0.3f * hot);
                FxPlace(itemGlow, 190f - glowSize / 2f, 318f + bob - glowSize / 2f, glowSize, glowSize);
                itemGlow.style.unityBackgroundImageTintColor = WithA(Color.Lerp(MOONB, GOLD, hot), (0.22f + 0.5f * hot) * fadeIn);

                // The ore is shown only before the 1.25 s break, when the shards take over.
                bool oreShown = t < 1.25f;
                oreEl.style.display = oreGlow.style.display = oreShown ? DisplayStyle.Flex : DisplayStyle.None;
                if (oreShown)
                {
                    float rise = FOut(FK(t, 0.15f, 0.7f));
                    // The ore rises from y 660 to 196, the break point, as rise goes from 0 to 1.
                    // It jitters up to ±5 px after 0.95 s.
                    float oreY = 660f - 464f * rise;
                    float jitter = t > 0.95f ? RandSigned() * 5f : 0f;
                    FxPlace(oreEl, 164f + jitter, oreY - 26f, 52f, 52f);
                    oreEl.style.opacity = FK(t, 0.15f, 0.2f);
                    float oreGlowSize = 110f;
                    FxPlace(oreGlow, 190f - oreGlowSize / 2f, oreY - oreGlowSize / 2f, oreGlowSize, oreGlowSize);
                    oreGlow.style.unityBackgroundImageTintColor = WithA(OC, 0.45f * rise + 0.4f * FK(t, 0.95f, 0.3f));
                }

                // Shards animate only on the normal path; a skip has already hidden them.
                if (shards != null && !fired.Contains("skip"))
                {
                    float since = t - 1.25f;
                    float shardAlpha = 1f - FK(since, 0.25f, 0.3f);
                    foreach (FxShard shard in shards)
                    {
                        shard.el.style.display = shardAlpha > 0f ? DisplayStyle.Flex : DisplayStyle.None;
                        if (shardAlpha <= 0f)
                            continue;
                        // Each shard moves along its (vx, vy) by 10 to 80 units and spins at 2·w
                        // rad/s, converted to degrees.
                        float spread = 10f + 70f * FOut(FK(since, 0f, 0.5f));
                        shard.el.style.opacity = shardAlpha;
                        shard.el.style.translate = new Translate(shard.vx * spread, shard.vy * spread);
                        shard.el.style.rotate = new Rotate(new Angle(shard.w * 2f * since * Mathf.Rad2Deg));
                    }
                }

                float flashAlpha = 0f;
                Color flashColor = Color.white;
                // flashes entries are read as (color, peak, start, duration). Alpha ramps up over
                // the first 10% and falls over the rest: u = 0.05 gives half the peak, u = 0.55
                // also half. Only the strongest active flash is shown.
                foreach ((Color, float, float, float) f in flashes)
                {
                    float u = (t - f.Item3) / f.Item4;
                    if (u < 0f || u > 1f)
                        continue;
                    float a = f.Item2 * (u < 0.1f ? u / 0.1f : 1f - (u - 0.1f) / 0.9f);
                    if (a > flashAlpha)
                    {
                        flashAlpha = a;
                        flashColor = f.Item1;
                    }
                }
                flash.style.backgroundColor = flashColor;
                flash.style.opacity = flashAlpha;

                // The caption is empty for the first 0.4 s, names the ore until the break, then
                // shows the filling text until the hit, or throughout the wait before Build. It is
                // empty afterward.
                Caption(t < 0.4f
                    ? ""
                    : t < 1.25f
                        ? Items.NameOf(oreId) + "을(를) 부순다"
                        : !built || t < HitTime()
                            ? (!owner._rfxGot && wait > 0.3f ? "별이 차오른다… 거의 다 됐어요" : "별이 차오른다…")
                            : "");
                // The caption sits 64 px above the bottom, centred for a 240 px width.
                cap.style.top = h - 64f;
                cap.style.left = (w - 240f) / 2f;
                cap.style.right = StyleKeyword.Auto;

                // The result card and the buttons each appear once, guarded by the fired set.
                if (built && t >= TextAt() && !fired.Contains("card"))
                {
                    fired.Add("card");
                    ShowResult();
                }
                if (built && t >= ButtonsTime() && !fired.Contains("btn"))
                {
                    fired.Add("btn");
                    ShowButtons();
                }

                // Only children whose userData holds a float delay are animated. Children carrying
                // ap-btns ease in over 0.26 s, and others over 0.4 s.
                foreach (VisualElement child in ui.Children())
                {
                    if (!(child.userData is float delay))
                        continue;
                    float k = FK(t, delay, child.ClassListContains("ap-btns") ? 0.26f : 0.4f);
                    if (child.ClassListContains("asc-banner"))
                    {
                        float kb = FK(t, delay + 0.05f, 0.4f);
                        child.style.opacity = Mathf.Clamp01(kb / 0.7f);
                        // The banner starts 0.05 s after its delay. It scales from 2 to 0.95 over
                        // the first 70% (1.475 at kb 0.35), then settles to 1, while its opacity
                        // reaches full at 70%.
                        float sc = kb < 0.7f ? Mathf.Lerp(2f, 0.95f, kb / 0.7f) : Mathf.Lerp(0.95f, 1f, (kb - 0.7f) / 0.3f);
                        child.style.scale = new Scale(new Vector2(sc, sc));
                    }
                    else
                    {
                        // After a skip, non-banner children appear fully at once; the banner still
                        // plays its scale-in.
                        if (fired.Contains("skip"))
                            k = 1f;
                        child.style.opacity = k;
                        child.style.translate = new Translate(0f, 10f * (1f - FOut(k)));
                    }
                }

                // The skip hint disappears once the buttons time is reached, when skip no longer
                // has anything to do.
                skipTip.style.opacity = built && t >= ButtonsTime() ? 0f : 1f;
                // Repaints are requested each tick so the paint callbacks redraw from the current
                // t.
                beamCv.MarkDirtyRepaint();
                dustCv.MarkDirtyRepaint();
                frontCv.MarkDirtyRepaint();
            }
        }

        private sealed partial class SoldCard
        {
            public VisualElement card;
            public float t0;
            /// <summary>
            /// jump is added to the real elapsed time, so raising it moves the card's animation
            /// forward.
            /// </summary>
            public float jump;
            public bool done;
            public VisualElement dim;
            public float U;
            public bool placed;
            public ChatWindowUI owner;
            public VisualElement feeRow;
            public Label stamp;
            public bool folded;
            public VisualElement over;
            public Label plus;
            public System.Random rnd;
            public List<(VisualElement, Vector2, float)> coins;
            public Rect goldR;
            public IVisualElementScheduledItem job;

            /// <summary>
            /// Builds one label row on the card. A growing spacer pushes the value label to the
            /// right edge, and the value takes the caller's class. Picking is ignored so the row
            /// does not catch pointer events.
            /// </summary>
            internal VisualElement AddRow(string key, string value, string cls)
            {
                VisualElement row = new VisualElement { pickingMode = PickingMode.Ignore };
                row.AddToClassList("sold-row");
                card.Add(row);
                AddLabel(key, "sold-k", row);
                VisualElement spacer = new VisualElement();
                spacer.style.flexGrow = 1f;
                row.Add(spacer);
                AddLabel(value, cls, row);
                return row;
            }

            /// <summary>
            /// The event stops here so a tap does not reach elements behind the card.
            /// </summary>
            internal void OnSkipDown(PointerDownEvent e)
            {
                e.StopPropagation();
                float elapsed = Time.realtimeSinceStartup - t0 + jump;
                // A tap between 0.35 s and 2.6 s moves the clock to exactly 2.6. For example, at
                // elapsed 1.0 jump grows by 1.6. Taps outside that window are ignored.
                if (elapsed > 0.35f && elapsed < 2.6f)
                    jump += 2.6f - elapsed;
            }
        }
    }
}
