/*
 * Runs the frame-by-frame hatching effect of a pet fusion, driven by a local clock t that advances
 * by real elapsed time. Each frame, _tickFx advances t (clamped, and frozen during hit-stop) and
 * calls _tickPart, which fires one-shot bursts, shakes and flashes when t crosses fixed marks and
 * integrates particles and confetti. _tickFx then restyles the camera, egg, shards, pets, reveal
 * sprites, caption and cards from t, and marks four canvases dirty. DrawFront and DrawConfetti
 * paint from the same lists and t. The closing small classes carry state for click handlers that
 * close the effect and call back into the host window.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        // ==========================================================
        // 부화 연출 — 톤 · 입자 · 화면 모션
        // 전부 뷰레이어 · Time.realtimeSinceStartup 기반
        // ==========================================================
        private sealed partial class PetFuseAnim
        {
            internal void DrawFront(Painter2D p, float w, float h)
            {
                // Each puff is a Vector4: x and y are the origin, z is the spawn time, and w is
                // the base radius that also seeds the sideways drift; a puff lives for exactly one
                // second of t.
                foreach (Vector4 b in puffs)
                {
                    float age = t - b.z;
                    if (age < 0 || age > 1) continue;
                    float ag = age;
                    // Three concentric circles share the same faint alpha, so the overlaps make
                    // the centre denser than the rim; all three drift 26 px up and up to 24 px
                    // sideways over the puff's life.
                    for (int j=3;j>=1;j--)
                    {
                        p.fillColor = new Color(.75f,.67f,.59f, .07f*(1-ag));
                        p.BeginPath();
                        p.Arc(new Vector2(b.x + Mathf.Sin(b.w*7f)*24*ag, b.y - 26*ag), (b.w + 12*ag)*j/3f, 0f, 360f);
                        p.Fill();
                    }
                }
                for (int sl = 0; sl < 3; sl++)
                {
                    Vector3 bb = PetPos(sl, t);
                    // Trails exist only while a pet is flying to the nest: after its beat time and
                    // before PetPos reports progress z of 1.
                    if (t < beats[sl] || bb.z >= 1f) continue;
                    float ak=FK(bb.z,0,.5f);
                    for (int j=0;j<5;j++)
                    {
                        // Five stars sample the pet's earlier positions, 0.04 s back and then
                        // every 0.035 s, shrinking from size 4 to 2 and fading from alpha 0.8 to
                        // 0.16, which forms a comet tail.
                        Vector3 tp = PetPos(sl, t - 0.04f - j*0.035f);
                        FxStar(p, tp.x + Mathf.Sin(j*2.3f+sl)*8f, tp.y - 24f + Mathf.Cos(j*1.7f)*8f, 4f - j*.5f, t*3 + j, new Color(1,.96f,.86f,.8f*(1-j/5f)*ak));
                    }
                }
                foreach (FxQ b in parts)
                {
                    // lf falls from 1 at spawn to 0 at end of life; the list removal in _tickPart
                    // keeps age below life, so lf stays positive here.
                    float lf=1-b.age/b.life;
                    if (b.dull)
                    {
                        p.fillColor = WithA(b.c, lf);
                        FxRect(p, b.x - b.sz/2, b.y - b.sz/2, b.sz, b.sz);
                    }
                    else
                    {
                        // Round particles shrink from full to half size as lf falls, and add a
                        // 2.2x halo at 14% of their alpha.
                        p.fillColor = WithA(b.c, lf);
                        p.BeginPath();
                        p.Arc(new Vector2(b.x,b.y), b.sz*(.5f+lf*.5f), 0f, 360f);
                        p.Fill();
                        p.fillColor = WithA(b.c, lf*.14f);
                        p.BeginPath();
                        p.Arc(new Vector2(b.x,b.y), b.sz*2.2f, 0f, 360f);
                        p.Fill();
                    }
                }
                if (built && t >= RevealT())
                {
                    float at = t-RevealT();
                    Vector2 to = new Vector2(190f, 252f);
                    for (int j=0;j<12;j++)
                    {
                        // Each of the 12 stars cycles every 1.5 units of t*0.9 and shows only
                        // while its phase is at most 1, so about 1.1 s on and 0.55 s off; the
                        // j*0.31 offset staggers them.
                        float ph = (t*.9f + j*.31f)%1.5f;
                        if (ph>1 || at<.5f) continue;
                        // An angle step of 2.4 rad spreads the stars around an ellipse about
                        // (190,252); the radius is 80 plus (j*17)%50, so j=1 gives 97 and j=3
                        // gives 81.
                        float ad=j*2.4f, ar=80+(j*17)%50;
                        FxStar(p, to.x+Mathf.Cos(ad)*ar, to.y+Mathf.Sin(ad)*ar*.8f, 6*Mathf.Sin(ph*Mathf.PI), ph*2, new Color(1f,.97f,.86f,Mathf.Sin(ph*Mathf.PI)));
                    }
                }
            }

            internal void DrawConfetti(Painter2D p, float w, float h)
            {
                foreach (FxConf b in confs)
                {
                    if (t < b.at || b.y > h + 20f) continue;
                    float cs = Mathf.Cos(b.r), sn = Mathf.Sin(b.r);
                    Vector2 o = new Vector2(b.x, b.y);
                    p.fillColor = b.c;
                    p.BeginPath();
                    // The four corners are the 7x11 rectangle's corners (±3.5, ±5.5) rotated by
                    // b.r about the confetti centre.
                    p.MoveTo(o + new Vector2(-3.5f*cs + 5.5f*sn, -3.5f*sn - 5.5f*cs));
                    p.LineTo(o + new Vector2(3.5f*cs + 5.5f*sn, 3.5f*sn - 5.5f*cs));
                    p.LineTo(o + new Vector2(3.5f*cs - 5.5f*sn, 3.5f*sn + 5.5f*cs));
                    p.LineTo(o + new Vector2(-3.5f*cs - 5.5f*sn, -3.5f*sn + 5.5f*cs));
                    p.ClosePath();
                    p.Fill();
                }
            }

            /// <summary>
            /// Fires timed events only when the span from prev to tt crosses a mark, so each fires
            /// once as t passes it and never when t jumps past it from an assignment made before
            /// prev is taken.
            /// </summary>
            internal void _tickPart(float prev, float tt, float dt)
            {
                for (int sl = 0; sl < 3; sl++)
                {
                    float b = beats[sl];
                    // Each slot gets a dust puff at its home 0.18 s before its beat, and a burst,
                    // shake and flash 0.45 s after it.
                    if (prev < b - 0.18f && tt >= b - 0.18f) Puff(home[sl].x, home[sl].y, 5, 30f);
                    if (prev < b + 0.45f && tt >= b + 0.45f)
                    {
                        Burst(190, EY, 16, rc0, new Color(1f,.91f,.66f), 60f, 220, 300, .55f);
                        Shake(2.5f, .16f);
                        Flash(.05f);
                    }
                }
                if (prev < 2.35f && tt >= 2.35f)
                {
                    Burst(190, EY - 30, 24, rc0, Color.white, 60f, 200, 100, .6f);
                    Shake(3f, .2f);
                }
                // The colour-shift event runs only for an upgraded result, as up is required
                // alongside built.
                if (built && up && prev < ShiftAt() && tt >= ShiftAt())
                {
                    Burst(190, EY - 20, 36, rc1, new Color(1f,.91f,.66f), 100, 300, 200, .8f);
                    Shake(5f, .3f);
                    Flash(0.12f);
                    TintFlash(Color.Lerp(rc1, Color.white, .6f), .3f, .4f);
                    BagNoticeOffer();
                }
                if (built && prev < CrackAt() && tt >= CrackAt())
                {
                    Burst(190, EY - 30, 10, rc1, Color.white, 30f, 110, 300, .4f);
                    Shake(2f, .14f);
                }
                if (built && prev < BreakAt() && tt >= BreakAt())
                {
                    Burst(190, EY - 30, 14, rc1, Color.white, 40f, 150, 300, .45f);
                    Shake(3f, .18f);
                }
                if (built && prev < RevealT() && tt >= RevealT())
                {
                    // Shards are cut from the cracked-egg texture and laid over the 104x104 egg
                    // box centred at x 190; each shard's own sx, sy becomes its transform origin
                    // so its later rotation pivots on that shard.
                    shards = PrismShards(crackT, 104, rc1);
                    foreach (FxShard d in shards)
                    {
                        d.el = FxEl(shardBox, d.tex);
                        FxPlace(d.el, 138, EY - 104, 104, 104);
                        d.el.style.transformOrigin = new TransformOrigin(d.sx, d.sy);
                    }
                    Shake(5f, .3f);
                    Flash(.06f);
                    TintFlash(Color.white, .8f, .45f);
                    Burst(190, EY - 40, 30, rc1, new Color(1f,.91f,.66f), 80, 280, 400, .8f);
                    if (up)
                    {
                        var colors = new Color32[]{new Color32(255,201,60,255),new Color32(224,57,57,255),
                            new Color32(79,179,232,255),new Color32(47,168,79,255),
                            new Color32(155,107,224,255),new Color32(232,54,125,255)};
                        float rw = over.layout.width;
                        // 70 confetti pieces cycle through the six colours, start 20 to 100 px
                        // above the top across the overlay width, and are released over the next
                        // 0.4 s through their at times.
                        for (int j=0;j<70;j++)
                            confs.Add(new FxConf{ x=Rand()*rw, y=-20 - Rand()*80,
                                vx=RandC()*60f, vy=130 + Rand()*160, r=Rand()*6, w=RandC()*12, c=colors[j%6],
                                at=tt+Rand()*.4f });
                    }
                }
                if (built && prev < RevealT() + .5f && tt >= RevealT() + .5f)
                {
                    Puff(190, 312, 6, 40f);
                    Shake(2f, 0.12f);
                }

                // Walking backwards lets RemoveAt drop expired particles without skipping the next
                // one. Velocity gains gravity g, and horizontal speed keeps 30% per second through
                // the Pow(0.3, dt) damping.
                for (int j=parts.Count-1;j>=0;j--)
                {
                    FxQ b = parts[j]; b.age += dt; b.vy += b.g*dt;
                    b.x += b.vx*dt; b.y += b.vy*dt; b.vx *= Mathf.Pow(.3f, dt);
                    parts[j] = b;
                    if (b.age >= b.life) parts.RemoveAt(j);
                }
                // Confetti is only moved here, never removed; pieces below the bottom edge are
                // skipped when drawing.
                for (int i=0;i<confs.Count;i++)
                {
                    FxConf c = confs[i];
                    if (tt < c.at) continue;
                    c.x += c.vx*dt; c.y += c.vy*dt; c.r += c.w*dt;
                    confs[i] = c;
                }
                // Keeps only the 60 newest puffs, since new puffs are added at the end.
                if (puffs.Count > 60) puffs.RemoveRange(0, puffs.Count - 60);
            }

            internal void _tickFx()
            {
                // A detached overlay has no panel, so the effect closes itself instead of styling
                // orphaned elements.
                if (over.panel == null) { Close(); return; }
                float real = Time.realtimeSinceStartup;
                // A frame gap is capped at 50 ms so a hitch advances the timeline by at most 0.05
                // s; while the real clock is before stopUntil the step is zero, which freezes the
                // scene for hit-stop.
                float rd = Mathf.Min(0.05f, real - lastReal); lastReal = real;
                float tickDt = real < stopUntil ? 0f : rd;
                if (!sent && t >= 0.3f) { sent = true; send?.Invoke(); }
                // Once t reaches 2.8 s with no result, frozen frames add nothing to wait, and the
                // effect closes after 6 s of advancing time.
                if (res == null && t + tickDt >= 2.8f)
                { wait += tickDt; if (wait > 6f) { Close(); return; } }
                if (res != null && !built) ApplyResult();
                // ---- 스킵(결과 건너뛰기) ----
                if (skipReq && built)
                {
                    skipReq = false;
                    // A skip request waits until the result is built, then is consumed. It jumps
                    // only forward, clears transient effects, and zeroes this frame's step so the
                    // timeline lands exactly on SkipT. Marks between the old t and SkipT never
                    // fire, which is why the bag notice is offered here.
                    if (t < SkipT()) { t = SkipT(); parts.Clear(); puffs.Clear(); confs.Clear();
                        flashes.Clear(); shakes.Clear(); stopUntil = 0f; tickDt = 0f;
                        fired.Add("skip"); if (up) BagNoticeOffer();
                    }   // 최종 프레임으로
                }
                float prev = t;
                t += tickDt;
                _tickPart(prev, t, tickDt);

                // The timeline has already advanced, but styling is skipped until the overlay has
                // a width.
                Rect rr = over.layout; float w = rr.width, h = rr.height; if (w <= 0) return;
                float sx = 0, sy = 0;
                foreach (var sk in shakes)
                {
                    // Each shake is (amplitude, start, duration); its random offset decays
                    // linearly to zero, and overlapping shakes add up.
                    float p = (t - sk.Item2) / sk.Item3;
                    if (p < 0 || p >= 1) continue;
                    sx += RandC()*2*sk.Item1 * (1-p);
                    sy += RandC()*2*sk.Item1 * (1-p);
                }
                // Only the last 40 shakes are kept.
                if (shakes.Count > 40) shakes.RemoveRange(0, shakes.Count - 40);
                // Centres the stage point (190,320) in the overlay, plus the shake offset.
                cam.style.translate = new Translate(w/2f - 190 + sx, h/2f - 320 + sy);
                Color toneC = RayColor(t);
                bool got = built && t >= RevealT();
                float egP = FK(t,0,.4f);
                // The dim layer starts at 0.62 while egP is 0, settles to 0.12, then rises by
                // another 0.3 from 1.8 s.
                dim.style.opacity = 0.12f + .3f*FK(t,1.8f,1.2f) + .5f*(1-egP);
                float pulse = 0.85f + 0.15f*Mathf.Sin(t*9f)*Mathf.Sin(t*3.3f);
                fire.style.unityBackgroundImageTintColor = new Color(1,.59f,.27f, .28f*pulse);
                float nestA = built?1-FK(t,RevealT()+.15f,.4f):1;
                nest.style.opacity = nestSh.style.opacity = nestA;
                // Glow strength ramps from 0.9 s and gains 0.4 at 2.35 s, capped at 1.4; its
                // radius grows from 110 to 170 around (190,422).
                float glowN = Mathf.Min(1.4f, FK(t,.9f,1.2f) + (t >= 2.35f ? .4f : 0f));
                float glowR = 110f + 60f*FK(t, 2.35f, .5f);
                FxPlace(nestGlow, 190f - glowR, 422f - glowR, glowR*2f, glowR*2f);
                nestGlow.style.unityBackgroundImageTintColor = WithA(Color.Lerp(toneC, new Color(1f,.9f,.75f), .3f), .28f*glowN*(.85f + .15f*Mathf.Sin(t*5f))*nestA);
                pool.style.unityBackgroundImageTintColor = WithA(Color.Lerp(toneC, Color.white, .4f), (.45f*FK(t,beats[0]+.45f,.3f) + .3f*FK(t,1.95f,.4f))*nestA);
                // The egg is shown from 2.28 s until the reveal.
                bool eggPop = t>=2.28f && !got;
                eggBox.style.display = eggGlow.style.display = eggPop ? DisplayStyle.Flex : DisplayStyle.None;
                if (eggPop)
                {
                    float ap = FK(t, 2.28f, 0.6f);
                    // Scale pops from 0.4 past 1.08 during the first 60% of the 0.6 s ramp, then
                    // settles to 1.
                    float sc = ap < 0.6f ? Mathf.Lerp(0.4f, 1.08f, FOut(ap / 0.6f)) : Mathf.Lerp(1.08f, 1f, FSmooth((ap - 0.6f) / 0.4f));
                    float shakeK = built ? FK(t, CrackAt() - 0.6f, 0.6f) : FK(t, 2.8f, 0.5f)*0.6f;
                    // After 2.85 s the egg wobbles faster, from 14 up to 30 in the sine's rate,
                    // toward the reveal, or toward 3.8 s if no result yet; amplitude grows from 3
                    // to 8 as the crack nears.
                    float wob = t > 2.85f
                                ? Mathf.Sin(t*(14f + 16f*FK(t, 2.85f, (built ? RevealT() : 3.8f) - 2.35f))) * (3f + 5f*shakeK) : 0f;
                    eggBox.style.scale = new Scale(new Vector2(sc, sc));
                    eggBox.style.rotate = new Rotate(wob);
                    eggBox.style.opacity = FK(ap, 0f, 0.35f);
                    // The "crack" key in fired makes the texture swap happen once.
                    if (built && t >= CrackAt() && crackT != null && !fired.Contains("crack"))
                    { fired.Add("crack"); egg.style.backgroundImage = new StyleBackground(crackT); }
                    eggWhite.style.unityBackgroundImageTintColor = new Color(1, 1, 1, 1 - FK(t, 2.45f, 0.5f));
                    eggTint.style.unityBackgroundImageTintColor = WithA(toneC, 0.22f + 0.1f * Mathf.Sin(t*6f) + ((built && up && t >= ShiftAt()) ? 0.35f*(1 - FK(t, ShiftAt(), 0.6f)) : 0f));
                    float gr = 114.4f;
                    FxPlace(eggGlow, 190 - gr, EY - 41.6f - gr, gr*2, gr*2);
                    eggGlow.style.unityBackgroundImageTintColor = WithA(Color.Lerp(toneC, Color.white, .25f), (.45f + .3f*FK(t, 2.35f, 1f))*(0.8f + 0.2f*Mathf.Sin(t*7f)));
                }
                if (shards != null)
                {
                    float st = t - RevealT();
                    // Shards stay fully opaque for 0.4 s after the reveal, then fade out over 0.4
                    // s and are hidden.
                    float fade = 1f - FK(st, .4f, .4f);
                    foreach (FxShard s in shards)
                    {
                        s.el.style.display = fade > 0f ? DisplayStyle.Flex : DisplayStyle.None;
                        if (fade <= 0f) continue;
                        // Shards fly 40 to 240 px along their direction, ease out over 0.8 s, and
                        // fall with a 300*st² drop.
                        float dist = 40f + 200f*FOut(FK(st, 0f, .8f));
                        s.el.style.opacity = fade;
                        s.el.style.translate = new Translate(s.vx*dist, s.vy*dist + 300f*st*st);
                        s.el.style.rotate = new Rotate(s.w*3f*st*Mathf.Rad2Deg);
                    }
                }
                // 펫 집합 — 둥지로 모인다
                for (int sl = 0; sl < 3; sl++)
                {
                    float bt = beats[sl];
                    Vector2 hm = home[sl];
                    if (t < bt)
                    {
                        float ap2 = FK(t, bt - 0.22f, 0.22f);
                        float brP = Mathf.Sin(t * 3f + sl) * .025f;
                        // Before its beat a pet breathes by ±0.025 and squashes to 0.78 over the
                        // last 0.22 s; x scale is the inverse of y, keeping its area.
                        float sc = 1f - 0.22f * Mathf.Sin(ap2 * Mathf.PI / 2f) + brP;
                        petEl[sl].style.display = petSh[sl].style.display = petGlow[sl].style.display = petTint[sl].style.display = DisplayStyle.Flex;
                        FxPlace(petEl[sl], hm.x - 38f, hm.y - 76f, 76f, 76f);
                        petEl[sl].style.scale = new Scale(new Vector2(1f/sc, sc)); petEl[sl].style.rotate = new Rotate(0f); petEl[sl].style.opacity = egP;
                        petTint[sl].style.display = DisplayStyle.None;
                        FxPlace(petSh[sl], hm.x - 26f, hm.y - 6f, 52f, 12f);
                        petSh[sl].style.opacity = .55f*egP;
                        FxPlace(petGlow[sl], hm.x - 50f, hm.y - 34f - 50f, 100f, 100f);
                        petGlow[sl].style.unityBackgroundImageTintColor = WithA(rc0, .2f*egP);
                    }
                    else { Vector3 bx = PetPos(sl, t); if (bx.z >= 1f) { petEl[sl].style.display = petSh[sl].style.display = petGlow[sl].style.display = petTint[sl].style.display = DisplayStyle.None; } else
                    {
                        // In flight the sprite shrinks as 76*(1-0.75z³), so z=0.5 gives about 68.9
                        // px and z=1 gives 19 px, while a white tint grows as 0.55z³.
                        float yk = FK(bx.z, 0f, .5f), yScale = 76f*(1 - .75f*bx.z*bx.z*bx.z), rot = Mathf.Sin(bx.z*Mathf.PI)*0.6f*Mathf.Rad2Deg;
                        FxPlace(petEl[sl], bx.x - yScale/2f, bx.y - yScale, yScale, yScale); petEl[sl].style.scale = new Scale(Vector2.one); petEl[sl].style.rotate = new Rotate(rot); petEl[sl].style.opacity = 1f;
                        petTint[sl].style.display = DisplayStyle.Flex;
                        FxPlace(petTint[sl], bx.x - yScale/2f, bx.y - yScale, yScale, yScale); petTint[sl].style.rotate = new Rotate(rot); petTint[sl].style.unityBackgroundImageTintColor = WithA(Color.Lerp(rc0, Color.white, 0.55f), 0.55f*bx.z*bx.z*bx.z);
                        FxPlace(petSh[sl], hm.x - 26f*(1 - bx.z), hm.y - 6f, 52f*(1 - bx.z), 12f);
                        petSh[sl].style.opacity = .5f*(1 - bx.z);
                        FxPlace(petGlow[sl], bx.x - 44f, bx.y - yScale*.4f - 44f, 88f, 88f);
                        petGlow[sl].style.unityBackgroundImageTintColor = WithA(Color.Lerp(rc0, Color.white, .4f), .55f*yk);
                    } }
                }
                if (got)
                {
                    float rvT = t - RevealT(), rvP = FK(rvT, 0f, 0.5f);
                    // The revealed pet moves from EY+30 to y 312 over 0.5 s with a 60 px hop
                    // peaking halfway.
                    Vector2 loc = new Vector2(190f, Mathf.Lerp(EY + 30f, 312f, FOut(rvP)) - Mathf.Sin(rvP*Mathf.PI)*60f);
                    float ps = FK(rvT, 0.5f, 0.25f);
                    // A 0.18 squash plays between 0.5 and 0.75 s after the reveal, and breathing
                    // starts after 1 s; 1/x against x keeps area.
                    float porPop = ps > 0 && ps < 1 ? 1f - 0.18f*Mathf.Sin(ps*Mathf.PI) : 1;
                    float breath = rvT > 1f ? 1f + 0.025f*Mathf.Sin((rvT - 1f)*4.2f) : 1f;
                    // The sprite grows from 0.7 to full 128 px during the first 0.5 s.
                    float win = 128f*(rvT<0.5f ? Mathf.Lerp(0.7f,1f,FOut(rvT/0.5f)) : 1);
                    revPet.style.display = revSh.style.display = DisplayStyle.Flex;
                    FxPlace(revPet, loc.x - win/2, loc.y - win, win, win);
                    revPet.style.scale = new Scale(new Vector2(1/(porPop*breath), porPop*breath));
                    float shW = 76f*FK(rvT,0.3f,0.3f);
                    FxPlace(revSh, 190f - shW/2, 306f, shW, 14f);
                    FxPlace(revGlow, 20f, 82f, 340f, 340f); revGlow.style.opacity = FK(rvT,0,0.4f);
                    revGlow.style.unityBackgroundImageTintColor = WithA(Color.Lerp(rc1, Color.white, .3f), .6f);
                    FxPlace(revAura, loc.x - 90, loc.y - win*0.5f - 90, 180, 180);
                    revAura.style.opacity = FK(rvT, .1f, .4f);
                    revAura.style.unityBackgroundImageTintColor = WithA(rc1, .7f);
                }
                // 플래시 — 가장 강한 것만
                float fla = 0f;
                Color flc = Color.white;
                foreach (var fs in flashes)
                {
                    // Each flash is (colour, strength, start, duration): it rises over the first
                    // 10% and falls over the rest, and only the strongest active one is shown,
                    // with opacity 0 when none is active.
                    float fp = (t - fs.Item3) / fs.Item4;
                    if (fp < 0 || fp > 1) continue;
                    float fv = fs.Item2 * (fp < 0.1f ? fp/0.1f : 1f - (fp-0.1f)/0.9f);
                    if (fv > fla) { fla = fv; flc = fs.Item1; }
                }
                flash.style.backgroundColor = flc;
                flash.style.opacity = fla;

                // Counts pets whose arrival burst (beat + 0.45 s) has played, for the "n / 3"
                // caption.
                int pc = (t >= beats[0]+.45f ? 1:0) + (t >= beats[1]+.45f ? 1:0) + (t >= beats[2]+.45f ? 1:0);
                Caption(t < .5f ? ""
                    : t < beats[2]+.45f+.05f ? "셋이 둥지로 모인다  " + pc + " / 3"
                    : t < 2.75f ? "새 알이 빚어진다…"
                    : !built ? (wait > .3f ? "곧 깨어난다… 거의 다 됐어요" : "곧 깨어난다…")
                    : t < RevealT() ? (up && t >= ShiftAt() ? "…빛깔이 바뀌었다!" : "곧 깨어난다…")
                    : "");
                // The caption box is 240 px wide, centred, and 64 px above the bottom.
                cap.style.top = h - 64; cap.style.left = (w-240f)/2f; cap.style.right = StyleKeyword.Auto;

                // The fired keys show the card and the buttons once, even when skipping jumps t
                // past both marks.
                if (built && t >= InfoAt() && !fired.Contains("card")) { fired.Add("card"); ShowInfo(); }
                if (built && t >= SkipT() && !fired.Contains("btn")) { fired.Add("btn"); ShowButtons(); }
                float stampTop = OriginY();
                foreach (VisualElement prop in ui.Children())
                {
                    // Only children of ui whose userData is a float start time are animated;
                    // others are left alone.
                    if (!(prop.userData is float at)) continue;
                    if (prop == stamp)
                    {
                        // After a skip every prop snaps to its end state.
                        float stB = fired.Contains("skip") ? 1f : FK(t, at, .4f);
                        prop.style.opacity = Mathf.Clamp01(stB / .7f);
                        // The stamp shrinks from 2.4 to 0.95 while reaching full opacity over the
                        // first 70%, then settles to 1; after the reveal it rises from 150 to 70
                        // px below OriginY.
                        float sc = stB < .7f ? Mathf.Lerp(2.4f, .95f, stB / .7f) : Mathf.Lerp(.95f, 1f, (stB - .7f) / .3f);
                        prop.style.scale = new Scale(new Vector2(sc, sc));
                        prop.style.top = stampTop + Mathf.Lerp(150f, 70f, built ? FOut(FK(t, RevealT(), .5f)) : 0);
                    }
                    else
                    {
                        // Elements with the ap-btns class ramp in over 0.26 s, others over 0.4 s,
                        // sliding up 10 px as they appear.
                        float v = fired.Contains("skip") ? 1f : FK(t, at, prop.ClassListContains("ap-btns") ? .26f : .4f);
                        prop.style.opacity = v;
                        prop.style.translate = new Translate(0f, 10f*(1f - FOut(v)));
                    }
                }
                skipTip.style.opacity = built && t>=SkipT() ? 0f : 1f;

                // Marks all four canvases dirty so they repaint from this frame's state.
                backCv.MarkDirtyRepaint(); raysCv.MarkDirtyRepaint(); frontCv.MarkDirtyRepaint(); confCv.MarkDirtyRepaint();
            }
        }

        /// <summary>
        /// Holds the index for a pick click; the effect is closed before PetFusePick gets that
        /// index and a new empty list.
        /// </summary>
        private sealed class FusePickClosure
        {
            public int idx;
            public PetFuseAnim fx;

            internal void Pick()
            {
                fx.Close();
                fx.host.PetFusePick(idx, new List<string>());
            }
        }

        /// <summary>
        /// Holds the pet id for an equip click; the effect is closed first, then the host's Act
        /// receives the equip action and OpenPetSheet.
        /// </summary>
        private sealed class EquipClosure
        {
            public string petId;
            public PetFuseAnim fx;
            public Action equip;

            internal void Run()
            {
                fx.Close();
                // The equip delegate is created once and cached, so repeated runs pass the same
                // Action instance.
                fx.host.Act(equip ?? (equip = Equip), fx.host.OpenPetSheet);
            }

            internal void Equip()
            {
                fx.host._chat.PetEquip(petId);
            }
        }

        private sealed partial class Pick3Scope
        {
            public ChatWindowUI owner;
            public VisualElement over;
            public VisualElement row;
            public bool flipsStarted;
            public string[] cands;
            public bool started;

            /// <summary>
            /// Stops the click from reaching elements under the overlay; a finished pick closes, a
            /// running intro is skipped, and any other click does nothing.
            /// </summary>
            internal void OnOverClick(ClickEvent e)
            {
                e.StopPropagation();
                if (owner._pick3Done)
                {
                    owner.Pick3Close();
                    return;
                }
                if (owner._pick3Intro)
                    owner._pick3IntroSkip?.Invoke();
            }
        }
    }
}
