/*
 * Builds decorative animated backdrops for UI elements (a storm, a night sky and a grass-block
 * face), the small drawing helpers they share, the setup of a full-screen furnace animation
 * overlay, and the zoom and theme settings popups. The storm and sky effects share one pattern:
 * closures capture a few locals, an FxLoop tick writes the current time into them and calls
 * MarkDirtyRepaint, and the canvas Draw callback reads that state to paint. TaechoFx builds a
 * layered element tree inside a 380×640 camera container and copies all its pieces into a
 * TaechoFxRun. From then on, that run object owns the clicks, the canvas painting and a 16 ms
 * scheduled tick. The popups rebuild their rows from WindowShell and Theme data each time they
 * open and apply a choice on click.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Core;
using TalleNo.Net;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>Storm: a branching lightning bolt flashes every 2.4s over a slate background.</summary>
        void FxStorm(VisualElement tg, Label lb)
        {
            // Resting slate colour; each tick lerps from it toward lighter tones during a flash.
            Color baseC = new Color(0.18f, 0.23f, 0.29f);
            lb.style.color = Color.white;
            // FxBack puts the canvas behind the element's content, so the bolt draws under the
            // label.
            FxCanvas cv = FxBack(tg);
            // now, bolt, pts and branches are shared by the two closures below: the tick writes
            // them and Draw only reads them.
            float now = 0f;
            // Index of the 2.4 s cycle whose path is currently in pts; -1 forces a bolt to be
            // generated on the first tick that sees a nonzero width.
            int bolt = -1;
            var pts = new List<Vector2>();
            var branches = new List<(Vector2, Vector2)>();
            cv.Draw = (p, W, H) =>
            {
                float lt = now % 2.4f;                      // flash 0.35s per 2.4s
                // After the first 0.35 s of a cycle nothing is stroked, while the background tint
                // set by the tick is still fading.
                if (lt >= 0.35f) return;
                float fb = 1f - lt / 0.35f;                 // strokes fade over the flash
                p.lineCap = LineCap.Round; p.lineJoin = LineJoin.Round;
                // Pass 0 strokes a wide translucent blue halo, and pass 1 strokes a thin pale core
                // over the same points.
                for (int pass = 0; pass < 2; pass++)
                {
                    p.strokeColor = pass == 0 ? new Color(0.6f, 0.78f, 1f, 0.45f * fb) : new Color(1f, 1f, 0.86f, 0.95f * fb);
                    p.lineWidth = pass == 0 ? 3f : 1.2f;
                    p.BeginPath();
                    // pts stays empty until the tick has laid out a bolt, so no points are added
                    // before then.
                    for (int i = 0; i < pts.Count; i++)
                    {
                        if (i == 0) p.MoveTo(pts[i]);
                        else p.LineTo(pts[i]);
                    }
                    p.Stroke();
                    // Each fork is its own two-point path, so it never joins the main polyline.
                    foreach (var (s, e2) in branches) { p.BeginPath(); p.MoveTo(s); p.LineTo(e2); p.Stroke(); }
                }
            };
            FxLoop(tg, t =>
            {
                now = t;
                float lt = t % 2.4f;
                // n counts whole cycles; for example, t = 5.0 gives n = 2 and lt = 0.2.
                int n = (int)(t / 2.4f);
                float w = tg.layout.width, h = tg.layout.height;
                // Until layout gives a width, the tick does nothing, bolt keeps its old value and
                // the bolt is built on a later tick.
                if (w <= 0f) return;
                if (n != bolt)
                {
                    bolt = n;
                    // Seeding with n*17+3 makes each cycle's shape reproducible and different from
                    // the next; cycle 2, for example, always uses seed 37.
                    var rg = new System.Random(n * 17 + 3);
                    pts.Clear();
                    branches.Clear();
                    // The bolt starts somewhere in the middle half of the width, between 0.25w and
                    // 0.75w.
                    float x = (0.25f + (float)rg.NextDouble() * 0.5f) * w;
                    pts.Add(new Vector2(x, 0f));
                    // Each step moves down 2 to 5 px with up to ±3 px of sideways jitter, so the
                    // loop always ends; the last point can land below h.
                    for (float y = 0f; y < h;)
                    {
                        float nx = x + ((float)rg.NextDouble() - 0.5f) * 6f;
                        float ny = y + 2f + (float)rg.NextDouble() * 3f;
                        pts.Add(new Vector2(nx, ny));
                        // Roughly 35% of the points sprout a fork reaching up to ±4 px sideways
                        // and 3 px down.
                        if (rg.NextDouble() < 0.35)
                            branches.Add((new Vector2(nx, ny), new Vector2(nx + ((float)rg.NextDouble() - 0.5f) * 8f, ny + 3f)));
                        x = nx; y = ny;
                    }
                }
                // flash falls from 1 to 0 over the first 0.12 s, and decay falls from 0.5 to 0
                // over 0.4 s; at lt = 0.06, flash is 0.5 and decay is 0.425.
                float flash = lt < 0.12f ? 1f - lt / 0.12f : 0f;
                float decay = lt < 0.4f ? (1f - lt / 0.4f) * 0.5f : 0f;
                // The inner lerp lightens toward grey by decay, and the outer lerp pushes toward
                // near-white by flash; at lt = 0 the result is the full pale colour.
                Color c = Color.Lerp(Color.Lerp(baseC, new Color(0.3f, 0.35f, 0.41f), decay), new Color(0.82f, 0.86f, 0.9f), flash);
                tg.style.backgroundColor = c;
                // The label turns dark only while flash is above 0.5, which is when lt is under
                // 0.06 and the background is brightest.
                lb.style.color = flash > 0.5f ? new Color(0.11f, 0.13f, 0.19f) : Color.white;
                cv.MarkDirtyRepaint();
            }, 33);
        }

        /// <summary>Night sky: 18 stars and a shooting star on a 3s cycle.</summary>
        void FxStars(VisualElement tg, Label lb)
        {
            tg.style.backgroundColor = new Color(0.106f, 0.106f, 0.294f);
            lb.style.color = new Color(1f, 0.9f, 0.42f);
            FxCanvas cv = FxBack(tg);
            float now = 0f;
            // Per-star values are drawn once from seed 11, so the field looks the same every time.
            // lane sets speed, brightness, size and trail; y0 sets the row, p0 the start x
            // fraction and tw the twinkle phase.
            var lane = new float[18];
            var y0 = new float[18];
            var p0 = new float[18];
            var tw = new float[18];
            System.Random rg = new System.Random(11);
            for (int i = 0; i < 18; i++) { lane[i] = (float)rg.NextDouble(); y0[i] = (float)rg.NextDouble(); p0[i] = (float)rg.NextDouble(); tw[i] = (float)rg.NextDouble() * 6.28f; }
            cv.Draw = (p, W, H) =>
            {
                float t = now;
                for (int i = 0; i < 18; i++)
                {
                    // Speed ranges from 6 to 28 px per unit of t, scaled by lane.
                    float v = 6f + lane[i] * 22f;
                    // x wraps over W+6 and is shifted by -3, so stars leave and enter just past
                    // the edges; with W = 100, p0 = 0.5, v = 10 and t = 10, x = (50+100) % 106 - 3
                    // = 41.
                    float x = (p0[i] * W + t * v) % (W + 6f) - 3f;
                    float y = 1f + y0[i] * (H - 2f);
                    // Alpha is a lane-based base of 0.3 to 0.8, multiplied by a twinkle factor of
                    // 0.6 to 1.0.
                    float a = (0.3f + 0.5f * lane[i]) * (0.6f + 0.4f * Mathf.Abs(Mathf.Sin(t * 2f + tw[i])));
                    float s = 0.7f + lane[i] * 0.6f;
                    p.fillColor = new Color(1f, 1f, 1f, a);
                    FxRect(p, x, y, s, s);
                    // Only the fastest stars (lane above 0.7) get a faint 3 px trail to their
                    // left.
                    if (lane[i] > 0.7f) { p.fillColor = new Color(1f, 1f, 1f, a * 0.35f); FxRect(p, x - 3f, y + s * 0.25f, 3f, s * 0.5f); }
                }
                // The shooting star is drawn only during the first 35% of each 3 s cycle.
                float lt = (t % 3f) / 3f;
                if (lt < 0.35f)
                {
                    float q = lt / 0.35f;
                    // sx runs from -8 to W+8. By precedence, sy is 4 + (cycle index × 7) % 9,
                    // which gives rows 4 to 12; cycle 2, for example, gives 4 + 14 % 9 = 9.
                    float sx = -8f + q * (W + 16f), sy = 4f + (int)(t / 3f) * 7 % 9;
                    // Six 2 px segments trail to the left, with alpha dropping by a sixth at each
                    // step.
                    for (int k = 0; k < 6; k++) FxLine(p, new Vector2(sx - k * 2f, sy), new Vector2(sx - k * 2f - 2f, sy), new Color(1f, 0.94f, 0.7f, 0.9f * (1f - k / 6f)), 1.3f);
                    p.fillColor = Color.white;
                    p.BeginPath(); p.Arc(new Vector2(sx, sy), 1.2f, Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise); p.Fill();
                }
            };
            // The tick only records the time; all star motion is computed in Draw from now.
            FxLoop(tg, t => { now = t; cv.MarkDirtyRepaint(); }, 33);
        }

        /// <summary>
        /// Fills an axis-aligned w×h rectangle at (x, y) as a closed four-point path, using
        /// whatever fillColor the painter currently holds.
        /// </summary>
        static void FxRect(Painter2D p, float x, float y, float w, float h)
        {
            p.BeginPath(); p.MoveTo(new Vector2(x, y)); p.LineTo(new Vector2(x + w, y)); p.LineTo(new Vector2(x + w, y + h)); p.LineTo(new Vector2(x, y + h)); p.ClosePath(); p.Fill();
        }
        /// <summary>
        /// Strokes one round-capped segment. It overwrites strokeColor, lineWidth and lineCap on
        /// the painter, and later strokes inherit those values.
        /// </summary>
        static void FxLine(Painter2D p, Vector2 a, Vector2 b2, Color c, float w) { p.strokeColor = c; p.lineWidth = w; p.lineCap = LineCap.Round; p.BeginPath(); p.MoveTo(a); p.LineTo(b2); p.Stroke(); }

        /// <summary>Procedural 16x16 grass tile from a six-colour palette,
        /// point filtered and repeating; built once and cached.</summary>
        static Texture2D GrassTex()
        {
            // _grass is a static cache, so only the first call builds the texture.
            if (_grass != null) return _grass;
            Color32[] pal =
            {
                new Color32(0x5d, 0x9a, 0x31, 255), new Color32(0x6a, 0xad, 0x3a, 255),
                new Color32(0x4f, 0x8a, 0x28, 255), new Color32(0x7b, 0xbf, 0x45, 255),
                new Color32(0x57, 0x94, 0x31, 255), new Color32(0x63, 0xa2, 0x36, 255),
            };
            // The fixed seed 7 makes every build produce the same tile.
            System.Random rg = new System.Random(7);
            var px = new Color32[16 * 16];
            for (int i = 0; i < px.Length; i++) px[i] = pal[rg.Next(pal.Length)];
            // Point filtering keeps each texel a hard square when scaled up to 16 px.
            _grass = new Texture2D(16, 16, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Repeat };
            _grass.SetPixels32(px);
            // No mipmaps are updated, and the texture is made non-readable, so its pixels can't be
            // read or changed from script afterwards.
            _grass.Apply(false, true);
            return _grass;
        }

        /// <summary>Grass-block face: square corners, tiled grass texture, white label with a hard shadow.</summary>
        void FxSteve(VisualElement tg, Label lb)
        {
            // All four radii are zeroed, so the face has square corners.
            tg.style.borderTopLeftRadius = tg.style.borderTopRightRadius = tg.style.borderBottomLeftRadius = tg.style.borderBottomRightRadius = 0;
            tg.style.backgroundImage = new StyleBackground(GrassTex());
            tg.style.backgroundRepeat = new StyleBackgroundRepeat(new BackgroundRepeat(Repeat.Repeat, Repeat.Repeat));
            // A 16×16 background size matches the 16×16 texture, so each texel shows as one unit.
            tg.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(new Length(16f), new Length(16f)));
            // A flat green sits behind the texture image.
            tg.style.backgroundColor = new Color(0.36f, 0.6f, 0.19f);
            lb.style.color = Color.white;
            lb.style.textShadow = new TextShadow { offset = new Vector2(1, 1), blurRadius = 0, color = new Color(0.11f, 0.16f, 0.07f) };
        }

        /// <summary>
        /// Builds the overlay and hands it to a TaechoFxRun; mats chooses the art for the three
        /// material slots, and send is passed to the run.
        /// </summary>
        void TaechoFx(string[] mats, Action send)
        {
            // Only one overlay can exist at a time, because _gacha is set to it below.
            if (_gacha != null) return;
            CloseToast();
            ClosePop();
            // In Simple mode no animation is built and send is called at once; send may be null.
            if (Simple) { send?.Invoke(); return; }
            _ascHold = null; _ascRes = null; _ascGot = false;
            // The chance is read once, here, and handed to the run.
            float chance0 = _s.taechoChance;
            // Furnace palette.
            var LAVA = (Color)new Color32(0xff, 0x5a, 0x1f, 0xff);
            var LAVAL = (Color)new Color32(0xff, 0x9a, 0x5a, 0xff);
            var GOLD = (Color)new Color32(0xff, 0xd2, 0x7a, 0xff);
            var CYAN = (Color)new Color32(0x5f, 0xd8, 0xf0, 0xff);
            var MOON = (Color)new Color32(0xc8, 0xd6, 0xff, 0xff);
            var bgPrime = Resources.Load<Texture2D>("ascend/bg_prime");
            var coreA = Resources.Load<Texture2D>("ascend/core_a");
            var coreB = Resources.Load<Texture2D>("ascend/core_b");
            var rayTex = Resources.Load<Texture2D>("ascend/halo");
            var glowTex = FxSoft();
            // Pedestal positions are in the 380×640 camera space; beats and pulses are given to
            // the run as timing values.
            var peds = new[] { new Vector2(98f, 430f), new Vector2(282f, 430f), new Vector2(190f, 392f) };
            var beats = new[] { 0.80f, 1.25f, 1.70f };
            var pulses = new[] { 2.40f, 2.90f, 3.35f };
            string[] mob = new string[3];
            // With mats null or empty, all three slots use a default key; with fewer than three,
            // the last entry repeats, so a length of 2 gives [0], [1], [1].
            for (int k = 0; k < 3; k++)
                mob[k] = (mats != null && mats.Length != 0) ? mats[Mathf.Min(k, mats.Length - 1)] : "eq_pick_a";

            var over = new VisualElement();
            over.AddToClassList("gacha");
            over.AddToClassList("ascfx");
            over.style.backgroundColor = new Color(0.03f, 0.01f, 0.01f, 1f);
            over.style.overflow = Overflow.Hidden;
            // cam holds the scene in 380×640 space with its transform origin at the top-left; its
            // children move with any transform applied to it.
            var cam = FxEl(over, null);
            cam.style.transformOrigin = new TransformOrigin(0, 0);
            FxPlace(cam, 0, 0, 380f, 640f);

            // The backdrop and the dim plane extend past the frame on every side; over clips them
            // with Overflow.Hidden.
            var bg = FxEl(cam, bgPrime); FxPlace(bg, -56f, -48f, 492f, 738f);
            var dim = FxEl(cam, null); FxPlace(dim, -400f, -400f, 1180f, 1440f); dim.style.backgroundColor = new Color(0.02f, 0.005f, 0.005f, 1f);
            var poolGlow = FxEl(cam, glowTex); FxPlace(poolGlow, 80f, 416f, 220f, 100f);
            // Child order is paint order: backdrop, dim, glow and back canvas first, then
            // materials, core, shards, reveal elements and the front canvas on top.
            var backCv = new FxCanvas(); cam.Add(backCv);

            var matGlow = new VisualElement[3];
            var matEl = new VisualElement[3];
            for (int k = 0; k < 3; k++)
            {
                matGlow[k] = FxEl(cam, glowTex);
                var tex = ItemArt.Tex(mob[k]);
                // If ItemArt supplies a texture it is used; otherwise an ItemArt element is added,
                // absolutely positioned and ignoring picks so clicks reach the overlay.
                if (tex != null) matEl[k] = FxEl(cam, tex);
                else { matEl[k] = new ItemArt(mob[k], 56f); matEl[k].style.position = Position.Absolute; matEl[k].pickingMode = PickingMode.Ignore; cam.Add(matEl[k]); }
            }

            var coreGlow = FxEl(cam, glowTex); coreGlow.style.opacity = 0f;
            var haloEl = FxEl(cam, rayTex); haloEl.style.opacity = 0f;
            haloEl.style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(50));
            var raysCv = new FxCanvas(); cam.Add(raysCv);
            var coreBox = FxEl(cam, null); FxPlace(coreBox, 115f, 187f, 150f, 150f); coreBox.style.transformOrigin = new TransformOrigin(75f, 75f);
            FxPlace(FxEl(coreBox, coreA), 0, 0, 150f, 150f);
            var coreBEl = FxEl(coreBox, coreB); FxPlace(coreBEl, 0, 0, 150f, 150f); coreBEl.style.opacity = 0f;
            // coreDark draws a white version of coreA with a dark tint whose alpha starts at 0, so
            // it is invisible at first.
            var coreDark = FxEl(coreBox, FxWhite(coreA)); FxPlace(coreDark, 0, 0, 150f, 150f); coreDark.style.unityBackgroundImageTintColor = new Color(0.12f, 0.10f, 0.10f, 0f);
            var shardBox = FxEl(cam, null); FxPlace(shardBox, 0, 0, 380f, 640f);
            var revGlow = FxEl(cam, glowTex); revGlow.style.opacity = 0f;
            var revItem = FxEl(cam, null); revItem.style.display = DisplayStyle.None;
            var revHot = FxEl(cam, null); revHot.style.display = DisplayStyle.None;
            var oreEl = FxEl(cam, ItemArt.Tex("ore_moon")); oreEl.style.display = DisplayStyle.None;
            var frontCv = new FxCanvas(); cam.Add(frontCv);
            // The vignette, flash, caption, ui layer and skip tip are children of over rather than
            // cam, so they stay fixed when cam is transformed.
            var vig = FxEl(over, FxVignette()); vig.style.left = 0; vig.style.top = 0; vig.style.right = 0; vig.style.bottom = 0;
            var flash = FxEl(over, null); flash.style.left = 0; flash.style.top = 0; flash.style.right = 0; flash.style.bottom = 0; flash.style.opacity = 0;
            var cap = new Label("추천한 광물을 모아버럭이 제련 중이에요");
            cap.AddToClassList("fx-cap"); cap.AddToClassList("asc-cap"); cap.pickingMode = PickingMode.Ignore;
            over.Add(cap); cap.style.opacity = 0;
            var ui = FxEl(over, null); ui.style.left = 0; ui.style.top = 0; ui.style.right = 0; ui.style.bottom = 0;
            var skipTip = new Label("화면을 누르면 바로 결과");
            skipTip.AddToClassList("ap-skip"); skipTip.pickingMode = PickingMode.Ignore;
            over.Add(skipTip);
            // _gacha is set before the overlay is added, so the guard at the top blocks any
            // further call.
            _gacha = over;
            _root.Add(over);

            // This Random is unseeded, unlike the fixed-seed generators in the backdrop effects.
            var rnd = new System.Random();
            var parts = new System.Collections.Generic.List<FxQ>();
            var flashes = new System.Collections.Generic.List<(Color, float, float, float)>();
            var shakes = new System.Collections.Generic.List<(float, float, float)>();
            float t = 0f, wait = 0f, stopUntil = 0f;
            double lastReal = Time.realtimeSinceStartup;
            bool sent = false, done = false, built = false, ok = false, skipReq = false;
            var fired = new HashSet<string>();
            string reward = null;
            List<FxShard> shards = null;
            IVisualElementScheduledItem job = null;
            // The locals are only starting values; they are copied into fx, and from here on the
            // run's state lives on fx.
            var fx = new TaechoFxRun
            {
                owner = this, send = send, chance0 = chance0, rnd = rnd, parts = parts, flashes = flashes, shakes = shakes,
                t = t, wait = wait, stopUntil = stopUntil, lastReal = (float)lastReal, sent = sent, done = done, built = built,
                ok = ok, skipReq = skipReq, fired = fired, reward = reward, shards = shards, job = job,
                LAVA = LAVA, LAVAL = LAVAL, GOLD = GOLD, CYAN = CYAN, MOON = MOON, coreA = coreA, coreB = coreB,
                peds = peds, beats = beats, pulses = pulses, over = over, cam = cam, dim = dim, poolGlow = poolGlow,
                matEl = matEl, matGlow = matGlow, coreGlow = coreGlow, haloEl = haloEl, coreBox = coreBox, coreBEl = coreBEl,
                coreDark = coreDark, shardBox = shardBox, revGlow = revGlow, revItem = revItem, revHot = revHot, oreEl = oreEl,
                flash = flash, cap = cap, ui = ui, skipTip = skipTip, backCv = backCv, raysCv = raysCv, frontCv = frontCv,
            };
            // _ascAbort lets other code end the run through fx.Close.
            _ascAbort = fx.Close;

            over.RegisterCallback<ClickEvent>(fx.OnClick, TrickleDown.NoTrickleDown);
            backCv.Draw = fx.PaintBack;
            raysCv.Draw = fx.PaintRays;
            frontCv.Draw = fx.PaintParts;
            // fx.Tick runs every 16 ms, and the scheduled item is stored on fx.job.
            fx.job = over.schedule.Execute(fx.Tick).Every(16);
        }

        void OpenZoomPop()
        {
            var pop = NewPop();
            pop.AddToClassList("confirm");
            pop.style.width = 312f;
            var h = new Label("화면 크기");
            h.AddToClassList("item-name");
            pop.Add(h);
            pop.Add(HintRow("창과 글씨가 함께 커집니다. 배치는 그대로예요."));

            // There is one row per entry in WindowShell.Zooms; z is copied so each click closure
            // keeps its own value.
            foreach (var zz in WindowShell.Zooms)
            {
                float z = zz;
                var row = new VisualElement();
                row.AddToClassList("theme-opt");
                // A 0.01 tolerance is used instead of float equality to mark the current zoom.
                if (Mathf.Abs(z - WindowShell.Zoom) < 0.01f) row.AddToClassList("theme-opt-on");
                var txt = new VisualElement(); txt.style.flexGrow = 1f; txt.pickingMode = PickingMode.Ignore;
                // Every zoom of 1 or less gets the default suffix.
                var tn = new Label(Mathf.RoundToInt(z * 100f) + "%" + (z <= 1f ? "  기본" : ""));
                tn.AddToClassList("theme-opt-n"); tn.pickingMode = PickingMode.Ignore; txt.Add(tn);
                // Shows the window size scaled from the 380×640 base; z = 1.25 shows 475 × 800.
                var td = new Label(Mathf.RoundToInt(380f * z) + " × " + Mathf.RoundToInt(640f * z));
                td.AddToClassList("theme-opt-d"); td.pickingMode = PickingMode.Ignore; txt.Add(td);
                row.Add(txt);
                var dot = new VisualElement(); dot.AddToClassList("theme-dot"); dot.pickingMode = PickingMode.Ignore;
                row.Add(dot);
                row.RegisterCallback<ClickEvent>(evt =>
                {
                    // StopPropagation keeps the row's click from bubbling further up.
                    evt.StopPropagation();
                    if (Mathf.Abs(z - WindowShell.Zoom) < 0.01f) return;
                    // The zoom is stored first, then applied to the panel scale when panel
                    // settings exist; after that the window is resized, the pop and sheet are
                    // closed, and a notice is shown.
                    WindowShell.SetZoom(z);
                    var ps = GetComponent<UIDocument>().panelSettings;
                    if (ps != null) ps.scale = z;
                    WindowShell.ResetSize();
                    ClosePop();
                    CloseSheet();
                    Notify("화면 크기 " + Mathf.RoundToInt(z * 100f) + "%");
                });
                pop.Add(row);
            }
            var zb = new VisualElement();
            zb.AddToClassList("confirm-btns");
            zb.style.marginTop = 4f;
            var zx = PopButton("닫기", ClosePop);
            zx.AddToClassList("confirm-no");
            zb.Add(zx);
            pop.Add(zb);
            CenterOnRoot(pop);
        }

        void OpenThemePop()
        {
            var pop = NewPop();
            pop.AddToClassList("confirm");
            pop.style.width = 312f;
            var h = new Label("테마");
            h.AddToClassList("item-name");
            pop.Add(h);
            for (int i = 0; i < Theme.Keys.Length; i++)
            {
                // k is copied so each click closure keeps its own index.
                int k = i;
                var row = new VisualElement();
                row.AddToClassList("theme-opt");
                if (k == Theme.Index) row.AddToClassList("theme-opt-on");
                // Swatch(k) must hold at least four colours: header, content and two blocks.
                var sw = Theme.Swatch(k);
                var mini = new VisualElement();
                mini.AddToClassList("theme-mini");
                mini.pickingMode = PickingMode.Ignore;
                var mh = new VisualElement(); mh.AddToClassList("theme-mini-h");
                mh.style.backgroundColor = sw[0]; mini.Add(mh);
                var mb = new VisualElement(); mb.AddToClassList("theme-mini-c");
                mb.style.backgroundColor = sw[1];
                var m1 = new VisualElement(); m1.AddToClassList("theme-mini-b1"); m1.style.backgroundColor = sw[2]; mb.Add(m1);
                var m2 = new VisualElement(); m2.AddToClassList("theme-mini-b2"); m2.style.backgroundColor = sw[3]; mb.Add(m2);
                mini.Add(mb);
                row.Add(mini);
                var txt = new VisualElement(); txt.style.flexGrow = 1f; txt.pickingMode = PickingMode.Ignore;
                // Only index 0 gets the default suffix.
                var tn = new Label(Theme.Names[k] + (k == 0 ? "  기본" : ""));
                tn.AddToClassList("theme-opt-n"); tn.pickingMode = PickingMode.Ignore; txt.Add(tn);
                var td = new Label(Theme.Descs[k]);
                td.AddToClassList("theme-opt-d"); td.pickingMode = PickingMode.Ignore; txt.Add(td);
                row.Add(txt);
                var dot = new VisualElement(); dot.AddToClassList("theme-dot"); dot.pickingMode = PickingMode.Ignore;
                row.Add(dot);
                row.RegisterCallback<ClickEvent>(evt =>
                {
                    evt.StopPropagation();
                    // Clicking the theme that is already active does nothing.
                    if (k == Theme.Index) return;
                    // After the new theme is applied to _root and the tip is retinted, the menu is
                    // reopened if its sheet was showing, and this popup is rebuilt so the
                    // highlight moves to the new choice.
                    Theme.Set(Theme.Keys[k], _root);
                    _tip.Retint();
                    ClosePop();
                    if (_sheetTitleText == "메뉴") OpenMenu();
                    OpenThemePop();
                });
                pop.Add(row);
            }
            var tb = new VisualElement();
            tb.AddToClassList("confirm-btns");
            tb.style.marginTop = 4f;
            var tx = PopButton("닫기", ClosePop);
            tx.AddToClassList("confirm-no");
            tb.Add(tx);
            pop.Add(tb);
            CenterOnRoot(pop);
        }

        /// <summary>Backdrop canvas, inserted first so the element's own content
        /// draws on top of it.</summary>
        static FxCanvas FxBack(VisualElement tg)
        {
            // Overflow is hidden so canvas drawing beyond the element's bounds is clipped.
            tg.style.overflow = Overflow.Hidden;
            var cv = new FxCanvas();
            tg.Insert(0, cv);
            return cv;
        }
    }
}
