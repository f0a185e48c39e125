/*
 * Runs two timed cutscenes for the chat window: striking an ingot on an anvil, and casting metal
 * into a mold. For the hammer scene, Tick runs once per frame. It moves the shared timeline t
 * forward using real time, sends the request once, and waits for the result flag. It then calls
 * StepEvents, which fires one-shot effects whenever t crosses a scheduled moment and advances the
 * particle, puff and confetti lists. Tick then redraws the camera, ingot, hammer, revealed item,
 * flash, caption and result cards from those lists. CastFx holds the casting state, and its
 * schedule is a chain of times that all derive from TDropEnd plus wait.
 */
using System;
using System.Collections.Generic;
using TalleNo.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI
    {
        /// <summary>모루 위 망치질 연출 — 세 번 두드리고, 결과에 따라 빛깔이 바뀌거나 금이 가거나 모양이 잡힌다.</summary>
        private sealed partial class ForgeHammerFx
        {
            /// <summary>prev→tt 사이에 지나간 시점의 이벤트를 터뜨리고 입자를 한 걸음 움직인다.</summary>
            internal void StepEvents(float prev, float tt, float dt)
            {
                // Each timed event uses the window prev < X <= tt. It fires exactly once when t
                // moves past X, and it never fires on a frame where dt is zero and prev equals tt.
                if (prev < TM && tt >= TM)
                {
                    Sparks(178f, IY, 16, new Color[] { new Color(1f, 0.89f, 0.63f), new Color(1f, 0.7f, 0.28f), Color.white }, 60f, 220f, 500f, 0.5f, -Mathf.PI / 2f, 6.28f);
                    Shake(2f, 0.15f);
                }

                // The three hammer strikes, the crack and the reveal are only scheduled once the
                // result is built. Before that, only the TM burst and particle stepping run.
                if (built)
                {
                    float[] hits = HitTimes();
                    for (int k = 0; k < 3; k++)
                    {
                        // This is the same crossing test, applied to each strike in turn. Index 2
                        // is the final strike, and only that strike varies with the outcome.
                        if (prev >= hits[k] || tt < hits[k]) continue;

                        bool last = k == 2;
                        // The final strike hits harder than the first two: a 0.09 s hit-stop
                        // against 0.06 s, and a shake of amplitude 6 for 0.4 s against 3.5 for
                        // 0.22 s.
                        HitStop(last ? 0.09f : 0.06f);
                        Shake(last ? 6f : 3.5f, last ? 0.4f : 0.22f);

                        // The palette is chosen by outcome only on the final strike. With up it is
                        // gold and white, with burst it is reds; the first two strikes and every
                        // other outcome use the default warm palette.
                        Color[] sparks = last && up
                            ? new Color[] { new Color(1f, 0.96f, 0.82f), new Color(1f, 0.85f, 0.29f), Color.white, new Color(1f, 0.69f, 0.13f) }
                            : last && burst
                                ? new Color[] { new Color(1f, 0.38f, 0.25f), new Color(0.54f, 0.17f, 0.1f), new Color(1f, 0.7f, 0.28f) }
                                : new Color[] { new Color(1f, 0.95f, 0.77f), new Color(1f, 0.7f, 0.28f), new Color(1f, 0.54f, 0.16f), Color.white };
                        // The final strike throws 70 sparks instead of 38, with a higher top speed
                        // of 620 against 460. Both launch from the anvil face at x 178.
                        Sparks(178f, FACE - 4f, last ? 70 : 38, sparks, 180f, last ? 620f : 460f, 900f, 0.6f, -Mathf.PI / 2f, 3.2f);
                        Debris(178f, FACE - 4f, last ? 10 : 5, new Color[] { new Color32(58, 42, 32, 255), new Color32(122, 74, 32, 255) }, 80f, 220f);

                        if (last && up)
                            Flash(new Color(1f, 0.84f, 0.42f), 0.35f, 0.4f);

                        if (last && down)
                        {
                            // For a down outcome, ten grey puffs rise from the ingot. Their start
                            // times are staggered by up to 0.3 s after this frame, so they don't
                            // all appear at once.
                            for (int n = 0; n < 10; n++)
                                puffs.Add(new Vector4(178f + RandCentered() * 40f, IY - 10f, tt + Rand() * 0.3f, 0.36f));
                        }

                        if (last && burst)
                        {
                            // For a burst outcome there are 16 puffs instead, spread wider, with
                            // starts staggered by up to 0.4 s.
                            for (int n = 0; n < 16; n++)
                                puffs.Add(new Vector4(178f + RandCentered() * 60f, IY - 10f, tt + Rand() * 0.4f, 0.16f));
                        }
                    }

                    // 금이 간 덩어리가 조각나 흩어진다
                    float crack = hits[2] + 0.5f;
                    // The lump shatters 0.5 s after the final strike. The crossing test runs this
                    // once, and it is skipped entirely if no lump texture exists.
                    if (burst && prev < crack && tt >= crack && lumpT != null)
                    {
                        // Any darkened copy that is created is collected in made alongside the
                        // other generated textures.
                        Texture2D dark = RecolorTex(lumpT, new Color(0.66f, 0.38f, 0.26f));
                        if (dark != null)
                            made.Add(dark);

                        // If recolouring returns null, the original lump texture is used. The
                        // shard coordinates sx and sy are in an 84-unit space, which is scaled to
                        // the ingot's on-screen size.
                        shards = PrismShards(dark ?? lumpT, 84, new Color(1f, 0.35f, 0.2f));
                        // This recomputes the ingot geometry the same way Tick does, without pop
                        // or recoil, so the shards start exactly where the ingot was drawn. For
                        // example, grow 0 gives 66×50 and grow 1 gives 96×34. In both cases the
                        // bottom edge sits at FACE + 2.
                        float grow = HitFraction();
                        float ih = 50f - 16f * grow;
                        float iw = 66f + 30f * grow;
                        float cy = FACE - ih / 2f + 2f;
                        foreach (FxShard s in shards)
                        {
                            s.el = FxEl(shardBox, s.tex);
                            FxPlace(s.el, 178f - iw / 2f, cy - ih / 2f, iw, ih);
                            // Each shard pivots about its own position within the ingot, so it
                            // spins in place rather than around the ingot's corner.
                            s.el.style.transformOrigin = new TransformOrigin(s.sx / 84f * iw, s.sy / 84f * ih);
                        }

                        Shake(5f, 0.3f);
                        Debris(178f, IY, 26, new Color[] { new Color32(42, 26, 20, 255), new Color32(74, 42, 28, 255), new Color32(106, 58, 34, 255) }, 150f, 380f);
                    }

                    // The reveal flash applies to every outcome except burst, which has already
                    // shattered. Confetti is added only when up.
                    if (!burst && prev < RevealAt() && tt >= RevealAt())
                    {
                        Flash(new Color(1f, 0.98f, 0.92f), 0.85f, 0.4f);
                        Shake(3f, 0.2f);
                        if (up)
                        {
                            Color32[] palette =
                            {
                                new Color32(255, 201, 60, 255),
                                new Color32(224, 57, 57, 255),
                                new Color32(79, 179, 232, 255),
                                new Color32(47, 168, 79, 255),
                                new Color32(155, 107, 224, 255),
                            };
                            // Seventy pieces cycle through the five colours by k % 5, so each
                            // colour gets 14 pieces. They start above the top edge, between -100
                            // and -20, spread across 380 units of width, and begin falling at
                            // staggered times.
                            for (int k = 0; k < 70; k++)
                            {
                                confs.Add(new FxConf
                                {
                                    x = Rand() * 380f,
                                    y = -20f - Rand() * 80f,
                                    vx = RandCentered() * 60f,
                                    vy = 130f + Rand() * 160f,
                                    r = Rand() * 6f,
                                    w = RandCentered() * 12f,
                                    c = palette[k % 5],
                                    at = tt + Rand() * 0.4f,
                                });
                            }
                        }
                    }
                }

                // The loop walks backwards so that RemoveAt doesn't skip the next element. Each
                // element is read, updated and written back into the list.
                for (int k = parts.Count - 1; k >= 0; k--)
                {
                    FxQ p = parts[k];
                    p.age += dt;
                    p.vy += p.g * dt;
                    p.x += p.vx * dt;
                    p.y += p.vy * dt;
                    // Horizontal speed decays to 40% per second whatever the frame rate. For
                    // example, dt 0.05 multiplies it by about 0.955.
                    p.vx *= Mathf.Pow(0.4f, dt);
                    parts[k] = p;
                    if (p.age >= p.life)
                        parts.RemoveAt(k);
                }

                // Confetti stays frozen until its own start time. Confetti is never removed here;
                // only a skip clears the list.
                for (int k = 0; k < confs.Count; k++)
                {
                    FxConf c = confs[k];
                    if (tt < c.at) continue;
                    c.x += c.vx * dt;
                    c.y += c.vy * dt;
                    c.r += c.w * dt;
                    confs[k] = c;
                }

                // Items are appended with Add, so trimming from index 0 drops the oldest puffs and
                // keeps the newest 40.
                if (puffs.Count > 40)
                    puffs.RemoveRange(0, puffs.Count - 40);
            }

            /// <summary>매 프레임 — 시간을 진행시키고 카메라·모루·재료·망치·결과물·자막을 갱신한다.</summary>
            internal void Tick()
            {
                // A null panel means the overlay has left the UI tree, so the effect closes itself
                // and stops updating.
                if (over.panel == null)
                {
                    Close();
                    return;
                }

                // Real time is used, so the scene is independent of the game's time scale. A stall
                // of, say, 0.5 s advances the timeline by at most 0.05.
                float now = Time.realtimeSinceStartup;
                float raw = Mathf.Min(0.05f, now - lastReal);
                lastReal = now;
                // During a hit-stop, dt is zero, which freezes the timeline and particles.
                // lastReal still updates, so there is no catch-up jump when the hit-stop ends.
                float dt = now < stopUntil ? 0f : raw;

                // The request is sent once, 0.3 s into the timeline.
                if (!sent && t >= 0.3f)
                {
                    sent = true;
                    send?.Invoke();
                }

                // The reveal is built on the first frame the owner reports a result, and built
                // then blocks any rebuild.
                if (owner._forgeGot && !built)
                    BuildReveal();

                // 결과가 오지 않으면 6초까지 기다리다 접는다
                if (!built && t + dt >= h2b - 0.3f)
                {
                    // wait adds up only the capped dt, so the 6 s limit is counted in timeline
                    // seconds.
                    wait += dt;
                    if (wait > 6f)
                    {
                        Close();
                        return;
                    }
                }

                // A skip request is cleared only once the result is built, so a skip pressed
                // earlier stays pending and is applied on the first frame after the result
                // arrives. It only jumps forward; if t is already at or past DoneAt() nothing is
                // reset.
                if (skipReq && built)
                {
                    skipReq = false;
                    if (t < DoneAt())
                    {
                        t = DoneAt();
                        parts.Clear();
                        puffs.Clear();
                        confs.Clear();
                        flashes.Clear();
                        shakes.Clear();
                        stopUntil = 0f;
                        // With dt forced to zero, StepEvents below sees prevT equal to t, so every
                        // timed event between the old t and DoneAt() is dropped rather than fired in
                        // one burst.
                        dt = 0f;
                        fired.Add("skip");
                        // Clearing shardBox removes any shard elements that have already been
                        // spawned.
                        shardBox.Clear();
                    }
                }

                // prevT is taken before advancing, so that StepEvents can detect which scheduled
                // moments this frame crossed.
                float prevT = t;
                t += dt;
                StepEvents(prevT, t, dt);

                Rect box = over.layout;
                float w = box.width;
                float hgt = box.height;
                // Before the first layout pass the width is zero. The timeline has already
                // advanced, but nothing is positioned this frame.
                if (w <= 0f)
                    return;

                float sx = 0f;
                float sy = 0f;
                // Each shake is a tuple of amplitude, start time and duration, and it fades
                // linearly to zero. Overlapping shakes add together.
                foreach (var sk in shakes)
                {
                    float k = (t - sk.Item2) / sk.Item3;
                    if (k >= 0f && k < 1f)
                    {
                        sx += RandCentered() * 2f * sk.Item1 * (1f - k);
                        sy += RandCentered() * 2f * sk.Item1 * (1f - k);
                    }
                }
                // Entries are appended in order, so trimming from the front keeps the newest 40.
                if (shakes.Count > 40)
                    shakes.RemoveRange(0, shakes.Count - 40);

                // The zoom eases in from TM - 0.15 over 0.8 s. Once the result is built, it eases
                // back out starting 0.7 s before the reveal.
                float zoom = FIO(Prog(TM - 0.15f, 0.8f)) * (1f - (built ? FIO(Prog(RevealAt() - 0.7f, 0.6f)) : 0f));
                float scale = 1f + 0.38f * zoom;
                float fx = Mathf.Lerp(190f, 178f, zoom);
                float fy = Mathf.Lerp(320f, FACE - 40f, zoom);
                // The translate centres the focus point (fx, fy) in the overlay at the current
                // scale. For example, with width 380 and zoom 0, the x offset is 190 - 190 = 0.
                cam.style.translate = new Translate(w / 2f - fx * scale + sx, hgt / 2f - fy * scale + sy);
                cam.style.scale = new Scale(new Vector2(scale, scale));

                float[] hits = HitTimes();
                float heat = IngotScale();
                Color heatC = Ramp(HeatRamp, heat);
                float flicker = 0.85f + 0.15f * Mathf.Sin(t * 9f) * Mathf.Sin(t * 3.3f);
                // The dim layer starts at 0.65 and drops to 0.15 within 0.35 s. After the first
                // strike time it climbs back to 0.4 over 2 s.
                dim.style.opacity = 0.15f + 0.25f * Prog(hits[0], 2f) + 0.5f * (1f - Prog(0f, 0.35f));
                fireA.style.unityBackgroundImageTintColor = new Color(1f, 0.51f, 0.2f, (0.3f + 0.12f * Mathf.Sin(t * 2f)) * flicker);
                fireB.style.unityBackgroundImageTintColor = new Color(1f, 0.47f, 0.16f, 0.12f * flicker);

                // For every built outcome except burst, the anvil fades to 0.2 opacity around the
                // reveal.
                float anvA = built && !burst ? 1f - 0.8f * Prog(RevealAt() - 0.3f, 0.5f) : 1f;
                anvil.style.opacity = anvA;
                anvSh.style.opacity = anvA;

                float recoil = 0f;
                for (int k = 0; k < 3; k++)
                {
                    if (built && t >= hits[k])
                        recoil = Mathf.Max(recoil, Mathf.Exp(-(t - hits[k]) * 16f));
                }
                anvil.style.translate = new Translate(0f, recoil * 2.5f);

                // The ingot is shown from just before TM until the reveal, and hidden as soon as
                // shards exist.
                bool showIngot = t >= TM - 0.15f && !(built && t >= RevealAt()) && shards == null;
                FxPlace(faceGlow, 108f, FACE - 70f, 140f, 140f);
                faceGlow.style.unityBackgroundImageTintColor = WithA(heatC, t >= TM - 0.2f && showIngot ? 0.45f * heat : 0f);

                // 재료가 모루로 날아든다
                for (int i = 0; i < N; i++)
                {
                    Vector3 pos = MatPos(i, t);
                    float fade = Prog(B0 + i * GAP - 0.35f, 0.3f);
                    // Flight progress is held in pos.z. The material shrinks cubically from 52
                    // down to about 21 at z = 1, and it is hidden from then on.
                    float size = 52f * (1f - 0.6f * pos.z * pos.z * pos.z);
                    bool vis = pos.z < 1f;
                    DisplayStyle d = vis ? DisplayStyle.Flex : DisplayStyle.None;
                    matEl[i].style.display = d;
                    matHot[i].style.display = d;
                    matGlow[i].style.display = d;
                    if (!vis) continue;

                    FxPlace(matEl[i], pos.x - size / 2f, pos.y - size / 2f, size, size);
                    matEl[i].style.opacity = fade;
                    matEl[i].style.rotate = new Rotate(pos.z * 5f * Mathf.Rad2Deg);
                    FxPlace(matHot[i], pos.x - size / 2f, pos.y - size / 2f, size, size);
                    matHot[i].style.rotate = new Rotate(pos.z * 5f * Mathf.Rad2Deg);
                    matHot[i].style.opacity = 0.8f * pos.z * pos.z * pos.z;
                    FxPlace(matGlow[i], pos.x - 40f, pos.y - 40f, 80f, 80f);
                    // If there is no material list, or it is empty, a fixed item id is used to
                    // pick the rarity colour.
                    string matId = mats != null && mats.Length != 0 ? mats[i] : "eq_pick_basic";
                    matGlow[i].style.unityBackgroundImageTintColor = WithA(Rarities.Color(Items.RarityOf(matId)), 0.35f * fade);
                }

                DisplayStyle ingD = showIngot ? DisplayStyle.Flex : DisplayStyle.None;
                ingot.style.display = ingD;
                ingGlow.style.display = ingD;
                if (showIngot)
                {
                    // The ingot pops in with an overshoot. At peak recoil it is squashed 25%
                    // shorter and stretched 20% wider, with its bottom kept on the anvil face.
                    float pop = FBack(Prog(TM - 0.15f, 0.35f));
                    float grow = built ? HitFraction() : 0f;
                    float iw = (66f + 30f * grow) * pop;
                    float ih = (50f - 16f * grow) * pop * (1f - 0.25f * recoil);
                    // After the final strike of a burst, the ingot trembles horizontally by 1.5
                    // units.
                    float jitter = burst && t > hits[2] ? Mathf.Sin(t * 60f) * 1.5f : 0f;
                    float cy = FACE - ih / 2f + 2f;
                    float sw = iw * (1f + 0.2f * recoil);
                    FxPlace(ingot, 178f + jitter - sw / 2f, cy - ih / 2f, sw, ih);
                    ingHot.style.unityBackgroundImageTintColor = WithA(heatC, 0.3f + 0.25f * heat);

                    // A burst darkens the ingot towards brown over 0.5 s.
                    if (burst && t >= hits[2])
                        ingot.style.unityBackgroundImageTintColor = Color.Lerp(Color.white, new Color(0.35f, 0.22f, 0.18f), Prog(hits[2], 0.5f));
                    else
                        ingot.style.unityBackgroundImageTintColor = Color.white;

                    float glow = built && !burst && t >= hits[2] ? Prog(hits[2], 0.4f) : 0f;
                    // A down outcome shows a much weaker rarity glow than the others: 0.25 against
                    // 0.7.
                    ingRar.style.unityBackgroundImageTintColor = WithA(Color.Lerp(rc, Color.white, 0.3f), (down ? 0.25f : 0.7f) * glow * (0.8f + 0.2f * Mathf.Sin(t * 12f)));

                    float bloom = built && !burst && t >= RevealAt() - 0.5f ? Prog(RevealAt() - 0.5f, 0.5f) : 0f;
                    // The glow grows from 120 to 200 square while staying centred on (178, cy).
                    // For example, with bloom 1, the left edge is 78 and the width is 200, so the
                    // centre is 178.
                    FxPlace(ingGlow, 118f - 40f * bloom, cy - 60f - 40f * bloom, 120f + 80f * bloom, 120f + 80f * bloom);
                    ingGlow.style.unityBackgroundImageTintColor = WithA(Color.Lerp(heatC, Color.white, bloom), Mathf.Min(1f, 0.35f * heat + 0.9f * bloom));
                }

                if (shards != null)
                {
                    // st counts seconds since the shatter. Shards spread outward, ease from 20 to
                    // 140 over 0.6 s, fall with a 500 st² drop, and fade out between st 0.5 and
                    // 0.9.
                    float st = t - hits[2] - 0.5f;
                    float alpha = 1f - Mathf.Clamp01((st - 0.5f) / 0.4f);
                    foreach (FxShard s in shards)
                    {
                        s.el.style.display = alpha > 0f ? DisplayStyle.Flex : DisplayStyle.None;
                        if (alpha <= 0f) continue;

                        float spread = 20f + 120f * FOut(Mathf.Clamp01(st / 0.6f));
                        s.el.style.opacity = alpha;
                        s.el.style.translate = new Translate(s.vx * spread, s.vy * spread * 0.5f + 500f * st * st);
                        s.el.style.rotate = new Rotate(s.w * 3f * st * Mathf.Rad2Deg);
                    }
                }

                // 망치와 잔상
                float? swing = built && t >= RevealAt() ? (float?)null : HammerAngle();
                bool swinging = swing.HasValue && t >= TM;
                hammer.style.display = swinging ? DisplayStyle.Flex : DisplayStyle.None;
                for (int g = 0; g < 2; g++)
                    ghost[g].style.display = DisplayStyle.None;

                if (swinging)
                {
                    hammer.style.rotate = new Rotate(swing.Value);
                    for (int k = 0; k < 3; k++)
                    {
                        // The two afterimages show only in the 0.08 s before each strike. They
                        // trail the hammer by 10 and 5 degrees, and the farther one is fainter.
                        if (t <= hits[k] - 0.08f || t >= hits[k]) continue;
                        for (int g = 0; g < 2; g++)
                        {
                            ghost[g].style.display = DisplayStyle.Flex;
                            ghost[g].style.rotate = new Rotate(swing.Value - (g == 0 ? 10f : 5f));
                            ghost[g].style.opacity = g == 0 ? 0.25f : 0.45f;
                        }
                    }
                }

                // 완성품이 떠오른다
                if (built && !burst && t >= RevealAt())
                {
                    float since = t - RevealAt();
                    // The rise begins 0.2 s before the reveal, so the item is already moving when
                    // it appears. It travels from the anvil face to (190, 300) while growing from
                    // 60 to 132. After 0.8 s it bobs gently.
                    float rise = FIO(Prog(RevealAt() - 0.2f, 0.6f));
                    float rx = Mathf.Lerp(178f, 190f, rise);
                    float ry = Mathf.Lerp(FACE - 20f, 300f, rise) + (since > 0.8f ? Mathf.Sin(t * 2.4f) * 3f : 0f);
                    float rs = Mathf.Lerp(60f, 132f, rise);
                    revItem.style.display = DisplayStyle.Flex;
                    FxPlace(revItem, rx - rs / 2f, ry - rs / 2f, rs, rs);
                    revWhite.style.unityBackgroundImageTintColor = new Color(1f, 1f, 1f, 1f - Prog(RevealAt(), 0.45f));
                    FxPlace(revGlow, 10f, 120f, 360f, 360f);
                    revGlow.style.opacity = Prog(RevealAt(), 0.4f);
                    revGlow.style.unityBackgroundImageTintColor = WithA(Color.Lerp(rc, Color.white, 0.25f), up ? 0.6f : 0.42f);
                    FxPlace(revAura, rx - rs * 0.8f, ry - rs * 0.8f, rs * 1.6f, rs * 1.6f);
                    revAura.style.opacity = Prog(RevealAt() + 0.1f, 0.4f);
                    revAura.style.unityBackgroundImageTintColor = WithA(rc, 0.55f);
                }

                float flashA = 0f;
                Color flashC = Color.white;
                foreach (var fl in flashes)
                {
                    // Each flash is a tuple of colour, peak, start time and duration. It rises
                    // over the first 10% and fades over the rest. The brightest flash wins rather
                    // than the flashes summing; for example, peak 0.85 over 0.4 s gives about
                    // 0.425 at 0.02 s.
                    float k = (t - fl.Item3) / fl.Item4;
                    if (k < 0f || k > 1f) continue;
                    float a = fl.Item2 * (k < 0.1f ? k / 0.1f : 1f - (k - 0.1f) / 0.9f);
                    if (a > flashA)
                    {
                        flashA = a;
                        flashC = fl.Item1;
                    }
                }
                flash.style.backgroundColor = flashC;
                flash.style.opacity = flashA;

                int struck = 0;
                if (built)
                {
                    // struck counts the strikes already passed, for the caption. It stays 0 until
                    // the result is built.
                    foreach (float h in hits)
                    {
                        if (t >= h)
                            struck++;
                    }
                }

                string label = title ?? (recomb ? "재조합 중…" : "합성 중…");
                string caption;
                // The caption moves through phases: the working label before TM, a strike counter
                // until the final strike, an outcome line until the reveal, and then nothing. A
                // title, when set, replaces the default label.
                if (t < TM)
                    caption = label;
                else if (!built || t < hits[2])
                    caption = label.TrimEnd('…') + "  두드린다  " + struck + " / 3";
                else if (built && t < RevealAt())
                    caption = up ? "…빛깔이 바뀐다!" : burst ? "어… 금이 간다!" : down ? "…어째 탁하다" : "모양이 잡혔다";
                else
                    caption = "";
                SetCaption(caption);

                // The caption sits 64 units above the bottom and is centred as if it were 240
                // wide.
                cap.style.top = hgt - 64f;
                cap.style.left = (w - 240f) / 2f;
                cap.style.right = StyleKeyword.Auto;

                // The fired set makes the result text and the OK button one-time additions. The
                // same set also records that a skip happened.
                if (built && t >= TextAt() && !fired.Contains("card"))
                {
                    fired.Add("card");
                    AddResultText();
                }
                if (built && t >= DoneAt() && !fired.Contains("btn"))
                {
                    fired.Add("btn");
                    AddOkButton();
                }

                // 결과 카드·도장·버튼이 제 시각에 나타난다
                foreach (VisualElement child in ui.Children())
                {
                    // Only children whose userData holds a float start time are animated here.
                    if (!(child.userData is float at)) continue;

                    if (child.ClassListContains("forge-stamp"))
                    {
                        // After a skip, every element snaps to its final state. Otherwise the
                        // stamp slams down from scale 2.4 to 0.95 over the first 70% of its
                        // animation, then settles to 1.
                        float k = fired.Contains("skip") ? 1f : Prog(at + 0.1f, 0.4f);
                        child.style.opacity = Mathf.Clamp01(k / 0.7f);
                        float sc = k < 0.7f ? Mathf.Lerp(2.4f, 0.95f, k / 0.7f) : Mathf.Lerp(0.95f, 1f, (k - 0.7f) / 0.3f);
                        child.style.scale = new Scale(new Vector2(sc, sc));
                    }
                    else
                    {
                        // Other cards fade in and slide up 10 units; the button row animates
                        // faster, in 0.26 s instead of 0.4 s.
                        float k = fired.Contains("skip") ? 1f : Prog(at, child.ClassListContains("ap-btns") ? 0.26f : 0.4f);
                        child.style.opacity = k;
                        child.style.translate = new Translate(0f, 10f * (1f - FOut(k)));
                    }
                }

                skipTip.style.opacity = built && t >= DoneAt() ? 0f : 1f;
                // The canvases are repainted every frame, because their contents follow t.
                backCv.MarkDirtyRepaint();
                crackCv.MarkDirtyRepaint();
                sparkCv.MarkDirtyRepaint();
                raysCv.MarkDirtyRepaint();
                confCv.MarkDirtyRepaint();
            }
        }

        /// <summary>주조 연출의 상태와 시간표 — 도가니 기울이기·붓기·식히기·틀 열기·공개.</summary>
        private sealed partial class CastFx
        {
            public System.Random rnd;
            /// <summary>
            /// TDropEnd is where the casting schedule begins. Every later time builds on it through
            /// TTilt.
            /// </summary>
            public float TDropEnd;
            public float wait;
            public bool up;
            public ChatWindowUI owner;
            public bool burst;
            public int landed;
            public int N;
            public Vector2 PV;
            public List<float[]> CAM;
            public float TDrop;
            public float speed;
            public float stopUntil;
            public List<(Color, float, float, float)> flashes;
            public float t;
            public List<(float, float, float)> shakes;
            public List<FxQ> parts;
            public Label cap;
            public bool built;
            public string shapeId;
            public string oreId;
            public Texture2D itemT;
            public Texture2D silT;
            public Color rc;
            public VisualElement cavEdge;
            public VisualElement cavDark;
            public VisualElement fillSil;
            public VisualElement slagLi;
            public VisualElement slagRi;
            public VisualElement fillDet;
            public VisualElement coolArt;
            public VisualElement revItem;
            public List<FxShard> shards;
            public Texture2D moldT;
            public VisualElement shardBox;
            public Vector2 MOLD;
            public bool done;
            public IVisualElementScheduledItem job;
            public VisualElement over;
            public bool skipReq;
            public VisualElement ui;
            public int oreTotal;
            public int lots;
            public Action send;
            public float wob;
            public float CPX;
            public Vector2 OPEN;
            public float CPY;
            public Vector2 LIP;
            public List<Vector3> bubbles;
            public List<Vector2> ripples;
            public List<FxCrack> cracks;
            public Vector2 SPRUE;
            public List<FxBeam> beams;
            public List<Vector3> glints;
            public List<FxSteam> steam;
            public Vector2 MC;
            public List<FxConf> confs;
            public float GAP;
            public float wobV;
            public float lastReal;
            public bool sent;
            public VisualElement cam;
            public VisualElement lightA;
            public VisualElement lightB;
            public VisualElement[] ores;
            public VisualElement cru;
            public VisualElement moldBox;
            public VisualElement moldSh;
            public bool cavShown;
            public VisualElement fillBox;
            public FxCanvas speckCv;
            public VisualElement fillGlow;
            public VisualElement finGlow;
            public VisualElement dim;
            public VisualElement revGlow;
            public VisualElement pillar;
            public VisualElement slagL;
            public VisualElement slagR;
            public VisualElement flash;
            public HashSet<string> fired;
            public Label skipTip;
            public FxCanvas hangCv;
            public FxCanvas cruCv;
            public FxCanvas moldCv;
            public FxCanvas streamCv;
            public FxCanvas raysCv;
            public FxCanvas sparkCv;
            public FxCanvas confCv;

            /// <summary>
            /// NextDouble returns a value in [0, 1), so RandSigned ranges over [-0.5, 0.5).
            /// </summary>
            internal float Rand01()
            {
                return (float)rnd.NextDouble();
            }

            internal float RandSigned()
            {
                return Rand01() - 0.5f;
            }

            /// <summary>도가니를 기울이기 시작하는 시각.</summary>
            internal float TTilt()
            {
                // Every later moment derives from this one, so raising wait shifts the tilt, pour,
                // reveal and buttons later by the same amount.
                return TDropEnd + 0.6f + wait;
            }

            /// <summary>쇳물을 붓기 시작하는 시각.</summary>
            internal float TPour()
            {
                return TTilt() + 0.5f;
            }

            /// <summary>붓는 시간 — 빛깔이 바뀌는 판이면 조금 길다.</summary>
            internal float PourLen()
            {
                // For example, when not up, the pour takes 1.6 s. After TTilt that places the pour
                // start at +0.5, the pour end at +2.1, the mold opening at +3.15, the reveal at
                // +4.2 and the card at +4.32.
                if (!up)
                {
                    return 1.6f;
                }
                return 2f;
            }

            internal float TPourEnd()
            {
                return TPour() + PourLen();
            }

            internal float TShift()
            {
                // The shift happens at 55% of the pour and the crack at 60%. Both land before the
                // pour ends, while the mold is still filling.
                return TPour() + PourLen() * 0.55f;
            }

            internal float TCrack()
            {
                return TPour() + PourLen() * 0.6f;
            }

            internal float TCool()
            {
                return TPourEnd() + 0.15f;
            }

            internal float TOpen()
            {
                return TCool() + 0.9f;
            }

            internal float TPiece(int i)
            {
                // Piece 1 moves at TOpen, piece 2 at 0.36 s later, and any other index at 0.7 s
                // later.
                float extra = i == 2 ? 0.36f : i == 1 ? 0f : 0.7f;
                return TOpen() + extra;
            }

            internal float TReveal()
            {
                return TOpen() + 1.05f;
            }

            internal float TCard()
            {
                return TReveal() + 0.12f;
            }

            internal float TStamp()
            {
                return TCard() + 0.75f;
            }

            internal float TButtons()
            {
                // When fuse groups are present, the buttons wait 1.4 s after the stamp instead of
                // 0.7 s. TDone follows them by 0.3 s.
                return TStamp() + (owner._fuseGroups != null ? 1.4f : 0.7f);
            }

            internal float TDone()
            {
                return TButtons() + 0.3f;
            }

            /// <summary>도가니 기울기(라디안) — 기울이고, 부으며 더 숙이고, 다시 세운다.</summary>
            internal float TiltAngle(float tt)
            {
                if (tt < TTilt())
                {
                    return 0f;
                }
                if (tt < TPour())
                {
                    // 1.012291 rad is 58 degrees, which is the angle the pour phase starts from.
                    // Likewise, 1.3613569 rad is 78 degrees, which is where the pour phase ends
                    // (58 + 20). These constants keep the tilt in line with the pour-phase bounds.
                    return 1.012291f * FIO(FK(tt, TTilt(), TPour() - TTilt()));
                }
                if (tt < TPourEnd())
                {
                    return (58f + 20f * FK(tt, TPour(), PourLen())) * Mathf.Deg2Rad;
                }
                return 1.3613569f * (1f - FIO(FK(tt, TPourEnd(), 0.6f)));
            }

            /// <summary>틀이 차오른 정도(0~1).</summary>
            internal float PourFill(float tt)
            {
                // Filling begins 0.15 s after the pour starts and spans the rest of the pour, so
                // it ends at TPourEnd.
                return FIO(FK(tt, TPour() + 0.15f, PourLen() - 0.15f));
            }

            internal bool Shifted(float tt)
            {
                // The colour shift only ever happens when up, and the crack only when burst.
                return up && tt >= TShift();
            }

            internal bool Cracked(float tt)
            {
                return burst && tt >= TCrack();
            }
        }
    }
}
