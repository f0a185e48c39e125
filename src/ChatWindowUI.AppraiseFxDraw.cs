/*
 * Draws the top layer of the appraise effect onto a Painter2D using the run's clock t: spinning
 * star glints, a layered flash and expanding ring once the glow phase begins, drifting square
 * sparks, and falling confetti pieces. Each item is timed by comparing t with its own start time.
 * Finished sparks and confetti are removed from their lists during drawing, so this method also
 * prunes shared state. Items whose start lies in the future are skipped but kept.
 */
using TalleNo.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        #region private types
        private sealed partial class AppraiseFxRun
        {
            internal void DrawTop(Painter2D p, float w, float h)
            {
                foreach (var glint in glints)
                {
                    // The glint's z component is its start time, and each glint lasts 0.52 time
                    // units.
                    var progress = (t - glint.z) / 0.52f;
                    if (progress >= 0f && progress < 1f)
                    {
                        // Scale rises linearly to 1.2 over the first 40% of life, then falls to 0.
                        // For example, progress 0.2 gives 0.6 and progress 0.7 gives 1.2 × 0.5 =
                        // 0.6.
                        var scale = progress < 0.4f ? 1.2f * (progress / 0.4f) : 1.2f * (1f - (progress - 0.4f) / 0.6f);
                        var outerRadius = 8f * scale;
                        var innerRadius = 2.2f * scale;
                        var rotation = progress * 3.1415927f;
                        p.fillColor = new Color(1f, 0.95f, 0.77f, 1f - progress * 0.6f);
                        p.BeginPath();
                        // Eight vertices, 45 degrees apart, alternate between the outer and inner
                        // radius to form a four-point star that turns half a revolution over its
                        // life.
                        for (var i = 0; i < 8; i++)
                        {
                            var angle = rotation + i * 3.1415927f / 4f;
                            var radius = i % 2 == 0 ? outerRadius : innerRadius;
                            var point = new Vector2(glint.x + Mathf.Cos(angle) * radius, glint.y + Mathf.Sin(angle) * radius);
                            if (i == 0) p.MoveTo(point);
                            else p.LineTo(point);
                        }
                        p.ClosePath();
                        p.Fill();
                    }
                }
                if (t >= GlowStart())
                {
                    var flash = ApK(t, GlowStart(), 0.52f);
                    if (flash < 1f)
                    {
                        var flashRadius = 20f * (0.2f + 8.8f * ApOut(flash)) / 2f;
                        // Discs are drawn largest first so the smaller ones land on top. They
                        // share one translucent alpha, so overlap makes the centre more opaque.
                        // The green channel rises and the blue channel falls toward the innermost
                        // disc.
                        for (var ring = 3; ring >= 1; ring--)
                        {
                            p.fillColor = new Color(1f, 0.93f - 0.08f * ring, 0.66f + 0.1f * (3 - ring), (1f - flash) * 0.35f);
                            p.BeginPath();
                            p.Arc(new Vector2(CX, CY), flashRadius * ring / 3f, 0f, 360f);
                            p.Fill();
                        }
                    }
                    var wave = ApK(t, GlowStart(), 0.6f);
                    if (wave < 1f)
                    {
                        p.strokeColor = new Color(1f, 0.91f, 0.66f, 1f - wave);
                        p.lineWidth = 3f;
                        p.BeginPath();
                        p.Arc(new Vector2(CX, CY), 20f * (0.5f + 6.5f * ApOut(wave)) / 2f, 0f, 360f);
                        p.Stroke();
                    }
                }
                // Iterating backwards lets RemoveAt drop an element without skipping the next one.
                for (var i = parts.Count - 1; i >= 0; i--)
                {
                    var part = parts[i];
                    var progress = (t - part.at) / part.life;
                    // A part with negative progress has not started yet and stays in the list;
                    // only expired parts are removed.
                    if (progress >= 1f || progress < 0f)
                    {
                        if (progress >= 1f) parts.RemoveAt(i);
                        continue;
                    }
                    var age = t - part.at;
                    var decay = Mathf.Exp(-3f * age);
                    // Velocity decays at rate 3, so displacement approaches v/3. At age 1 the
                    // decay is about 0.05, which gives roughly 0.32·v. Gravity g adds 0.5·g·age²
                    // on y.
                    var x = part.x + part.vx * (1f - decay) / 3f;
                    var y = part.y + part.vy * (1f - decay) / 3f + 0.5f * part.g * age * age;
                    var color = part.c;
                    color.a = 1f - progress;
                    p.fillColor = color;
                    // The square fades to transparent and shrinks to 30% of its size by the end of
                    // its life.
                    var size = part.sz * (1f - 0.7f * progress);
                    FxRect(p, x - size / 2f, y - size / 2f, size, size);
                }
                for (var i = confs.Count - 1; i >= 0; i--)
                {
                    var conf = confs[i];
                    var age = t - conf.at;
                    if (age < 0f) continue;
                    // A piece at exactly its life is still drawn, and it is removed only after
                    // that.
                    if (age > conf.life)
                    {
                        confs.RemoveAt(i);
                        continue;
                    }
                    // Confetti falls linearly through h + 40 over its life, whatever its starting
                    // y.
                    var y = conf.y + (age / conf.life) * (h + 40f);
                    var x = conf.x + conf.vx * age;
                    var rotation = conf.rot + conf.vr * age;
                    var color = conf.c;
                    p.fillColor = color;
                    p.BeginPath();
                    for (var corner = 0; corner < 4; corner++)
                    {
                        // Corners sit ±0.55 rad off the quarter directions at radius 6.5, which
                        // makes a rotated rectangle rather than a square.
                        var angle = rotation + corner * 3.1415927f / 2f + (corner % 2 == 0 ? 0.55f : -0.55f);
                        var point = new Vector2(x + Mathf.Cos(angle) * 6.5f, y + Mathf.Sin(angle) * 6.5f);
                        if (corner == 0) p.MoveTo(point);
                        else p.LineTo(point);
                    }
                    p.ClosePath();
                    p.Fill();
                }
            }
        }
        #endregion
    }
}
