/*
 * Breaks a rock image into shards and draws the glow, rays, rings, dust, chips, flash and
 * particles around it. Build cuts the rock texture into eight cells by nearest seed point. Each
 * cell becomes its own texture and an absolutely positioned element stacked over the rock's
 * rectangle, and the intact rock is hidden. PaintBurst and PaintImpact redraw their layers with a
 * Painter2D on each call. They are driven by the shared `now` clock, the `revealed` flag,
 * RevealAt() and fxFellHold(). Before the reveal they show a pulsing glow and a dust fan, and
 * afterwards rays, rings, a flash and particles, with extra layers while fxFellHold() is true.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>
        /// Rock-break reveal: splits the rock texture into shards and paints the glow,
        /// rays, rings, dust and chip effects around it.
        /// </summary>
        private sealed partial class HatchFxRun
        {
            /// <summary>Nearest-centre Voronoi of the rock texture, one background image layer per cell.</summary>
            public void Build(float bx, float by)
            {
                // Without a rock texture nothing is split and the rock element stays visible.
                if (rockT == null) return;
                // Eight seed points in 0–1 coordinates measured from the top-left, the same
                // convention the transform-origin percentages use below.
                float[,] C = { {0.25f,0.30f},{0.50f,0.22f},{0.75f,0.30f},{0.22f,0.62f},{0.50f,0.55f},{0.78f,0.62f},{0.35f,0.85f},{0.65f,0.85f} };
                int N = C.GetLength(0);
                // Row-major owner map with the same layout as rockPx; each entry is the index of
                // the nearest seed, which fits in a byte since there are eight.
                var own = new byte[RW * RH];
                for (int y = 0; y < RH; y++)
                    for (int x = 0; x < RW; x++)
                    {
                        // The strict comparison below means a tie keeps the lower seed index.
                        int best = 0;
                        float BD = 1e9f;
                        float u = (float)x / RW;
                        float v = 1f - (float)y / RH; // texture rows run bottom-up; flip to match the point list
                        for (int i = 0; i < N; i++)
                        {
                            float dx = u - C[i, 0], dy = v - C[i, 1];
                            // Squared distance is enough to compare, so no square root is taken.
                            // Example: u=0.5, v=0.4 gives 0.0225 to seed 4 (0.5,0.55) and 0.0324
                            // to seed 1 (0.5,0.22), so seed 4 owns the pixel.
                            float d = dx * dx + dy * dy;
                            if (d < BD) { BD = d; best = i; }
                        }
                        own[y * RW + x] = (byte)best;
                    }
                for (int i = 0; i < N; i++)
                {
                    // A fresh Color32 array is fully transparent, so each layer shows only its own
                    // cell and the stacked layers rebuild the whole rock.
                    var px = new Color32[RW * RH];
                    for (int k = 0; k < px.Length; k++) if (own[k] == i) px[k] = rockPx[k];
                    // Point filtering keeps the cell edges hard, and clamping stops border pixels
                    // from sampling the opposite edge.
                    var tex = new Texture2D(RW, RH, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
                    tex.SetPixels32(px); tex.Apply();
                    made.Add(tex);
                    var se = new VisualElement();
                    se.style.position = Position.Absolute;
                    se.pickingMode = PickingMode.Ignore;
                    se.style.backgroundImage = new StyleBackground(tex);
                    se.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(Length.Percent(100), Length.Percent(100)));
                    // Every shard covers the same rectangle (bx, by, BW×BH), so with no transform
                    // the shards line up exactly with the hidden rock.
                    se.style.left = bx; se.style.top = by; se.style.width = BW; se.style.height = BH;
                    // The pivot is the cell's seed, so any rotation or scale applied later turns
                    // the shard about its own centre.
                    se.style.transformOrigin = new StyleTransformOrigin(new TransformOrigin(Length.Percent(C[i, 0] * 100), Length.Percent(C[i, 1] * 100)));
                    shardBox.Add(se);
                    // The stored angle, in radians, points from (0.5, 0.55) to the seed with y
                    // growing downward. Example: seed (0.75, 0.30) gives atan2(-0.25, 0.25) =
                    // -π/4, up and to the right.
                    rockShards.Add((se, C[i, 0], C[i, 1], Mathf.Atan2(C[i, 1] - 0.55f, C[i, 0] - 0.5f)));
                }
                // The shards now stand in for the rock, so the whole rock is hidden to avoid
                // drawing it twice.
                rock.style.display = DisplayStyle.None;
            }

            public void PaintBurst(Painter2D p, float W, float H)
            {
                // cx and dY give the effect centre at mid-width and 60% height. dsA, 66 px lower,
                // is the floor line used by the beam, the sparks and the chips.
                float now = this.now, cx = W / 2f, dY = H * 0.6f, dsA = dY + 66f;
                bool bHold = fxFellHold();
                // --- Persistent soft warm glow ---
                float ff = 0.85f + 0.15f * Mathf.Sin(now * 9f) * Mathf.Sin(now * 3.3f);
                // Six discs at (20%, 18%) of the area, drawn largest first, so the low alpha
                // builds up toward the middle. ff flickers between 0.7 and 1.0.
                for (int g = 6; g >= 1; g--)
                {
                    p.fillColor = new Color(1f, 0.72f, 0.4f, 0.025f * ff);
                    p.BeginPath();
                    p.Arc(new Vector2(W * 0.2f, H * 0.18f), 60f * g, Angle.Degrees(0f), Angle.Degrees(360f));
                    p.Fill();
                }
                // --- Pulsing glow before the rock breaks ---
                if (now >= TGlow && !revealed)
                {
                    // fl scales the glow's alpha. flDur is used as the pulse's angular frequency:
                    // 6 plus 10 times FK's value over the span from TGlow to RevealAt().
                    float fl = FK(now, TGlow, 0.4f);
                    float flDur = 6f + 10f * FK(now, TGlow, RevealAt() - TGlow);
                    // fP swings between 0.5 and 1.0; it scales both the alpha and the disc radii.
                    float fP = 0.75f + 0.25f * Mathf.Sin(now * flDur);
                    float gy = dY + burstSway(now) - 4f;
                    for (int r = 14; r >= 1; r--)
                    {
                        // The outer disc (r=14) is pure FxGold; r=1 is lerped about 0.46 toward
                        // white, giving a hot core.
                        Color gc = Color.Lerp(FxGold, Color.white, 0.5f * (1f - r / 14f));
                        gc.a = 0.075f * fl * fP;
                        p.fillColor = gc;
                        p.BeginPath();
                        p.Arc(new Vector2(cx, gy), 11f * r + 6f * fP, Angle.Degrees(0f), Angle.Degrees(360f));
                        p.Fill();
                    }
                }
                // Beam from the top edge down to dsA, built from 16 trapezoid bands. The
                // half-width widens from 71.4 to 193.2 px, and ha drops the alpha from 1 at the
                // top band to 0.18 at band 15.
                if (revealed && bHold)
                {
                    Color em = fxHoldColor(now);
                    for (int i = 0; i < 16; i++)
                    {
                        float yA = dsA * i / 16f;
                        float yB = dsA * (i + 1) / 16f;
                        float sA = Mathf.Lerp(34f, 92f, i / 16f) * 2.1f;
                        float sB = Mathf.Lerp(34f, 92f, (i + 1) / 16f) * 2.1f;
                        float ha = 1f - 0.82f * Mathf.Pow(i / 15f, 1.4f);
                        p.fillColor = new Color(em.r, em.g, em.b, 0.15f * ha);
                        p.BeginPath();
                        p.MoveTo(new Vector2(cx - sA, yA)); p.LineTo(new Vector2(cx + sA, yA)); p.LineTo(new Vector2(cx + sB, yB)); p.LineTo(new Vector2(cx - sB, yB));
                        p.ClosePath(); p.Fill();
                    }
                }
                if (!revealed) return; // rays/sparks/rings start the moment the rock breaks
                // Seconds since the reveal; every layer after this point is timed from it.
                float t = now - RevealAt();
                Color col = fxHoldColor(now);
                bool sp = fxFellHold();
                if (sp)
                {
                    // --- Spinning star behind the centre ---
                    float rr = 74f + 12f * Mathf.Sin(t * 3.4f);
                    float sp_ = -t * 22f;
                    Color rc = col;
                    rc.a = 0.17f;
                    p.fillColor = rc;
                    p.BeginPath();
                    // 24 vertices 15° apart, alternating between radius rr and 0.62·rr, form a
                    // 12-pointed star. rr breathes between 62 and 86 px while the star turns at
                    // -22°/s.
                    for (int i = 0; i < 24; i++)
                    {
                        float a = (sp_ + i * 15f) * Mathf.Deg2Rad;
                        float rad = (i % 2 == 0) ? rr : rr * 0.62f;
                        var pt = new Vector2(cx + Mathf.Cos(a) * rad, dY + Mathf.Sin(a) * rad);
                        if (i == 0) p.MoveTo(pt); else p.LineTo(pt);
                    }
                    p.ClosePath();
                    p.Fill();
                }
                // --- Flare at the centre ---
                for (int r = 8; r >= 1; r--)
                {
                    Color fc = Color.Lerp(col, Color.white, 0.3f * (1f - r / 8f));
                    // The flare fades in linearly over the first 0.4 s after the reveal.
                    fc.a = 0.05f * Mathf.Clamp01(t / 0.4f);
                    p.fillColor = fc;
                    p.BeginPath();
                    p.Arc(new Vector2(cx, dY), 20f * r, Angle.Degrees(0f), Angle.Degrees(360f));
                    p.Fill();
                }
                // Each ray direction gets three overlapping wedges of length 140, 250 and 360 px
                // with a half-angle of 0.075 rad, so the brightness stacks near the centre. The
                // spacing is 360/rays: 20° during the hold, about 25.7° otherwise.
                int rays = sp ? 18 : 14;
                float rot = t * (sp ? 24f : 16f);
                for (int i = 0; i < rays; i++)
                    for (int b = 0; b < 3; b++)
                    {
                        float a = (rot + i * (360f / rays)) * Mathf.Deg2Rad;
                        float len = 140f + 110f * b;
                        Color c = col;
                        c.a = (sp ? 0.05f : 0.035f) + 0.015f * Mathf.Sin(t * 2.6f + i);
                        p.fillColor = c;
                        p.BeginPath();
                        p.MoveTo(new Vector2(cx, dY));
                        p.LineTo(new Vector2(cx + Mathf.Cos(a - 0.075f) * len, dY + Mathf.Sin(a - 0.075f) * len));
                        p.LineTo(new Vector2(cx + Mathf.Cos(a + 0.075f) * len, dY + Mathf.Sin(a + 0.075f) * len));
                        p.ClosePath(); p.Fill();
                    }
                if (sp)
                {
                    // Ten thin 420 px needles, 36° apart, turning at -13°/s against the rays.
                    float cw = -t * 13f;
                    for (int i = 0; i < 10; i++)
                    {
                        float a = (cw + i * 36f) * Mathf.Deg2Rad;
                        Color cc = Color.Lerp(col, Color.white, 0.55f);
                        cc.a = 0.07f;
                        p.fillColor = cc;
                        p.BeginPath();
                        p.MoveTo(new Vector2(cx, dY));
                        p.LineTo(new Vector2(cx + Mathf.Cos(a - 0.03f) * 420f, dY + Mathf.Sin(a - 0.03f) * 420f));
                        p.LineTo(new Vector2(cx + Mathf.Cos(a + 0.03f) * 420f, dY + Mathf.Sin(a + 0.03f) * 420f));
                        p.ClosePath(); p.Fill();
                    }
                    for (int i = 0; i < 8; i++)
                    {
                        // p2 cycles from 0 to 1 about every 1.43 s, with each spark offset by its
                        // phase. Each bar keeps its bottom at dsA-8, grows upward to 150 px and
                        // fades as it grows.
                        float ph = i * 0.37f, p2 = (t * 0.7f + ph) % 1f;
                        float px = cx - 150f + i * 42f + Mathf.Sin(i * 2.1f) * 10f;
                        Color cc = Color.Lerp(col, Color.white, 0.3f);
                        cc.a = 0.1f * (1f - p2);
                        p.fillColor = cc;
                        FxRect(p, px - 5f, dsA - 8f - 150f * p2, 10f, 150f * p2);
                    }
                }
                // ResultRarity() is the pet's rarity, so this gives one ring for rarity 0–1, two for 2–3,
                // and three from 4 upward.
                int flashesA = sp ? 5 : 1 + Mathf.Min(2, ResultRarity() / 2);
                for (int i = 0; i < flashesA; i++)
                {
                    // Ring i starts i·0.22 s (hold) or i·0.35 s after the reveal and lasts 1.1 or
                    // 0.8 s. Example without the hold: i=1, t=0.75 gives age 0.5, alpha 0.275,
                    // width 2.75 and radius 30+150·FOut(0.5).
                    float age = (t - i * (sp ? 0.22f : 0.35f)) / (sp ? 1.1f : 0.8f);
                    if (age < 0f || age >= 1f) continue;
                    Color c = (i % 2 == 0) ? col : Color.Lerp(col, Color.white, 0.6f);
                    c.a = (1f - age) * (sp ? 0.7f : 0.55f);
                    p.strokeColor = c;
                    p.lineWidth = (sp ? 5f : 3.5f) * (1f - age) + 1f;
                    p.BeginPath();
                    p.Arc(new Vector2(cx, dY), 30f + (sp ? 260f : 150f) * FOut(age), Angle.Degrees(0f), Angle.Degrees(360f));
                    p.Stroke();
                }
            }

            /// <summary>Impact dust, flying rock chips, the reveal flash and the particles.</summary>
            public void PaintImpact(Painter2D p, float W, float H)
            {
                // Same centre and floor line as PaintBurst, so the two layers stay aligned.
                float now = this.now, cx = W / 2f, dY = H * 0.6f, dsA = dY + 66f;
                // Dust shockwave from the impact (before the rock breaks)
                if (now >= TC1 && !revealed)
                {
                    // A fan of streaks centred on straight up, 0.36 rad apart: four from TC1, then
                    // seven from TC2, which spans ±1.08 rad.
                    int dustN = now >= TC2 ? 7 : 4;
                    Color dcol = FxGold;
                    float gd = FK(now, TC1, 0.5f);
                    for (int d = 0; d < dustN; d++)
                    {
                        // Three nested wedges per streak. The longer ones are thinner and less
                        // whitened: k=0 has length factor 0.4 and half-angle 0.05, k=2 has factor
                        // 1.0 and half-angle 0.03.
                        for (int k = 0; k < 3; k++)
                        {
                            float ang = -Mathf.PI / 2 + (d - (dustN - 1) / 2f) * 0.36f + Mathf.Sin(now * 3f + d) * 0.05f;
                            float len0 = (90f + 60f * gd) * (0.4f + 0.3f * k);
                            float ha = 0.05f - 0.01f * k;
                            Color c = Color.Lerp(dcol, Color.white, 0.65f - k * 0.2f);
                            c.a = 0.22f + 0.06f * Mathf.Sin(now * 20f + d);
                            p.fillColor = c;
                            var o = new Vector2(cx - 4f, dY - 14f + burstSway(now));
                            p.BeginPath();
                            p.MoveTo(o);
                            p.LineTo(o + new Vector2(Mathf.Cos(ang - ha), Mathf.Sin(ang - ha)) * len0);
                            p.LineTo(o + new Vector2(Mathf.Cos(ang + ha), Mathf.Sin(ang + ha)) * len0);
                            p.ClosePath();
                            p.Fill();
                        }
                    }
                }
                foreach (var dm in dust)
                {
                    float age = now - dm.t0;
                    // Each dust puff lives 1.1 s, drifts at constant velocity, grows by 14 px and
                    // fades. It is drawn as three discs at one, two and three thirds of its
                    // radius.
                    if (age < 0f || age > 1.1f) continue;
                    float a01 = age / 1.1f;
                    for (int g = 3; g >= 1; g--)
                    {
                        p.fillColor = new Color(0.62f, 0.58f, 0.54f, 0.07f * (1f - a01));
                        p.BeginPath();
                        p.Arc(new Vector2(dm.x + dm.vx * age, dm.y + dm.vy * age), (dm.r + 14f * a01) * g / 3f, Angle.Degrees(0f), Angle.Degrees(360f));
                        p.Fill();
                    }
                }
                foreach (var sh in chips)
                {
                    var s = sh;
                    float age = now - s.t0;
                    if (age < 0f || age > 1.1f) continue;
                    float px = s.x + s.vx * age;
                    // Each chip adds 650·age² downward to its linear motion and is held at dsA+40
                    // so it settles on the floor. It stays fully opaque until 0.7 s, then fades
                    // out by 1.1 s.
                    float py = s.y + s.vy * age + 650f * age * age;
                    if (py > dsA + 40f) py = dsA + 40f;
                    Color cc = s.col;
                    cc.a = 1f - Mathf.Clamp01((age - 0.7f) / 0.4f);
                    p.fillColor = cc;
                    // The chip is a quadrilateral with local corners (-r,-r), (r,-0.6r), (0.7r,r)
                    // and (-0.8r,0.7r), rotated by spin·age about its position.
                    float ba = s.spin * age, cs = Mathf.Cos(ba), sn = Mathf.Sin(ba), r = s.sz;
                    p.BeginPath();
                    p.MoveTo(new Vector2(px + (-r * cs + r * sn), py + (-r * sn - r * cs)));
                    p.LineTo(new Vector2(px + (r * cs + r * 0.6f * sn), py + (r * sn - r * 0.6f * cs)));
                    p.LineTo(new Vector2(px + (r * 0.7f * cs - r * sn), py + (r * 0.7f * sn + r * cs)));
                    p.LineTo(new Vector2(px + (-r * 0.8f * cs - r * 0.7f * sn), py + (-r * 0.8f * sn + r * 0.7f * cs)));
                    p.ClosePath(); p.Fill();
                }
                // White screen flash as the rock breaks, stronger and longer during the hold.
                if (revealed)
                {
                    float rt = now - RevealAt();
                    fxHoldColor(now);
                    // Once the hold's flash ends at 0.45 s, the else branch no longer fires
                    // either, because its limit is 0.35 s. Example without the hold: rt=0.2 gives
                    // alpha 0.8·(1-0.2/0.35) ≈ 0.34.
                    if (fxFellHold() && rt < 0.45f)
                    {
                        Color dc = Color.white;
                        dc.a = Mathf.Clamp01(1f - rt / 0.45f) * 0.95f;
                        p.fillColor = dc;
                        FxRect(p, 0, 0, W, H);
                    }
                    else if (rt < 0.35f)
                    {
                        Color dc = Color.white;
                        dc.a = Mathf.Clamp01(1f - rt / 0.35f) * 0.8f;
                        p.fillColor = dc;
                        FxRect(p, 0, 0, W, H);
                    }
                }
                // Looping backwards lets RemoveAt drop expired particles without skipping the next
                // entry, so this call also prunes parts. Position uses 0.5·g·age², and over each
                // particle's life its alpha falls linearly to zero while its size shrinks to 55%.
                for (int i = parts.Count - 1; i >= 0; i--)
                {
                    var q = parts[i];
                    float age = now - q.at;
                    if (age >= q.life) { parts.RemoveAt(i); continue; }
                    float px = q.x + q.vx * age;
                    float py = q.y + q.vy * age + 0.5f * q.g * age * age;
                    Color c = q.c;
                    c.a *= 1f - age / q.life;
                    p.fillColor = c;
                    p.BeginPath();
                    p.Arc(new Vector2(px, py), q.sz * (1f - 0.45f * age / q.life), Angle.Degrees(0f), Angle.Degrees(360f));
                    p.Fill();
                }
            }
        }
    }
}
