/*
 * Animates a casting effect in two halves. Step runs once per frame between the previous time prev
 * and the new time tt. It fires one-shot events when tt crosses a threshold, and it spawns and
 * moves entries in the shared lists parts, beams, glints, steam, bubbles and confs. The Draw
 * methods read the field t, the flags burst and up, and those same lists, and paint the current
 * state with a Painter2D. The burst flag picks the failure branches, such as dark smoke, red rings
 * and embers. The up flag picks the brighter success branches, such as extra rays, a flash at
 * TShift and confetti.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        sealed partial class CastFx
        {
            /// 割れ目を段ごとの進み具合に合わせて伸ばしながら塗る。
            internal void DrawCracks(float widthScale, Color color, ref CrackPainter painter, ref CrackProgress progress)
            {
                // The painter struct only carries the Painter2D, and one fill colour is set once
                // for every crack drawn below.
                var p = painter.p;
                p.fillColor = color;
                foreach (FxCrack crack in cracks)
                {
                    // The stage progress is scaled by 1.35, the crack's own start value t is
                    // subtracted, and the result is spread over a 0.16 window, so cracks of one
                    // stage grow one after another. Example: pr = 0.4 and crack.t = 0.5 give (0.54
                    // - 0.5) / 0.16 = 0.25; pr = 0.5 gives 1.09, which is clamped to 1.
                    float grow = Mathf.Clamp01((progress.pr[crack.st] * 1.35f - crack.t) / 0.16f);
                    // Cracks that have not started yet are skipped entirely, so no zero-length
                    // sliver is filled.
                    if (grow <= 0f) continue;
                    float tipX = Mathf.Lerp(crack.x1, crack.x2, grow);
                    float tipY = Mathf.Lerp(crack.y1, crack.y2, grow);
                    float dx = crack.x2 - crack.x1;
                    float dy = crack.y2 - crack.y1;
                    // The 0.01 floor keeps the normal below from dividing by zero when a crack's
                    // two ends coincide.
                    float len = Mathf.Max(0.01f, Mathf.Sqrt(dx * dx + dy * dy));
                    // (nx, ny) is the unit normal of the crack line, and the half-widths are
                    // applied along it.
                    float nx = -dy / len;
                    float ny = dx / len;
                    float baseHalf = crack.w1 * widthScale / 2f;
                    // The base keeps half of w1, and the tip half-width moves from w1 toward w2 as
                    // the crack grows, so a finished crack tapers from w1 to w2.
                    float tipHalf = Mathf.Lerp(crack.w1, crack.w2, grow) * widthScale / 2f;
                    p.BeginPath();
                    // The quad has two base corners and two moving tip corners. Points use the
                    // crack coordinates as stored, without the MOLD offset that Step adds when it
                    // spawns chips and beams at crack ends.
                    p.MoveTo(new Vector2(crack.x1 + nx * baseHalf, crack.y1 + ny * baseHalf));
                    p.LineTo(new Vector2(tipX + nx * tipHalf, tipY + ny * tipHalf));
                    p.LineTo(new Vector2(tipX - nx * tipHalf, tipY - ny * tipHalf));
                    p.LineTo(new Vector2(crack.x1 - nx * baseHalf, crack.y1 - ny * baseHalf));
                    p.ClosePath();
                    p.Fill(FillRule.NonZero);
                }
            }

            /// 失敗時、冷えた後に残る赤い燃えかす。
            internal void DrawEmbers(Painter2D p, float w, float h)
            {
                // Embers appear only on failure, and only once cooling has begun.
                if (!burst || t < TCool()) return;
                // The fixed seed makes every frame produce the same 60 positions and sizes, so the
                // embers stay in place and only their alpha flickers.
                var rng = new System.Random(9);
                // The value ramps over 0.9 s from TCool, using the same FK form as the ray
                // fade-in.
                float cool = FK(t, TCool(), 0.9f);
                for (int i = 0; i < 60; i++)
                {
                    // Ember positions fall inside a 108 by 108 square.
                    float x = (float)rng.NextDouble() * 108f;
                    float y = (float)rng.NextDouble() * 108f;
                    // Alpha is 0.55, reduced to 40% of that as cooling completes, times a flicker
                    // between 0.6 and 1 whose phase is offset by the index. Example: cool = 1 at
                    // the flicker peak gives 0.55 × 0.4 = 0.22.
                    p.fillColor = new Color(1f, 0.27f, 0.12f, 0.55f * (1f - cool * 0.6f) * (0.6f + 0.4f * Mathf.Sin(t * 9f + i)));
                    // Each ember is a dash 2 to 7 wide and 1.5 high.
                    FxRect(p, x, y, 2f + (float)rng.NextDouble() * 5f, 1.5f);
                }
            }

            /// 注ぎの流れ・光の筋・粒・きらめき・湯気。
            internal void DrawPour(Painter2D p, float w, float h)
            {
                // The extra 0.25 s past TPourEnd gives the tail (0.22 s) time to drain.
                if (t >= TPour() && t <= TPourEnd() + 0.25f)
                {
                    // StreamPainter wraps the painter so TraceStream can rebuild the same path for
                    // each stroke layer.
                    var painter = new StreamPainter { p = p };
                    float tilt = TiltAngle(t);
                    // The stream leaves from a point just past the ladle lip, rotated with the
                    // current tilt.
                    Vector2 from = TiltPoint(LIP + new Vector2(6f, 2f), tilt);
                    // The control point bends the quadratic Bézier from the lip down to the sprue.
                    Vector2 ctrl = from + new Vector2(12f, 16f);
                    Vector2 to = SPRUE;
                    // head eases from 0 to 1 in the first 0.16 s of the pour, so the front of the
                    // stream reaches the sprue.
                    float head = FOut(FK(t, TPour(), 0.16f));
                    float tail = FK(t, TPourEnd(), 0.22f);
                    // Squaring the tail makes the stream's end leave the ladle slowly at first and
                    // then speed up.
                    tail *= tail;
                    // The stroke thins to half its width as the tail drains.
                    float thin = 1f - FK(t, TPourEnd(), 0.22f) * 0.5f;
                    var path = new StreamPath { pts = new Vector2[25] };
                    for (int i = 0; i <= 24; i++)
                    {
                        // u runs only between tail and head, so the points cover just the visible
                        // piece of the curve. The head grows from the ladle, and after TPourEnd the
                        // tail chases it down to the sprue.
                        float u = Mathf.Lerp(tail, head, i / 24f);
                        // Quadratic Bézier with weights (1-u)², 2(1-u)u and u². Example: u = 0.5
                        // gives 0.25·from + 0.5·ctrl + 0.25·to.
                        path.pts[i] = (1f - u) * (1f - u) * from + 2f * (1f - u) * u * ctrl + u * u * to;
                    }
                    Color hot = MeltColor(t, 1f);
                    Color dim = MeltColor(t, 0.85f);
                    p.lineCap = LineCap.Round;
                    p.lineJoin = LineJoin.Round;
                    // Layers go from wide and faint to narrow and bright, with widths 26, 15, then
                    // 10 to 6.5, then 3.4, then 1.6. Each layer is drawn over the one before, so
                    // the core reads hottest.
                    p.strokeColor = WithA(dim, 0.18f);
                    p.lineWidth = 26f * thin;
                    TraceStream(ref painter, ref path);
                    p.Stroke();
                    p.strokeColor = WithA(dim, 0.3f);
                    p.lineWidth = 15f * thin;
                    TraceStream(ref painter, ref path);
                    p.Stroke();
                    // Each segment is stroked on its own so the width can taper from 10 near the
                    // ladle to 6.5 at the sprue end, which a single path stroke cannot do.
                    for (int i = 1; i < path.pts.Length; i++)
                    {
                        p.strokeColor = Color.Lerp(dim, hot, 0.3f);
                        p.lineWidth = Mathf.Lerp(10f, 6.5f, i / 24f) * thin;
                        p.BeginPath();
                        p.MoveTo(path.pts[i - 1]);
                        p.LineTo(path.pts[i]);
                        p.Stroke();
                    }
                    p.strokeColor = WithA(hot, 0.85f);
                    p.lineWidth = 3.4f * thin;
                    TraceStream(ref painter, ref path);
                    p.Stroke();
                    p.strokeColor = new Color(1f, 1f, 1f, 0.45f);
                    p.lineWidth = 1.6f * thin;
                    // Four white dashes slide along the stream, each spanning two segments.
                    // Example: t = 0.1 and i = 1 give (0.22 + 0.25) % 1 × 24 = 11.28, so the dash
                    // runs from point 11 to point 13. The clamp keeps a negative remainder from
                    // giving a negative index.
                    for (int i = 0; i < 4; i++)
                    {
                        int start = Mathf.Clamp((int)((t * 2.2f + i * 0.25f) % 1f * 24f), 0, 23);
                        int end = Mathf.Min(24, start + 2);
                        p.BeginPath();
                        p.MoveTo(path.pts[start]);
                        p.LineTo(path.pts[end]);
                        p.Stroke();
                    }
                    // Four discs with radii 40, 30, 20 and 10 share the same alpha. Their centre
                    // is covered four times, which makes a glow at the sprue that is brightest in
                    // the middle.
                    for (int ring = 4; ring >= 1; ring--)
                    {
                        p.fillColor = WithA(hot, 0.12f);
                        p.BeginPath();
                        p.Arc(to, 10f * ring, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                        p.Fill(FillRule.NonZero);
                    }
                }
                foreach (FxBeam beam in beams)
                {
                    // k is the beam's age as a fraction of its life, and beams outside 0..1 are
                    // skipped.
                    float k = (t - beam.at) / beam.life;
                    if (k < 0f || k > 1f) continue;
                    // The sine makes brightness rise and fall once over the beam's life.
                    float fade = Mathf.Sin(k * Mathf.PI);
                    // Reach grows from 40% to 100% of len, while the base half-width shrinks to
                    // half.
                    float reach = beam.len * (0.4f + 0.6f * FOut(k));
                    float half = beam.w * (1f - k * 0.5f);
                    var dir = new Vector2(Mathf.Cos(beam.ang), Mathf.Sin(beam.ang));
                    var side = new Vector2(-dir.y, dir.x);
                    var origin = new Vector2(beam.x, beam.y);
                    for (int layer = 0; layer < 3; layer++)
                    {
                        // The three triangles reach 45%, 72.5% and 100% of reach. The inner ones
                        // are whiter, so the light is strongest near the crack.
                        float tip = reach * (0.45f + 0.275f * layer);
                        p.fillColor = WithA(Color.Lerp(rc, Color.white, 0.6f - layer * 0.2f), 0.28f * fade);
                        p.BeginPath();
                        p.MoveTo(origin + side * half);
                        p.LineTo(origin + dir * tip);
                        p.LineTo(origin - side * half);
                        p.ClosePath();
                        p.Fill(FillRule.NonZero);
                    }
                }
                foreach (FxQ q in parts)
                {
                    // Fade falls linearly from 1 to 0 over the particle's life, and Step removes
                    // the particle once age reaches life.
                    float fade = 1f - q.age / q.life;
                    // Dull particles (mould chips) are drawn as plain squares. Other particles get
                    // a core that shrinks to half size as it fades, plus a faint halo twice its
                    // size.
                    if (q.dull)
                    {
                        p.fillColor = WithA(q.c, fade);
                        FxRect(p, q.x, q.y, q.sz, q.sz);
                    }
                    else
                    {
                        p.fillColor = WithA(q.c, fade);
                        p.BeginPath();
                        p.Arc(new Vector2(q.x, q.y), q.sz * (0.5f + fade * 0.5f), Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                        p.Fill(FillRule.NonZero);
                        p.fillColor = WithA(q.c, fade * 0.12f);
                        p.BeginPath();
                        p.Arc(new Vector2(q.x, q.y), q.sz * 2f, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                        p.Fill(FillRule.NonZero);
                    }
                }
                foreach (Vector3 glint in glints)
                {
                    // The glint's z field holds its spawn time. Each glint lasts 0.5 s while its
                    // star size and alpha follow a sine arch and its rotation grows with k.
                    float k = (t - glint.z) / 0.5f;
                    if (k < 0f || k > 1f) continue;
                    FxStar(p, glint.x, glint.y, 8f * Mathf.Sin(k * Mathf.PI), k * 3f, new Color(1f, 0.99f, 0.9f, Mathf.Sin(k * Mathf.PI)));
                }
                foreach (FxSteam puff in steam)
                {
                    float k = (t - puff.at) / puff.life;
                    if (k < 0f || k > 1f) continue;
                    // The puff widens by 34 over its life and drifts by its velocity times its
                    // age.
                    float radius = puff.r0 + k * 34f;
                    float age = t - puff.at;
                    Color tint = puff.dark ? new Color(0.12f, 0.09f, 0.085f) : new Color(0.92f, 0.93f, 0.95f);
                    // Six nested discs with the same low alpha stack toward the centre, giving a
                    // soft edge. Dark puffs use 0.09 and light puffs use 0.05, both falling to 0
                    // with k.
                    for (int ring = 6; ring >= 1; ring--)
                    {
                        p.fillColor = WithA(tint, (puff.dark ? 0.09f : 0.05f) * (1f - k));
                        p.BeginPath();
                        p.Arc(new Vector2(puff.x + puff.vx * age, puff.y + puff.vy * age), radius * ring / 6f, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                        p.Fill(FillRule.NonZero);
                    }
                }
            }

            /// 流れの点列をひと続きの線としてなぞる（線の色・太さは呼ぶ側が決める）。
            void TraceStream(ref StreamPainter painter, ref StreamPath path)
            {
                // Only the path is built here, and the caller sets the stroke and calls Stroke.
                // The path needs at least one point.
                var p = painter.p;
                p.BeginPath();
                p.MoveTo(path.pts[0]);
                for (int i = 1; i < path.pts.Length; i++) p.LineTo(path.pts[i]);
            }

            /// 割れた後の後光と衝撃の輪（失敗時は赤い破線の輪だけ）。
            internal void DrawRays(Painter2D p, float w, float h)
            {
                // Success rays are drawn only after TReveal when burst is false. Before reveal
                // nothing is drawn here; on failure after reveal, only the red dashed ring is
                // drawn.
                if (t < TReveal() || burst)
                {
                    if (t >= TReveal() && burst)
                    {
                        float k = FK(t - TReveal(), 0f, 0.8f);
                        if (k < 1f)
                        {
                            p.strokeColor = new Color(0.88f, 0.22f, 0.22f, 1f - k);
                            p.lineWidth = 3f;
                            // Sixteen 14° arcs spaced every 22.5° leave 8.5° gaps, which makes the
                            // ring dashed. Its radius expands from 20 to 220 while it fades.
                            for (int i = 0; i < 16; i++)
                            {
                                float start = i * 22.5f;
                                p.BeginPath();
                                p.Arc(MC, 20f + 200f * FOut(k), Angle.Degrees(start), Angle.Degrees(start + 14f), ArcDirection.Clockwise);
                                p.Stroke();
                            }
                        }
                    }
                    return;
                }
                Vector2 center = EmblemCenter();
                // Rays fade in over 0.5 s from TCard, and are held at 70% strength when up is
                // false.
                float strength = FK(t, TCard(), 0.5f) * (up ? 1f : 0.7f);
                // There are 26 rays on success and 18 otherwise, and the whole fan turns at 0.35
                // rad/s.
                int rays = up ? 26 : 18;
                float spin = t * 0.35f;
                for (int i = 0; i < rays; i++)
                {
                    for (int layer = 0; layer < 3; layer++)
                    {
                        // 6.283 is about 2π, so the rays are evenly spaced around a full turn.
                        float ang = spin + i * 6.283f / rays;
                        // i*7 % 3 cycles 0, 1, 2 (i = 0, 1, 2, 3 give 0, 1, 2, 0), so the
                        // half-spreads cycle 0.05, 0.07 and 0.09 rad.
                        float spread = 0.05f + 0.02f * (i * 7 % 3);
                        // Three overlapping wedges with lengths 80, 150 and 220 stack alpha, so
                        // each ray is brightest near the emblem.
                        float len = 80f + 70f * layer;
                        p.fillColor = WithA(Color.Lerp(rc, Color.white, 0.3f), 0.16f * strength);
                        p.BeginPath();
                        p.MoveTo(center);
                        p.LineTo(center + new Vector2(Mathf.Cos(ang - spread), Mathf.Sin(ang - spread)) * len);
                        p.LineTo(center + new Vector2(Mathf.Cos(ang + spread), Mathf.Sin(ang + spread)) * len);
                        p.ClosePath();
                        p.Fill(FillRule.NonZero);
                    }
                }
                // A shock ring expands from 20 to 280 over 0.7 s after reveal, thinning from 5 to
                // 1 and fading out.
                float ring = FK(t - TReveal(), 0f, 0.7f);
                if (ring < 1f)
                {
                    p.strokeColor = WithA(Color.Lerp(rc, Color.white, 0.5f), 1f - ring);
                    p.lineWidth = 4f * (1f - ring) + 1f;
                    p.BeginPath();
                    p.Arc(MC, 20f + 260f * FOut(ring), Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                    p.Stroke();
                }
            }

            /// 浮き上がったエンブレムの周りで瞬く星。
            internal void DrawSparkles(Painter2D p, float w, float h)
            {
                // Sparkles appear only after TCard and never on failure.
                if (t < TCard() || burst) return;
                Vector2 center = EmblemCenter();
                for (int i = 0; i < 12; i++)
                {
                    // Phase advances 0.9 per second and wraps at 1.6. Each star shows for phase
                    // 0..1 and hides for the rest, a cycle of about 1.78 s, and the 0.37 offsets
                    // stagger the stars.
                    float phase = (t * 0.9f + i * 0.37f) % 1.6f;
                    if (phase > 1f) continue;
                    float ang = i * 2.4f;
                    // i * 13 % 50 is integer arithmetic, so distances run from 70 to 119. Example:
                    // i = 4 gives 52 % 50 = 2, so the distance is 72. The y term is scaled by 0.8
                    // to make an ellipse.
                    float dist = 70f + i * 13 % 50;
                    FxStar(p, center.x + Mathf.Cos(ang) * dist, center.y + Mathf.Sin(ang) * dist * 0.8f, 7f * Mathf.Sin(phase * Mathf.PI), phase * 2f, new Color(1f, 0.97f, 0.86f, Mathf.Sin(phase * Mathf.PI)));
                }
            }

            /// 紙吹雪。
            internal void DrawConfetti(Painter2D p, float w, float h)
            {
                foreach (FxConf conf in confs)
                {
                    // Confetti is skipped until its launch time, and again once it has fallen 20
                    // past the bottom edge h.
                    if (t < conf.at || conf.y > h + 20f) continue;
                    float cos = Mathf.Cos(conf.r);
                    float sin = Mathf.Sin(conf.r);
                    var at = new Vector2(conf.x, conf.y);
                    p.fillColor = conf.c;
                    p.BeginPath();
                    // The four corners of a 7 by 11 rectangle are rotated by r around the piece's
                    // position.
                    p.MoveTo(at + new Vector2(-3.5f * cos + 5.5f * sin, -3.5f * sin - 5.5f * cos));
                    p.LineTo(at + new Vector2(3.5f * cos + 5.5f * sin, 3.5f * sin - 5.5f * cos));
                    p.LineTo(at + new Vector2(3.5f * cos - 5.5f * sin, 3.5f * sin + 5.5f * cos));
                    p.LineTo(at + new Vector2(-3.5f * cos - 5.5f * sin, -3.5f * sin + 5.5f * cos));
                    p.ClosePath();
                    p.Fill(FillRule.NonZero);
                }
            }

            /// 型から浮き上がって定位置で揺れるエンブレムの中心。
            internal Vector2 EmblemCenter()
            {
                // rise eases over 0.65 s from TCard with FBack, moving the emblem from MC to (190,
                // 232).
                float rise = FBack(FK(t, TCard(), 0.65f));
                // The ±3 bob starts only after the rise has finished.
                float bob = t > TCard() + 0.65f ? Mathf.Sin((t - TCard()) * 2.4f) * 3f : 0f;
                return new Vector2(Mathf.Lerp(MC.x, 190f, rise), Mathf.Lerp(MC.y, 232f, rise) + bob);
            }

            /// 1 フレーム分、節目のイベントを発火して粒を進める。
            internal void Step(float prev, float tt, float dt)
            {
                // Each of the N pours lands 0.42 s after its drop time. The check prev < hit ≤ tt
                // fires a landing once as time passes that point in a forward step.
                for (int i = 0; i < N; i++)
                {
                    float hit = TDrop + i * GAP + 0.42f;
                    if (prev < hit && tt >= hit)
                    {
                        landed++;
                        Vector2 mouth = TiltPoint(OPEN + new Vector2(0f, 4f), 0f);
                        // With more than one lot, each landing sprays fewer drops and kicks the
                        // wobble and shake less.
                        Spray(mouth.x + RandSigned() * 20f, mouth.y, lots > 1 ? 3 : 7, MeltColor(tt, 1f), MeltColor(tt, 0.8f), 60f, 200f, 900f, 0.6f);
                        ripples.Add(new Vector2(RandSigned() * 24f, tt));
                        // Even and odd landings push the wobble in opposite directions so it rocks
                        // back and forth.
                        wobV += (i % 2 == 1 ? 0.6f : -0.6f) * (lots > 1 ? 0.3f : 1f);
                        Shake(lots > 1 ? 0.6f : 1.6f, 0.12f);
                    }
                }
                // Damped spring with stiffness 90 and damping 6. Velocity is updated before
                // position.
                wobV += -wob * 90f * dt - wobV * 6f * dt;
                wob += wobV * dt;
                float rate = HeatLevel(tt);
                // The chance per frame is dt·26·rate, about 26·rate bubbles per second while that
                // value stays below 1.
                if (tt < TPourEnd() && rate > 0.5f && Rand01() < dt * 26f * rate)
                {
                    // x is a random offset, 1.5 is a fixed value, and z stores the spawn time.
                    bubbles.Add(new Vector3(RandSigned() * 70f, 1.5f, tt));
                }
                if (tt < TPourEnd() + 0.3f && Rand01() < dt * 24f * rate)
                {
                    Vector2 mouth = TiltPoint(OPEN, TiltAngle(tt));
                    // Negative vy sends these sparks upward and negative g keeps them rising; the
                    // update loop below also makes them sway sideways.
                    parts.Add(new FxQ
                    {
                        x = mouth.x + RandSigned() * 60f,
                        y = mouth.y,
                        vx = RandSigned() * 30f,
                        vy = -50f - Rand01() * 60f,
                        g = -20f,
                        life = 1.1f + Rand01(),
                        sz = 1f + Rand01() * 1.6f,
                        c = MeltColor(tt, 0.9f),
                    });
                }
                // About five ambient embers per second rise from y = 560 across the width.
                if (Rand01() < dt * 5f)
                {
                    parts.Add(new FxQ
                    {
                        x = -40f + Rand01() * 460f,
                        y = 560f,
                        vx = RandSigned() * 10f,
                        vy = -25f - Rand01() * 25f,
                        g = 0f,
                        life = 3f + Rand01() * 2f,
                        sz = 1f + Rand01(),
                        c = new Color(1f, 0.6f, 0.25f, 0.7f),
                    });
                }
                // This feeds the sprue while the pour is running, starting 0.15 s after it begins,
                // and only when built is set.
                if (built && tt > TPour() + 0.15f && tt < TPourEnd())
                {
                    if (Rand01() < dt * 40f)
                    {
                        Spray(SPRUE.x + RandSigned() * 8f, SPRUE.y, 2, MeltColor(tt, 1f), MeltColor(tt, 0.85f), 40f, 150f, 900f, 0.5f);
                    }
                    if (Shifted(tt) && Rand01() < dt * 30f)
                    {
                        // Glints land only in the filled part of the 108 square. Example: fill
                        // 0.25 gives y from MC.y + 27 to MC.y + 54.
                        glints.Add(new Vector3(MC.x - 54f + Rand01() * 108f, MC.y - 54f + 108f * (1f - PourFill(tt)) + Rand01() * 108f * PourFill(tt), tt));
                    }
                    if (Cracked(tt) && Rand01() < dt * 14f)
                    {
                        steam.Add(new FxSteam
                        {
                            x = MC.x + RandSigned() * 80f,
                            y = MC.y - 40f + Rand01() * 50f,
                            vx = RandSigned() * 16f,
                            vy = -30f - Rand01() * 30f,
                            r0 = 6f + Rand01() * 8f,
                            at = tt,
                            life = 1.2f,
                            dark = true,
                        });
                    }
                }
                // Success moment at TShift: a hit-stop, a gold flash, a strong shake and a bright
                // spray from the sprue.
                if (up && prev < TShift() && tt >= TShift())
                {
                    HitStop(0.26f);
                    Flash(new Color(1f, 0.84f, 0.42f), 0.5f, 0.45f);
                    Shake(5f, 0.35f);
                    Spray(SPRUE.x, SPRUE.y + 30f, 30, new Color(1f, 0.96f, 0.78f), new Color(1f, 0.82f, 0.29f), 120f, 320f, 500f, 0.9f);
                }
                // Failure moment at TCrack: a shorter hit-stop and a dark spray.
                if (burst && prev < TCrack() && tt >= TCrack())
                {
                    HitStop(0.16f);
                    Shake(3f, 0.3f);
                    Spray(SPRUE.x, SPRUE.y + 20f, 14, new Color(0.48f, 0.1f, 0.04f), new Color(0.16f, 0.1f, 0.08f), 60f, 200f, 700f, 0.7f);
                }
                // At TCool, 18 puffs start staggered over up to 0.5 s, and they are dark on
                // failure.
                if (prev < TCool() && tt >= TCool())
                {
                    for (int i = 0; i < 18; i++)
                    {
                        steam.Add(new FxSteam
                        {
                            x = MC.x - 50f + Rand01() * 100f,
                            y = MC.y - 70f + Rand01() * 90f,
                            vx = RandSigned() * 20f,
                            vy = -30f - Rand01() * 40f,
                            r0 = 8f + Rand01() * 12f,
                            at = tt + Rand01() * 0.5f,
                            life = 1.3f + Rand01() * 0.6f,
                            dark = burst,
                        });
                    }
                    Spray(MC.x, MC.y - 30f, 16,
                        burst ? new Color(0.54f, 0.16f, 0.06f) : new Color(1f, 0.7f, 0.35f),
                        burst ? new Color(0.23f, 0.13f, 0.1f) : new Color(1f, 0.88f, 0.63f),
                        30f, 110f, 300f, 0.5f);
                }
                for (int stage = 1; stage <= 3; stage++)
                {
                    float crackAt = TPiece(stage);
                    if (prev >= crackAt || tt < crackAt) continue;
                    // Each later stage hits harder. Hit-stop is 0.055, 0.07 and 0.085, and shake
                    // strength is 1.5, 2.7 and 3.9.
                    HitStop(0.055f + (stage - 1) * 0.015f);
                    Shake(1.5f + (stage - 1) * 1.2f, 0.22f);
                    List<FxCrack> hits = cracks.FindAll(c => c.st == stage);
                    foreach (FxCrack crack in hits)
                    {
                        // Each crack of the stage has a 45% chance to throw three chips from its
                        // end. MOLD converts the crack coordinates to screen coordinates.
                        if (Rand01() < 0.45f)
                        {
                            for (int k = 0; k < 3; k++)
                            {
                                parts.Add(new FxQ
                                {
                                    x = MOLD.x + crack.x2,
                                    y = MOLD.y + crack.y2,
                                    vx = RandSigned() * 160f,
                                    vy = -40f - Rand01() * 120f,
                                    g = 900f,
                                    life = 0.6f,
                                    sz = 1.5f + Rand01() * 2.5f,
                                    c = Rand01() < 0.5f ? (Color)new Color32(216, 184, 138, 255) : (Color)new Color32(138, 106, 68, 255),
                                    dull = true,
                                });
                            }
                        }
                    }
                    // Stages emit 3, 5 and 7 beams from randomly chosen cracks, which may repeat.
                    // The Count check stops the loop when a stage has no cracks, since indexing an
                    // empty list throws.
                    for (int k = 0; k < 3 + (stage - 1) * 2 && hits.Count > 0; k++)
                    {
                        FxCrack crack = hits[rnd.Next(hits.Count)];
                        float mx = MOLD.x + (crack.x1 + crack.x2) / 2f;
                        float my = MOLD.y + (crack.y1 + crack.y2) / 2f;
                        float dx = crack.x2 - crack.x1;
                        float dy = crack.y2 - crack.y1;
                        float len = Mathf.Max(0.01f, Mathf.Sqrt(dx * dx + dy * dy));
                        // Atan2(dx, -dy) is the angle of the crack's normal (-dy, dx), so the beam
                        // leaves sideways from the crack.
                        float ang = Mathf.Atan2(dx / len, -dy / len);
                        // 光は型の中心から外向きに漏れる。
                        if ((mx - MC.x) * Mathf.Cos(ang) + (my - MC.y + 20f) * Mathf.Sin(ang) < 0f)
                        {
                            ang += Mathf.PI;
                        }
                        beams.Add(new FxBeam { x = mx, y = my, ang = ang, len = 50f + Rand01() * 70f, w = 3f + Rand01() * 3f, at = tt, life = 0.45f });
                    }
                }
                // In the last 0.3 s before reveal, beams burst from random crack ends, pointing
                // away from (MC.x, MC.y - 20). The cracks list needs at least one entry here.
                if (tt > TReveal() - 0.3f && tt < TReveal() && Rand01() < dt * 40f)
                {
                    FxCrack crack = cracks[rnd.Next(cracks.Count)];
                    float bx = MOLD.x + crack.x2;
                    float by = MOLD.y + crack.y2;
                    beams.Add(new FxBeam { x = bx, y = by, ang = Mathf.Atan2(by - MC.y + 20f, bx - MC.x), len = 70f + Rand01() * 90f, w = 3f + Rand01() * 4f, at = tt, life = 0.35f });
                }
                // Reveal moment: the mould breaks, with a hit-stop and a shake. It adds a dark
                // flash and smoke on failure, or a white flash and a spray in the colour rc on
                // success.
                if (prev < TReveal() && tt >= TReveal())
                {
                    HitStop(0.13f);
                    Shake(7f, 0.45f);
                    if (burst)
                    {
                        Flash(new Color(0.47f, 0.08f, 0.04f), 0.45f, 0.5f);
                        Spray(MC.x, MC.y, 30, new Color(0.88f, 0.22f, 0.22f), new Color(0.35f, 0.1f, 0.06f), 120f, 380f, 700f, 0.9f);
                        for (int i = 0; i < 22; i++)
                        {
                            steam.Add(new FxSteam
                            {
                                x = MC.x + RandSigned() * 180f,
                                y = MC.y + RandSigned() * 110f,
                                vx = RandSigned() * 60f,
                                vy = -20f - Rand01() * 50f,
                                r0 = 14f + Rand01() * 16f,
                                at = tt + Rand01() * 0.2f,
                                life = 1.8f + Rand01() * 0.8f,
                                dark = true,
                            });
                        }
                    }
                    else
                    {
                        Flash(Color.white, 0.85f, 0.4f);
                        Spray(MC.x, MC.y, 40, rc, Color.Lerp(rc, Color.white, 0.5f), 150f, 460f, 380f, 0.9f);
                    }
                    // On failure there are 70 dark mould chunks; on success there are 40
                    // light ones.
                    for (int i = 0; i < (burst ? 70 : 40); i++)
                    {
                        // Chunks start anywhere in a 250 by 171 area from MOLD and fall under a
                        // gravity of 1100.
                        parts.Add(new FxQ
                        {
                            x = MOLD.x + Rand01() * 250f,
                            y = MOLD.y + Rand01() * 171f,
                            vx = RandSigned() * 400f,
                            vy = -Rand01() * 300f,
                            g = 1100f,
                            life = 0.9f,
                            sz = 2f + Rand01() * (burst ? 5f : 3f),
                            c = burst
                                ? (Rand01() < 0.5f ? (Color)new Color32(29, 20, 17, 255) : (Color)new Color32(58, 26, 18, 255))
                                : (Rand01() < 0.5f ? (Color)new Color32(176, 138, 90, 255) : (Color)new Color32(110, 84, 54, 255)),
                            dull = true,
                        });
                    }
                }
                // Failure aftershocks follow at 0.32 s and at 0.8 s after reveal.
                if (burst && prev < TReveal() + 0.32f && tt >= TReveal() + 0.32f)
                {
                    Shake(4f, 0.25f);
                    Spray(MC.x, MC.y + 90f, 16, new Color(0.16f, 0.1f, 0.08f), new Color(0.35f, 0.16f, 0.09f), 40f, 140f, 900f, 0.6f);
                }
                if (burst && prev < TReveal() + 0.8f && tt >= TReveal() + 0.8f)
                {
                    Spray(MC.x, MC.y + 40f, 10, new Color(0.88f, 0.22f, 0.22f), new Color(1f, 0.48f, 0.29f), 30f, 90f, 500f, 0.5f);
                    for (int i = 0; i < 8; i++)
                    {
                        steam.Add(new FxSteam
                        {
                            x = MC.x + RandSigned() * 40f,
                            y = MC.y + 44f,
                            vx = RandSigned() * 20f,
                            vy = -30f - Rand01() * 30f,
                            r0 = 10f + Rand01() * 10f,
                            at = tt,
                            life = 1.6f,
                            dark = true,
                        });
                    }
                }
                // At TCard + 0.5 on success, the code flashes gold and drops 80 pieces of confetti
                // from just above the top edge.
                if (up && prev < TCard() + 0.5f && tt >= TCard() + 0.5f)
                {
                    Flash(new Color(1f, 0.84f, 0.42f), 0.35f, 0.5f);
                    Color32[] palette =
                    {
                        new Color32(255, 201, 60, 255),
                        new Color32(224, 57, 57, 255),
                        new Color32(79, 179, 232, 255),
                        new Color32(47, 168, 79, 255),
                        new Color32(155, 107, 224, 255),
                    };
                    // Confetti spans the current layout width of over.
                    float width = over.layout.width;
                    for (int i = 0; i < 80; i++)
                    {
                        confs.Add(new FxConf
                        {
                            x = Rand01() * width,
                            y = -20f - Rand01() * 60f,
                            vx = RandSigned() * 60f,
                            vy = 120f + Rand01() * 160f,
                            r = Rand01() * 6f,
                            w = RandSigned() * 12f,
                            c = palette[i % 5],
                            at = tt + Rand01() * 0.3f,
                        });
                    }
                }
                // Walking backward lets RemoveAt drop an entry without skipping the next one. q is
                // written back before the removal check.
                for (int i = parts.Count - 1; i >= 0; i--)
                {
                    FxQ q = parts[i];
                    q.age += dt;
                    q.vy += q.g * dt;
                    q.x += q.vx * dt;
                    q.y += q.vy * dt;
                    // Pow(0.2, dt) keeps 20% of the horizontal speed per second, whatever the
                    // frame rate.
                    q.vx *= Mathf.Pow(0.2f, dt);
                    if (q.g < 0f)
                    {
                        // Only rising sparks (g < 0) sway, with their phase offset by the index.
                        q.x += Mathf.Sin(q.age * 3f + i) * 14f * dt;
                    }
                    parts[i] = q;
                    if (q.age >= q.life) parts.RemoveAt(i);
                }
                for (int i = 0; i < confs.Count; i++)
                {
                    FxConf conf = confs[i];
                    // Confetti stays frozen above the screen until its launch time.
                    if (tt >= conf.at)
                    {
                        conf.x += conf.vx * dt;
                        conf.y += conf.vy * dt;
                        conf.r += conf.w * dt;
                        confs[i] = conf;
                    }
                }
                // Caps remove the oldest entries from the front of each list, keeping the newest
                // 80, 60, 60 and 40.
                if (steam.Count > 80) steam.RemoveRange(0, steam.Count - 80);
                if (glints.Count > 60) glints.RemoveRange(0, glints.Count - 60);
                if (beams.Count > 60) beams.RemoveRange(0, beams.Count - 60);
                if (bubbles.Count > 40) bubbles.RemoveRange(0, bubbles.Count - 40);
            }

            // 描画中に持ち回る筆と割れ目の段ごとの進み具合、注ぎの筆と点列。
            internal struct CrackPainter { public Painter2D p; }
            /// <summary>
            /// pr is indexed by a crack's stage value st, so it needs an entry for every stage used
            /// in cracks.
            /// </summary>
            internal struct CrackProgress { public float[] pr; }
            internal struct StreamPainter { public Painter2D p; }
            internal struct StreamPath { public Vector2[] pts; }
        }
    }
}
