/*
 * Drives two canvas-and-element animations on a UI Toolkit overlay, each advanced by real time
 * rather than scaled game time. CastFx.Tick runs once per frame and follows a fixed order: it
 * advances the timeline, sends a request once, waits on owner._fuseGot, builds the reveal, honours
 * a skip, steps the simulation, and then restyles every element from the new t before asking each
 * canvas to repaint. GoldChestFxRun holds the chest run's state in public fields and moves between
 * string phases with Next(), which stamps a real-time start that Sp() measures from. Its OnDouble
 * and OnTake calls are accepted only in the "offer" phase and send a command through
 * owner._chat.GoldChest. Stop tears the run down and posts the reply stored in owner._gcTake,
 * clearing that field so the reply is posted once.
 */
using System.Collections.Generic;
using System.Linq;
using TalleNo.Core;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour    {

        private sealed partial class CastFx {

            internal void Tick(){
                // Once the overlay is no longer attached to a panel, the effect closes itself
                // instead of styling a detached tree.
                if (over.panel == null) { Close(); return; }
                float now = Time.realtimeSinceStartup;
                // The real-time delta is capped at 0.05 s, so a 0.3 s stall at speed 1 still
                // advances the timeline by only 0.05; lastReal must be refreshed every frame or
                // the next delta grows.
                float dt = Mathf.Min(0.05f, now - lastReal); lastReal = now;
                // Before stopUntil the timeline holds still, unless speed is 40 or more. For
                // example, speed 1 with dt 0.016 gives a step of 0.016.
                float step = now < stopUntil && speed < 40f ? 0f : dt * speed;
                // The sent flag makes send fire exactly once, on the first frame t reaches 0.3; a
                // null send is tolerated.
                if (!sent && t >= 0.3f) { sent = true; send?.Invoke(); }
                // While no result has arrived and the timeline is about to pass TTilt(), the advance
                // goes into wait. Past 6 timeline seconds of waiting, Close() runs and the frame
                // ends.
                if (!owner._fuseGot && t + step >= TTilt() - 0.05f) { wait += step; if (wait > 6f) { Close(); return; } }
                // This runs on every frame where the result has arrived and built is still false,
                // so the one-time build depends on built becoming true.
                if ((((owner._fuseGot) && !(built)))) { BuildReveal(); }
                // A skip is only honoured once built is set. Before TButtons() it jumps there, counts
                // every ore as landed and clears all particle lists so no stale effects remain.
                // Later, the request is simply consumed.
                if (skipReq && built) {
                    skipReq = false;
                    if (t < TButtons()) {
                        t = TButtons(); landed = N;
                        parts.Clear(); steam.Clear(); beams.Clear(); glints.Clear(); bubbles.Clear(); ripples.Clear(); flashes.Clear(); shakes.Clear();
                        // Zeroing step keeps this frame from advancing past TButtons().
                        stopUntil = 0f; step = 0f;
                    }
                }
                // tPrev is kept so Step receives the whole interval from the old t to the new t.
                float tPrev = t;
                t += step;
                // In fast-forward the interval is split into 8 slices so Step sees short steps. For
                // example, speed 40 with dt 0.05 gives a 2 s step made of 0.25 s slices.
                if (speed >= 40f) { float sub = step / 8f, r0 = tPrev; for (int s2 = 0; s2 < 8; s2++) { Step(r0, r0 + sub, sub); r0 += sub; } } else { Step(tPrev, t, step); }

                // A width of zero or less means layout has not run yet. Drawing is skipped, but
                // the simulation has already advanced this frame.
                Rect r = over.layout; float W = r.width, H = r.height;
                if (W <= 0f) return;
                // cm.x is used as the zoom and (cm.y, cm.z) as the focus point that lands at the
                // overlay centre. For example, zoom 2, focus (100, 50) and W 400 give an x
                // translate of 400/2 − 100·2 = 0.
                Vector3 cm = CamAt(t);
                float shx = 0f, shy = 0f;
                // Each shake is (amplitude, start, duration). Its offset is scaled by
                // 2·amplitude·(1 − a), so it dies out linearly, and all active shakes add up; a
                // new random sign each frame gives the jitter.
                foreach (var s in shakes) { float a = (t - s.Item2) / s.Item3; if (a >= 0f && a < 1f) { shx += RandSigned() * 2f * s.Item1 * (1f - a); shy += RandSigned() * 2f * s.Item1 * (1f - a); } }
                cam.style.translate = new StyleTranslate(new Translate(W / 2f - cm.y * cm.x + shx, H / 2f - cm.z * cm.x + shy));
                cam.style.scale = new StyleScale(new Scale(new Vector2(cm.x, cm.x)));

                // 빛
                float kc = HeatLevel(t);
                // The product of the two sines stays within −1 and 1, so blink flickers between
                // 0.7 and 1.0.
                float blink = 0.85f + 0.15f * Mathf.Sin(t * 23f) * Mathf.Sin(t * 7.3f);
                float warm = 1f - FK(t, TPourEnd(), 0.8f);
                {
                    // lightA follows the tilted opening point, centred on a 520 px square.
                    var lp = TiltPoint(OPEN, TiltAngle(t));
                    FxPlace(lightA, lp.x - 260f, lp.y - 260f, 520f, 520f);
                    lightA.style.unityBackgroundImageTintColor = new StyleColor(WithA(MeltColor(t, kc), 0.34f * kc * blink * warm));
                }
                {
                    // The mold light appears only once the reveal is built and pouring has begun,
                    // and it is scaled down again by the cooling factor.
                    float melt = (built && t >= TPour()) ? PourFill(t) : 0f; melt *= 1f - FK(t, TCool(), 0.9f);
                    FxPlace(lightB, MC.x - 200f, MC.y - 200f, 400f, 400f);
                    lightB.style.unityBackgroundImageTintColor = new StyleColor(WithA(MeltColor(t, 1f), 0.26f * melt * blink));
                }

                // 광석 — 호를 그리며 떨어진다
                for (int i = 0; i < N; i++) {
                    // Ore i starts at TDrop + i·GAP and flies for 0.42 s; p is its progress, and
                    // outside 0 to 1 the ore is hidden.
                    float s = TDrop + i * GAP; float p = (t - s) / 0.42f;
                    if (p < 0f || p >= 1f) { ores[i].style.display = DisplayStyle.None; continue; }
                    // The seed depends only on the index, so each ore draws the same random start,
                    // landing offset and spin on every frame; fresh randomness would make the ores
                    // jump.
                    var rr = new System.Random(i * 31 + 7);
                    float fromX = 30f + (float)rr.NextDouble() * 200f;
                    // The target is the opening point 16 px lower with zero tilt, spread by ±15 px
                    // of random offset.
                    var a2 = TiltPoint(OPEN + new Vector2(0, 16f), 0f);
                    float x = Mathf.Lerp(fromX, a2.x + ((float)rr.NextDouble() - 0.5f) * 30f, p);
                    // The arc lifts the ore by 60 px at its midpoint, p = 0.5.
                    float y = Mathf.Lerp(-40f, a2.y, p) - Mathf.Sin(p * Mathf.PI) * 60f;
                    ores[i].style.display = DisplayStyle.Flex;
                    FxPlace(ores[i], x - 13, y - 13, 26, 26);
                    // Over one flight the ore turns by p times 4 to 8 radians, converted to
                    // degrees for Rotate.
                    ores[i].style.rotate = new StyleRotate(new Rotate(p * (4f + (float)rr.NextDouble() * 4f) * Mathf.Rad2Deg));
                }

                // 도가니
                bool hangingS = t < TReveal();
                cru.style.display = hangingS ? DisplayStyle.Flex : DisplayStyle.None;
                if (hangingS) {
                    // The tilt angle gets wob scaled by 0.06, in radians.
                    cru.style.rotate = new StyleRotate(new Rotate(((TiltAngle(t)) + wob * 0.06f) * Mathf.Rad2Deg));
                    // Higher heat tints the crucible up to 55% of the way toward the orange
                    // colour.
                    cru.style.unityBackgroundImageTintColor = new StyleColor(Color.Lerp(Color.white, new Color(1f, 0.80f, 0.66f), kc * 0.55f));
                }
                bool pouring = t < TReveal();
                moldBox.style.display = pouring ? DisplayStyle.Flex : DisplayStyle.None;
                moldSh.style.display = moldBox.style.display;
                if (pouring) {
                    // bx is FK over the 0.35 s before TReveal() times 2.2, used in px as the range
                    // of a fresh random offset each frame.
                    float bx = FK(t, TReveal() - 0.35f, 0.35f) * 2.2f;
                    moldBox.style.translate = new StyleTranslate(new Translate(RandSigned() * bx, RandSigned() * bx));
                    float ps = MoldScale(t); moldBox.style.scale = new StyleScale(new Scale(new Vector2(ps, ps)));
                    if (built && !cavShown) { cavShown = true; }
                    // The cavity opacity reads its own current value and adds 3 per timeline
                    // second, so once built it reaches 1 in about 0.33 s. Before that it is held
                    // at 0.
                    cavEdge.style.opacity = cavDark.style.opacity = built ? Mathf.Min(1f, cavEdge.style.opacity.value + step * 3f) : 0f;

                    float melt = built ? PourFill(t) : 0f, cool = FK(t, TCool(), 0.9f);
                    // The colour that cooling blends toward is dark red-brown for a burst and grey
                    // otherwise.
                    var fcf = burst ? (Color)new Color32(29, 20, 17, 255) : (Color)new Color32(58, 63, 70, 255);
                    // The fill is full once melt reaches about 0.935, because of the 1.07 factor
                    // and the cap at 1. For example, melt 0.5 gives about 57.8 px.
                    float fh = Mathf.Min(1f, melt * 1.07f) * 108f;
                    // The fill box grows upward from y 162. Its 108 px children are offset by fh −
                    // 108, so they stay fixed against the mold while the box's top moves.
                    FxPlace(fillBox, 71, 162 - fh, 108, fh);
                    FxPlace(fillSil, 0, fh - 108, 108, 108);
                    FxPlace(fillDet, 0, fh - 108, 108, 108);
                    FxPlace(speckCv, 0, fh - 108, 108, 108);
                    var fc = MeltColor(t, 0.9f);
                    // Squaring cool makes the colour shift slowly at first: at cool 0.5 it is only
                    // 25% of the way to fcf.
                    fillSil.style.unityBackgroundImageTintColor = new StyleColor(Color.Lerp(fc, fcf, cool * cool));
                    fillDet.style.opacity = (burst ? 0.12f : 0.32f) * (1f - cool);
                    fillGlow.style.opacity = melt > 0f ? (1f - cool) * 0.9f : 0f;
                    fillGlow.style.unityBackgroundImageTintColor = new StyleColor(WithA(fc, 0.6f));
                    // It starts at TCool() + 0.36 and lasts 0.54, so it ends at TCool() + 0.9,
                    // together with cool.
                    coolArt.style.opacity = burst ? 0f : FK(t, TCool() + 0.9f * 0.4f, 0.54f);

                    // 완성 직전 안쪽에서 환하게 비침
                    float fin = FK(t, TReveal() - 0.3f, 0.3f);
                    finGlow.style.opacity = fin * 0.8f;
                    finGlow.style.unityBackgroundImageTintColor = new StyleColor(WithA(Color.Lerp(rc, Color.white, 0.5f), 0.8f));
                }

                // 배경이 어두워진다
                dim.style.opacity = t >= TReveal() ? 0.62f * FOut(FK(t, TReveal(), 0.6f)) : 0f;

                // 깨진 표면 파편 — 아래로 떨어지며 사라진다
                if (shards != null && t >= TReveal()) {
                    // Shards fade between 0.45 and 0.95 s after TReveal() and fall with 700 px/s² of
                    // gravity.
                    float cold = t - TReveal(), sk = 1f - FK(cold, 0.45f, 0.5f);
                    foreach (var sh in shards) {
                        sh.el.style.display = sk > 0 ? DisplayStyle.Flex : DisplayStyle.None;
                        sh.el.style.opacity = sk;
                        // Position is velocity times elapsed time plus 700·cold². At cold 0.5, the
                        // gravity term adds 175 px downward.
                        sh.el.style.translate = new StyleTranslate(new Translate(sh.vx * cold, sh.vy * cold + 700f * cold * cold));
                        sh.el.style.rotate = new StyleRotate(new Rotate((sh.w * cold) * Mathf.Rad2Deg));
                    }
                }

                // 보물 — 서서히 드러난다
                if (!burst && t >= TReveal()) {
                    // The reveal size runs from 108 to 144 px, driven by FBack of the card timing.
                    var rp = EmblemCenter(); float rw = FBack(FK(t, TCard(), 0.65f));
                    float sz = Mathf.Lerp(108f, 144, rw);
                    revItem.style.display = DisplayStyle.Flex;
                    FxPlace(revItem, rp.x - sz / 2, rp.y - sz / 2, sz, sz);
                    float da = FK(t, TReveal(), 0.4f) * (0.85f + 0.15f * Mathf.Sin(t * 6f));
                    FxPlace(revGlow, rp.x - 170, rp.y - 170, 340, 340);
                    revGlow.style.opacity = da;
                    revGlow.style.unityBackgroundImageTintColor = new StyleColor(WithA(Color.Lerp(rc, Color.white, 0.25f), 0.85f));
                    // The light pillar is drawn only when up is set.
                    if (up) {
                        float pa = FK(t, TCard(), 0.5f) * (0.75f + 0.25f * Mathf.Sin(t * 5f));
                        // The pillar starts 260 px above the top and is rp.y + 320 tall, so it
                        // ends 60 px below the emblem centre.
                        FxPlace(pillar, rp.x - 70, -260, 140, rp.y + 320f);
                        pillar.style.opacity = pa * 0.8f;
                        pillar.style.unityBackgroundImageTintColor = new StyleColor(WithA(Color.Lerp(rc, Color.white, 0.4f), 0.8f));
                    }
                }
                // 금이 간 도가니 잔해 — 내려앉았다가 좌우로 갈라진다
                if (burst && t >= TReveal()) {
                    float crt = t - TReveal();
                    float rise = FK(crt, 0f, 0.32f);
                    // The slag halves drop 44 px along rise² during the first 0.32 s. Over the
                    // next 0.25 s they bob up by at most 6 px on a sine.
                    float flL = MC.y + 44f * rise * rise - (crt > 0.32f ? 6f * Mathf.Sin(FK(crt, 0.32f, 0.25f) * Mathf.PI) : 0f);
                    // Each half moves up to 16 px outward and tilts by sep·0.7 degrees, mirrored
                    // between the two sides.
                    float sep = FOut(FK(crt, 0.8f, 0.5f)) * 16f;
                    slagL.style.display = slagR.style.display = DisplayStyle.Flex;
                    // Each half is a 54 px box over a 108 px image. The right image is offset by
                    // −54, so its right half falls inside the box.
                    FxPlace(slagL, MC.x - 54 - sep, flL - 54, 54, 108); FxPlace(slagLi, 0, 0, 108, 108);
                    FxPlace(slagR, MC.x + sep, flL - 54, 54, 108); FxPlace(slagRi, -54, 0, 108, 108);
                    slagL.style.rotate = new StyleRotate(new Rotate(-sep * 0.7f));
                    slagR.style.rotate = new StyleRotate(new Rotate(sep * 0.7f));
                    slagLi.style.unityBackgroundImageTintColor = slagRi.style.unityBackgroundImageTintColor = (Color)new Color32(36, 22, 18, 255);
                }

                // 화면 번쩍임
                float fa = 0f; var fcl = Color.white;
                // The strongest active flash wins, along with its colour. It ramps up over the
                // first 0.12 of its life, then down.
                foreach (var f in flashes) { float a = (t - f.Item3) / f.Item4; if (a < 0f || a > 1f) continue; float v = f.Item2 * (a < 0.12f ? a / 0.12f : 1f - (a - 0.12f) / 0.88f); if (v > fa) { fa = v; fcl = f.Item1; } }
                flash.style.backgroundColor = fcl; flash.style.opacity = fa;

                // 캡션
                string tx = t < TDrop ? "" : t < TDropEnd ? TalleNo.Core.Items.NameOf(oreId) + " 넣는 중 · " + Mathf.RoundToInt(oreTotal * (float)landed / N).ToString("N0") + " / " + oreTotal.ToString("N0") : t < TPour() ? ((!(owner._fuseGot)) && wait > 0.3f ? "녹이는 중… 거의 다 됐어요" : "녹이는 중…") : t < TPourEnd() ? (Shifted(t) ? "…빛깔이 바뀐다!" : Cracked(t) ? "어… 쇳물이 식어 간다…" : "붓는 중…") : t < TOpen() ? (burst ? "굳는다… 뭔가 이상하다" : "식히는 중…") : t < TReveal() ? "…" : "";
                SetCaption(tx);
                // The 240 px caption is centred horizontally and sits 64 px above the bottom.
                cap.style.top = H - 64; cap.style.left = (W - 240) / 2f; cap.style.right = StyleKeyword.Auto;

                // The fired set makes ShowResult() and ShowButtons() run only once each.
                if (t >= TStamp() && !fired.Contains("card")) { fired.Add("card"); ShowResult(); }
                if (t >= TButtons() && !fired.Contains("btn")) { fired.Add("btn"); ShowButtons(); }
                // 도장·로트·버튼이 차례로 나타난다
                foreach (var ue in ui.Children()) {
                    // A stamp keeps its start time as a float in userData. While n is below 0.7,
                    // its scale shrinks from 2.4 to 0.95 and its opacity reaches 1. Above 0.7 it
                    // settles to scale 1.
                    if (ue.ClassListContains("fx-stamp") && ue.userData is float tr) { float n = FK(t, tr + 0.15f, 0.4f); ue.style.opacity = Mathf.Clamp01(n / 0.7f); float s = n < 0.7f ? Mathf.Lerp(2.4f, 0.95f, n / 0.7f) : Mathf.Lerp(0.95f, 1f, (n - 0.7f) / 0.3f); ue.style.scale = new StyleScale(new Scale(new Vector2(s, s))); }
                    if (ue.ClassListContains("fx-batch")) {
                        // 로트 1개씩 차례로 펼쳐진다
                        var items = ue.Query<VisualElement>(null, "fx-mi").ToList();
                        foreach (var mi in items) {
                            // userData must be a boxed int, or the unboxing cast throws. Items
                            // start 0.04 s apart, so item 5 begins at TStamp() + 0.35.
                            int k0 = (int)mi.userData; float nn = FK(t, TStamp() + 0.15f + k0 * 0.04f, 0.28f);
                            mi.style.opacity = Mathf.Clamp01(nn / 0.6f);
                            mi.style.scale = new StyleScale(new Scale(Vector2.one * (nn < 0.6f ? Mathf.Lerp(0.3f, 1.15f, nn / 0.6f) : Mathf.Lerp(1.15f, 1f, (nn - 0.6f) / 0.4f))));
                        }
                    }
                    // Button rows keep their start time in userData and slide up 10 px as they
                    // fade in.
                    if (ue.ClassListContains("ap-btns") && ue.userData is float bt2) { float nb = FK(t, bt2, 0.26f); ue.style.opacity = nb; ue.style.translate = new StyleTranslate(new Translate(0f, 10f * (1f - nb))); }
                }
                // The skip hint hides at TButtons(), after which a skip does nothing.
                skipTip.style.opacity = t >= TButtons() ? 0f : 1f;
                // Every canvas is marked for repaint each frame, so its drawing callback runs
                // again with the current state.
                hangCv.MarkDirtyRepaint(); cruCv.MarkDirtyRepaint(); moldCv.MarkDirtyRepaint(); speckCv.MarkDirtyRepaint(); streamCv.MarkDirtyRepaint(); raysCv.MarkDirtyRepaint(); sparkCv.MarkDirtyRepaint(); confCv.MarkDirtyRepaint();
            }
        }

        private sealed partial class GoldChestFxRun {
            /// <summary>
            /// Mutable run state, shared through public fields; phase holds values such as "offer",
            /// "flip", "take" and "shake".
            /// </summary>
            public long shown;
            public System.Collections.Generic.List<int> seq;
            public ChatWindowUI owner;
            public bool hasFrames;
            public int curFrame;
            public UnityEngine.UIElements.Label[] cells;
            public string phase;
            public float phaseT0;
            /// <summary>
            /// Tuple layout as filled by Burst: x, y, vx, vy, radius and spin phase. DrawCoins
            /// reads the position, radius and spin.
            /// </summary>
            public System.Collections.Generic.List<System.ValueTuple<float,float,float,float,float,float>> coins;
            public float cx;
            public long amount;
            public UnityEngine.UIElements.Label amt;
            public int target;
            public VisualElement chest;
            public float[] muls;
            public int lit;
            public bool flipWin;
            public bool done;
            public VisualElement row;
            public UnityEngine.UIElements.IVisualElementScheduledItem job;
            public bool sent;
            public UnityEngine.UIElements.VisualElement btns;
            /// <summary>
            /// ShowOffer and OnDouble both compare doubles against doubleMax to cap how many
            /// doubles are allowed.
            /// </summary>
            public int doubles;
            public int doubleMax;
            public UnityEngine.UIElements.VisualElement over;
            public Button bDouble;
            public Texture2D[] frames;
            public System.Random rnd;
            public float cy;
            public UnityEngine.Color gold;
            public UnityEngine.Color gold2;
            public System.Action send;
            public FxCanvas cv;
            public Label cap;
            public Label cap2;
            public float now;
            public float t0;
            public float W;
            public float H;

            /// <summary>
            /// Frame skips the call when no frames exist or the frame has not changed, so the
            /// background is not reassigned every tick. The index is clamped to 0..5, so f = 9
            /// shows frames[5].
            /// </summary>
            internal void Frame(int f){
                if (!(hasFrames)) return;
                if (f == curFrame) return;
                curFrame = f;
                chest.style.backgroundImage = new StyleBackground(frames[Mathf.Clamp(f, 0, 5)]);
            }
            /// <summary>
            /// Phase time is real time, so Sp() ignores the animation speed.
            /// </summary>
            internal void Next(string p){ phase = p; phaseT0 = UnityEngine.Time.realtimeSinceStartup; }
            /// <summary>
            /// Sp returns the seconds since the last Next call.
            /// </summary>
            internal float Sp(){ return UnityEngine.Time.realtimeSinceStartup - phaseT0; }
            /// <summary>
            /// Burst only appends coins. Each starts near (cx, cy − 20) with ±15 px of x jitter, a
            /// horizontal speed within ±spread/2, an upward speed of 260 to 480 and a radius of 4
            /// to 7.
            /// </summary>
            internal void Burst(int n, float spread){
                for (int i = 0; i < n; i++) {
                    // 금화(x, y, vx, vy, 반지름, 회전 위상)
                    coins.Add(new System.ValueTuple<float, float, float, float, float, float>(cx + ((float)rnd.NextDouble() - 0.5f) * 30f, cy - 20f, ((float)rnd.NextDouble() - 0.5f) * spread, -260f - (float)rnd.NextDouble() * 220f, 4f + (float)rnd.NextDouble() * 3f, (float)rnd.NextDouble() * 6f));
                }
            }
            internal void DrawCoins(UnityEngine.UIElements.Painter2D p, float w, float h){
                // 상자 뒤의 은은한 후광(흔드는 중엔 없다)
                if (phase != "shake") {
                    // Four circles with radii 72, 54, 36 and 18 are each drawn at 8% alpha. Where
                    // all four overlap in the middle, the coverage reaches about 1 − 0.92⁴ ≈ 0.28.
                    for (int g = 4; g >= 1; g--) { var gc = gold; gc.a = 0.08f; p.fillColor = gc; p.BeginPath(); p.Arc(new Vector2(cx, cy - 10f), 18f * g, new UnityEngine.UIElements.Angle(0f), new UnityEngine.UIElements.Angle(360f), UnityEngine.UIElements.ArcDirection.Clockwise); p.Fill(UnityEngine.UIElements.FillRule.NonZero); }
                }
                // 금화 — 도는 타원으로 그린다
                foreach (var c in coins) {
                    // Width is |cos(spin)| times the radius, with a floor of 15%, so a coin seen
                    // edge-on stays visible. The sign of the cosine picks the face colour.
                    float rx = UnityEngine.Mathf.Cos(c.Item6); float w2 = Mathf.Max(0.15f, Mathf.Abs(rx)) * c.Item5;
                    p.fillColor = rx > 0 ? gold : gold2;
                    p.BeginPath();
                    // Thirteen points are drawn, and the last one repeats the first, to close a
                    // 12-sided ellipse.
                    for (int i = 0; i <= 12; i++) { float a = i * Mathf.PI * 2f / 12f; var v = new UnityEngine.Vector2(c.Item1 + Mathf.Cos(a) * w2, c.Item2 + Mathf.Sin(a) * c.Item5); if (i == 0) p.MoveTo(v); else p.LineTo(v); }
                    p.ClosePath(); p.Fill(UnityEngine.UIElements.FillRule.NonZero);
                }
                // 동전 던지기 — 돌면서 솟았다 떨어진다
                if (phase == "flip") {
                    // The throw lasts 1.4 s of real time and peaks 40 px above cy at k = 0.5.
                    // Because k is clamped, after 1.4 s the coin rests at cy + 110.
                    float k = Mathf.Clamp01(Sp() / 1.4f);
                    float fy = cy + 110f - Mathf.Sin(k * Mathf.PI) * 150f;
                    // The coin spins at 26 rad/s with a 26 px radius, and its width never drops
                    // below 8%.
                    float rx = Mathf.Cos(Sp() * 26f); float w2 = Mathf.Max(0.08f, Mathf.Abs(rx)) * 26f;
                    p.fillColor = rx > 0 ? gold : new Color(0.69f, 0.54f, 0.13f);
                    p.BeginPath();
                    for (int i = 0; i <= 16; i++) { float a = i * Mathf.PI * 2f / 16f; var v = new UnityEngine.Vector2(cx + Mathf.Cos(a) * w2, fy + Mathf.Sin(a) * 26f); if (i == 0) p.MoveTo(v); else p.LineTo(v); }
                    p.ClosePath(); p.Fill(UnityEngine.UIElements.FillRule.NonZero);
                }
            }
            internal void Stop(){
                // The done flag makes Stop idempotent, so the summary cannot be posted twice.
                if (done) return;
                done = true;
                job?.Pause();
                over.RemoveFromHierarchy();
                owner._gacha = null;
                var resp = owner._gcTake;
                owner._gcTake = null;
                // A system line and a toast are posted only when a reply was stored. Taking it out
                // of owner._gcTake first means it is used once.
                if (resp != null) {
                    owner.Sys("골드 상자 — " + (resp.minutes > 0 ? "" : "") + "기본 " + AmtStr(resp.@base) + " × " + resp.mul.ToString("0.#") + (resp.doubles > 0 ? " · 더블 " + resp.doubles + "번" : "") + " = +" + AmtStr(resp.amount) + " 골드");
                    // 배율이 높을수록 큰 소식
                    owner.Toast("+" + AmtStr(resp.amount) + " 골드", "골드 상자 ×" + resp.mul.ToString("0.#") + (resp.doubles > 0 ? " · 더블 " + resp.doubles : ""), true, gold, "chest_gold", resp.mul >= 50f ? 3 : resp.mul >= 10f ? 2 : resp.mul >= 3f ? 1 : 0, null, 0, false);
                }
            }
            internal void ShowOffer(){
                Next("offer");
                btns.style.display = DisplayStyle.Flex;
                // Once doubles reaches doubleMax, the double button is hidden, and its label
                // changes after the first double.
                bDouble.style.display = doubles < doubleMax ? DisplayStyle.Flex : DisplayStyle.None;
                bDouble.text = doubles == 0 ? "더블!  (50:50 · 지면 절반)" : "한 번 더 더블!";
            }
            internal void OnDouble(){
                // Switching to "flip" right away means a second click fails the phase check, so
                // only one "double" request is sent.
                if (phase != "offer" || doubles >= doubleMax) return;
                btns.style.display = DisplayStyle.None;
                // owner._gcDouble is cleared before the "double" command is sent.
                owner._gcDouble = null;
                Next("flip");
                cap.text = "앞면이면 2배…";
                cap.style.color = Color.white;
                cap2.text = "";
                owner._chat.GoldChest("double");
            }
            internal void OnTake(){
                // The phase guard together with the switch to "take" stops a repeated take from
                // sending the command again.
                if (phase != "offer") return;
                btns.style.display = DisplayStyle.None;
                Next("take");
                cap.text = "받았습니다";
                cap.style.color = Color.white;
                cap2.text = "";
                owner._chat.GoldChest("take");
            }
        }

    }
}
