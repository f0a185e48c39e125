/*
 * Draws, animates and scores a lottery ball race that is read from per-frame position tables,
 * provides a helper that builds a row of stop buttons, and holds the state, timeline and helpers
 * of an ascend or craft effect together with its result screen. Each race tick maps wall time to a
 * frame, moves the balls and a smoothed camera over the world layer, and asks for a repaint so the
 * belts, pendulums and rail are redrawn for that frame. The ticket row is scored from the balls
 * already locked in draw order. The ascend effect measures every stage from one reveal time
 * shifted by `wait`, and the result text branches on `ok`, which `ApplyResult` sets.
 */
using System;
using System.Collections.Generic;
using TalleNo.Core;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        sealed partial class LottoRaceRun
        {
            /// <summary>
            /// Draws only the parts that move with `curT`: dashed belt marks, swinging bars with a
            /// pivot dot, and the cart rail. Every point goes through `ToWorld`.
            /// </summary>
            internal void DrawMoving(UnityEngine.UIElements.MeshGenerationContext ctx)
            {
                UnityEngine.UIElements.Painter2D p2d = ctx.painter2D; float t = curT;
                p2d.lineCap = UnityEngine.UIElements.LineCap.Round;
                foreach (var s in segs)
                {
                    if (s.k == "belt")
                    {
                        // The unit vector (ux, uy) runs along the belt. The dashes sit 4 px to one
                        // side of it, along the perpendicular (-uy, ux).
                        float dl = Mathf.Sqrt((s.c - s.a) * (s.c - s.a) + (s.d - s.b) * (s.d - s.b)); float ux = (s.c - s.a) / dl; float uy = (s.d - s.b) / dl;
                        // The phase is wrapped into [0,16) even when `t * v` is negative, so the
                        // dashes drift at speed `v` and the pattern repeats every 16 px. For
                        // example, t=1.3 and v=-20 give -26 % 16 = -10, then -10 + 16 = 6.
                        float ph = (t * s.v % 16f + 16f) % 16f;
                        p2d.strokeColor = LottoGold; p2d.lineWidth = 2f;
                        // Draws a 5 px dash every 16 px, starting at the phase, until the belt
                        // ends.
                        for (float u = ph; u < dl; u += 16f) { p2d.BeginPath(); p2d.MoveTo(ToWorld(s.a + ux * u - uy * 4f, s.b + uy * u + ux * 4f)); p2d.LineTo(ToWorld(s.a + ux * (u + 5f) - uy * 4f, s.b + uy * (u + 5f) + ux * 4f)); p2d.Stroke(); }
                    }
                }
                // A null swing list counts as empty, so a stage without swings draws nothing here.
                foreach (var sw2 in st.sw ?? new TalleNo.Net.LottoSw[0])
                {
                    // The pendulum angle is a sine with period `per` and amplitude `amp`. (dx, dy)
                    // is half of the bar, so the bar stays centred on its pivot.
                    float ang = Mathf.Sin(t * Mathf.PI * 2f / sw2.per) * sw2.amp; float dx = Mathf.Cos(ang) * sw2.len / 2f; float dy = Mathf.Sin(ang) * sw2.len / 2f;
                    p2d.strokeColor = new Color(0.91f, 0.72f, 0.28f); p2d.lineWidth = 7f;
                    p2d.BeginPath(); p2d.MoveTo(ToWorld(sw2.cx - dx, sw2.cy - dy)); p2d.LineTo(ToWorld(sw2.cx + dx, sw2.cy + dy)); p2d.Stroke();
                    p2d.fillColor = new Color(0.35f, 0.23f, 0.09f); p2d.BeginPath(); p2d.Arc(ToWorld(sw2.cx, sw2.cy), 5f, new UnityEngine.UIElements.Angle(0f), new UnityEngine.UIElements.Angle(360f), UnityEngine.UIElements.ArcDirection.Clockwise); p2d.ClosePath(); p2d.Fill(UnityEngine.UIElements.FillRule.NonZero);
                }
                if (st.cart != null)
                {
                    p2d.strokeColor = new Color(0.35f, 0.38f, 0.42f); p2d.lineWidth = 3f;
                    // The rail runs across the stage 16 px in from each side, 12 px below the cart
                    // centre.
                    p2d.BeginPath(); p2d.MoveTo(ToWorld(16f, st.cart.cy + 12f)); p2d.LineTo(ToWorld(st.w - 16f, st.cart.cy + 12f)); p2d.Stroke();
                }
            }

            /// <summary>
            /// Creates a non-pickable, absolutely placed sprite on the world layer. If the resource
            /// does not load, the element stays without a background but is still added and
            /// returned.
            /// </summary>
            internal UnityEngine.UIElements.VisualElement AddSprite(string res, float x, float y, float w, float h)
            {
                UnityEngine.UIElements.VisualElement e = new UnityEngine.UIElements.VisualElement { pickingMode = UnityEngine.UIElements.PickingMode.Ignore };
                // `y - -320f` adds 320. This vertical offset must match the one used for the balls
                // and the camera in `Tick`.
                e.style.position = UnityEngine.UIElements.Position.Absolute; e.style.left = x; e.style.top = y - -320f; e.style.width = w; e.style.height = h;
                Texture2D t = UnityEngine.Resources.Load<Texture2D>(res); if (t != null) e.style.backgroundImage = new UnityEngine.UIElements.StyleBackground(t);
                world.Add(e); return e;
            }

            /// <summary>
            /// `n` is how many drawn balls are locked in draw order. The big slots are filled from
            /// `shownSlots` onward, so each slot is built only once. The ticket row compares
            /// tickets with the first five numbers only.
            /// </summary>
            internal void PaintMine(int n)
            {
                for (int i = shownSlots; i < Mathf.Min(6, n); i++)
                {
                    slots[i].Clear();
                    // Only the sixth slot (index 5) gets true as the last argument.
                    var ball = owner.LottoBall(order[i], 38, true, i == 5);
                    ball.style.marginRight = 0;
                    slots[i].style.backgroundColor = new Color(0f, 0f, 0f, 0f); slots[i].Add(ball);
                }
                shownSlots = Mathf.Max(shownSlots, Mathf.Min(6, n));
                var have = new System.Collections.Generic.List<int>();
                for (int i = 0; i < Mathf.Min(5, n); i++) have.Add(order[i]);
                int best = -1, bestC = -1;
                for (int ti = 0; ti < mine.Count; ti++)
                {
                    // Counts how many of the ticket's numbers are among the locked first five.
                    // Because the comparison is strict, a tie keeps the earlier ticket. With no
                    // tickets, `best` stays -1.
                    int c = 0; foreach (int v in mine[ti]) if (have.Contains(v)) c++;
                    if (c > bestC) { bestC = c; best = ti; }
                }
                // PaintMine runs every frame. The row is rebuilt only when the locked count or the
                // chosen ticket changes.
                string key = n + ":" + best;
                if (key == mineKey) return;
                mineKey = key; mineRow.Clear();
                // When there are no tickets, the row shows only the no-ticket message. Because the
                // key is stored first, that message is not rebuilt on the following frames.
                if (best < 0) { mineRow.Add(owner.LottoLabel("이번 회차에 산 복권이 없어요", 11, new Color(0.7f, 0.72f, 0.75f))); return; }
                {
                    // The ticket count is appended only when there is more than one ticket.
                    var o = owner.LottoLabel("내 복권" + (mine.Count > 1 ? "(" + mine.Count + "장 중)" : ""), 11, new Color(0.9f, 0.92f, 0.94f), true);
                    o.style.marginRight = 6f; mineRow.Add(o);
                }
                // While fewer than five numbers are locked, every ball is drawn highlighted. After
                // that, only the matched numbers are.
                foreach (int v in mine[best]) { var b = owner.LottoBall(v, 24, have.Contains(v) || n < 5); b.style.marginRight = 3; mineRow.Add(b); }
                {
                    var spacer = new VisualElement();
                    spacer.style.flexGrow = 1f;
                    mineRow.Add(spacer);
                    // Until six balls are locked, the label shows only the match count. After
                    // that, 5 matches give first place, and 4 matches give second place if the
                    // ticket holds `bonus` and third otherwise. For example, with n=6, bestC=4 and
                    // the bonus on the ticket, the label reads "4개 · 2등!".
                    string say = n < 6 ? bestC + "개 맞음" : bestC == 5 ? "1등!!" : bestC == 4 ? (System.Array.IndexOf(mine[best], bonus) >= 0 ? "4개 · 2등!" : "4개 · 3등!") : bestC + "개";
                    mineRow.Add(owner.LottoLabel(say, 12, LottoGold, true));
                }
            }

            internal void Dismiss()
            {
                // The closed flag makes closing run once and also stops Tick from updating
                // afterwards.
                if (closed) return;
                closed = true;
                // Stops the scheduled tick before the overlay is removed from the hierarchy.
                job?.Pause(); over.RemoveFromHierarchy();
                // The owner's reference is cleared only if it still points to this overlay, so a
                // newer overlay is not dropped.
                if (owner._lottoOver == over)
                    owner._lottoOver = null;
                // Calls `_chat.Lotto()` only when the sheet is open on shop tab 4 and its title
                // starts with "상점".
                if (owner._sheet.ClassListContains("open") && owner._shopTab == 4 && owner._sheetTitleText != null && owner._sheetTitleText.StartsWith("상점")) owner._chat.Lotto();
            }

            internal void Tick()
            {
                if (closed) return;
                // `RaceTime` maps wall time to race time. The frame index is clamped to the
                // recorded frames, and `curT` is snapped to that frame's time. X and Y hold 10
                // balls per frame in a flat array, so ball b on frame f is at f*10+b.
                float wall = Time.realtimeSinceStartup - t0; float dt = RaceTime(wall); int f = Mathf.Clamp((int)(dt * fps), 0, F - 1); curT = f / fps;
                // `done[b]` holds a drop frame, or a negative value when the ball never drops. A
                // ball counts as dropped once that frame has been reached.
                int droppedN = 0; for (int b = 0; b < 10; b++) if (done[b] >= 0 && done[b] <= f) droppedN++;
                var liveBalls = new List<int>();
                for (int b = 0; b < 10; b++) if (!(done[b] >= 0 && done[b] <= f)) liveBalls.Add(b);
                // Sorts the live balls by Y, largest first, so index 0 is the ball furthest along
                // the course.
                liveBalls.Sort((a2, b2) => Y[f * 10 + b2].CompareTo(Y[f * 10 + a2]));
                Vector3 cam;
                if (liveBalls.Count > 0)
                {
                    float lead = Y[f * 10 + liveBalls[0]];
                    // `gauge` follows the live ball ranked 5 - droppedN, which is the one that
                    // would finish sixth overall. The index is clamped so that it stays inside the
                    // list.
                    float gauge = Y[f * 10 + liveBalls[Mathf.Clamp(5 - droppedN, 0, liveBalls.Count - 1)]];
                    // The zoom is 1 until the leader reaches FIN-240, then rises linearly to 1.5
                    // at FIN-60.
                    float nt = 1f + 0.5f * Mathf.Clamp01((lead - (FIN - 240f)) / 180f);
                    float wN = 288f / nt;
                    float fty = (lead + gauge) / 2f - wN / 2f;
                    // The view's top edge centres the leader and the gauge ball, clamped so that
                    // the leader stays at least 34 px inside either edge. For example, nt=1
                    // (wN=288), lead=500 and gauge=300 give fty=256, which lies within [246, 466],
                    // so the top is 256. The z component carries the leader's X for horizontal
                    // panning.
                    cam = new Vector3(Mathf.Max(lead - wN + 34f, Mathf.Min(lead - 34f, fty)), nt, X[f * 10 + liveBalls[0]]);
                }
                else cam = new Vector3(FIN - 150f, 1.5f, 160f);
                // The camera is the average of the last 24 samples, which smooths jumps when the
                // leader changes or a ball drops.
                camHist.Enqueue(cam); while (camHist.Count > 24) camHist.Dequeue();
                Vector3 avg = Vector3.zero; foreach (var a in camHist) avg += a; avg /= camHist.Count;
                float tcam = avg.y; float ty = tcam * 1f;
                // Horizontal panning happens only when zoomed in. It centres on the leader across
                // a visible width of 352/zoom. Otherwise the view is held at -16.
                float tx = tcam > 1.02f ? Mathf.Clamp(avg.z - 352f / tcam / 2f, 0f, st.w - 352f / tcam + 16f) : -16f;
                world.style.scale = new StyleScale(new Scale(new Vector2(ty, ty)));
                // Translation is multiplied by the scale because it applies to scaled content. The
                // +320 offset must match the one used in AddSprite and for ball tops.
                world.style.translate = new StyleTranslate(new Translate(new Length(-tx * ty), new Length(-(avg.x - -320f) * ty)));
                // Marks the dynamic layer for repaint so that its generated content is redrawn for
                // this frame.
                dyn.MarkDirtyRepaint();
                for (int b = 0; b < 10; b++)
                {
                    bool drp = done[b] >= 0 && !(done[b] > f);
                    balls[b].style.display = drp ? DisplayStyle.None : DisplayStyle.Flex;
                    // Ball elements are offset by `ball` so they are centred on their position.
                    // The rotation is proportional to X, so horizontal travel looks like rolling.
                    if (!drp) { balls[b].style.left = X[f * 10 + b] - ball; balls[b].style.top = Y[f * 10 + b] - -320f - ball; balls[b].style.rotate = new StyleRotate(new Rotate(X[f * 10 + b] * 4f)); }
                    // The progress dot maps Y/FIN onto a 260 px track. Dropped balls are pinned to
                    // the end and turn gold.
                    float hy = Mathf.Clamp01((drp ? FIN : Y[f * 10 + b]) / FIN);
                    dots[b].style.top = hy * 260f;
                    dots[b].style.backgroundColor = drp ? LottoGold : new Color(1f, 1f, 1f, 0.7f);
                }
                if (liveBalls.Count > 0 && dt < T6)
                {
                    lead.style.display = DisplayStyle.Flex; lead.style.left = X[f * 10 + liveBalls[0]] - 14f; lead.style.top = Y[f * 10 + liveBalls[0]] - -320f - ball - 14f;
                }
                else lead.style.display = DisplayStyle.None;
                // `Item2` is an angular speed in radians per second, converted to degrees for the
                // rotate style.
                foreach (var gc in gears) gc.Item1.style.rotate = new StyleRotate(new Rotate(gc.Item2 * curT * Mathf.Rad2Deg));
                foreach (var bc in bricks)
                {
                    bool drp = bc.Item2 >= 0 && !(bc.Item2 > f);
                    // After its drop frame, a brick fades out over 8 frames while growing by 1/12
                    // per frame.
                    bc.Item1.style.opacity = drp ? Mathf.Clamp01(1f - (f - bc.Item2) / 8f) : 1f;
                    bc.Item1.style.scale = new StyleScale(new Scale(Vector2.one * (drp ? 1f + (f - bc.Item2) / 12f : 1f)));
                }
                if (mcart != null) mcart.style.left = 160f + Mathf.Sin(curT * st.cart.w) * st.cart.amp - 40f;
                // The start cart tilts to 50 degrees over the first 0.6 s and then stays there.
                startCart.style.rotate = new StyleRotate(new Rotate(Mathf.Min(1f, curT / 0.6f) * 50f));
                int lockedN = 0;
                // Counts only a run of draw-order balls that have all dropped, and stops at the
                // first one that has not. For example, the states dropped, dropped, live, dropped
                // give 2.
                for (int i = 0; i < 10; i++) { if (done[order[i]] < 0 || done[order[i]] > f) break; lockedN = i + 1; }
                PaintMine(lockedN);
                // Fades in over the last 1.5 s before T6. Once wall time reaches TEND, it is
                // hidden.
                float tp = Mathf.Clamp01((dt - (T6 - 1.5f)) / 1.5f);
                last1.style.opacity = wall < TEND ? tp : 0f;
                if (wall >= TEND)
                {
                    // `p` goes from 0 to 1 over 0.35 s after TEND and drives the dimming, the end
                    // label and its scale.
                    float p = Mathf.Clamp01((wall - TEND) / 0.35f);
                    // The scale rises on an ease-out cubic minus a sine dip. For example, p=0
                    // gives 0.4 and p=0.5 gives 0.4+0.7-0.2=0.9.
                    float ss = p < 1f ? 0.4f + 0.8f * (1f - (1f - p) * (1f - p) * (1f - p)) - 0.2f * Mathf.Sin(p * Mathf.PI) : 1f;
                    endDim.style.backgroundColor = new Color(0.04f, 0.024f, 0.008f, 0.55f * p);
                    endL.style.opacity = p; endL.style.scale = new StyleScale(new Scale(Vector2.one * ss));
                    float tw = wall - TEND;
                    foreach (var cf in conf)
                    {
                        // Each confetti piece sways ±8 px and falls at its own speed `Item3`.
                        // `Item4` sets its phase, its start height and its spin.
                        cf.Item1.style.display = DisplayStyle.Flex; cf.Item1.style.left = cf.Item2 + Mathf.Sin(tw * 3f + cf.Item4) * 8f;
                        cf.Item1.style.top = -10f + tw * cf.Item3 - cf.Item4 * 4f; cf.Item1.style.rotate = new StyleRotate(new Rotate(tw * 340f + cf.Item4 * 55f));
                    }
                    // The text check makes the relabel and the class change happen only once.
                    if (close.text != "닫기") { close.text = "닫기"; close.AddToClassList("confirm-ok"); }
                }
            }
        }

        /// <summary>
        /// Holds the target row and the owner, so the button callbacks can add buttons and leave
        /// the mode.
        /// </summary>
        sealed class LupinStopClosure
        {
            public UnityEngine.UIElements.VisualElement row;

            public ChatWindowUI owner;

            /// <summary>
            /// Adds a button that runs `a` when clicked to `row`. Main buttons get the extra
            /// `lp-stop-main` class.
            /// </summary>
            internal UnityEngine.UIElements.Button AddButton(string text, System.Action a, bool main)
            {
                var b = new UnityEngine.UIElements.Button(a) { text = text };
                b.AddToClassList("lp-stop-b");
                if (main) b.AddToClassList("lp-stop-main");
                row.Add(b);
                return b;
            }

            internal void ExitAndUpdate()
            {   owner.LupinToggle(false);
                owner.StartUpdateNow();
            }

            internal void ExitLupin()
            {   owner.LupinToggle(false);
            }
        }

        sealed partial class AscendFxRun
        {
            public UnityEngine.UIElements.VisualElement cam;

            public UnityEngine.UIElements.VisualElement dim;

            /// <summary>
            /// The source for `Rand01`, and through it for particle angles, speeds, lifetimes and
            /// sizes.
            /// </summary>
            public System.Random rnd;

            /// <summary>
            /// Shifts every stage of the reveal timeline by the same amount.
            /// </summary>
            public float wait;

            /// <summary>
            /// Set by `ApplyResult`. It selects the success or failure timing and the texts.
            /// </summary>
            public bool ok;

            public UnityEngine.UIElements.VisualElement[] pedEl;

            public UnityEngine.UIElements.VisualElement[] pedSh;

            public UnityEngine.UIElements.VisualElement[] pedGlow;

            /// <summary>
            /// Per-material times indexed like `peds`. They drive the gather progress and the
            /// pedestal lift.
            /// </summary>
            public float[] beats;

            public int NM;

            /// <summary>
            /// A real-time deadline set by `HitStop`.
            /// </summary>
            public float stopUntil;

            /// <summary>
            /// Each entry is a colour, an alpha, the value of `t` when the flash was added, and a
            /// duration.
            /// </summary>
            public System.Collections.Generic.List<System.ValueTuple<UnityEngine.Color, float, float, float>> flashes;

            public float t;

            /// <summary>
            /// Each entry is an amplitude, the value of `t` when the shake was added, and a
            /// duration.
            /// </summary>
            public System.Collections.Generic.List<System.ValueTuple<float, float, float>> shakes;

            public System.Collections.Generic.List<ChatWindowUI.FxQ> parts;

            public UnityEngine.UIElements.Label cap;

            public UnityEngine.UIElements.VisualElement[] matEl;

            public UnityEngine.UIElements.VisualElement[] matGlow;

            public UnityEngine.UIElements.VisualElement[] matWhite;

            public UnityEngine.UIElements.VisualElement halo;

            public UnityEngine.UIElements.VisualElement prBox;

            public UnityEngine.UIElements.VisualElement prDark;

            public UnityEngine.UIElements.VisualElement prHot;

            public UnityEngine.UIElements.VisualElement coneGlow;

            public UnityEngine.UIElements.VisualElement pillar;

            public UnityEngine.UIElements.VisualElement revGlow;

            public UnityEngine.UIElements.VisualElement revAura;

            public UnityEngine.UIElements.VisualElement oreEl;

            public UnityEngine.UIElements.VisualElement oreSh;

            public System.Collections.Generic.List<UnityEngine.Vector2[]> cracks;

            public ChatWindowUI.FxCanvas crackCv;

            /// <summary>
            /// The shard textures are destroyed in `Close`.
            /// </summary>
            public System.Collections.Generic.List<ChatWindowUI.FxShard> shards;

            public ChatWindowUI.FxCanvas coneCv;

            public ChatWindowUI.FxCanvas raysCv;

            public UnityEngine.UIElements.VisualElement flash;

            public UnityEngine.Texture2D prT;

            public System.Collections.Generic.List<ChatWindowUI.FxConf> confs;

            public ChatWindowUI.FxCanvas backCv;

            public ChatWindowUI.FxCanvas frontCv;

            public ChatWindowUI.FxCanvas confCv;

            public UnityEngine.UIElements.VisualElement shardBox;

            public UnityEngine.UIElements.Label skipTip;

            public float lastReal;

            /// <summary>
            /// Set by `ApplyResult`. Until it is set, clicks never close the effect and the item
            /// does not rise.
            /// </summary>
            public bool built;

            public UnityEngine.Vector2[] peds;

            public ChatWindowUI owner;

            public string reward;

            public UnityEngine.UIElements.VisualElement revItem;

            /// <summary>
            /// Makes `Close` run only once.
            /// </summary>
            public bool done;

            public UnityEngine.UIElements.IVisualElementScheduledItem job;

            public UnityEngine.UIElements.VisualElement over;

            /// <summary>
            /// Set by a click before the buttons appear.
            /// </summary>
            public bool skipReq;

            public UnityEngine.UIElements.VisualElement ui;

            public HashSet<string> fired;

            public bool tae;

            public bool craft;

            public bool leg;

            public bool sent;

            public Color CYANL;

            public float chance0;

            public string[] mats;

            public Action send;

            public Color matC;

            public Color PINK;

            public Color PINKL;

            public Color GOLD;

            public float rot;

            internal float Rand01()
            {
                return (float)rnd.NextDouble();
            }

            internal float RandSigned()
            {
                // Returns a value in [-0.5, 0.5).
                return Rand01() - 0.5f;
            }

            internal float RevealAt()
            {
                // Reveal timeline. With wait = 0, success gives 3.45, 3.8, 4.25, 4.7 for
                // RevealAt/BurstAt/CardAt/ButtonsAt; failure gives 3.45, 4.35, 4.9, 5.35.
                return 3.45f + wait;
            }

            internal float BurstAt()
            {
                // Failure holds 0.9 s before the burst, against 0.35 s for success.
                if (!ok) return RevealAt() + 0.9f;
                return RevealAt() + 0.35f;
            }

            internal float CardAt()
            {
                return BurstAt() + (ok ? 0.45f : 0.55f);
            }

            internal float ButtonsAt()
            {
                return CardAt() + 0.45f;
            }

            internal float GatherProgress(float tt)
            {
                float acc = 0f;
                // Adds `FK` for each material, each starting 0.25 after that material's beat with
                // a length of 0.3, then divides by NM to get the average.
                for (int m2 = 0; m2 < NM; m2++) acc += ChatWindowUI.FK(tt, beats[m2] + 0.25f, 0.3f);
                return acc / NM;
            }

            internal float ShatterAt()
            {
                return RevealAt() + 0.6f;
            }

            internal void HitStop(float s)
            {
                // Uses real time, so the deadline does not depend on the effect's own clock `t`.
                stopUntil = Time.realtimeSinceStartup + s;
            }

            internal void Flash(Color c, float a, float d)
            {
                // Stores the current `t` as the start, so the flash's age can be measured against
                // later values of `t`.
                flashes.Add((c, a, t, d));
            }

            internal void Shake(float a, float d)
            {
                shakes.Add((a, t, d));
            }

            internal void Burst(float x, float y, int n, Color c1, Color c2, float s0, float s1, float g, float life)
            {
                for (int k = 0; k < n; k++)
                {
                    // Picks a random direction in [0, 2π) and a speed in [s0, s1).
                    float a = Rand01() * 6.283f, sp = s0 + Rand01() * (s1 - s0);
                    // Part of the speed is taken off vy, which biases the particles toward smaller
                    // y. Lifetimes are 60–120% of `life`, sizes are 1.5–3.5, and even and odd
                    // particles alternate between `c1` and `c2`.
                    parts.Add(new ChatWindowUI.FxQ { x = x, y = y, vx = Mathf.Cos(a) * sp, vy = Mathf.Sin(a) * sp - sp * 0.3f, g = g, life = life * (0.6f + Rand01() * 0.6f), sz = 1.5f + Rand01() * 2f, c = k % 2 == 0 ? c1 : c2 });
                }
            }

            internal void SetCaption(string s)
            {
                // Skips the work when the text is unchanged. An empty or null caption is hidden by
                // setting its opacity to zero.
                if (cap.text == s) return;
                cap.text = s;
                cap.style.opacity = string.IsNullOrEmpty(s) ? 0f : 1f;
            }

            internal float ItemY(float tt)
            {
                // The item bobs ±4 px around 214. On success, once built, it rises up to 18 px
                // with a cubic ease between RevealAt and BurstAt.
                return 214f + Mathf.Sin(tt * 1.8f) * 4f - (ok && built ? 18f * Mathf.Pow(ChatWindowUI.FK(tt, RevealAt(), BurstAt() - RevealAt()), 3f) : 0f);
            }

            internal float PedY(int i, float tt)
            {
                // The pedestal rises 16 px, with `FOut` applied to a 0.4 s window that ends at its
                // beat. It also bobs ±3 px with a phase offset per index, so the pedestals do not
                // move in step.
                return peds[i].y - 62f - ChatWindowUI.FOut(ChatWindowUI.FK(tt, beats[i] - 0.4f, 0.4f)) * 16f + Mathf.Sin(tt * 2.4f + i * 2f) * 3f;
            }

            internal void ApplyResult()
            {
                built = true;
                AscendResult r = owner._ascRes;
                // Success needs a result that is present, not burst, and has a reward. Any other
                // case is shown as failure with no reward.
                ok = r != null && !r.burst && !string.IsNullOrEmpty(r.reward);
                reward = ok ? r.reward : null;

                if (ok)
                {var tx = ItemArt.Tex(reward);
                    // A found texture is stretched to fill the reveal element. Otherwise an
                    // `ItemArt` element of size 132 is added instead.
                    if (tx != null) { revItem.style.backgroundImage = new StyleBackground(tx); revItem.style.backgroundSize = new BackgroundSize(new Length(100f, LengthUnit.Percent), new Length(100f, LengthUnit.Percent)); }
                    else revItem.Add(new ItemArt(reward, 132));
                }
            }

            internal void Close()
            {
                if (done) return;
                // Pauses the tick, removes the overlay and clears the owner's `_gacha` reference
                // before the pending action runs.
                done = true; job?.Pause(); over.RemoveFromHierarchy(); owner._gacha = null;
                if (shards != null) foreach (var s in shards) { if (s.tex != null) UnityEngine.Object.Destroy(s.tex); }
                // The held action is taken and cleared before it is called, so it cannot run
                // twice.
                owner._ascAbort = null; Action h = owner._ascHold; owner._ascHold = null;
                // `_ascQuiet` is true only while the action runs. `finally` resets it even if the
                // action throws.
                owner._ascQuiet = true; try { if (h != null) h(); } finally { owner._ascQuiet = false; }
                owner.ReopenAfterFx();
            }

            internal void OnClick(ClickEvent e)
            {
                // Stops the click there. A click once the buttons are due closes the effect, and
                // an earlier click only asks to skip.
                e.StopPropagation();
                if (built && t >= ButtonsAt()) { Close(); return; }
                skipReq = true;
            }

            internal float TopY()
            {
                // Top of a 640 px tall area centred in the overlay. For example, a height of 900
                // gives 130.
                return over.layout.height / 2f - 320f;
            }

            internal void ShowResult()
            {
                ChatWindowUI.ResultOrigin a;
                // Every element is placed relative to `a.oy`, so the whole result block moves with
                // the overlay height.
                a.oy = TopY();
                if (ok)
                {var head = AddLabel(tae ? "태초 승급!" : craft ? "아티팩트 합성!" : leg ? "신화 승급!" : "아티팩트 승급!", "asc-banner", 96f, null, ref a); head.AddToClassList("asc-pop"); if (tae) head.AddToClassList("asc-tae"); if (leg) head.AddToClassList("asc-myth");
                    var row = new VisualElement();
                    row.AddToClassList("asc-tagrow");
                    row.pickingMode = PickingMode.Ignore;
                    row.style.top = a.oy + 384f;
                    // Stores the current `t` on each added row.
                    row.userData = t;
                    ui.Add(row);
                    // The rarity tag takes the order tae, then leg, then the artifact rarity.
                    Rarity reared = tae ? Rarity.태초 : leg ? Rarity.신화 : Rarity.아티팩트;
                    var rarityTag = new Label(Rarities.Name(reared));
                    rarityTag.AddToClassList("asc-tag");
                    owner.RarityBg(rarityTag, reared);
                    row.Add(rarityTag);
                    AddLabel(Items.NameOf(reward), "fx-rname", 410f, Color.Lerp(CYANL, Color.white, 0.55f), ref a);
                    AddLabel(tae ? "아티팩트 " + owner._s.taechoNeed + "개 + 월장석 " + owner._s.taechoOre + "개 → 태초 · 미감정" : leg ? "전설 " + owner._s.legendNeed + "개 → 신화 · 미감정" : craft ? "프리즘 원석 " + owner._s.prismNeed + "개 → 아티팩트 · 미감정" : "신화 " + owner._s.ascendNeed + "개 → 아티팩트 · 미감정", "fx-rsub", 440f, new Color(0.75f, 0.84f, 0.9f), ref a);
                    var hint = AddLabel("가방에 넣었어요 · 감정하면 옵션이 정해져요", "fx-hint", 466f, null, ref a);
                    // Centres the hint horizontally, assuming a width of 250 px.
                    hint.style.left = (over.layout.width - 250f) / 2f;
                    hint.style.right = StyleKeyword.Auto;
                }
                else
                {
                    var row = new VisualElement();
                    row.AddToClassList("asc-tagrow");
                    row.pickingMode = PickingMode.Ignore;
                    row.style.top = a.oy + 384f;
                    row.userData = t;
                    ui.Add(row);
                    var lost = new Label("실패");
                    lost.AddToClassList("asc-tag");
                    lost.style.backgroundColor = (Color)new Color32(91, 107, 127, 255);
                    row.Add(lost);
                    AddLabel("승급 실패", "fx-rname", 410f, Color.white, ref a);
                    // The prism count shown is at least 1, even when the result has none or is
                    // null.
                    AddLabel(tae ? "아티팩트 " + owner._s.taechoNeed + "개가 사라지고 월장석 " + (owner._ascRes?.refund ?? 0) + "개를 돌려받았어요" : leg ? "전설 " + owner._s.legendNeed + "개가 사라졌어요" : "신화 " + owner._s.ascendNeed + "개가 사라지고 프리즘 원석 ×" + Mathf.Max(1, owner._ascRes?.prism ?? 1), "fx-rsub", 440f, new Color(0.79f, 0.83f, 0.87f), ref a);
                    // A positive next chance from the result wins. Otherwise it is chance0 + 0.1,
                    // capped at 1. For example, 0.35 becomes 0.45.
                    float next = owner._ascRes != null && owner._ascRes.nextChance > 0f ? owner._ascRes.nextChance : Mathf.Min(1f, chance0 + 0.1f);
                    var panel = new VisualElement();
                    panel.AddToClassList("asc-pity");
                    panel.pickingMode = PickingMode.Ignore;
                    panel.style.top = a.oy + 468f;
                    panel.userData = t;
                    ui.Add(panel);
                    // The next chance is coloured through a rich-text tag, whose colour depends on
                    // tae, leg or neither.
                    var nextLabel = new Label("다음 성공률 " + ChatWindowUI.Pct(chance0) + "  →  <color=#" + (tae ? "FF8A50" : leg ? ColorUtility.ToHtmlStringRGB(CYANL) : "7FE6FA") + ">" + ChatWindowUI.Pct(next) + "</color>");
                    nextLabel.enableRichText = true;
                    nextLabel.AddToClassList("asc-pity-t");
                    if (tae) nextLabel.AddToClassList("asc-tae");
                    panel.Add(nextLabel);
                }
            }
        }
    }
}
