/*
 * Holds the state and drawing logic for the forge hammer animation shown inside ChatWindowUI. A
 * clock `t` and the hit times feed a chain of timing helpers (HitTimes, RevealAt, TextAt, DoneAt).
 * Pose helpers and the Draw* Painter2D callbacks read that clock to place the hammer, ingot,
 * materials, sparks and rays. Flash, Shake, Sparks and Debris only queue entries stamped with the
 * current `t`. BuildReveal must run before the crack, rays and click-to-close paths act, because
 * they check `built`. Close tears the overlay down once, frees owned textures and hands control
 * back to the owner.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Items = TalleNo.Core.Items;
using Rarity = TalleNo.Core.Rarity;
using Rarities = TalleNo.Core.Rarities;

namespace TalleNo.App {

public partial class ChatWindowUI : MonoBehaviour {
    sealed partial class ForgeHammerFx {
        /// <summary>
        /// Sole random source behind Rand and RandCentered, so all spark and debris jitter comes
        /// from this one generator.
        /// </summary>
        public System.Random rnd;
        /// <summary>
        /// Times on the `t` clock for the first two hits; the third lands at h2b plus wait, as
        /// HitTimes assembles it.
        /// </summary>
        public float h0;
        public float h1;
        public float h2b;
        /// <summary>
        /// Extra hold before the third hit; HammerAngle subtracts it from that wind-up's start so
        /// the hammer waits at the top instead of swinging slower.
        /// </summary>
        public float wait;
        /// <summary>
        /// Set by BuildReveal from the owner's burst flag; it lengthens the reveal delay, shrinks
        /// the ingot away and suppresses the rays.
        /// </summary>
        public bool burst;
        public float t;
        /// <summary>
        /// Deadline in real seconds (realtimeSinceStartup), not on the `t` clock, so it can be
        /// compared with wall time while `t` is held.
        /// </summary>
        public float stopUntil;
        /// <summary>
        /// Each entry is (colour, alpha, start t, duration).
        /// </summary>
        public List<(Color, float, float, float)> flashes;
        /// <summary>
        /// Each entry is (amplitude, start t, duration).
        /// </summary>
        public List<(float, float, float)> shakes;
        public List<FxQ> parts;
        public Label cap;
        /// <summary>
        /// B0 starts the material flights and the ingot's growth; TM ends the growth window used by
        /// IngotScale and DrawBack.
        /// </summary>
        public float TM;
        public float B0;
        public bool down;
        /// <summary>
        /// Wind-up duration for each of the three swings, indexed like HitTimes.
        /// </summary>
        public float[] ups;
        /// <summary>
        /// GAP staggers each material's flight start by index; FLY is the length of one flight.
        /// </summary>
        public float GAP;
        public float FLY;
        public Vector2[] from;
        public int N;
        public float IY;
        /// <summary>
        /// Set only by BuildReveal; DrawCrack, DrawRays and OnClick's close path do nothing until
        /// it is true.
        /// </summary>
        public bool built;
        public ChatWindowUI owner;
        public bool up;
        public Color rc;
        public Texture2D itemT;
        public VisualElement revItem;
        public VisualElement revWhite;
        public VisualElement ingRar;
        /// <summary>
        /// Guards Close so a second call returns at once.
        /// </summary>
        public bool done;
        public IVisualElementScheduledItem job;
        public VisualElement over;
        public List<FxShard> shards;
        /// <summary>
        /// Textures that Close destroys.
        /// </summary>
        public List<Texture2D> made;
        public bool skipReq;
        public VisualElement ui;
        public bool recomb;
        /// <summary>
        /// Y of the anvil face where the hit rings and the burst crack are drawn.
        /// </summary>
        public float FACE;
        /// <summary>
        /// Each puff packs x, y, start time (z) and grey level (w).
        /// </summary>
        public List<Vector4> puffs;
        public List<FxConf> confs;
        public Texture2D lumpT;
        public VisualElement shardBox;
        public float lastReal;
        public bool sent;
        public Action send;
        public HashSet<string> fired;
        public VisualElement cam;
        public VisualElement dim;
        public VisualElement fireA;
        public VisualElement fireB;
        public VisualElement anvil;
        public VisualElement anvSh;
        public VisualElement faceGlow;
        public VisualElement[] matEl;
        public VisualElement[] matHot;
        public VisualElement[] matGlow;
        public string[] mats;
        public VisualElement ingot;
        public VisualElement ingGlow;
        public VisualElement ingHot;
        public VisualElement hammer;
        public VisualElement[] ghost;
        public VisualElement revGlow;
        public VisualElement revAura;
        public VisualElement flash;
        public string title;
        public Label skipTip;
        public FxCanvas backCv;
        public FxCanvas crackCv;
        public FxCanvas sparkCv;
        public FxCanvas raysCv;
        public FxCanvas confCv;

        /// <summary>
        /// Uniform value in [0, 1).
        /// </summary>
        internal float Rand() {
            return (float)rnd.NextDouble();
        }

        /// <summary>
        /// Uniform value in [-0.5, 0.5), used to spread angles symmetrically.
        /// </summary>
        internal float RandCentered() {
            return Rand() - 0.5f;
        }

        /// <summary>
        /// Builds a new array on each call; index 2 already includes wait.
        /// </summary>
        internal float[] HitTimes() {
            return new float[] { h0, h1, h2b + wait };
        }

        /// <summary>
        /// Example: h2b = 3 and wait = 0.5 put the third hit at 3.5, so the reveal comes at 4.3, or
        /// 4.65 on a burst.
        /// </summary>
        internal float RevealAt() {
            return HitTimes()[2] + (burst ? 1.15f : 0.8f);
        }

        /// <summary>
        /// Continuing the example, the text appears at 4.75.
        /// </summary>
        internal float TextAt() {
            return RevealAt() + 0.45f;
        }

        /// <summary>
        /// Continuing the example, at 5.15 a click closes instead of requesting a skip.
        /// </summary>
        internal float DoneAt() {
            return TextAt() + 0.4f;
        }

        /// <summary>
        /// Fraction of span d elapsed since a, clamped to [0, 1]; for example a = 2, d = 0.5, t =
        /// 2.25 gives 0.5.
        /// </summary>
        internal float Prog(float a, float d) {
            return Mathf.Clamp01((t - a) / d);
        }

        /// <summary>
        /// Measured in real time so the pause can be timed even while `t` is frozen.
        /// </summary>
        internal void HitStop(float s) {
            stopUntil = Time.realtimeSinceStartup + s;
        }

        internal void Flash(Color c, float a, float d) {
            flashes.Add((c, a, t, d));
        }

        internal void Shake(float a, float d) {
            shakes.Add((a, t, d));
        }

        /// <summary>
        /// Angles spread ±spread/2 around dir, speed is uniform in [s0, s1) and life is scaled by
        /// 0.6–1.2. Colours cycle by index, so cols needs at least one entry or the integer modulo
        /// throws.
        /// </summary>
        internal void Sparks(float x, float y, int n, Color[] cols, float s0, float s1, float g, float life, float dir, float spread) {
            for (int i = 0; i < n; i++) {
                float ang = dir + RandCentered() * spread;
                float sp = s0 + Rand() * (s1 - s0);
                parts.Add(new FxQ {
                    x = x, y = y,
                    vx = Mathf.Cos(ang) * sp, vy = Mathf.Sin(ang) * sp,
                    g = g,
                    life = life * (0.6f + Rand() * 0.6f),
                    sz = 1.2f + Rand() * 1.8f,
                    c = cols[i % cols.Length]
                });
            }
        }

        internal void Debris(float x, float y, int n, Color[] cols, float s0, float s1) {
            for (int i = 0; i < n; i++) {
                // -π/2 points straight up, since y grows downward in Painter2D, with ±1.3 rad
                // spread; fixed gravity 1100 and life 0.9, and `dull` makes DrawSparks draw these
                // as rectangles.
                float ang = -1.5707964f + RandCentered() * 2.6f;
                float sp = s0 + Rand() * (s1 - s0);
                parts.Add(new FxQ {
                    x = x, y = y,
                    vx = Mathf.Cos(ang) * sp, vy = Mathf.Sin(ang) * sp,
                    g = 1100f,
                    life = 0.9f,
                    sz = 2f + Rand() * 3f,
                    c = cols[i % cols.Length],
                    dull = true
                });
            }
        }

        /// <summary>
        /// Skips identical text; null or empty text hides the label through opacity instead of
        /// removing it.
        /// </summary>
        internal void SetCaption(string s) {
            if (cap.text == s) return;
            cap.text = s;
            cap.style.opacity = string.IsNullOrEmpty(s) ? 0f : 1f;
        }

        /// <summary>
        /// Counts hits already landed, giving 0, 1/3, 2/3 or 1.
        /// </summary>
        internal float HitFraction() {
            int hits = 0;
            foreach (float d in HitTimes())
                if (t >= d) hits++;
            return hits / 3f;
        }

        /// <summary>
        /// Before TM the ingot grows from 0.6 to 1. Each landed hit then overrides with a base of
        /// 0.86, 0.72 or 0.58 plus a 0.25 bounce that decays with e^(-5s). Right at the first hit
        /// that is 1.11; the 0.55 floor does not bind for these three.
        /// </summary>
        internal float IngotScale() {
            float[] hitAt = HitTimes();
            float s = t < TM ? 0.6f + 0.4f * Prog(B0, TM - B0) : 1f;
            for (int i = 0; i < 3; i++) {
                if (t >= hitAt[i])
                    s = Mathf.Max(0.55f, 1f - 0.14f * (i + 1)) + 0.25f * Mathf.Exp(-(t - hitAt[i]) * 5f);
            }
            // A burst shrinks the ingot from 0.35 to 0 over 0.6 s after the third hit; a tier drop
            // instead holds it at 0.45.
            if (burst && t >= hitAt[2]) s = 0.35f * (1f - Prog(hitAt[2], 0.6f));
            if (down && t >= hitAt[2]) s = 0.45f;
            return s;
        }

        /// <summary>
        /// Returns null outside every swing window. Inside a window the wind-up lerps -50° to the
        /// top (18°, or 34° on the final swing), eased and reaching the top at about 77% of ups.
        /// The strike drops from the top to -59° in 0.08 s, then the hammer recoils to -40° over
        /// 0.25 s. The first matching window wins.
        /// </summary>
        internal float? HammerAngle() {
            float[] hitAt = HitTimes();
            for (int i = 0; i < 3; i++) {
                float hit = hitAt[i];
                // For the third swing wait cancels out, so the wind-up starts at h2b - ups[2] -
                // 0.08 and k stays clamped at 1 for the whole wait.
                float start = hit - ups[i] - 0.08f - (i == 2 ? wait : 0f);
                if (t < start || t >= hit + 0.25f) continue;
                float top = i == 2 ? 34f : 18f;
                if (t < hit - 0.08f) {
                    float k = Mathf.Clamp01((t - start) / ups[i]);
                    return Mathf.Lerp(-50f, top, FOut(Mathf.Min(1f, k * 1.3f)))
                        + (i == 2 && k > 0.7f ? Mathf.Sin(t * 70f) * 2f : 0f);
                }
                if (t < hit)
                    return Mathf.Lerp(top, -59f, (t - (hit - 0.08f)) / 0.08f);
                return Mathf.Lerp(-59f, -40f, FOut((t - hit) / 0.25f));
            }
            return null;
        }

        /// <summary>
        /// Moves material i along a quadratic Bézier from from[i] to the ingot at (178, IY), eased
        /// by k³ so it starts slow.
        /// </summary>
        internal Vector3 MatPos(int i, float tt) {
            float start = B0 + i * GAP;
            float k = Mathf.Clamp01((tt - start) / FLY);
            float e = k * k * k;
            Vector2 p0 = from[i];
            // Control point sits midway in x, fanned 30 px per index around the centre (with N = 3
            // the offsets are -30, 0, 30), and 70 px above the higher of start and ingot.
            Vector2 p1 = new Vector2((p0.x + 178f) / 2f + (i - (N - 1) / 2f) * 30f, Mathf.Min(p0.y, IY) - 70f);
            Vector2 p = (1f - e) * (1f - e) * p0 + 2f * (1f - e) * e * p1 + e * e * new Vector2(178f, IY);
            // z carries flight progress k; a material that has not started bobs ±3 px.
            return new Vector3(p.x, p.y + (k == 0f ? Mathf.Sin(tt * 3f + i * 2f) * 3f : 0f), k);
        }

        /// <summary>
        /// Reads the owner's result fields once. Burst forces red and shows no item art. Otherwise
        /// the reward texture fills revItem, with FxWhite's texture on revWhite when available, and
        /// an ItemArt element at size 130 is the fallback. Tier above 0 sets up and below 0 sets
        /// down; tier 0 or a burst leaves both false.
        /// </summary>
        internal void BuildReveal() {
            built = true;
            burst = owner._forgeBurst;
            up = !burst && owner._forgeTier > 0;
            down = !burst && owner._forgeTier < 0;
            rc = burst ? (Color)new Color32(224, 57, 57, 255) : Rarities.Color(Items.RarityOf(owner._forgeReward));
            if (!burst) {
                itemT = ItemArt.Tex(owner._forgeReward);
                if (itemT != null) {
                    revItem.style.backgroundImage = new StyleBackground(itemT);
                    revItem.style.backgroundSize = new BackgroundSize(Length.Percent(100f), Length.Percent(100f));
                    Texture2D white = FxWhite(itemT);
                    if (white != null) {
                        revWhite.style.backgroundImage = new StyleBackground(white);
                        revWhite.style.backgroundSize = new BackgroundSize(Length.Percent(100f), Length.Percent(100f));
                    }
                } else {
                    revItem.Add(new ItemArt(owner._forgeReward, 130f));
                }
            }
            // Tint goes to fully transparent.
            ingRar.style.unityBackgroundImageTintColor = new Color(0f, 0f, 0f, 0f);
        }

        /// <summary>
        /// The `done` guard makes this run once, whether reached from a click or the OK button.
        /// </summary>
        internal void Close() {
            if (done) return;
            done = true;
            job?.Pause();
            over.RemoveFromHierarchy();
            owner._gacha = null;
            if (shards != null) {
                foreach (FxShard s in shards)
                    if (s.tex != null) UnityEngine.Object.Destroy(s.tex);
            }
            foreach (Texture2D tex in made)
                if (tex != null) UnityEngine.Object.Destroy(tex);
            // The hold action is detached before invoking it so it cannot run twice. _fuseQuiet is
            // true during it and reset in finally even if it throws.
            Action hold = owner._forgeHold;
            owner._forgeHold = null;
            owner._fuseQuiet = true;
            try {
                hold?.Invoke();
            } finally {
                owner._fuseQuiet = false;
            }
            owner.ReopenAfterFx();
        }

        /// <summary>
        /// Stops the click from reaching elements underneath; before DoneAt, or before BuildReveal,
        /// a click only requests a skip.
        /// </summary>
        internal void OnClick(ClickEvent e) {
            e.StopPropagation();
            if (built && t >= DoneAt()) {
                Close();
                return;
            }
            skipReq = true;
        }

        /// <summary>
        /// Centres a 640-unit-tall layout vertically; an overlay 800 high gives 80.
        /// </summary>
        internal float TopOffset() {
            return over.layout.height / 2f - 320f;
        }

        internal void AddResultText() {
            float oy = TopOffset();

            // Each result element stores its creation time `t` in userData.
            Label Text(string txt, string cls, float y, Color? col = null) {
                var l = new Label(txt);
                l.AddToClassList(cls);
                l.pickingMode = PickingMode.Ignore;
                l.style.top = oy + y;
                if (col.HasValue) l.style.color = col.Value;
                ui.Add(l);
                l.userData = t;
                return l;
            }

            // Burst branch: the tag text depends on whether a burst caption is set, owner strings
            // fall back to defaults, and the method returns before any rarity UI.
            if (burst) {
                var row = new VisualElement();
                row.AddToClassList("asc-tagrow");
                row.pickingMode = PickingMode.Ignore;
                row.style.top = oy + 226f;
                row.userData = t;
                ui.Add(row);
                var tag = new Label(owner._forgeBurstCap != null ? "실패" : "터짐");
                tag.AddToClassList("asc-tag");
                tag.style.backgroundColor = (Color)new Color32(138, 43, 43, 255);
                row.Add(tag);
                Text(owner._forgeBurstCap ?? "…터졌습니다", "fx-rname", 252f, (Color)new Color32(255, 138, 122, 255));
                Text(owner._forgeSub ?? "재료가 사라졌습니다", "fx-rsub", 282f);
                return;
            }

            Rarity rar = Items.RarityOf(owner._forgeReward);
            if (up) {
                var stamp = new VisualElement();
                stamp.AddToClassList("fx-stamp");
                stamp.pickingMode = PickingMode.Ignore;
                stamp.style.top = oy + 104f;
                var st = new Label("등급 상승!");
                st.AddToClassList("fx-stamp-t");
                stamp.Add(st);
                // Previous rarity is the current one minus the tier gained, floored at 0.
                var ss = new Label(Rarities.Name((Rarity)Mathf.Max(0, (int)rar - owner._forgeTier)) + " → " + Rarities.Name(rar));
                ss.AddToClassList("fx-stamp-s");
                stamp.Add(ss);
                ui.Add(stamp);
                stamp.userData = t;
                stamp.AddToClassList("forge-stamp");
            }

            var tagRow = new VisualElement();
            tagRow.AddToClassList("asc-tagrow");
            tagRow.pickingMode = PickingMode.Ignore;
            tagRow.style.top = oy + 384f;
            tagRow.userData = t;
            ui.Add(tagRow);
            var rarTag = new Label(Rarities.Name(rar));
            rarTag.AddToClassList("asc-tag");
            owner.RarityBg(rarTag, rar);
            rarTag.style.color = Color.white;
            tagRow.Add(rarTag);

            // Name colour is the rarity colour blended 35% toward white; the special rarity is
            // handed to NameColor.
            Label name = Text(Items.NameOf(owner._forgeReward), "fx-rname", 410f, Color.Lerp(rc, Color.white, 0.35f));
            if (rar == Rarity.스페셜) owner.NameColor(name, rar);
            // Subtitle priority: explicit _forgeSub, then recombine, up, down, then the
            // appraisable marker, else empty.
            Text(owner._forgeSub ?? (recomb ? "재조합 · 미감정"
                    : up ? "한 등급 위! · 미감정"
                    : down ? "한 등급 아래… · 미감정"
                    : Items.CanAppraise(owner._forgeReward) ? "미감정" : ""),
                "fx-rsub", 440f);
        }

        /// <summary>
        /// The button calls Close, so it shares the `done` guard with OnClick.
        /// </summary>
        internal void AddOkButton() {
            var btns = new VisualElement();
            btns.AddToClassList("ap-btns");
            btns.style.position = Position.Absolute;
            ui.Add(btns);
            var ok = new Button(Close) { text = "확인" };
            ok.AddToClassList("ap-btn");
            ok.AddToClassList("ap-ok");
            btns.Add(ok);
            btns.userData = t;
        }

        /// <summary>
        /// Four same-alpha discs around the ingot stack so the centre builds up brightness; at k =
        /// 1 the radii are 60, 45, 30 and 15.
        /// </summary>
        internal void DrawBack(Painter2D p, float w, float h) {
            if (t >= B0 + 0.3f && t < TM) {
                float k = Prog(B0, TM - B0);
                for (int i = 4; i >= 1; i--) {
                    p.fillColor = new Color(1f, 0.78f, 0.47f, 0.12f);
                    p.BeginPath();
                    p.Arc(new Vector2(178f, IY), (14f + 16f * k) * i / 2f, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                    p.Fill(FillRule.NonZero);
                }
            }
        }

        /// <summary>
        /// Each hit draws, for 0.35 s, an expanding ellipse ring (20→130 by 6→32) plus fading flare
        /// discs. The third ring turns gold on a tier rise and is skipped on a burst once shards
        /// exist.
        /// </summary>
        internal void DrawCrack(Painter2D p, float w, float h) {
            if (!built) return;
            float[] hitAt = HitTimes();
            for (int i = 0; i < 3; i++) {
                float k = Prog(hitAt[i], 0.35f);
                if (k <= 0f || k >= 1f) continue;
                if (burst && i == 2 && shards != null) continue;
                p.strokeColor = WithA(i == 2 && up ? new Color(1f, 0.86f, 0.47f) : new Color(1f, 0.78f, 0.55f), 1f - k);
                p.lineWidth = 3f * (1f - k) + 0.5f;
                List<Vector2> pts = CastFx.EllipsePts(new Vector2(178f, FACE), 20f + 110f * FOut(k), 6f + 26f * FOut(k), 0f, 36);
                p.BeginPath();
                p.MoveTo(pts[0]);
                for (int j = 1; j < pts.Count; j++) p.LineTo(pts[j]);
                p.ClosePath();
                p.Stroke();
                for (int j = 4; j >= 1; j--) {
                    p.fillColor = new Color(1f, 1f, 0.94f, 0.18f * (1f - k));
                    p.BeginPath();
                    p.Arc(new Vector2(178f, FACE - 6f), 15f * j * (1f - k * 0.5f), Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                    p.Fill(FillRule.NonZero);
                }
            }
            // Burst crack before shards exist: its length is 50 - 16 × HitFraction, which is 34
            // after all hits, and the last segment grows in with g.
            if (burst && t >= hitAt[2] && shards == null) {
                float g = Prog(hitAt[2] + 0.05f, 0.4f);
                float hits = HitFraction();
                float len = 50f - 16f * hits;
                float cy = FACE - len / 2f + 2f;
                p.strokeColor = new Color(1f, 0.35f, 0.24f, 0.9f * Prog(hitAt[2] + 0.05f, 0.2f));
                p.lineWidth = 1.6f;
                p.lineJoin = LineJoin.Round;
                p.BeginPath();
                p.MoveTo(new Vector2(174f, cy - len / 2f));
                p.LineTo(new Vector2(181f, cy - len / 4f + 2f));
                p.LineTo(new Vector2(173f, cy + 4f));
                p.LineTo(new Vector2(178f + 4f * g, cy + len / 2f * g));
                p.Stroke();
            }
        }

        /// <summary>
        /// Streaks trail back along velocity by 0.025 s; alpha is 1 - age/life, so age must stay
        /// within life to keep alpha in range.
        /// </summary>
        internal void DrawSparks(Painter2D p, float w, float h) {
            p.lineCap = LineCap.Round;
            foreach (FxQ q in parts) {
                float a = 1f - q.age / q.life;
                if (q.dull) {
                    p.fillColor = WithA(q.c, a);
                    FxRect(p, q.x - q.sz / 2f, q.y - q.sz / 2f, q.sz, q.sz * 0.7f);
                } else {
                    p.strokeColor = WithA(q.c, a);
                    p.lineWidth = q.sz;
                    p.BeginPath();
                    p.MoveTo(new Vector2(q.x, q.y));
                    p.LineTo(new Vector2(q.x - q.vx * 0.025f, q.y - q.vy * 0.025f));
                    p.Stroke();
                }
            }
            // Each puff lives 1.6 s, rising 50 px and widening while fading in then out.
            foreach (Vector4 puff in puffs) {
                float k = (t - puff.z) / 1.6f;
                if (k < 0f || k > 1f) continue;
                for (int i = 5; i >= 1; i--) {
                    p.fillColor = new Color(puff.w, puff.w, puff.w + 0.03f, 0.07f * Mathf.Sin(Mathf.Min(1f, k * 2.2f) * 3.1415927f / 2f) * (1f - k));
                    p.BeginPath();
                    p.Arc(new Vector2(puff.x + Mathf.Sin(puff.x) * 20f * k, puff.y - 50f * k), (14f + 30f * k) * i / 5f, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                    p.Fill(FillRule.NonZero);
                }
            }
            // 22 ambient embers with fixed x slots (i × 97 mod 380) rise from 640 to 80, each
            // looping about every 8.3 s.
            for (int i = 0; i < 22; i++) {
                float k = (t * 0.12f + i * 0.137f) % 1f;
                float x = i * 97 % 380 + Mathf.Sin(t + i) * 10f;
                float y = 640f - k * 560f;
                p.fillColor = new Color(1f, (140f + i * 37 % 80) / 255f, 0.24f, 0.7f * Mathf.Sin(k * 3.1415927f));
                FxRect(p, x, y, 2f, 2f);
            }
        }

        /// <summary>
        /// After the reveal, rays spin around (190, 300): 24 on a tier rise, otherwise 16 and
        /// dimmer. Each ray is three overlapping wedges of length 110, 180 and 250, so brightness
        /// falls off outward.
        /// </summary>
        internal void DrawRays(Painter2D p, float w, float h) {
            if (!built || burst || t < RevealAt()) return;
            float since = t - RevealAt();
            Vector2 center = new Vector2(190f, 300f);
            float fade = FK(since, 0.05f, 0.5f) * (up ? 1f : 0.65f);
            int count = up ? 24 : 16;
            float spin = t * (up ? 0.45f : 0.28f);
            for (int i = 0; i < count; i++) {
                for (int j = 0; j < 3; j++) {
                    float ang = spin + i * 6.283f / count;
                    float half = 0.045f + 0.02f * (i % 3);
                    float len = 110f + 70f * j;
                    p.fillColor = WithA(Color.Lerp(rc, Color.white, 0.3f), 0.14f * fade);
                    p.BeginPath();
                    p.MoveTo(center);
                    p.LineTo(center + new Vector2(Mathf.Cos(ang - half), Mathf.Sin(ang - half)) * len);
                    p.LineTo(center + new Vector2(Mathf.Cos(ang + half), Mathf.Sin(ang + half)) * len);
                    p.ClosePath();
                    p.Fill(FillRule.NonZero);
                }
            }
            // Shockwave rings: three staggered by 0.18 s on a tier rise, otherwise one.
            for (int i = 0; i < (up ? 3 : 1); i++) {
                float k = FK(since, i * 0.18f, 0.85f);
                if (k <= 0f || k >= 1f) continue;
                p.strokeColor = WithA(Color.Lerp(rc, Color.white, 0.5f), 1f - k);
                p.lineWidth = 3f * (1f - k) + 1f;
                p.BeginPath();
                p.Arc(center, 24f + 230f * FOut(k), Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                p.Stroke();
            }
            for (int i = 0; i < 12; i++) {
                // k loops over 1.5 and stars show only while k ≤ 1, about two-thirds of each
                // cycle, and only after 0.4 s into the reveal.
                float k = (t * 0.9f + i * 0.31f) % 1.5f;
                if (k > 1f || since < 0.4f) continue;
                float ang = i * 2.4f;
                float r = 84f + i * 17 % 50;
                FxStar(p, center.x + Mathf.Cos(ang) * r, center.y + Mathf.Sin(ang) * r * 0.8f,
                    6f * Mathf.Sin(k * 3.1415927f), k * 2f,
                    new Color(1f, 0.97f, 0.86f, Mathf.Sin(k * 3.1415927f)));
            }
        }

        /// <summary>
        /// Each piece is a 7×11 rectangle rotated by cf.r about (x, y), hidden before its start
        /// time and once it falls below y 700.
        /// </summary>
        internal void DrawConfetti(Painter2D p, float w, float h) {
            foreach (FxConf cf in confs) {
                if (t < cf.at || cf.y > 700f) continue;
                float cos = Mathf.Cos(cf.r);
                float sin = Mathf.Sin(cf.r);
                Vector2 at = new Vector2(cf.x, cf.y);
                p.fillColor = cf.c;
                p.BeginPath();
                p.MoveTo(at + new Vector2(-3.5f * cos + 5.5f * sin, -3.5f * sin - 5.5f * cos));
                p.LineTo(at + new Vector2(3.5f * cos + 5.5f * sin, 3.5f * sin - 5.5f * cos));
                p.LineTo(at + new Vector2(3.5f * cos - 5.5f * sin, 3.5f * sin + 5.5f * cos));
                p.LineTo(at + new Vector2(-3.5f * cos - 5.5f * sin, -3.5f * sin + 5.5f * cos));
                p.ClosePath();
                p.Fill(FillRule.NonZero);
            }
        }
    }
}
}
