/*
 * Custom-painted UI Toolkit elements used by the chat window, each drawing itself with Painter2D
 * from its generateVisualContent callback rather than with images. CardCracks builds a seeded
 * crack pattern once and reveals it by a 0–1 growth value, animating itself through the element
 * scheduler while Active. Ring, PriceChart, Pointer, AppIconArt, Rays, Glow and Spark are static
 * drawings whose only changing inputs are constructor values or a Tint/Level setter that requests
 * a repaint. FxCanvas hands its painter and size to an outside Draw delegate, ItemPop routes added
 * children into an inner scroll view, and TutStep and ToastLine are plain data holders.
 */
using System;
using System.Collections.Generic;
using TalleNo.Core;
using UnityEngine;
using UnityEngine.UIElements;
using Random = System.Random;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        private partial class CardCracks : VisualElement
        {
            private Color _c = Color.white;
            /// <summary>
            /// Read once at construction, so the pulse phase in Draw is measured from when this
            /// element was created.
            /// </summary>
            private float _t0 = Time.realtimeSinceStartup;
            /// <summary>
            /// Each entry is one polyline starting at (52,75): six main cracks, each followed by
            /// its two branches, 18 in all, since a main crack always ends with at least 5 points.
            /// </summary>
            private Vector2[][] _lines;
            // 0 = 안 보임, 1 = 다 자람. Grow로 직접 정하거나, Active 동안 저절로 자란다.
            private float _grow;
            private bool _active;
            private IVisualElementScheduledItem _growJob;
            /// <summary>
            /// Clamped to 0–1 and repaints only when the value actually changes, so the 16 ms
            /// growth job in Active can keep writing without extra redraws.
            /// </summary>
            public float Grow { set { float g = Mathf.Clamp01(value); if (g != _grow) { _grow = g; MarkDirtyRepaint(); } } }
            public Color Tint { set { if (value != _c) { _c = value; MarkDirtyRepaint(); } } }
            /// <summary>
            /// While on, the cracks grow by themselves, fully in 0.6 s; turning it off stops the
            /// growth where it is. Setting the same value again changes nothing.
            /// </summary>
            public bool Active
            {
                set
                {
                    // Any running job is paused before a new one starts, so toggling off and on
                    // quickly never leaves two jobs adding growth.
                    if (value == _active) return;
                    _active = value;
                    _growJob?.Pause();
                    _growJob = null;
                    if (!value) return;
                    // Growth is driven by real elapsed time, not by tick count: if ticks are 16 ms
                    // apart each adds about 0.027, but a stalled frame adds its whole delay at
                    // once.
                    float last = Time.realtimeSinceStartup;
                    // Runs every 16 ms and stops itself once growth reaches 1 or the element has
                    // left its panel; the Grow setter clamps any overshoot on the last tick.
                    _growJob = schedule.Execute(() =>
                    {
                        float now = Time.realtimeSinceStartup;
                        Grow = _grow + (now - last) / 0.6f;
                        last = now;
                    }).Every(16).Until(() => _grow >= 1f || panel == null);
                }
            }
            /// <summary>
            /// The same Random seed gives the same crack pattern, because every shape choice below
            /// draws from rnd in a fixed order.
            /// </summary>
            public CardCracks(Random rnd)
            {
                style.position = Position.Absolute;
                style.left = 0; style.top = 0; style.right = 0; style.bottom = 0;
                var diag = new List<Vector2[]>();
                // Six main cracks spaced π/3 apart with up to ±0.3 rad of jitter each, so they
                // roughly cover the full circle.
                for (int s = 0; s < 6; s++)
                {
                    var ln = new List<Vector2> { new Vector2(52, 75) };
                    float a = s * Mathf.PI / 3f + ((float)rnd.NextDouble() - 0.5f) * 0.6f;
                    float len = 0;
                    // Each step is 12–28 units long and turns the heading by up to ±0.35 rad;
                    // since three steps reach at most 84, a crack takes at least four steps to
                    // pass 110.
                    while (len < 110)
                    {
                        float d = 12 + (float)rnd.NextDouble() * 16f;
                        a += ((float)rnd.NextDouble() - 0.5f) * 0.7f;
                        len += d;
                        ln.Add(new Vector2(52 + Mathf.Cos(a) * len, 75 + Mathf.Sin(a) * len));
                    }
                    diag.Add(ln.ToArray());
                    // The Count > 3 test always passes for a main crack, so each gets exactly two
                    // branches.
                    for (int b = 0; b < 2 && ln.Count > 3; b++)
                    {
                        // Picks an interior point, index 1 to Count-2, so a branch never starts at
                        // the centre or the very tip.
                        int fi = 1 + rnd.Next(ln.Count - 2);
                        var br = new List<Vector2> { ln[fi] };
                        // The branch heads 0.5–1.0 rad to the left or right of the ray from the
                        // centre through its starting point, then wanders ±0.3 rad per step of
                        // 7–16 units until it is at least 26 long.
                        float a2 = Mathf.Atan2(ln[fi].y - 75, ln[fi].x - 52) + (rnd.Next(2) == 0 ? 1 : -1) * (0.5f + (float)rnd.NextDouble() * 0.5f);
                        float l2 = 0;
                        while (l2 < 26)
                        {
                            float d = 7 + (float)rnd.NextDouble() * 9f;
                            a2 += ((float)rnd.NextDouble() - 0.5f) * 0.6f;
                            l2 += d;
                            br.Add(br[br.Count - 1] + new Vector2(Mathf.Cos(a2) * d, Mathf.Sin(a2) * d));
                        }
                        diag.Add(br.ToArray());
                    }
                }
                _lines = diag.ToArray();
                generateVisualContent += Draw;
            }
            private void Draw(MeshGenerationContext ctx)
            {
                // At zero growth nothing is drawn, and no repaint is scheduled.
                if (_grow <= 0) return;
                var p = ctx.painter2D;
                p.lineCap = LineCap.Round;
                p.lineJoin = LineJoin.Round;
                // Once fully grown, the middle stroke's alpha oscillates between 0.5 and 1 with a
                // period of about 0.45 s; while still growing it stays steady.
                float pulse = _grow >= 1f ? 0.75f + 0.25f * Mathf.Sin((Time.realtimeSinceStartup - _t0) * 14f) : 1f;
                var tips = new List<Vector2>();
                // Three strokes per crack over the same path: a 6 px dark outline, a 4 px tinted
                // body and a 1.4 px lightened core, each colour channel raised by 0.45 and capped
                // at 1.
                for (int pass = 0; pass < 3; pass++)
                {
                    p.strokeColor = pass == 0 ? new Color(0, 0, 0, 0.55f)
                        : pass == 1 ? new Color(_c.r, _c.g, _c.b, 0.55f * pulse)
                        : new Color(Mathf.Min(1, _c.r + 0.45f), Mathf.Min(1, _c.g + 0.45f), Mathf.Min(1, _c.b + 0.45f), 0.95f);
                    p.lineWidth = pass == 0 ? 6f : pass == 1 ? 4f : 1.4f;
                    foreach (var ln in _lines)
                    {
                        // Every polyline reveals the same fraction of its segments; e.g. 9 points
                        // at growth 0.55 gives total 4.4, so full segments to point 4 and then 40%
                        // of the way to point 5.
                        float total = (ln.Length - 1) * _grow;
                        int whole = (int)total; float frac = total - whole;
                        p.BeginPath();
                        p.MoveTo(ln[0]);
                        for (int i = 1; i <= whole && i < ln.Length; i++) p.LineTo(ln[i]);
                        Vector2 last = ln[Mathf.Min(whole, ln.Length - 1)];
                        // At full growth whole equals the last index, this branch is skipped and
                        // the end point itself is used.
                        if (whole + 1 < ln.Length)
                        {
                            last = Vector2.Lerp(ln[whole], ln[whole + 1], frac);
                            p.LineTo(last);
                        }
                        p.Stroke();
                        // Tips are collected only on the last pass, so each crack gets one dot,
                        // and only while growth is below 1.
                        if (pass == 2 && _grow < 1f) tips.Add(last);
                    }
                }
                p.fillColor = new Color(1, 1, 1, 0.9f);
                foreach (var t in tips)
                {
                    p.BeginPath();
                    p.Arc(t, 2.2f, new Angle(0), new Angle(360));
                    p.Fill();
                }
                // While fully grown and attached, every draw queues another repaint 16 ms later;
                // this keeps the pulse moving and stops once the element leaves its panel.
                if (_grow >= 1f && panel != null) schedule.Execute(MarkDirtyRepaint).ExecuteLater(16);
            }
        }

        /// <summary>
        /// Progress ring: a light grey full track with a coloured arc over it covering the clamped
        /// fraction.
        /// </summary>
        private class Ring : VisualElement
        {
            private readonly float _f; private readonly Color _c;
            public Ring(float frac, Color c, float size)
            {
                _f = Mathf.Clamp01(frac); _c = c;
                style.width = size; style.height = size;
                style.alignItems = Align.Center; style.justifyContent = Justify.Center;
                generateVisualContent += Draw;
            }
            private void Draw(MeshGenerationContext ctx)
            {
                var p = ctx.painter2D;
                var r = contentRect;
                var center = new Vector2(r.width / 2, r.height / 2);
                // Inset by 4 so the 7 px round-capped stroke stays inside the box; a size of 80
                // gives radius 36.
                float rad = Mathf.Min(r.width, r.height) / 2 - 4;
                p.lineWidth = 7f; p.lineCap = LineCap.Round;
                p.strokeColor = new Color(0.89f, 0.9f, 0.92f);
                p.BeginPath(); p.Arc(center, rad, new Angle(0), new Angle(360)); p.Stroke();
                if (_f > 0)
                {
                    p.strokeColor = _c;
                    // Starts at -90°, the top, and sweeps clockwise; e.g. a fraction of 0.25 ends
                    // at 0°, the right side.
                    p.BeginPath(); p.Arc(center, rad, new Angle(-90), new Angle(-90 + 360 * _f)); p.Stroke();
                }
            }
        }

        /// <summary>
        /// Full-size overlay that lets its owner paint through the Draw delegate, which receives
        /// the painter and the laid-out width and height.
        /// </summary>
        private sealed class FxCanvas : VisualElement
        {
            public Action<Painter2D, float, float> Draw;
            public FxCanvas()
            {
                // Ignores pointer picking, so clicks reach the elements underneath.
                pickingMode = PickingMode.Ignore;
                style.position = Position.Absolute;
                style.left = 0; style.top = 0; style.right = 0; style.bottom = 0;
                generateVisualContent += ctx =>
                {
                    // Skipped before the first layout pass, while width is still 0, and whenever
                    // no delegate is set.
                    if (Draw != null && layout.width > 0) Draw(ctx.painter2D, layout.width, layout.height);
                };
            }
        }

        /// <summary>
        /// Constructor arguments map in order to target, title, text and free; free defaults to
        /// false.
        /// </summary>
        private struct TutStep { public string target, title, text; public bool free;
            public TutStep(string t, string h, string b, bool f = false) { target = t; title = h; text = b; free = f; } }

        /// <summary>
        /// Line chart of a price history with a dashed reference line at the row's base price, red
        /// shading above it and blue shading below.
        /// </summary>
        private class PriceChart : VisualElement
        {
            public string Range { get; private set; } = "";
            private readonly MarketRow _row; private readonly long[] _hist; private readonly Color _tint;
            public PriceChart(MarketRow row, long[] hist, Color tint)
            {
                _row = row; _hist = hist; _tint = tint;
                AddToClassList("chart");
                generateVisualContent += Draw;
            }
            private void Draw(MeshGenerationContext ctx)
            {
                var r = contentRect;
                // Too small to draw anything useful, so it paints nothing until it has at least
                // 10×10 of content.
                if (r.width < 10f || r.height < 10f) return;
                var p = ctx.painter2D;
                p.lineCap = LineCap.Round; p.lineJoin = LineJoin.Round;
                // h[0] and the last entry are read below, so the history needs at least one value.
                var h = _hist;
                long lo = long.MaxValue, hi = long.MinValue;
                foreach (var v in h) { if (v < lo) lo = v; if (v > hi) hi = v; }
                // The base price is folded into the range so its dashed line always falls inside
                // the plot.
                lo = Math.Min(lo, _row.basePrice); hi = Math.Max(hi, _row.basePrice);
                // A flat range is widened by 1 each way so Y never divides by zero; all values 500
                // gives a range of 499–501 with the line centred.
                if (hi == lo) { hi += 1; lo -= 1; }
                const float padT = 12f, padB = 14f, padL = 6f, padR = 6f;
                float W = r.width - padL - padR, H = r.height - padT - padB;
                // Maps higher prices upward: hi lands at padT and lo at padT + H, since screen y
                // grows downward.
                float Y(long v) => padT + (hi - v) / (float)(hi - lo) * H;
                // Spreads the points evenly across the width; a single point is placed at the
                // right edge.
                float X(int i) => padL + (h.Length == 1 ? W : W * i / (h.Length - 1));

                p.strokeColor = new Color(0, 0, 0, 0.05f); p.lineWidth = 1;
                // Four faint horizontal guides at 0, 1/3, 2/3 and the full plot height.
                for (int k = 0; k <= 3; k++)
                {
                    float gy = padT + H * k / 3f;
                    p.BeginPath(); p.MoveTo(new Vector2(padL, gy)); p.LineTo(new Vector2(padL + W, gy)); p.Stroke();
                }
                float by = Y(_row.basePrice);
                p.strokeColor = new Color(0, 0, 0, 0.22f); p.lineWidth = 1;
                // Dashes 4 px long every 8 px, the last one clipped to the plot's right edge.
                for (float dx = padL; dx < padL + W; dx += 8)
                {
                    p.BeginPath(); p.MoveTo(new Vector2(dx, by)); p.LineTo(new Vector2(Mathf.Min(dx + 4, padL + W), by)); p.Stroke();
                }
                // Red area: each point is clamped to no lower than the base line, so only
                // stretches above the base price get area.
                p.fillColor = new Color(0.88f, 0.22f, 0.22f, 0.12f);
                p.BeginPath(); p.MoveTo(new Vector2(X(0), by));
                for (int i = 0; i < h.Length; i++) p.LineTo(new Vector2(X(i), Mathf.Min(Y(h[i]), by)));
                p.LineTo(new Vector2(X(h.Length - 1), by)); p.ClosePath(); p.Fill();
                // Blue area: clamped to no higher than the base line, so only stretches below the
                // base price get area.
                p.fillColor = new Color(0.18f, 0.5f, 0.98f, 0.12f);
                p.BeginPath(); p.MoveTo(new Vector2(X(0), by));
                for (int i = 0; i < h.Length; i++) p.LineTo(new Vector2(X(i), Mathf.Max(Y(h[i]), by)));
                p.LineTo(new Vector2(X(h.Length - 1), by)); p.ClosePath(); p.Fill();

                p.strokeColor = _tint; p.lineWidth = 2;
                // The tinted price line is drawn after both areas so it sits on top of them.
                p.BeginPath(); p.MoveTo(new Vector2(X(0), Y(h[0])));
                for (int i = 1; i < h.Length; i++) p.LineTo(new Vector2(X(i), Y(h[i])));
                p.Stroke();
                // A white dot of radius 3.2 under a tinted dot of radius 2 marks the latest price
                // with a white ring.
                p.fillColor = Color.white;
                p.BeginPath(); p.Arc(new Vector2(X(h.Length - 1), Y(h[h.Length - 1])), 3.2f, new Angle(0), new Angle(360)); p.Fill();
                p.fillColor = _tint;
                p.BeginPath(); p.Arc(new Vector2(X(h.Length - 1), Y(h[h.Length - 1])), 2f, new Angle(0), new Angle(360)); p.Fill();
            }
        }

        /// <summary>
        /// Popup card whose content scrolls vertically inside fixed margins.
        /// </summary>
        private class ItemPop : VisualElement
        {
            private readonly ScrollView _sv = new ScrollView(ScrollViewMode.Vertical);
            public ItemPop()
            {
                // flexShrink with minHeight 0 lets the scroll view shrink to fit its parent and
                // scroll, instead of pushing past it.
                _sv.style.flexGrow = 1; _sv.style.flexShrink = 1; _sv.style.minHeight = 0;
                _sv.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
                style.overflow = Overflow.Hidden;
                _sv.AddToClassList("pop-card");
                // Only this outer wrapper ignores picking; the inner scroll view keeps its
                // default, so it can still be scrolled and clicked.
                pickingMode = PickingMode.Ignore;
                _sv.style.marginLeft = 20; _sv.style.marginRight = 20; _sv.style.marginTop = 16f; _sv.style.marginBottom = 26;
                _sv.contentContainer.style.paddingLeft = 14; _sv.contentContainer.style.paddingRight = 14;
                _sv.contentContainer.style.paddingTop = 12; _sv.contentContainer.style.paddingBottom = 12;
                // Added through hierarchy, because Add on this element now goes to the overridden
                // contentContainer, i.e. into the scroll view itself.
                hierarchy.Add(_sv);
            }
            /// <summary>
            /// Children added with Add land inside the scroll view's content.
            /// </summary>
            public override VisualElement contentContainer => _sv.contentContainer;
        }

        /// <summary>
        /// 16×10 filled triangle, gold unless a Tint is set.
        /// </summary>
        private class Pointer : VisualElement
        {
            private readonly bool _down;
            public Color Tint { set { if (value != _c) { _c = value; MarkDirtyRepaint(); } } }
            private Color _c = new Color(1f, 0.85f, 0.3f);
            public Pointer(bool down)
            {
                _down = down;
                style.width = 16f; style.height = 10f;
                generateVisualContent += ctx =>
                {
                    var p = ctx.painter2D;
                    p.fillColor = _c;
                    p.BeginPath();
                    // With _down the flat edge is along the bottom and the apex at top centre;
                    // otherwise the flat edge is on top and the apex at bottom centre.
                    if (_down) { p.MoveTo(new Vector2(0, 10f)); p.LineTo(new Vector2(16f, 10f)); p.LineTo(new Vector2(8, 0)); }
                    else { p.MoveTo(new Vector2(0, 0)); p.LineTo(new Vector2(16f, 0)); p.LineTo(new Vector2(8, 10f)); }
                    p.ClosePath(); p.Fill();
                };
            }
        }

        /// <summary>
        /// One toast entry; the item id is optional and rainbow defaults to false.
        /// </summary>
        private struct ToastLine { public string text; public Color color; public string id; public bool rainbow;
            public ToastLine(string t, Color c, string itemId = null, bool rainbow = false) { text = t; color = c; id = itemId; this.rainbow = rainbow; } }

        /// <summary>
        /// Icon drawn on a 256-unit design grid and scaled to the element's smaller side.
        /// </summary>
        private class AppIconArt : VisualElement
        {
            public AppIconArt()
            {
                AddToClassList("login-icon");
                generateVisualContent += Draw;
            }
            private void Draw(MeshGenerationContext ctx)
            {
                const float size = 256f;
                var r = contentRect;
                float s = Mathf.Min(r.width, r.height);
                if (s < 8) return;
                // Every design coordinate is multiplied by u; a 128 px box gives u = 0.5, so
                // (200,56) is drawn at (100,28).
                float u = s / size;
                Vector2 P(float x, float y) => new Vector2(x * u, y * u);
                var p = ctx.painter2D;
                float cr = 56f * u;
                p.fillColor = new Color32(254, 229, 0, 255);
                p.BeginPath();
                // Rounded square with corner radius 56: four straight edges joined by quarter
                // arcs, each centred 56 units in from its corner.
                p.MoveTo(P(56, 0)); p.LineTo(P(200, 0)); p.Arc(P(200, 56), cr, new Angle(270), new Angle(360));
                p.LineTo(P(256, 200)); p.Arc(P(200, 200), cr, new Angle(0), new Angle(90));
                p.LineTo(P(56, 256)); p.Arc(P(56, 200), cr, new Angle(90), new Angle(180));
                p.LineTo(P(0, 56)); p.Arc(P(56, 56), cr, new Angle(180), new Angle(270)); p.ClosePath(); p.Fill();
                // Strokes the same path again as a darker yellow outline, its width also scaled by
                // u.
                p.strokeColor = new Color32(224, 200, 0, 255); p.lineWidth = 3f * u; p.Stroke();
                p.fillColor = new Color32(60, 30, 30, 255);
                p.BeginPath();
                const float cx = 128f, cy = 123f, rx = 88f, ry = 65f;
                // The dark ellipse is approximated by 48 straight segments, with point 48 landing
                // back on point 0.
                for (int i = 0; i <= 48; i++)
                {
                    float a = i / 48f * Mathf.PI * 2;
                    var v = P(cx + Mathf.Cos(a) * rx, cy + Mathf.Sin(a) * ry);
                    if (i == 0) p.MoveTo(v); else p.LineTo(v);
                }
                p.ClosePath(); p.Fill();
                // A dark triangle joined to the lower left of the ellipse, drawn in the same fill
                // colour.
                p.BeginPath(); p.MoveTo(P(78, 160)); p.LineTo(P(58, 206)); p.LineTo(P(116, 180)); p.ClosePath(); p.Fill();
                // The yellow line and arc are stroked over the dark shape, using the background
                // yellow.
                p.strokeColor = new Color32(254, 229, 0, 255); p.lineCap = LineCap.Round;
                p.lineWidth = 14f * u;
                p.BeginPath(); p.MoveTo(P(96, 160)); p.LineTo(P(154, 102)); p.Stroke();
                p.lineWidth = 13f * u;
                p.BeginPath(); p.Arc(P(116, 138), 57f * u, new Angle(-105), new Angle(15)); p.Stroke();
            }
        }

        /// <summary>
        /// Starburst of n wedges fading outward, drawn on a square 2R = 1800 units across with its
        /// centre in the middle.
        /// </summary>
        private class Rays : VisualElement
        {
            public new const float R = 900f;
            private readonly int _n; private readonly float _alpha; private Color _c;
            /// <summary>
            /// Always repaints, even when the colour is unchanged.
            /// </summary>
            public Color Tint { set { _c = value; MarkDirtyRepaint(); } }
            public Rays(int n, float alpha, Color c)
            {
                _n = n; _alpha = alpha; _c = c;
                style.width = R * 2; style.height = R * 2;
                generateVisualContent += Draw;
            }
            private void Draw(MeshGenerationContext ctx)
            {
                var p = ctx.painter2D;
                var c = new Vector2(R, R);
                float slice = 360f / _n;
                for (int band = 0; band < 14; band++)
                {
                    // Fourteen rings up to radius 620; the last ring runs out to R so the rays
                    // reach the box edge.
                    float r0 = 620f * band / 14f;
                    float r1 = band == 13 ? R : 620f * (band + 1) / 14f;
                    float frac = band / 14f;
                    // The first three bands (frac under 0.2) use full alpha, then it falls
                    // linearly; band 3 gets about 0.84 × alpha and band 13 about 0.08 × alpha.
                    float b = _alpha * (frac < 0.2f ? 1f : (1 - frac) / 0.8f * 0.85f);
                    p.fillColor = new Color(_c.r, _c.g, _c.b, b);
                    for (int i = 0; i < _n; i++)
                    {
                        // Each wedge fills 42% of its slice, leaving the rest as a gap; with n =
                        // 12 that is 12.6° of every 30°.
                        float a0 = i * slice, a1 = a0 + slice * 0.42f;
                        p.BeginPath();
                        p.Arc(c, r1, new Angle(a0), new Angle(a1));
                        // Outer arc clockwise, then inner arc back counter-clockwise, closes a
                        // ring segment; in band 0 the inner radius is 0 and the shape becomes a
                        // pie slice.
                        p.Arc(c, r0, new Angle(a1), new Angle(a0), ArcDirection.CounterClockwise);
                        p.ClosePath(); p.Fill();
                    }
                }
            }
        }

        /// <summary>
        /// Soft radial glow built from stacked translucent discs, whiter toward the centre.
        /// </summary>
        private class Glow : VisualElement
        {
            public new const float R = 170f;
            private Color _c;
            public Color Tint { set { if (value != _c) { _c = value; MarkDirtyRepaint(); } } }
            /// <summary>
            /// Tints by grade step, as Pick3Flip's steps: 0 is near-white, above that the colour
            /// of that rarity.
            /// </summary>
            public int Level { set { Tint = value <= 0 ? new Color(0.92f, 0.94f, 0.97f) : Rarities.Color((Rarity)value); } }
            private readonly float _alpha;
            public Glow(Color c, float alpha)
            {
                _c = c; _alpha = alpha;
                style.width = R * 2; style.height = R * 2;
                generateVisualContent += Draw;
            }
            private void Draw(MeshGenerationContext ctx)
            {
                var p = ctx.painter2D;
                var c = new Vector2(R, R);
                // Largest disc first, so each smaller, whiter disc is painted over it and alpha
                // builds up toward the centre.
                for (int band = 12; band >= 1; band--)
                {
                    float frac = band / 12f;
                    var col = Color.Lerp(_c, Color.white, 1f - frac);
                    // Alpha is alpha × (1-frac)² / 4: the outer disc (frac 1) is fully
                    // transparent, and the innermost (frac 1/12) gets about 0.21 × alpha.
                    p.fillColor = new Color(col.r, col.g, col.b, _alpha * (1 - frac) * (1 - frac) / 12f * 3f);
                    p.BeginPath(); p.Arc(c, R * frac, new Angle(0), new Angle(360)); p.ClosePath(); p.Fill();
                }
            }
        }

        /// <summary>
        /// White four-pointed star sized by s.
        /// </summary>
        private class Spark : VisualElement
        {
            private readonly float _s;
            public Spark(float s)
            {
                _s = s;
                // Box is 4.4s so the long points, 2.2s from the centre, just reach its edges; s =
                // 5 gives a 22 px box.
                float box = s * 4.4f;
                style.width = box; style.height = box;
                generateVisualContent += Draw;
            }
            private void Draw(MeshGenerationContext ctx)
            {
                var p = ctx.painter2D;
                var c = new Vector2(_s * 2.2f, _s * 2.2f);
                p.fillColor = Color.white;
                p.BeginPath();
                int spikes = 8;
                for (int i = 0; i < spikes; i++)
                {
                    // Eight vertices 45° apart alternate long and short radius, so the long points
                    // fall at 0°, 90°, 180° and 270° and the short ones (0.35s) pinch the sides.
                    float rr = i % 2 == 1 ? _s * 0.35f : _s * 2.2f;
                    float a = i * Mathf.PI / 4f;
                    var v = c + new Vector2(Mathf.Cos(a) * rr, Mathf.Sin(a) * rr);
                    if (i == 0) p.MoveTo(v); else p.LineTo(v);
                }
                p.ClosePath(); p.Fill();
            }
        }
    }
}
