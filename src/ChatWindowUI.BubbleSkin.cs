/*
 * Plays a timed reveal animation on a UI Toolkit overlay, lays out the decoration around chat
 * bubbles, and supplies helpers for a second plaque effect. In the reveal, Tick advances the clock
 * t from real time, calls FireEvents to trigger one-off effects whose moments t has just passed,
 * then sets the position, size and opacity of every element from t and asks three canvases to
 * repaint. The paint methods read the same state that Tick and FireEvents change: t, built and ok,
 * the particle list parts, and the shards. BubbleSkin waits for a bubble's geometry to change,
 * then sizes its decoration element and places or hides its badge.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Net;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        // ===================== 인양 뽑기 연출 (아티팩트 발굴) =====================

        private sealed partial class TaechoFxRun
        {
            /// <summary>핵에 빛이 차오를 때의 광선, 터진 뒤의 고리와 살.</summary>
            internal void PaintRays(Painter2D p, float w, float h)
            {
                // Before the result has been applied, nothing is drawn here, not even the burst
                // rings.
                if (!built)
                    return;
                // The charge rays run from RevealAt() until 0.2 past BurstAt(), overlapping the start of
                // the burst.
                if (ok && t >= RevealAt() && t < BurstAt() + 0.2f)
                {
                    // charge is the 0-to-1 progress from RevealAt() to BurstAt(); rays grow longer
                    // and wider as the moment of the burst approaches.
                    float charge = FK(t, RevealAt(), BurstAt() - RevealAt());
                    // Each of the 11 rays is drawn twice. The wide, faint lava layer goes first,
                    // so the narrow gold layer is painted over it.
                    for (int ray = 0; ray < 11; ray++)
                    {
                        for (int layer = 0; layer < 2; layer++)
                        {
                            bool outer = layer == 0;
                            // Spacing is 2π/11, written as 6.283; the whole set turns at 0.7
                            // rad/s. Each ray also gets a fixed offset of up to ±0.3 rad from
                            // sin(ray*3.1), so the spacing looks uneven but does not change
                            // between frames.
                            float ang = ray * 6.283f / 11f + t * 0.7f + Mathf.Sin(ray * 3.1f) * 0.3f;
                            // At charge 0 the outer rays are 42–60 px long, depending on the
                            // per-ray sine factor; at charge 1 they are 161–230 px. Inner rays are
                            // always 60% of that.
                            float len = (60f + 170f * charge) * (0.7f + 0.3f * Mathf.Sin(ray * 1.7f)) * (outer ? 1f : 0.6f);
                            // Half-angle in radians. At charge 1 the outer layer spans ±0.096 rad
                            // and the inner layer ±0.042 rad.
                            float half = (0.03f + 0.03f * charge) * (outer ? 1.6f : 0.7f);
                            // Alpha fades in over the first 0.15 s after the reveal, up to 0.28
                            // for the outer layer and 0.6 for the inner one.
                            p.fillColor = WithA(outer ? LAVA : GOLD, (outer ? 0.28f : 0.6f) * FK(t, RevealAt(), 0.15f));
                            p.BeginPath();
                            // Each ray is a thin triangle with its tip at the core centre (190,
                            // 262).
                            p.MoveTo(new Vector2(190f, 262f));
                            p.LineTo(new Vector2(190f + Mathf.Cos(ang - half) * len, 262f + Mathf.Sin(ang - half) * len));
                            p.LineTo(new Vector2(190f + Mathf.Cos(ang + half) * len, 262f + Mathf.Sin(ang + half) * len));
                            p.ClosePath();
                            p.Fill(FillRule.NonZero);
                        }
                    }
                }
                // This part keeps drawing for as long as the run lasts after the burst; only the
                // rings ever finish.
                if (ok && t >= BurstAt())
                {
                    float since = t - BurstAt();
                    for (int ring = 0; ring < 3; ring++)
                    {
                        // The three rings start 0.14 s apart and each lasts 0.9 s. A ring is
                        // skipped before it starts and after it ends.
                        float k = FK(since, ring * 0.14f, 0.9f);
                        if (k <= 0f || k >= 1f)
                            continue;
                        // The middle ring is gold. As a ring expands, alpha falls from 1 to 0 and
                        // width from 6 px to 1 px.
                        p.strokeColor = WithA(ring == 1 ? GOLD : LAVAL, 1f - k);
                        p.lineWidth = 5f * (1f - k) + 1f;
                        p.BeginPath();
                        // The radius eases out from 30 to 310 px.
                        p.Arc(new Vector2(190f, 262f), 30f + 280f * FOut(k), 0f, 360f, ArcDirection.Clockwise);
                        p.Stroke();
                    }
                    // The 20-spoke fan fades in from 0.1 to 0.7 s after the burst and then stays
                    // at its faint 0.12 alpha.
                    float fan = FK(since, 0.1f, 0.6f);
                    for (int s = 0; s < 20; s++)
                    {
                        // The fan turns slowly at 0.25 rad/s. s % 3 cycles the spoke length
                        // through 150, 190 and 230 px, and every third spoke is gold.
                        float ang = t * 0.25f + s * 6.283f / 20f;
                        float len = 150f + 40f * (s % 3);
                        float half = 0.035f;
                        p.fillColor = WithA(s % 3 == 0 ? GOLD : LAVA, 0.12f * fan);
                        p.BeginPath();
                        p.MoveTo(new Vector2(190f, 262f));
                        p.LineTo(new Vector2(190f + Mathf.Cos(ang - half) * len, 262f + Mathf.Sin(ang - half) * len));
                        p.LineTo(new Vector2(190f + Mathf.Cos(ang + half) * len, 262f + Mathf.Sin(ang + half) * len));
                        p.ClosePath();
                        p.Fill(FillRule.NonZero);
                    }
                }
            }

            /// <summary>불씨 조각 — 탁한 것은 네모 하나, 밝은 것은 속과 번짐 두 겹.</summary>
            internal void PaintParts(Painter2D p, float w, float h)
            {
                // Alpha falls linearly with age/life. Every particle made in FireEvents gets a
                // life of at least 1.6 s, so this never divides by zero.
                foreach (FxQ q in parts)
                {
                    float fade = 1f - q.age / q.life;
                    p.fillColor = WithA(q.c, fade);
                    if (q.dull)
                    {
                        // A dull ash particle is one solid square with side 2·sz.
                        FxRect(p, q.x - q.sz, q.y - q.sz, q.sz * 2f, q.sz * 2f);
                    }
                    else
                    {
                        // A bright ember is a core square with side 1.2·sz, plus a halo square
                        // with side 3.2·sz at 18% of the core's alpha.
                        FxRect(p, q.x - q.sz * 0.6f, q.y - q.sz * 0.6f, q.sz * 1.2f, q.sz * 1.2f);
                        p.fillColor = WithA(q.c, fade * 0.18f);
                        FxRect(p, q.x - q.sz * 1.6f, q.y - q.sz * 1.6f, q.sz * 3.2f, q.sz * 3.2f);
                    }
                }
            }

            /// <summary>prev → now 사이에 지나간 박자·맥동·폭발을 터뜨리고 조각을 움직인다.</summary>
            internal void FireEvents(float prev, float now, float dt)
            {
                // Each material's hit lands 0.5 s after its beat. That is when its absorb in Tick
                // reaches 1 and the material vanishes into the core.
                for (int m = 0; m < 3; m++)
                {
                    float hit = beats[m] + 0.5f;
                    // The half-open test prev < hit ≤ now makes each event fire once as t passes
                    // it. A frame with dt = 0 fires nothing.
                    if (prev < hit && now >= hit)
                    {
                        Burst(190f, 262f, 16, CYAN, Color.white, 40f, 170f, 0f, 0.5f, false);
                        Shake(2f, 0.15f);
                    }
                }
                foreach (float pulse in pulses)
                {
                    if (prev < pulse && now >= pulse)
                    {
                        // Later pulses shake harder. For example, a pulse 1 s after the first one
                        // gives amplitude 2.5 + 3 = 5.5.
                        Shake(2.5f + (pulse - pulses[0]) * 3f, 0.25f);
                        HitStop(0.04f);
                        Flash(new Color(1f, 0.3f, 0.1f), 0.14f, 0.35f);
                        Burst(190f, 262f, 10, LAVAL, GOLD, 40f, 140f, 0f, 0.45f, false);
                    }
                }
                // On success, the core bursts exactly once, when t passes BurstAt(): a hit stop, a
                // strong shake, a warm flash, two particle bursts and 150 shards cut from coreB.
                if (built & ok && prev < BurstAt() && now >= BurstAt())
                {
                    HitStop(0.16f);
                    Shake(12f, 0.55f);
                    Flash(new Color(1f, 0.86f, 0.66f), 0.6f, 0.45f);
                    Burst(190f, 262f, 90, GOLD, LAVAL, 160f, 560f, 260f, 1.1f, false);
                    Burst(190f, 262f, 40, Color.white, LAVA, 80f, 300f, 60f, 0.8f, false);
                    shards = PrismShards(coreB, 150, LAVAL);
                    foreach (FxShard shard in shards)
                    {
                        shard.el = FxEl(shardBox, shard.tex);
                        // The 150×150 shard box at (115, 187) is centred on the core point (190,
                        // 262), since 115 + 75 = 190 and 187 + 75 = 262.
                        FxPlace(shard.el, 115f, 187f, 150f, 150f);
                        // Each shard rotates around its own origin (sx, sy), so in Tick it spins
                        // in place rather than around the box corner.
                        shard.el.style.transformOrigin = new TransformOrigin(shard.sx, shard.sy);
                    }
                }
                // On failure, the core crumbles 0.5 s after the reveal. This is the same moment
                // Tick uses to hide the core and to start timing the failure shards.
                if (built && !ok && prev < RevealAt() + 0.5f && now >= RevealAt() + 0.5f)
                {
                    Shake(6f, 0.4f);
                    HitStop(0.06f);
                    for (int i = 0; i < 50; i++)
                    {
                        // Ash particles have positive vy and g = 80, so they fall down the screen.
                        // They are flagged dull, which makes PaintParts draw them as single
                        // squares.
                        parts.Add(new FxQ
                        {
                            x = 190f + RandSigned() * 110f,
                            y = 262f + RandSigned() * 110f,
                            vx = RandSigned() * 60f,
                            vy = 20f + Rand01() * 60f,
                            g = 80f,
                            life = 1.6f + Rand01(),
                            sz = 1.2f + Rand01() * 1.4f,
                            c = Color.Lerp(new Color(0.3f, 0.26f, 0.25f), new Color(0.55f, 0.5f, 0.48f), Rand01()),
                            dull = true
                        });
                    }
                    // Failure shards are cut from coreA with a grey colour, and each element is
                    // also tinted grey.
                    shards = PrismShards(coreA, 150, new Color(0.35f, 0.3f, 0.3f));
                    foreach (FxShard shard in shards)
                    {
                        shard.el = FxEl(shardBox, shard.tex);
                        FxPlace(shard.el, 115f, 187f, 150f, 150f);
                        shard.el.style.transformOrigin = new TransformOrigin(shard.sx, shard.sy);
                        shard.el.style.unityBackgroundImageTintColor = new Color(0.45f, 0.4f, 0.4f, 1f);
                    }
                }
                // Ambient embers spawn with chance dt × rate, at most one per frame: about 7 per
                // second, or 30 per second after a successful burst. At dt = 0.016 s that is
                // roughly an 11% or 48% chance per frame.
                if (Rand01() < dt * (built & ok && now >= BurstAt() ? 30f : 7f))
                {
                    // Embers start below the stage at y = 560, rise because vy is negative, and
                    // have no gravity.
                    parts.Add(new FxQ
                    {
                        x = 20f + Rand01() * 340f,
                        y = 560f,
                        vx = RandSigned() * 14f,
                        vy = -40f - Rand01() * 60f,
                        g = 0f,
                        life = 3f + Rand01() * 2f,
                        sz = 0.9f + Rand01() * 1.1f,
                        c = Rand01() < 0.5f ? LAVA : GOLD
                    });
                }
                // The loop runs backwards so that RemoveAt does not shift particles that are still
                // to be updated.
                for (int i = parts.Count - 1; i >= 0; i--)
                {
                    FxQ q = parts[i];
                    q.age += dt;
                    q.vy += q.g * dt;
                    q.x += q.vx * dt;
                    q.y += q.vy * dt;
                    // Drag scales vx by 0.4 per second whatever the frame rate, because Pow(0.4,
                    // dt) over any frames within one second multiplies out to 0.4.
                    q.vx *= Mathf.Pow(0.4f, dt);
                    // The updated copy is stored back into the list; if FxQ is a struct, changes
                    // to q alone would be lost.
                    parts[i] = q;
                    if (q.age >= q.life)
                        parts.RemoveAt(i);
                }
            }

            /// <summary>한 프레임 — 시간 진행, 건너뛰기, 모든 요소의 위치·투명도 갱신.</summary>
            internal void Tick()
            {
                // If the overlay has no panel, it has been detached, so the run shuts itself down.
                if (over.panel == null)
                {
                    Close();
                    return;
                }
                float now = Time.realtimeSinceStartup;
                // A long frame advances at most 0.05 s. For example, a 0.3 s stall moves t by only
                // 0.05, so events are not skipped in a jump.
                float step = Mathf.Min(0.05f, now - lastReal);
                lastReal = now;
                // During a hit stop, time is frozen but lastReal keeps moving, so there is no
                // catch-up when the stop ends.
                float dt = now < stopUntil ? 0f : step;
                // The request callback is invoked only once, when t first reaches 0.3 s.
                if (!sent && t >= 0.3f)
                {
                    sent = true;
                    send?.Invoke();
                }
                // If the result has not arrived just before the reveal, time spent waiting is
                // added up. Frozen frames add nothing. After 6 s of waiting the run closes.
                if (!owner._ascGot && t + dt >= RevealAt() - 0.05f)
                {
                    wait += dt;
                    if (wait > 6f)
                    {
                        Close();
                        return;
                    }
                }
                // The result is applied as soon as it arrives, and only while the run has not been
                // built.
                if (owner._ascGot && !built)
                    ApplyResult();
                // A skip request made before the result is built stays pending until it can act.
                if (skipReq & built)
                {
                    skipReq = false;
                    // If t is already past ButtonsAt(), the request is just cleared.
                    if (t < ButtonsAt())
                    {
                        t = ButtonsAt();
                        parts.Clear();
                        flashes.Clear();
                        shakes.Clear();
                        stopUntil = 0f;
                        // With dt zeroed, prev equals t in the call below, so no crossing test in
                        // FireEvents passes. The beats, pulses and burst or crumble that lay
                        // between the old t and ButtonsAt() never fire, and shards stay as they were.
                        dt = 0f;
                        // This marker later forces every result element other than the banner to
                        // full opacity.
                        fired.Add("skip");
                    }
                }
                float prev = t;
                t += dt;
                FireEvents(prev, t, dt);

                // Until the overlay has a width, positioning and repainting are skipped. Time and
                // events have already advanced for this frame.
                Rect box = over.layout;
                float boxW = box.width;
                float boxH = box.height;
                if (boxW <= 0f)
                    return;

                float shakeX = 0f, shakeY = 0f;
                // Each shake is (amplitude, start, duration). Its random offset falls linearly to
                // zero, and all active shakes add together.
                foreach (var shake in shakes)
                {
                    float k = (t - shake.Item2) / shake.Item3;
                    if (k >= 0f && k < 1f)
                    {
                        shakeX += RandSigned() * 2f * shake.Item1 * (1f - k);
                        shakeY += RandSigned() * 2f * shake.Item1 * (1f - k);
                    }
                }
                // The stage is shifted so that its point (190, 320) sits at the centre of the
                // overlay, plus the shake offset.
                cam.style.translate = new Translate(boxW / 2f - 190f + shakeX, boxH / 2f - 320f + shakeY);

                float intro = FK(t, 0f, 0.5f);
                float heat = HeatAt(t);
                float beat = PulseAt(t);
                // The dim layer starts at 0.7 opacity, falls to 0.15 during the 0.5 s intro, and
                // rises by up to 0.15 with heat.
                dim.style.opacity = 0.55f * (1f - intro) + 0.15f + 0.15f * heat;
                // The sine term is scaled twice, 0.25 × 0.3, so the flicker is only ±0.075.
                poolGlow.style.unityBackgroundImageTintColor = WithA(LAVA, (0.35f + 0.25f * Mathf.Sin(t * 5f) * 0.3f + 0.3f * heat) * intro);

                // 재료 셋 — 박자마다 핵으로 빨려 든다
                for (int m = 0; m < 3; m++)
                {
                    // After its beat, each material shrinks over 0.5 s from 56 px to 22.4 px while
                    // fading out. It is hidden once absorb reaches 1.
                    float absorb = FK(t, beats[m], 0.5f);
                    bool alive = absorb < 1f;
                    matEl[m].style.display = matGlow[m].style.display = alive ? DisplayStyle.Flex : DisplayStyle.None;
                    if (alive)
                    {
                        Vector2 pos = PedestalPos(m, t);
                        float size = 56f * (1f - 0.6f * absorb);
                        FxPlace(matEl[m], pos.x - size / 2f, pos.y - size / 2f, size, size);
                        matEl[m].style.opacity = intro * (1f - absorb);
                        float glowSize = 96f;
                        FxPlace(matGlow[m], pos.x - glowSize / 2f, pos.y - glowSize / 2f, glowSize, glowSize);
                        matGlow[m].style.unityBackgroundImageTintColor = WithA(CYAN, (0.4f + 0.4f * absorb) * intro * (1f - absorb * 0.5f));
                    }
                }

                // 원초의 핵
                float grow = FK(t, 1.8f, 0.45f);
                // On failure, the core darkens over 0.5 s after the reveal; it crumbles and is
                // hidden right when that darkening ends.
                float dark = built && !ok ? FK(t, RevealAt(), 0.5f) : 0f;
                float burst = built & ok && t >= BurstAt() ? 1f : 0f;
                float crumble = built && !ok && t >= RevealAt() + 0.5f ? 1f : 0f;
                // The core shows only after t = 1.8 s and only until it bursts or crumbles.
                bool showCore = grow > 0f && burst == 0f && crumble == 0f;
                coreBox.style.display = showCore ? DisplayStyle.Flex : DisplayStyle.None;
                if (showCore)
                {
                    // Growth eases from 0.2 to 1.06, and a 0.06 dip between 2.1 and 2.3 s lets it
                    // settle toward 1. Beats add up to 8%. On success, the core swells by up to a
                    // further 6% as the burst approaches.
                    float scale = (grow < 1f ? Mathf.Lerp(0.2f, 1.06f, FOut(grow)) - 0.06f * FK(t, 2.1f, 0.2f) : 1f) * (1f + 0.08f * beat)
                                  + (built & ok ? 0.06f * FK(t, RevealAt(), BurstAt() - RevealAt()) : 0f);
                    // On success, the core jitters up to 3 px while charging. It gets a 1.2 px
                    // tremor while the result is late and t is past the reveal.
                    float jitter = (built & ok ? FK(t, RevealAt(), BurstAt() - RevealAt()) * 3f : 0f) + (!built && t > RevealAt() ? 1.2f : 0f);
                    coreBox.style.scale = new Scale(new Vector2(scale, scale));
                    coreBox.style.translate = new Translate(RandSigned() * jitter, Mathf.Sin(t * 1.6f) * 3f);
                    coreBox.style.opacity = FK(t, 1.8f, 0.2f);
                    coreBEl.style.opacity = Mathf.Clamp01(heat * 0.85f + 0.35f * beat + (built & ok ? FK(t, RevealAt(), 0.3f) : 0f)) * (1f - dark);
                    coreDark.style.unityBackgroundImageTintColor = new Color(0.14f, 0.12f, 0.12f, 0.85f * dark);
                }

                // The glow shrinks to size 0 whenever the core is hidden, and its opacity goes to
                // 0 too.
                float coreGlowSize = 285f * (showCore ? 1f + 0.25f * beat : 0f);
                FxPlace(coreGlow, 190f - coreGlowSize / 2f, 262f - coreGlowSize / 2f, coreGlowSize, coreGlowSize);
                coreGlow.style.opacity = showCore ? FK(t, 1.8f, 0.4f) : 0f;
                coreGlow.style.unityBackgroundImageTintColor = WithA(Color.Lerp(LAVA, GOLD, beat * 0.5f), (0.45f + 0.35f * heat + 0.3f * beat) * (1f - dark));

                // 깨진 조각 — 성공이면 멀리 흩어지고, 실패면 제자리에서 떨어진다
                if (shards != null)
                {
                    // Success shards fade between 0.5 and 1.0 s after BurstAt(). Failure shards fade
                    // between 0.9 and 1.4 s after the crumble.
                    float since = ok ? t - BurstAt() : t - (RevealAt() + 0.5f);
                    // life runs from 1 to 0 over the half-second fade that starts at the offset
                    // given above.
                    float life = 1f - FK(since, ok ? 0.5f : 0.9f, 0.5f);
                    foreach (FxShard shard in shards)
                    {
                        shard.el.style.display = life > 0f ? DisplayStyle.Flex : DisplayStyle.None;
                        if (life <= 0f)
                            continue;
                        // Spread multiplies each shard's direction. On success it grows from 40 to
                        // 300 over 0.9 s; on failure, from 8 to 38 over 0.5 s.
                        float spread = ok
                            ? 40f + 260f * FOut(FK(since, 0f, 0.9f))
                            : 8f + 30f * FOut(FK(since, 0f, 0.5f));
                        shard.el.style.opacity = life;
                        // Gravity adds 300·since² px on success and 520·since² px on failure, so
                        // failure shards drop faster.
                        shard.el.style.translate = new Translate(shard.vx * spread, shard.vy * spread + (ok ? 300f : 520f) * since * since);
                        // w × since is treated as radians and converted to degrees. Success shards
                        // spin 2.5 times faster than failure shards.
                        shard.el.style.rotate = new Rotate(new Angle(shard.w * (ok ? 3f : 1.2f) * since * Mathf.Rad2Deg));
                    }
                }

                // Both branches time from BurstAt(). In the failure branch, the ore's fall and
                // glow therefore count from that moment, not from the crumble.
                if (built && t >= BurstAt())
                {
                    float since = t - BurstAt();
                    if (ok)
                    {
                        float halo = FK(since, 0.05f, 0.7f);
                        float haloSize = 244f * Mathf.Lerp(0.6f, 1f, FOut(halo));
                        FxPlace(haloEl, 190f - haloSize / 2f, 262f - haloSize / 2f, haloSize, haloSize);
                        haloEl.style.opacity = halo;
                        haloEl.style.rotate = new Rotate(new Angle(t * 9f));
                        FxPlace(revGlow, 20f, 92f, 340f, 340f);
                        revGlow.style.opacity = FK(since, 0f, 0.4f);
                        revGlow.style.unityBackgroundImageTintColor = WithA(Color.Lerp(LAVA, GOLD, 0.35f), 0.65f + 0.1f * Mathf.Sin(t * 3f));
                        float rise = FK(since, 0.1f, 0.6f);
                        // The item pops from 0.3 to an overshoot of 1.15 during the first 55% of
                        // its rise, then settles back to 1.
                        float pop = rise < 0.55f
                            ? Mathf.Lerp(0.3f, 1.15f, FOut(rise / 0.55f))
                            : Mathf.Lerp(1.15f, 1f, FSmooth((rise - 0.55f) / 0.45f));
                        // A ±4 px bob starts 0.8 s after the burst.
                        float bob = since > 0.8f ? Mathf.Sin(t * 2.2f) * 4f : 0f;
                        float itemSize = 132f * pop;
                        revItem.style.display = revHot.style.display = DisplayStyle.Flex;
                        FxPlace(revItem, 190f - itemSize / 2f, 262f + bob - itemSize / 2f, itemSize, itemSize);
                        FxPlace(revHot, 190f - itemSize / 2f, 262f + bob - itemSize / 2f, itemSize, itemSize);
                        revItem.style.opacity = rise;
                        // The hot overlay fades out between 0.4 and 1.6 s after the burst.
                        revHot.style.unityBackgroundImageTintColor = new Color(1f, 0.62f, 0.3f, 0.6f * (1f - FK(since, 0.4f, 1.2f)) * rise);
                    }
                    else
                    {
                        float fall = FK(since, 0f, 0.8f);
                        // The ore drops from y 152 to y 302 over 0.8 s with bounce easing. The 60
                        // px box at x 160 is centred on x = 190.
                        float oreY = Mathf.Lerp(152f, 302f, FBounce(fall));
                        oreEl.style.display = DisplayStyle.Flex;
                        FxPlace(oreEl, 160f, oreY - 30f, 60f, 60f);
                        FxPlace(revGlow, 120f, 232f, 140f, 140f);
                        revGlow.style.opacity = FK(since, 0.5f, 0.6f);
                        revGlow.style.unityBackgroundImageTintColor = new Color(0.78f, 0.82f, 1f, 0.35f);
                    }
                }

                // 가장 센 번쩍임 하나만 화면에 얹는다
                float flashA = 0f;
                Color flashC = Color.white;
                // Each flash is (colour, peak, start, duration). Its alpha rises during the first
                // 8% of the duration, then falls linearly. For example, peak 0.6 over 0.45 s is
                // reached at 0.036 s. Only the strongest flash is shown; flashes are not summed.
                foreach (var fl in flashes)
                {
                    float k = (t - fl.Item3) / fl.Item4;
                    if (k < 0f || k > 1f)
                        continue;
                    float a = fl.Item2 * (k < 0.08f ? k / 0.08f : 1f - (k - 0.08f) / 0.92f);
                    if (a > flashA)
                    {
                        flashA = a;
                        flashC = fl.Item1;
                    }
                }
                flash.style.backgroundColor = flashC;
                flash.style.opacity = flashA;

                // A material counts as gathered once its absorb has finished, 0.5 s after its
                // beat.
                int gathered = (t >= beats[0] + 0.5f ? 1 : 0)
                             + (t >= beats[1] + 0.5f ? 1 : 0)
                             + (t >= beats[2] + 0.5f ? 1 : 0);
                // The caption is empty for the first 0.4 s, counts the materials until the first
                // pulse, and then reads as waiting until the burst. It gets a longer message if
                // the result is more than 0.3 s late.
                SetCaption(t < 0.4f ? ""
                    : t < pulses[0] ? "아티팩트의 빛을 모은다  " + gathered + " / 3"
                    : !built || t < BurstAt()
                        ? (!owner._ascGot && wait > 0.3f ? "원초의 핵이 뛴다… 거의 다 됐어요" : "원초의 핵이 뛴다…")
                        : "");
                // The caption is a 240 px wide label, centred and placed 64 px above the bottom
                // edge.
                cap.style.top = boxH - 64f;
                cap.style.left = (boxW - 240f) / 2f;
                cap.style.right = StyleKeyword.Auto;

                // The fired set makes the card and the buttons appear only once each, even though
                // this check runs every frame.
                if (built && t >= CardAt() && !fired.Contains("card"))
                {
                    fired.Add("card");
                    ShowResult();
                }
                if (built && t >= ButtonsAt() && !fired.Contains("btn"))
                {
                    fired.Add("btn");
                    ShowButtons();
                }

                // 결과 요소 — userData 에 등장 시각이 담긴 것만 움직인다
                foreach (VisualElement el in ui.Children())
                {
                    // Only children that hold their appearance time as a float in userData take
                    // part in this animation.
                    if (!(el.userData is float at))
                        continue;
                    // Button rows ease in over 0.26 s; other elements ease in over 0.4 s.
                    float k = FK(t, at, el.ClassListContains("ap-btns") ? 0.26f : 0.4f);
                    if (el.ClassListContains("asc-banner"))
                    {
                        float pop = FK(t, at + 0.1f, 0.4f);
                        el.style.opacity = Mathf.Clamp01(pop / 0.7f);
                        // The banner starts 0.1 s after its time and slams from 2.2× down to 0.95×
                        // during the first 70%, then settles to 1. Its opacity and its tilt to −3°
                        // are both complete by that 70% point.
                        float s = pop < 0.7f ? Mathf.Lerp(2.2f, 0.95f, pop / 0.7f) : Mathf.Lerp(0.95f, 1f, (pop - 0.7f) / 0.3f);
                        el.style.scale = new Scale(new Vector2(s, s));
                        el.style.rotate = new Rotate(new Angle(-3f * FK(pop, 0f, 0.7f)));
                    }
                    else
                    {
                        // After a skip, these elements appear at once; the banner still plays its
                        // slam.
                        if (fired.Contains("skip"))
                            k = 1f;
                        el.style.opacity = k;
                        el.style.translate = new Translate(0f, 10f * (1f - FOut(k)));
                    }
                }
                // The skip hint disappears once the buttons are due.
                skipTip.style.opacity = built && t >= ButtonsAt() ? 0f : 1f;
                backCv.MarkDirtyRepaint();
                raysCv.MarkDirtyRepaint();
                frontCv.MarkDirtyRepaint();
            }
        }

        /// <summary>말풍선 스킨 — 풍선 크기에 맞춰 장식과 엿보기 배지를 붙인다.</summary>
        private sealed class BubbleSkin
        {
            /// <summary>
            /// The caller fills these fields; Paint and OnGeometry only read them, apart from the
            /// element styles they set.
            /// </summary>
            public VisualElement deco;
            public string sp;
            public int t;
            public bool mine;
            public bool full;
            public float bw;
            public VisualElement row;
            public Label bub;
            public VisualElement peek;

            internal void Paint(MeshGenerationContext ctx)
            {
                // The decoration is drawn over deco's content rect, so its size comes from the
                // sizing done in OnGeometry.
                DrawSkin(ctx, deco.contentRect, sp, t, mine, full, bw);
            }

            internal void OnGeometry(GeometryChangedEvent evt)
            {
                Rect rowBox = row.worldBound;
                Rect bubBox = bub.worldBound;
                // This waits until both the row and the bubble have a real layout. The !(x > 0)
                // form also rejects a NaN width.
                if (!(bubBox.width > 0f) || float.IsNaN(bubBox.x) || float.IsNaN(rowBox.x) || !(rowBox.width > 0f))
                    return;
                // deco sits SkinPad outside the bubble's top-left corner, in row-local
                // coordinates, and is 16 px larger than the bubble in each dimension.
                deco.style.left = bubBox.x - rowBox.x - SkinPad;
                deco.style.top = bubBox.y - rowBox.y - SkinPad;
                deco.style.width = bubBox.width + 16f;
                deco.style.height = bubBox.height + 16f;
                if (peek != null)
                {
                    // These are the inline style sizes, not resolved layout, so the badge must
                    // have an explicit width and height set.
                    float peekW = peek.style.width.value.value;
                    float peekH = peek.style.height.value.value;
                    // The badge is lifted so that it rises above deco and overlaps it by
                    // PeekOverlap.
                    peek.style.top = SkinPad - peekH + PeekOverlap;
                    // On your own bubbles the badge sits 16 px from the left. On others it is
                    // right-aligned: bubble width minus badge width. For example, 200 − 40 gives
                    // 160.
                    peek.style.left = mine ? 16f : 8f + bubBox.width - 8f - peekW;
                    bool fits = true;
                    if (mine)
                    {
                        // Your own bubble is pushed down by the badge height minus 11 px, so 30 px
                        // gives 19. The margin is rewritten only if it differs by more than 0.5
                        // px, since each write causes another layout and geometry event.
                        float lift = Mathf.Max(0f, peekH - 1f - 10f);
                        if (Mathf.Abs(bub.resolvedStyle.marginTop - lift) > 0.5f)
                            bub.style.marginTop = lift;
                    }
                    else
                    {
                        // 보낸 사람 줄과 겹치면 배지를 숨긴다
                        VisualElement sender = row.Q(className: "sender-row");
                        float senderRight = float.NegativeInfinity;
                        if (sender != null)
                        {
                            foreach (VisualElement child in sender.Children())
                            {
                                if (child.resolvedStyle.display != DisplayStyle.None && child.worldBound.width > 0f)
                                    senderRight = Mathf.Max(senderRight, child.worldBound.xMax);
                            }
                        }
                        // The badge is hidden when its left edge, at the bubble's right minus 8
                        // minus the badge width, comes within 3 px of the rightmost visible child
                        // of the sender row. With no sender row, senderRight stays at −∞ and the
                        // badge fits.
                        fits = !(bubBox.x + bubBox.width - 8f - peekW < senderRight + 3f);
                    }
                    DisplayStyle show = fits ? DisplayStyle.Flex : DisplayStyle.None;
                    // The display style is written only when it changes, to avoid triggering
                    // layout again.
                    if (peek.style.display != show)
                        peek.style.display = show;
                }
                // deco stays hidden until the first valid geometry has placed it.
                deco.style.display = DisplayStyle.Flex;
                deco.MarkDirtyRepaint();
            }
        }

        // ===================== 칭호 획득 연출 =====================

        private sealed partial class PlaqueFx
        {
            internal float Rand01()
            {
                // Returns a value in [0, 1), and RandSigned below shifts it to [−0.5, 0.5).
                return (float)rnd.NextDouble();
            }

            internal float RandSigned()
            {
                return Rand01() - 0.5f;
            }

            internal void Close()
            {
                // The done flag makes Close run only once, whether it is called from a click or
                // from elsewhere.
                if (done)
                    return;
                done = true;
                // The scheduled job is paused before the overlay is removed and control goes back
                // to the owner.
                job?.Pause();
                over.RemoveFromHierarchy();
                owner._gacha = null;
                owner.ReopenAfterFx();
            }

            /// <summary>연출 도중 클릭은 결과로 건너뛰고, 결과가 뜬 뒤의 클릭은 닫는다.</summary>
            internal void OnClick(ClickEvent e)
            {
                e.StopPropagation();
                if (t < 0.9f)
                {
                    // Jumping t to 1.6 puts it past the 0.9 threshold, so the next click closes.
                    t = 1.6f;
                    return;
                }
                Close();
            }

            internal void PaintRays(Painter2D p, float w, float h)
            {
                // Rays appear only for big results from 0.55 s on, fading in over 0.5 s.
                if (!big || t < 0.55f)
                    return;
                float fade = FK(t, 0.55f, 0.5f);
                for (int i = 0; i < 16; i++)
                {
                    // The 16 rays around (190, 290) turn at 0.35 rad/s.
                    float ang = t * 0.35f + i * 6.283f / 16f;
                    float len = 260f;
                    float half = 0.042f;
                    Color col = special
                        ? Color.HSVToRGB((i / 16f + t * 0.15f) % 1f, 0.75f, 1f)
                        : new Color(1f, 0.84f, 0.35f);
                    p.fillColor = WithA(col, 0.13f * fade);
                    p.BeginPath();
                    p.MoveTo(new Vector2(190f, 290f));
                    p.LineTo(new Vector2(190f + Mathf.Cos(ang - half) * len, 290f + Mathf.Sin(ang - half) * len));
                    p.LineTo(new Vector2(190f + Mathf.Cos(ang + half) * len, 290f + Mathf.Sin(ang + half) * len));
                    p.ClosePath();
                    p.Fill(FillRule.NonZero);
                }
            }
        }
    }
}
