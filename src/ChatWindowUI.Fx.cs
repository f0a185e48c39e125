/*
 * Ten animated backgrounds for a card element. Each Fx method takes the target element and its
 * label, sets the base colours, gets a drawing surface from FxBack and gives it a Draw callback,
 * then registers an FxLoop callback. That loop callback stores the time it receives in the
 * captured `now`. It may also recolour the background or change the label's opacity, then calls
 * MarkDirtyRepaint. Each Draw callback rebuilds its frame from `now`, the surface size W and H,
 * and values fixed when the effect starts. EcgY supplies the pulse curve for FxEcg.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    // 花カード先頭ぶんの背景演出 10 種（Painter2D で描画）。
    public partial class ChatWindowUI
    {
        /// <summary>
        /// Draws a dot that sweeps left to right along a flat line with one beat in it every 1.6 s.
        /// Six fading segments trail the dot, and the background turns lighter while the dot
        /// crosses the spike.
        /// </summary>
        void FxEcg(VisualElement tg, Label lb)
        {
            var baseC = new Color(0.357f, 0.169f, 0.561f);
            tg.style.backgroundColor = baseC;
            lb.style.color = Color.white;
            var cv = FxBack(tg);
            float now = 0f;
            cv.Draw = (p, W, H) =>
            {
                // head is the fraction of the 1.6 s period that has passed. For example, now = 2.0
                // gives 2.0 % 1.6 = 0.4, so head = 0.25, and with W = 200 the dot sits at hx = 50.
                // seg makes the trail half the width long.
                float per = 1.6f, head = (now % per) / per, mid = H / 2f;
                float hx = head * W, seg = W * 0.5f;
                int trailN = 6;
                // 尾: 後ろほど薄くなる軌跡
                for (int i = 0; i < trailN; i++)
                {
                    // Segment i covers hx - seg*(i+1)/6 to hx - seg*i/6, and i = 0 is nearest the
                    // dot. With W = 200 and hx = 50, segment 0 spans 33.3–50 and segment 2 spans
                    // 0–16.7. Segment 3 ends at 0 and is skipped.
                    float xb = hx - seg * ((i + 1) / (float)trailN);
                    float xa = hx - seg * (i / (float)trailN);
                    // Segments left of the edge are dropped and partly hidden ones start at 0, so
                    // the trail never wraps around to the right side at the start of a sweep.
                    if (xa <= 0f) continue;
                    xb = Mathf.Max(0f, xb);
                    // Alpha falls from 0.85 for the nearest segment to about 0.14 for the
                    // farthest.
                    p.strokeColor = new Color(0.7f, 1f, 0.78f, 0.85f * (1f - i / (float)trailN));
                    p.lineWidth = 1.1f; p.lineJoin = LineJoin.Round;
                    p.BeginPath();
                    p.MoveTo(new Vector2(xb, EcgY(xb, W, mid)));
                    // The curve is sampled once per pixel. The extra LineTo on the next line ends
                    // the segment exactly at xa when xa is not a whole step from xb.
                    for (float x = xb + 1f; x <= xa; x++) p.LineTo(new Vector2(x, EcgY(x, W, mid)));
                    p.LineTo(new Vector2(xa, EcgY(xa, W, mid)));
                    p.Stroke();
                }
                p.fillColor = new Color(0.9f, 1f, 0.93f);
                p.BeginPath(); p.Arc(new Vector2(hx, EcgY(hx, W, mid)), 1.3f, Angle.Degrees(0), Angle.Degrees(360)); p.Fill();
            };
            FxLoop(tg, t =>
            {
                now = t;
                // This uses the same phase as head in Draw. Because EcgY maps x to u = x/W, the
                // window 0.42–0.5 is exactly when the dot is inside the Q-R-S spike.
                float ph = (now % 1.6f) / 1.6f;
                bool beat = ph > 0.42f && ph < 0.5f;
                tg.style.backgroundColor = beat ? new Color(0.43f, 0.23f, 0.66f) : baseC;
                cv.MarkDirtyRepaint();
            }, 33);
        }

        /// <summary>
        /// Height of the pulse line at x: flat at mid, with one beat (P bump, Q-R-S spike, T bump)
        /// whose spike sits at 0.42–0.5 of the width, where FxEcg flashes the background.
        /// </summary>
        static float EcgY(float x, float W, float mid)
        {
            // If W is zero or less, u is 0 and the line stays flat. The amplitude is 85% of mid,
            // so the tallest peak stays inside the height.
            float u = W > 0f ? x / W : 0f, a = mid * 0.85f;
            if (u >= 0.30f && u < 0.38f) return mid - a * 0.15f * Mathf.Sin((u - 0.30f) / 0.08f * Mathf.PI);
            if (u >= 0.42f && u < 0.44f) return mid + a * 0.15f * Mathf.Sin((u - 0.42f) / 0.02f * Mathf.PI);
            // The R spike points up, because y grows downward. At u = 0.455 the sine argument is
            // π/2, giving y = mid - a = 0.15 * mid.
            if (u >= 0.44f && u < 0.47f) return mid - a * Mathf.Sin((u - 0.44f) / 0.03f * Mathf.PI);
            if (u >= 0.47f && u < 0.50f) return mid + a * 0.35f * Mathf.Sin((u - 0.47f) / 0.03f * Mathf.PI);
            if (u >= 0.58f && u < 0.70f) return mid - a * 0.25f * Mathf.Sin((u - 0.58f) / 0.12f * Mathf.PI);
            return mid;
        }

        /// <summary>
        /// Draws nine open elliptical arcs that grow outward, rotate and change colour, around a
        /// soft glow at the centre.
        /// </summary>
        void FxWarp(VisualElement tg, Label lb)
        {
            tg.style.backgroundColor = new Color(0.043f, 0.063f, 0.188f);
            lb.style.color = Color.white;
            var cv = FxBack(tg);
            float now = 0f;
            cv.Draw = (p, W, H) =>
            {
                float cx = W / 2f, cy = H / 2f;
                float phase = now;
                // 流線リング
                int n = 9;
                for (int i = n - 1; i >= 0; i--)
                {
                    // f is each ring's growth phase in 0..1. It is offset by i/9 and advanced by a
                    // quarter per second, so a ring grows over 4 s and then restarts small.
                    // Example: phase = 1, i = 3 gives f ≈ 0.583, radius ≈ 30 and alpha ≈ 0.40.
                    float f = (i / (float)n + (phase * 0.25f) % 1f) % 1f;
                    float r = 2f + f * 48f;
                    float a = 0.15f + 0.6f * (1f - f);
                    p.strokeColor = Color.HSVToRGB((230f + f * 60f) / 360f, 0.8f, 0.55f + 0.2f * (1f - f));
                    // HSVToRGB returns a colour with alpha 1, so alpha is set again here from the
                    // ring's phase.
                    p.strokeColor = new Color(p.strokeColor.r, p.strokeColor.g, p.strokeColor.b, a);
                    p.lineWidth = 0.8f + f * 1.4f;
                    p.lineCap = LineCap.Round;
                    float base0 = phase * 1.5f + i;
                    // 5.2 rad is less than a full turn, so each ring leaves a gap of about 1.08
                    // rad. base0 rotates that gap over time, and adding i keeps the rings out of
                    // step.
                    float span = 5.2f;
                    p.BeginPath();
                    for (int k = 0; k <= 24; k++)
                    {
                        float ang = base0 + span * (k / 24f);
                        // Scaling the vertical radius by 0.45 flattens each circle into an
                        // ellipse.
                        var q = new Vector2(cx + Mathf.Cos(ang) * r, cy + Mathf.Sin(ang) * r * 0.45f);
                        if (k == 0) p.MoveTo(q); else p.LineTo(q);
                    }
                    p.Stroke();
                }
                // 中心の灯
                for (int j = 3; j >= 1; j--)
                {
                    // Three overlapping translucent discs of radius 3.3, 6.6 and 9.9 stack their
                    // alpha, so the glow is brightest at the centre.
                    p.fillColor = new Color(0.63f, 0.47f, 1f, 0.12f);
                    p.BeginPath(); p.Arc(new Vector2(cx, cy), j * 3.3f, Angle.Degrees(0), Angle.Degrees(360)); p.Fill();
                }
            };
            FxLoop(tg, t =>
            {
                now = t;
                cv.MarkDirtyRepaint();
            }, 33);
        }

        /// <summary>
        /// Every 2 s, three bolts grow from just above the top edge to just below the bottom. They
        /// fade from yellow to dark red while the background flashes and sparks are released from
        /// the bottom.
        /// </summary>
        void FxDragon(VisualElement tg, Label lb)
        {
            var baseC = new Color(0.275f, 0.055f, 0.086f);
            tg.style.backgroundColor = baseC;
            lb.style.color = new Color(1f, 0.85f, 0.76f);
            var cv = FxBack(tg);
            float now = 0f;
            // This generator is seeded once from the element's hash and persists across ticks. It
            // only places the sparks.
            var rnd = new System.Random(tg.GetHashCode());
            float last = 0f;
            cv.Draw = (p, W, H) =>
            {
                float t0 = now;
                float trig = (t0 % 2f) / 2f;
                // Seeding with the 2 s cycle index keeps the bolt centre bcx the same on every
                // frame of one cycle and changes it each cycle, without storing anything. Example:
                // t0 = 5.3 is cycle 2, seed 71, trig 0.65. bcx lands between 30% and 70% of the
                // width.
                var r2 = new System.Random(((int)(t0 / 2f)) * 31 + 9); // trig 周期 2s と位相一致
                float bcx = (0.3f + (float)r2.NextDouble() * 0.4f) * W;
                for (int b = 0; b < 3; b++)
                {
                    // o is how far a bolt has grown. It takes a quarter of the cycle to reach 1,
                    // and each bolt starts 0.05 after the previous one, so bolt 2 only appears
                    // once trig passes 0.1.
                    float o = Mathf.Clamp01((trig - b * 0.05f) / 0.25f);
                    if (o <= 0f) continue;
                    // vit stays 1 until trig reaches 0.3, then falls linearly to 0 at the end of
                    // the cycle. Example: trig 0.65 gives vit 0.5, so the line is half as wide
                    // again as its base width and more orange.
                    float vit = Mathf.Max(0f, 1f - Mathf.Max(0f, trig - 0.3f) / 0.7f);
                    // The three bolts are 7 px apart around bcx, and each leans 9 px to the right
                    // over its length.
                    float xBot = bcx + (b - 1) * 7f - 5f, yBot = -2f;
                    float xTop = xBot + 9f, yTop = H + 2f;
                    float headX = xBot + (xTop - xBot) * o, headY = yBot + (yTop - yBot) * o;
                    FxLine(p, new Vector2(xBot, yBot), new Vector2(headX, headY),
                        new Color(1f, 0.24f + 0.55f * vit, 0.16f * vit, 0.25f + 0.7f * vit), 1f + 0.8f * vit);
                }
            };
            FxLoop(tg, t =>
            {
                now = t;
                float per = 2f;
                float ph = (t % per) / per;
                // The flash is full at the start of each 2 s cycle and fades back to the base
                // colour within 8% of it, which is 0.16 s. This is the same cycle as the bolts in
                // Draw.
                float trig = ph < 0.08f ? 1f - ph / 0.08f : 0f;
                tg.style.backgroundColor = Color.Lerp(baseC, new Color(0.75f, 0.13f, 0.16f), trig);
                // 火花（0.3s おき）
                if (t - last > 0.3f)
                {
                    var w0 = tg.layout.width;
                    if (w0 > 0f)
                    {
                        last = t;
                        var h0 = tg.layout.height;
                        FxSpark(tg, (float)rnd.NextDouble() * w0, h0 - 2f,
                            (float)(rnd.NextDouble() - 0.5) * 6f, -12f - (float)rnd.NextDouble() * 10f, 1.1f,
                            new Color(1f, 0.6f, 0.24f), 2f, true);
                    }
                }
                cv.MarkDirtyRepaint();
            }, 33);
        }

        /// <summary>
        /// Draws an elliptical ring twice, first wide and dim, then narrow and bright, with a
        /// pulsing orange glow at the centre. The label fades out and back in on a 3.2 s cycle.
        /// </summary>
        void FxRing(VisualElement tg, Label lb)
        {
            var baseC = new Color(0.06f, 0.05f, 0.04f);
            tg.style.backgroundColor = baseC;
            lb.style.color = new Color(1f, 0.94f, 0.78f);
            var cv = FxBack(tg);
            float now = 0f;
            cv.Draw = (p, W, H) =>
            {
                float cx = W / 2f, cy = H / 2f;
                float rot = now * 0.9f;
                // The ring's horizontal radius comes from the width and its vertical radius from
                // the height, so it fills a wide card as a flat ellipse.
                float radius = W * 0.42f, bY = H * 0.34f;
                for (int pass = 0; pass < 2; pass++)
                {
                    p.strokeColor = pass == 0 ? new Color(0.55f, 0.4f, 0.1f, 0.5f) : new Color(1f, 0.85f, 0.4f, 0.6f);
                    p.lineWidth = pass == 0 ? 2.2f : 1.1f; p.lineCap = LineCap.Round;
                    p.BeginPath();
                    const int keep = 40;
                    for (int i = 0; i <= keep; i++)
                    {
                        float ang = rot + (i / (float)keep) * (Mathf.PI * 2f);
                        var q = new Vector2(cx + Mathf.Cos(ang) * radius, cy + Mathf.Sin(ang) * bY);
                        if (i == 0) p.MoveTo(q); else p.LineTo(q);
                    }
                    p.ClosePath(); p.Stroke();
                }
                // pulse swings between 0 and 1 with a period of 2π/3, about 2.1 s, changing the
                // glow alpha between 0.08 and 0.14.
                float pulse = 0.5f + 0.5f * Mathf.Sin(now * 3f);
                for (int i = 2; i >= 1; i--)
                {
                    p.fillColor = new Color(1f, 0.45f, 0.1f, 0.08f + 0.06f * pulse);
                    p.BeginPath(); p.Arc(new Vector2(cx, cy), 4f + i * 5f, Angle.Degrees(0), Angle.Degrees(360)); p.Fill();
                }
            };
            FxLoop(tg, t =>
            {
                now = t;
                float ph = t % 3.2f;
                // Within each 3.2 s cycle, op stays 1 until 2.2 s, falls to 0 by 2.5 s, stays 0
                // until 2.9 s, then rises back to 1. Example: ph = 2.35 gives op 0.5, so opacity
                // is 0.575.
                float op = ph < 2.2f ? 1f : ph < 2.5f ? 1f - (ph - 2.2f) / 0.3f : ph < 2.9f ? 0f : (ph - 2.9f) / 0.3f;
                // The 0.15 floor keeps the label faintly visible even when op is 0.
                lb.style.opacity = 0.15f + 0.85f * op;
                cv.MarkDirtyRepaint();
            }, 33);
        }

        /// <summary>
        /// Draws two circles with tick marks turning in opposite directions, two hands and a
        /// pulsing glow at the centre. The background flashes every 2.5 s.
        /// </summary>
        void FxAgamotto(VisualElement tg, Label lb)
        {
            var baseC = new Color(0.03f, 0.16f, 0.1f);
            tg.style.backgroundColor = baseC;
            lb.style.color = new Color(0.7f, 1f, 0.75f);
            var cv = FxBack(tg);
            float now = 0f;
            cv.Draw = (p, W, H) =>
            {
                float cx = W / 2f, cy = H / 2f;
                var ember = new Color(0.45f, 1f, 0.55f);
                // 2 つの魔法陣（逆回転）
                for (int d = 0; d < 2; d++)
                {
                    // The inner circle has radius 0.42H with 8 ticks. The outer circle has radius
                    // 0.62H with 12 ticks, which reaches past the top and bottom edges.
                    float R = d == 0 ? H * 0.42f : H * 0.62f;
                    float sgn = d == 0 ? 1f : -1f;
                    // The inner circle turns at 0.8 rad/s and the outer one at 0.5 rad/s in the
                    // opposite direction.
                    float rot = now * sgn * (d == 0 ? 0.8f : 0.5f);
                    var c = ember; c.a = d == 0 ? 0.7f : 0.45f;
                    p.strokeColor = c; p.lineWidth = 1f;
                    p.BeginPath(); p.Arc(new Vector2(cx, cy), R, Angle.Degrees(0), Angle.Degrees(360)); p.Stroke();
                    int cnt = d == 0 ? 8 : 12;
                    for (int i = 0; i < cnt; i++)
                    {
                        float ang = rot + (i / (float)cnt) * (Mathf.PI * 2f);
                        // Each tick is a 4 px radial stroke centred on the circle.
                        var q0 = new Vector2(cx + Mathf.Cos(ang) * (R - 2f), cy + Mathf.Sin(ang) * (R - 2f));
                        var q1 = new Vector2(cx + Mathf.Cos(ang) * (R + 2f), cy + Mathf.Sin(ang) * (R + 2f));
                        FxLine(p, q0, q1, c, 1.2f);
                    }
                }
                // 時計の針
                float mn = -now * 2.4f, hr = -now * 0.2f;
                FxLine(p, new Vector2(cx, cy), new Vector2(cx + Mathf.Cos(mn) * H * 0.3f, cy + Mathf.Sin(mn) * H * 0.3f),
                    new Color(0.85f, 1f, 0.9f, 0.9f), 1.2f);
                FxLine(p, new Vector2(cx, cy), new Vector2(cx + Mathf.Cos(hr) * H * 0.2f, cy + Mathf.Sin(hr) * H * 0.2f),
                    new Color(0.85f, 1f, 0.9f, 0.7f), 1.6f);
                // 中心の光
                float glow = 0.6f + 0.4f * Mathf.Sin(now * 4f);
                for (int i = 3; i >= 1; i--)
                {
                    p.fillColor = new Color(0.4f, 1f, 0.5f, 0.1f * glow);
                    p.BeginPath(); p.Arc(new Vector2(cx, cy), 2f + i * 3f, Angle.Degrees(0), Angle.Degrees(360)); p.Fill();
                }
            };
            FxLoop(tg, t =>
            {
                now = t;
                float ph = t % 2.5f;
                // trig falls from 1 to 0 over the first 0.15 s of each cycle. Scaling it by 0.7
                // means the background moves at most 70% of the way to the flash colour.
                float trig = ph < 0.15f ? 1f - ph / 0.15f : 0f;
                tg.style.backgroundColor = Color.Lerp(baseC, new Color(0.25f, 0.6f, 0.35f), trig * 0.7f);
                cv.MarkDirtyRepaint();
            }, 33);
        }

        /// <summary>
        /// Draws five faint bent lines drifting down and fourteen blinking specks rising from the
        /// bottom. The label's opacity breathes slowly.
        /// </summary>
        void FxAbyss(VisualElement tg, Label lb)
        {
            tg.style.backgroundColor = new Color(0.03f, 0.05f, 0.14f);
            lb.style.color = new Color(0.85f, 0.93f, 1f);
            var cv = FxBack(tg);
            float now = 0f;
            const int N = 14;
            var x0 = new float[N]; var sp = new float[N]; var ph = new float[N];
            // A fixed seed gives every instance the same speck layout. x0 is a fraction of the
            // width, sp is a speed of 4–12 px/s and ph is a phase of 0–2π.
            var r = new System.Random(5);
            for (int i = 0; i < N; i++) { x0[i] = (float)r.NextDouble(); sp[i] = 4f + (float)r.NextDouble() * 8f; ph[i] = (float)r.NextDouble() * 6.28f; }
            cv.Draw = (p, W, H) =>
            {
                // 表層に漂う影（細い波）
                for (int i = 0; i < 5; i++)
                {
                    // The lines are spaced H/5 apart and move down 5 px/s, wrapping over H + 4 and
                    // shifted up by 2 so they enter from above. Example: H = 40, i = 1, now = 10
                    // gives (8 + 50) % 44 - 2 = 12.
                    float yLine = (i * (H / 5f) + now * 5f) % (H + 4f) - 2f;
                    float op = 0.1f + 0.06f * Mathf.Sin(now + i);
                    p.strokeColor = new Color(0.45f, 0.6f, 0.95f, op); p.lineWidth = 1f;
                    p.BeginPath();
                    p.MoveTo(new Vector2(0f, yLine));
                    p.LineTo(new Vector2(W * 0.3f, yLine + 1.5f));
                    p.LineTo(new Vector2(W * 0.7f, yLine - 1f));
                    p.LineTo(new Vector2(W, yLine + 1f));
                    p.Stroke();
                }
                // 泡が底から昇る（点滅）
                for (int i = 0; i < N; i++)
                {
                    // A speck rises as its offset grows and wraps every H + 6, so y runs from H +
                    // 3 up to -3. ph*10 spreads the starting heights by up to about 63 px.
                    float yb = H - ((now * sp[i] + ph[i] * 10f) % (H + 6f)) + 3f;
                    float x = x0[i] * W + Mathf.Sin(now * 1.5f + ph[i]) * 2f;
                    // The speck's alpha blinks between 0.35 and 0.8.
                    float dep = 0.35f + 0.45f * Mathf.Abs(Mathf.Sin(now * 2f + ph[i]));
                    p.fillColor = new Color(0.85f, 0.95f, 1f, dep);
                    FxRect(p, x, yb, 1.2f, 1.2f);
                }
            };
            FxLoop(tg, t =>
            {
                now = t;
                // Label opacity swings between 0.4 and 1.0, with one cycle about every 5.2 s.
                lb.style.opacity = 0.7f + 0.3f * Mathf.Sin(t * 1.2f);
                cv.MarkDirtyRepaint();
            }, 33);
        }

        /// <summary>
        /// Draws twelve white streaks racing right, longer ones faster and brighter, plus a yellow
        /// ring that crosses the card every 2.2 s with a dot orbiting it.
        /// </summary>
        void FxSonic(VisualElement tg, Label lb)
        {
            tg.style.backgroundColor = new Color(0.05f, 0.2f, 0.6f);
            lb.style.color = Color.white;
            var cv = FxBack(tg);
            float now = 0f;
            const int N = 12;
            var y0 = new float[N]; var p0 = new float[N]; var len = new float[N];
            var r = new System.Random(3);
            for (int i = 0; i < N; i++) { y0[i] = (float)r.NextDouble(); p0[i] = (float)r.NextDouble(); len[i] = 6f + (float)r.NextDouble() * 14f; }
            cv.Draw = (p, W, H) =>
            {
                // 右へ流れる残像（長いほど速く濃い）
                for (int i = 0; i < N; i++)
                {
                    // Streak lengths run from 6 to 20 px, so speeds run from 126 to 210 px/s.
                    float spd = 90f + len[i] * 6f;
                    // The streak's start wraps over W + len + 10 and is shifted by -len - 5, so
                    // each streak enters fully off the left edge and leaves fully past the right.
                    // Example: W = 100, len = 10 gives x from -15 to 105.
                    float xh = ((p0[i] * W + now * spd) % (W + len[i] + 10f)) - len[i] - 5f;
                    float yy = 1f + y0[i] * (H - 2f);
                    FxLine(p, new Vector2(xh, yy), new Vector2(xh + len[i], yy),
                        new Color(1f, 1f, 1f, 0.15f + 0.35f * (len[i] / 20f)), 1f);
                }
                // 黄色リング
                float f2 = (now % 2.2f) / 2.2f;
                // The ring goes from 6 px left of the card to 6 px past its right edge. Its sine
                // argument of 12.5 per crossing is about two bobs of ±2 px.
                float sx = -6f + f2 * (W + 12f);
                float sy = H * 0.5f + Mathf.Sin(f2 * 12.5f) * 2f;
                p.strokeColor = new Color(1f, 0.85f, 0.25f, 0.95f); p.lineWidth = 1.5f;
                p.BeginPath(); p.Arc(new Vector2(sx, sy), 3.2f, Angle.Degrees(0), Angle.Degrees(360)); p.Stroke();
                p.fillColor = new Color(1f, 1f, 0.8f, 0.9f);
                // The small dot circles the ring's centre at radius 2.2, turning at 12 rad/s.
                p.BeginPath(); p.Arc(new Vector2(sx + Mathf.Cos(now * 12f) * 2.2f, sy + Mathf.Sin(now * 12f) * 2.2f), 0.8f, Angle.Degrees(0), Angle.Degrees(360)); p.Fill();
            };
            FxLoop(tg, t =>
            {
                now = t;
                cv.MarkDirtyRepaint();
            }, 33);
        }

        /// <summary>
        /// Draws two wavy white lines, a red band along the bottom and a flickering light in the
        /// top-right corner.
        /// </summary>
        void FxSea(VisualElement tg, Label lb)
        {
            tg.style.backgroundColor = new Color(0.08f, 0.42f, 0.75f);
            lb.style.color = Color.white;
            var cv = FxBack(tg);
            float now = 0f;
            cv.Draw = (p, W, H) =>
            {
                // 2 層の波
                for (int pass = 0; pass < 2; pass++)
                {
                    float baseY = H * (pass == 0 ? 0.62f : 0.8f);
                    float amp = pass == 0 ? 1.6f : 1.1f;
                    float k = pass == 0 ? 18f : 12f;
                    float shift = pass == 0 ? 0.35f : 0.5f;
                    p.strokeColor = new Color(1f, 1f, 1f, pass == 0 ? 0.55f : 0.35f);
                    p.lineWidth = 1.2f; p.lineCap = LineCap.Round;
                    p.BeginPath();
                    // The lines sit at 62% and 80% of the height and are sampled every 2 px. Since
                    // x starts at exactly 0f, the x == 0f check reliably picks MoveTo for the
                    // first point. The waves move at k*0.2, which is 3.6 and 2.4 rad/s.
                    for (float x = 0f; x <= W; x += 2f)
                    {
                        var q = new Vector2(x, baseY + Mathf.Sin(x * shift - now * k * 0.2f) * amp);
                        if (x == 0f) p.MoveTo(q); else p.LineTo(q);
                    }
                    p.Stroke();
                }
                // 底の赤いライン
                p.fillColor = new Color(0.85f, 0.12f, 0.12f, 0.9f);
                // The fill colour set above gives a 2.5 px red band flush with the bottom edge.
                FxRect(p, 0f, H - 2.5f, W, 2.5f);
                // 灯台の灯
                float fl = 0.7f + 0.3f * Mathf.Sin(now * 3f);
                // Three translucent discs of radius 8.6, 6.4 and 4.2 form the halo. The solid core
                // of radius 2.2 is painted on top afterwards.
                for (int i = 3; i >= 1; i--)
                {
                    p.fillColor = new Color(1f, 0.9f, 0.4f, 0.12f * fl);
                    p.BeginPath(); p.Arc(new Vector2(W - 8f, 4f), 2f + i * 2.2f, Angle.Degrees(0), Angle.Degrees(360)); p.Fill();
                }
                p.fillColor = new Color(1f, 0.95f, 0.6f, 0.95f);
                p.BeginPath(); p.Arc(new Vector2(W - 8f, 4f), 2.2f, Angle.Degrees(0), Angle.Degrees(360)); p.Fill();
            };
            FxLoop(tg, t =>
            {
                now = t;
                cv.MarkDirtyRepaint();
            }, 33);
        }

        /// <summary>
        /// Draws two filled wavy layers, three rising wisps and, every 5 s, a small heart that
        /// rises and fades on the right.
        /// </summary>
        void FxCoffee(VisualElement tg, Label lb)
        {
            tg.style.backgroundColor = new Color(0.27f, 0.16f, 0.1f);
            lb.style.color = new Color(1f, 0.93f, 0.8f);
            var cv = FxBack(tg);
            float now = 0f;
            cv.Draw = (p, W, H) =>
            {
                // 二層の液面
                p.fillColor = new Color(0.78f, 0.55f, 0.32f, 0.55f); p.BeginPath();
                // Each layer is a closed shape from the bottom-left corner, along the wave and
                // down to the bottom-right corner, so only the area under the wave is filled.
                p.MoveTo(new Vector2(0f, H));
                for (float x = 0f; x <= W; x += 2f) p.LineTo(new Vector2(x, H * 0.68f + Mathf.Sin(x * 0.25f + now * 2f) * 1.2f));
                p.LineTo(new Vector2(W, H)); p.ClosePath(); p.Fill();
                p.fillColor = new Color(0.95f, 0.85f, 0.7f, 0.35f); p.BeginPath();
                p.MoveTo(new Vector2(0f, H));
                for (float x = 0f; x <= W; x += 2f) p.LineTo(new Vector2(x, H * 0.84f + Mathf.Sin(x * 0.3f - now * 1.6f) * 1f));
                p.LineTo(new Vector2(W, H)); p.ClosePath(); p.Fill();
                // 湯気 3 筋
                for (int i = 0; i < 3; i++)
                {
                    // Each wisp repeats about every 3 s, since 1/0.33 ≈ 3.03. The 0.37 offsets
                    // keep the three wisps out of step.
                    float fr = (now * 0.33f + i * 0.37f) % 1f;
                    float xc = W * (0.25f + i * 0.25f);
                    // Opacity rises over the first 15% of a wisp's cycle and then falls to 0.
                    // Example: fr = 0.575 gives 1 - 0.425/0.85 = 0.5.
                    float op = fr < 0.15f ? fr / 0.15f : 1f - (fr - 0.15f) / 0.85f;
                    p.strokeColor = new Color(1f, 1f, 1f, 0.55f * op); p.lineWidth = 1.3f; p.lineCap = LineCap.Round;
                    p.BeginPath();
                    for (int k = 0; k <= 10; k++)
                    {
                        float f = k / 10f;
                        // A wisp starts at 0.7H and rises by up to 0.9H over its cycle. Its 11
                        // points climb 7 px in total, and the sway grows from 2 to 4 px toward the
                        // top.
                        float yy = H * 0.7f - fr * H * 0.9f - f * 7f;
                        float xx = xc + Mathf.Sin(f * 6f + now * 3f + i) * (2f + 2f * f);
                        if (k == 0) p.MoveTo(new Vector2(xx, yy)); else p.LineTo(new Vector2(xx, yy));
                    }
                    p.Stroke();
                }
                // 浮かび上がるハート（5s 周期）
                float tp = now % 5f / 5f;
                // The heart shows only in the first 40% of each 5 s cycle, which is 2 s, rising 6
                // px while its alpha falls from 0.9 to 0.
                if (tp < 0.4f)
                {
                    float f = tp / 0.4f;
                    float x0 = W * 0.85f, y0 = H * 0.75f - f * 6f;
                    float sz = 2.2f;
                    var drop = new Color(1f, 0.95f, 0.85f, 0.9f * (1f - f));
                    p.fillColor = drop;
                    // The heart is two overlapping circles on top and a downward triangle below.
                    p.BeginPath(); p.Arc(new Vector2(x0 - sz * 0.5f, y0 - sz * 0.3f), sz * 0.55f, Angle.Degrees(0), Angle.Degrees(360)); p.Fill();
                    p.BeginPath(); p.Arc(new Vector2(x0 + sz * 0.5f, y0 - sz * 0.3f), sz * 0.55f, Angle.Degrees(0), Angle.Degrees(360)); p.Fill();
                    p.BeginPath(); p.MoveTo(new Vector2(x0 - sz * 1.02f, y0 - sz * 0.1f)); p.LineTo(new Vector2(x0 + sz * 1.02f, y0 - sz * 0.1f)); p.LineTo(new Vector2(x0, y0 + sz * 1.1f)); p.ClosePath(); p.Fill();
                }
            };
            FxLoop(tg, t =>
            {
                now = t;
                cv.MarkDirtyRepaint();
            }, 33);
        }

        /// <summary>
        /// Every 0.9 s, three jagged bolts rise from the bottom edge, then one stays until the
        /// cycle ends. A bottom glow and the background flash with them.
        /// </summary>
        void FxKick(VisualElement tg, Label lb)
        {
            var baseC = new Color(0.4f, 0.06f, 0.08f);
            tg.style.backgroundColor = baseC;
            lb.style.color = new Color(1f, 0.95f, 0.7f);
            var cv = FxBack(tg);
            float now = 0f;
            cv.Draw = (p, W, H) =>
            {
                float t = now % 0.9f; // FxLoop 側の周期 0.9s と一致
                // Seeding with the 0.9 s cycle index keeps the bolts still across frames and moves
                // them at each new cycle.
                var r = new System.Random(((int)(now / 0.9f)) * 31 + 7);
                int n = t < 0.25f ? 3 : 1; // trig 直後は 3 本
                for (int i = 0; i < n; i++)
                {
                    float x = (float)r.NextDouble() * W;
                    float y = H - 1f;
                    var c = new Color(1f, 0.92f, 0.3f, t < 0.25f ? 0.95f : 0.5f);
                    p.strokeColor = c; p.lineWidth = 1.2f; p.lineCap = LineCap.Round;
                    p.BeginPath();
                    p.MoveTo(new Vector2(x, y));
                    // Each bolt has four segments that each climb 2–5 px and jitter up to ±4 px
                    // sideways, so a bolt stands 8–20 px tall.
                    for (int k = 0; k < 4; k++) { x += ((float)r.NextDouble() - 0.5f) * 8f; y -= 2f + (float)r.NextDouble() * 3f; p.LineTo(new Vector2(x, y)); }
                    p.Stroke();
                }
                // The bottom glow's alpha falls from 0.37 at the start of the cycle to 0.12 at
                // 0.25 s and stays there.
                float op = t < 0.25f ? 1f - t / 0.25f : 0f;
                p.fillColor = new Color(1f, 0.85f, 0.3f, 0.12f + 0.25f * op);
                FxRect(p, 0f, H - 4f, W, 4f); // 底の光
            };
            FxLoop(tg, t =>
            {
                now = t;
                float tt = t % 0.9f;
                // This uses the same 0.9 s cycle and 0.25 s window as Draw, so the background
                // flash lines up with the three-bolt burst.
                tg.style.backgroundColor = Color.Lerp(baseC, new Color(0.6f, 0.15f, 0.1f), tt < 0.25f ? 1f - tt / 0.25f : 0f);
                cv.MarkDirtyRepaint();
            }, 33);
        }
    }
}
