/*
 * Runs two UI Toolkit effects for the chat window: a pet-feeding animation on the pet sheet and a
 * full-screen pet-fusion sequence. PetFeedFx finds the fed pet's tile under _root and adds a
 * non-picking overlay layer. It then builds the ores, XP bar, glow frame, "LEVEL UP!" label and
 * info pill, and schedules PetFeedFxRun.Tick every 16 ms. Tick computes every position from real
 * seconds since t0 and calls Finish at END, or as soon as the tile or layer leaves its panel.
 * PetFuseAnim.Start builds a 380×640 stage inside an overlay, hooks OnResult/OnFail into the host
 * and schedules _tickFx; the draw callbacks read the shared timeline time t and the built/up
 * flags. Close pauses the job, detaches the overlay, clears the host hooks, destroys owned
 * textures and calls ReopenAfterFx.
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
        // ---------------- 먹이 연출 ----------------
        // 먹인 펫의 칸(펫 시트의 "pettile-<u>")으로 광석이 날아가 닿는다. 칸이 없거나 간단 모드면
        // false — 부르는 쪽이 토스트로 알린다.
        bool PetFeedFx(PetFeedResult fr)
        {
            // Every early exit comes before the overlay layer is added, so a false return leaves
            // the visual tree unchanged.
            if (Simple || fr == null || fr.pet == null || _root == null) return false;
            // The tile is looked up by name from the pet's u; a tile not attached to a panel is
            // treated the same as a missing one.
            var tile = _root.Q<VisualElement>("pettile-" + fr.pet.u);
            if (tile == null || tile.panel == null) return false;
            var fx = new PetFeedFxRun();
            fx.r = fr;
            fx.tile = tile;
            fx.pic = tile.Q<VisualElement>("pettile-pic");
            // lvL is found by class and may be null; Tick and Finish check it before use.
            fx.lvL = tile.Q<Label>(null, "pet-tile-lv");
            fx.rnd = new System.Random();
            // 칸의 그림(38px)을 기준 크기로 잡는다. 레이아웃이 아직 없으면 1.
            Rect pb = (fx.pic ?? tile).worldBound;
            // U scales every size in the effect. With a 57 px wide picture, U = 1.5, so the bar is
            // 84 px wide and each ore starts at 51 px.
            fx.U = pb.width > 0f ? pb.width / 38f : 1f;
            // The layer stretches over the whole root and ignores picking, so the effect does not
            // take clicks meant for the sheet; Finish removes it with one RemoveFromHierarchy.
            fx.layer = new VisualElement { pickingMode = PickingMode.Ignore };
            fx.layer.style.position = Position.Absolute;
            fx.layer.style.left = 0; fx.layer.style.top = 0; fx.layer.style.right = 0; fx.layer.style.bottom = 0;
            _root.Add(fx.layer);
            // pc is the picture centre in root-local coordinates, which match the layer's because
            // the layer sits at the root's (0,0).
            fx.pc = _root.WorldToLocal(pb.center);
            Rect tb = tile.worldBound;
            Vector2 tl = _root.WorldToLocal(tb.position);

            // 경험치 막대: 먹이기 전 → 뒤. 레벨이 올랐다면 전 레벨의 필요치를 모르므로 지금 필요치로 어림한다.
            var pet = fr.pet;
            fx.up = fr.lvTo > fr.lvFrom;
            // If need is 0 the bar counts as full after feeding and empty before.
            fx.after = pet.need > 0 ? Mathf.Clamp01((float)pet.xp / pet.need) : 1f;
            // Without a level-up, before = (xp − value)/need: need 100, xp 70, value 30 gives 0.4
            // → 0.7. With a level-up the value overflowed the old level: xp 20, value 50 gives
            // before = 1 − 30/100 = 0.7, so the bar fills to 1 and restarts toward 0.2.
            fx.before = pet.need > 0
                ? Mathf.Clamp01(fx.up ? 1f - (float)(fr.value - pet.xp) / pet.need : (float)(pet.xp - fr.value) / pet.need)
                : 0f;
            fx.bw = 56f * fx.U;
            // The bar is centred under the picture, 26·U below its centre and 5·U tall; barFill
            // starts at the before width and Tick resizes it.
            fx.barBg = fx.AddBox(fx.pc.x - fx.bw / 2f, fx.pc.y + 26f * fx.U, fx.bw, 5f * fx.U);
            fx.barBg.style.backgroundColor = new Color(0f, 0f, 0f, 0.45f);
            fx.barFill = fx.AddBox(fx.pc.x - fx.bw / 2f, fx.pc.y + 26f * fx.U, fx.bw * fx.before, 5f * fx.U);
            // Both start hidden; Tick fades them in from 0.05 s.
            fx.barBg.style.opacity = 0f; fx.barFill.style.opacity = 0f;

            // 먹인 광석 수만큼(최대 8개) 아래에서 포물선으로 날아온다.
            fx.n = Mathf.Clamp(_feedN, 1, 8);
            // Without an ore id there is no texture, and each ore becomes a plain gold square.
            var oreT = !string.IsNullOrEmpty(_feedOre) ? ItemArt.Tex(_feedOre) : null;
            fx.ores = new List<(VisualElement el, float y, Vector2 tr, float ang)>();
            for (int i = 0; i < fx.n; i++)
            {
                var el = fx.AddBox(0f, 0f, 34f * fx.U, 34f * fx.U);
                if (oreT != null)
                {
                    el.style.backgroundImage = new StyleBackground(oreT);
                    el.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Contain));
                }
                else el.style.backgroundColor = new Color(0.95f, 0.76f, 0.23f);
                el.style.opacity = 0f;
                // Start points are spread 26·U apart around pc.x, with ±5·U jitter, 130·U below
                // the centre. For n = 3 the offsets are −26, 0 and +26 (times U).
                var from = fx.pc + new Vector2((i - (fx.n - 1) / 2f) * 26f * fx.U + ((float)fx.rnd.NextDouble() - 0.5f) * 10f * fx.U, 130f * fx.U);
                // Tuple fields as Tick reads them: Item2 is the launch delay (0.09 s per index),
                // Item3 the start point and Item4 the arc height, 40–70·U.
                fx.ores.Add((el, i * 0.09f, from, (40f + (float)fx.rnd.NextDouble() * 30f) * fx.U));
            }
            fx.crumbs = new List<(VisualElement el, Vector2 pos, float vr)>();
            // 마지막 광석이 닿는 때가 레벨 업 순간. 레벨 업이면 알림이 다 사라질 때까지 둔다.
            float land = (fx.n - 1) * 0.09f + 0.32f;
            fx.LV = land;
            fx.END = fx.up ? land + 3.3f : land + 0.8f;

            // The glow frame covers the tile's bounds, converted to root-local coordinates through
            // tl.
            fx.glowFrame = fx.AddBox(tl.x, tl.y, tb.width, tb.height);
            fx.glowFrame.style.borderTopWidth = fx.glowFrame.style.borderBottomWidth = fx.glowFrame.style.borderLeftWidth = fx.glowFrame.style.borderRightWidth = 2f * fx.U;
            fx.glowFrame.style.borderTopColor = fx.glowFrame.style.borderBottomColor = fx.glowFrame.style.borderLeftColor = fx.glowFrame.style.borderRightColor = new Color(1f, 0.85f, 0.3f);
            fx.glowFrame.style.borderTopLeftRadius = fx.glowFrame.style.borderTopRightRadius = fx.glowFrame.style.borderBottomLeftRadius = fx.glowFrame.style.borderBottomRightRadius = 6f * fx.U;
            fx.glowFrame.style.opacity = 0f;
            // The canvas draws nothing until Tick assigns DrawBurst to its Draw delegate in the
            // level-up phase.
            fx.canvas = new FxCanvas();
            fx.layer.Add(fx.canvas);
            fx.upL = new Label("LEVEL UP!") { pickingMode = PickingMode.Ignore };
            fx.upL.style.position = Position.Absolute;
            fx.upL.style.left = fx.pc.x - 60f * fx.U; fx.upL.style.width = 120f * fx.U;
            fx.upL.style.unityTextAlign = TextAnchor.MiddleCenter; fx.upL.style.fontSize = 14f * fx.U;
            fx.upL.style.unityFontStyleAndWeight = FontStyle.Bold;
            fx.upL.style.color = new Color(1f, 0.85f, 0.3f);
            fx.upL.style.opacity = 0f;
            fx.layer.Add(fx.upL);
            fx.pill = new Label("Lv." + fr.lvTo + " · " + PetEffText(pet)) { pickingMode = PickingMode.Ignore };
            fx.pill.style.position = Position.Absolute;
            fx.pill.style.left = fx.pc.x - 80f * fx.U; fx.pill.style.width = 160f * fx.U; fx.pill.style.top = fx.pc.y + 36f * fx.U;
            fx.pill.style.unityTextAlign = TextAnchor.MiddleCenter; fx.pill.style.fontSize = 11f * fx.U;
            fx.pill.style.whiteSpace = WhiteSpace.Normal;
            fx.pill.style.color = Color.white;
            fx.pill.style.backgroundColor = new Color(0.08f, 0.1f, 0.14f, 0.85f);
            fx.pill.style.borderTopLeftRadius = fx.pill.style.borderTopRightRadius = fx.pill.style.borderBottomLeftRadius = fx.pill.style.borderBottomRightRadius = 9f * fx.U;
            fx.pill.style.opacity = 0f;
            fx.layer.Add(fx.pill);
            // 레벨 표시는 연출이 올린다(닿는 순간). 그 전까지는 전 레벨.
            if (fx.up && fx.lvL != null) fx.lvL.text = "Lv." + fr.lvFrom;
            // Real time since startup keeps the effect's pace independent of Time.timeScale.
            fx.t0 = Time.realtimeSinceStartup;
            // The job is stored so Finish can pause it; 16 ms gives about 60 updates per second.
            fx.job = fx.layer.schedule.Execute(fx.Tick).Every(16);
            return true;
        }

        private sealed partial class PetFeedFxRun
        {
            /// <summary>
            /// Tick writes scale and translate onto pic and lvL, which belong to the tile and
            /// outlive the effect, so Finish resets them and writes the final level text even when
            /// the run is cut short.
            /// </summary>
            internal void Finish()
            {
                job?.Pause();
                layer.RemoveFromHierarchy();
                if (pic != null)
                {
                    pic.style.scale = new Scale(Vector2.one);
                    pic.style.translate = new Translate(0f, 0f);
                }
                if (lvL != null)
                {
                    lvL.text = "Lv." + r.lvTo;
                    lvL.style.scale = new Scale(Vector2.one);
                }
            }

            internal void Tick()
            {
                // If the sheet was closed or rebuilt, the tile or layer has no panel, and the run
                // ends at once.
                if (tile.panel == null || layer.panel == null)
                {
                    Finish();
                    return;
                }
                float el = Time.realtimeSinceStartup - t0;
                float squash = 1f;
                int landed = 0;

                // 먹이가 포물선으로 날아와 펫에 닿는다.
                foreach (var ore in ores)
                {
                    // k is this ore's flight progress over 0.32 s after its delay. For ore 2
                    // (delay 0.18), el = 0.34 gives k = 0.5.
                    float k = (el - ore.Item2) / 0.32f;
                    if (k >= 1f)
                    {
                        landed++;
                        float since = el - ore.Item2 - 0.32f;
                        // For 0.14 s after landing, squash dips along a sine to 0.82 at the
                        // midpoint; Min keeps the deepest dip among the ores.
                        if (since < 0.14f)
                            squash = Mathf.Min(squash, 1f - 0.18f * Mathf.Sin(since / 0.14f * Mathf.PI));
                        ore.Item1.style.opacity = 0f;
                    }
                    else if (k < 0f)
                    {
                        ore.Item1.style.opacity = 0f;
                    }
                    else
                    {
                        // The ore shrinks from 34·U to 16·U. x uses the eased progress and y the
                        // linear one minus a sine arc, so the arc is highest (Item4) at k = 0.5.
                        float sz = Mathf.Lerp(34f, 16f, k) * U;
                        ore.Item1.style.opacity = 1f;
                        ore.Item1.style.width = sz;
                        ore.Item1.style.height = sz;
                        ore.Item1.style.left = Mathf.Lerp(ore.Item3.x, pc.x, FfEaseIn(k)) - sz / 2f;
                        ore.Item1.style.top = Mathf.Lerp(ore.Item3.y, pc.y, k) - Mathf.Sin(k * Mathf.PI) * ore.Item4 - sz / 2f;
                        ore.Item1.style.rotate = new Rotate(k * 340f);
                    }
                }

                // 닿은 먹이마다 부스러기 4개.
                if (crumbs.Count < landed * 4)
                {
                    for (int i = crumbs.Count; i < landed * 4; i++)
                    {
                        VisualElement c = AddBox(pc.x + ((float)rnd.NextDouble() - 0.5f) * 30f * U, pc.y + 6f * U, 3f * U, 3f * U);
                        c.style.backgroundColor = new Color(0.95f, 0.76f, 0.23f);
                        crumbs.Add((c, new Vector2(((float)rnd.NextDouble() - 0.5f) * 80f * U, -50f * U), el));
                    }
                }
                foreach (var crumb in crumbs)
                {
                    float age = el - crumb.Item3;
                    // Each crumb moves at up to ±40·U horizontally and 50·U upward, plus
                    // 120·U·age² of fall, and fades out over 0.4 s.
                    crumb.Item1.style.translate = new Translate(crumb.Item2.x * age, crumb.Item2.y * age + 120f * U * age * age);
                    crumb.Item1.style.opacity = Mathf.Clamp01(1f - age / 0.4f);
                }

                // 경험치 막대
                float barA = Mathf.Clamp01((el - 0.05f) / 0.2f) * (1f - Mathf.Clamp01((el - (END - 0.5f)) / 0.4f));
                barBg.style.opacity = barA;
                barFill.style.opacity = barA;
                // Without a level-up the fill steps by landed ores: before 0.4, after 0.7 and n =
                // 3 give 0.5, 0.6, 0.7. With a level-up it climbs to 1 while ores land, then holds
                // at 0 for 0.3 s after LV (shown white) and grows to after over 0.5 s.
                float fill = up
                    ? (el < LV ? Mathf.Lerp(before, 1f, (float)landed / n) : Mathf.Lerp(0f, after, Mathf.Clamp01((el - LV - 0.3f) / 0.5f)))
                    : Mathf.Lerp(before, after, (float)landed / n);
                // A 0.02 floor keeps a sliver of fill visible at zero.
                barFill.style.width = bw * Mathf.Max(0.02f, fill);
                barFill.style.backgroundColor = up && el >= LV && el < LV + 0.3f ? Color.white : new Color(0.21f, 0.7f, 0.49f);

                // 레벨 업
                float lk = el - LV;
                float hop = 0f;
                float press = 1f;
                // lk is the number of seconds since the last ore landed; this block runs only on a
                // level-up.
                if (up && lk >= 0f)
                {
                    // bumped latches, so the new level text is written once, at the moment of
                    // landing.
                    if (!bumped && lvL != null)
                    {
                        bumped = true;
                        lvL.text = "Lv." + r.lvTo;
                    }
                    // The pet hops 30·U in a sine arc over 0.6 s, and press squashes it to 0.8 for
                    // the first 0.12 s.
                    hop = lk < 0.6f ? Mathf.Sin(lk / 0.6f * Mathf.PI) * 30f * U : 0f;
                    if (lk < 0.12f) press = 0.8f;
                    if (lvL != null)
                    {
                        // The level label scales from 1.6 down to 1 over 0.2 s.
                        float s = lk < 0.2f ? Mathf.Lerp(1.6f, 1f, lk / 0.2f) : 1f;
                        lvL.style.scale = new Scale(new Vector2(s, s));
                    }
                    glowFrame.style.opacity = Mathf.Clamp01(1f - lk / 1.2f);
                    // The label pops from 0.3 past 1.2 over 0.18 s through FfBack, then settles to
                    // 1 over 0.1 s.
                    float pop = lk < 0.18f
                        ? Mathf.Lerp(0.3f, 1.2f, FfBack(lk / 0.18f))
                        : Mathf.Lerp(1.2f, 1f, Mathf.Clamp01((lk - 0.18f) / 0.1f));
                    // "LEVEL UP!" stays fully visible until 1.6 s, fades out by 2.1 s and rises
                    // 24·U along FfEaseOut.
                    upL.style.opacity = 1f - Mathf.Clamp01((lk - 1.6f) / 0.5f);
                    upL.style.top = pc.y - 58f * U - 24f * U * FfEaseOut(lk / 1.6f) - 20f * U;
                    upL.style.scale = new Scale(new Vector2(pop, pop));
                    // The pill fades in between 0.5 and 0.8 s and out between 2.7 and 3.2 s, just
                    // before END at LV + 3.3.
                    pill.style.opacity = Mathf.Clamp01((lk - 0.5f) / 0.3f) * (1f - Mathf.Clamp01((lk - 2.7f) / 0.5f));
                    // The lambda captures this tick's lk, and MarkDirtyRepaint makes the canvas
                    // redraw with it.
                    canvas.Draw = (p, w, h) => DrawBurst(p, lk);
                    canvas.MarkDirtyRepaint();
                }
                // Dividing x by the vertical factor keeps the area about the same: squash 0.82
                // widens the picture to about 1.22.
                pic.style.scale = new Scale(new Vector2(1f / (squash * press), squash * press));
                pic.style.translate = new Translate(0f, -hop);
                if (el >= END) Finish();
            }

            /// <summary>
            /// k is the ring's normalized progress, and nothing is drawn outside (0,1). Alpha and
            /// width shrink with k while the radius grows from 10·U toward (10+maxR)·U.
            /// </summary>
            void Ring(Painter2D p, float k, float maxR, Color col, float wd)
            {
                if (k <= 0f || k >= 1f) return;
                p.strokeColor = new Color(col.r, col.g, col.b, 1f - k);
                p.lineWidth = wd * (1f - k) * U;
                p.BeginPath();
                p.Arc(pc, (10f + maxR * FfEaseOut(k)) * U, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                p.Stroke();
            }

            // 레벨 업 순간의 고리 두 개 + 흩어지는 별 10개
            void DrawBurst(Painter2D p, float lk)
            {
                // The second, paler ring starts 0.15 s later and grows 20 units wider.
                Ring(p, lk / 0.7f, 70f, new Color(1f, 0.78f, 0.16f), 6f);
                Ring(p, (lk - 0.15f) / 0.7f, 90f, new Color(1f, 0.94f, 0.67f), 4f);
                // Seed 7 is fixed, so every repaint draws the stars at the same angles; an
                // unseeded Random would make them jump each frame.
                var rng = new System.Random(7);
                float alpha = Mathf.Clamp01(1f - lk / 1.1f);
                for (int i = 0; i < 10; i++)
                {
                    float ang = (float)rng.NextDouble() * Mathf.PI * 2f;
                    // Stars travel from 20·U to 90·U over 0.8 s, drift up 20·U per second and fade
                    // out by 1.1 s.
                    float dist = (20f + 70f * FfEaseOut(lk / 0.8f)) * U;
                    Vector2 center = pc + new Vector2(Mathf.Cos(ang) * dist, Mathf.Sin(ang) * dist - 20f * U * lk);
                    float rad = 7f * U;
                    p.fillColor = new Color(1f, 0.89f, 0.48f, alpha);
                    p.BeginPath();
                    // Eight vertices alternate full and 0.28 radius at 45° steps, so each star has
                    // four points.
                    for (int j = 0; j < 8; j++)
                    {
                        float rr = j % 2 == 1 ? rad * 0.28f : rad;
                        float th = j * Mathf.PI / 4f;
                        Vector2 pt = center + new Vector2(Mathf.Cos(th) * rr, Mathf.Sin(th) * rr);
                        if (j == 0) p.MoveTo(pt);
                        else p.LineTo(pt);
                    }
                    p.ClosePath();
                    p.Fill(FillRule.NonZero);
                }
            }
        }

        // ---------------- 합성 연출 ----------------
        private sealed partial class PetFuseAnim
        {
            /// <summary>
            /// Seeded per run in Start; Rand and RandC draw from it.
            /// </summary>
            public System.Random rnd;
            public float wait;
            public bool up;
            public Color rc0;
            public Color rc1;
            /// <summary>
            /// Timeline seconds at which each of the three material pets starts its flight in
            /// PetPos.
            /// </summary>
            public float[] beats;
            /// <summary>
            /// Start positions of the three materials on the stage: left, centre and right near the
            /// bottom.
            /// </summary>
            public Vector2[] home;
            /// <summary>
            /// Stage y of the egg's bottom edge.
            /// </summary>
            public float EY;
            /// <summary>
            /// Real-time deadline set by Flash.
            /// </summary>
            public float stopUntil;
            /// <summary>
            /// TintFlash entries: colour, alpha, start time t and duration.
            /// </summary>
            public List<(Color, float, float, float)> flashes;
            public float t;
            /// <summary>
            /// Shake entries: amplitude, start time t and duration.
            /// </summary>
            public List<(float, float, float)> shakes;
            public List<FxQ> parts;
            public List<Vector4> puffs;
            public Label cap;
            public bool built;
            public PetFuseResult res;
            public VisualElement revPet;
            public bool done;
            public IVisualElementScheduledItem job;
            public VisualElement over;
            public ChatWindowUI host;
            /// <summary>
            /// Textures owned by this run; Close destroys each of them.
            /// </summary>
            public List<Texture2D> made;
            public List<FxShard> shards;
            public bool skipReq;
            public VisualElement stamp;
            /// <summary>
            /// Rarity index of the materials; it is clamped to 0..7 wherever it indexes
            /// PetRarNames.
            /// </summary>
            public int r;
            public VisualElement ui;
            public List<FxConf> confs;
            public Texture2D crackT;
            public VisualElement shardBox;
            public float lastReal;
            public bool sent;
            public Action send;
            public HashSet<string> fired;
            public VisualElement cam;
            public VisualElement dim;
            public VisualElement fire;
            public VisualElement nest;
            public VisualElement nestSh;
            public VisualElement nestGlow;
            public VisualElement pool;
            public VisualElement eggBox;
            public VisualElement eggGlow;
            public VisualElement egg;
            public VisualElement eggWhite;
            public VisualElement eggTint;
            public VisualElement[] petEl;
            public VisualElement[] petTint;
            public VisualElement[] petSh;
            public VisualElement[] petGlow;
            public VisualElement revSh;
            public VisualElement revGlow;
            public VisualElement revAura;
            public VisualElement flash;
            public Label skipTip;
            public FxCanvas backCv;
            public FxCanvas raysCv;
            public FxCanvas frontCv;
            public FxCanvas confCv;

            /// <summary>
            /// Rand returns a value in [0,1); RandC centres it to [−0.5, 0.5).
            /// </summary>
            internal float Rand() => (float)rnd.NextDouble();
            internal float RandC() => Rand() - 0.5f;

            /// <summary>
            /// 연출을 세우고 돌린다: 고른 셋(spr의 종)이 둥지로 모여 알이 되고, 결과(OnResult)가 오면
            /// 깨어난다. send는 0.3초 뒤 한 번 보낸다. 결과·실패는 host의 _petFuseHold / _petFuseAbort로
            /// 받는다(PetFuseTake / PetFuseFxFail).
            /// </summary>
            internal void Start(ChatWindowUI h, string[] spr, int rr, Action sendReq)
            {
                host = h; r = rr; send = sendReq;
                rnd = new System.Random();
                made = new List<Texture2D>();
                flashes = new List<(Color, float, float, float)>();
                shakes = new List<(float, float, float)>();
                parts = new List<FxQ>();
                puffs = new List<Vector4>();
                confs = new List<FxConf>();
                fired = new HashSet<string>();
                // Both ray colours start as the materials' rarity colour; ApplyResult later sets
                // rc1 to the result's, and RayColor blends toward it only on a rank-up.
                rc0 = rc1 = CardColor(PetRar(r));
                // 스테이지(380×640) 좌표: 알은 (190, EY)에 바닥을 대고, 셋은 아래쪽에서 날아든다.
                EY = 400f;
                // The three materials launch 0.4 s apart.
                beats = new[] { 0.7f, 1.1f, 1.5f };
                home = new[] { new Vector2(76f, 540f), new Vector2(190f, 566f), new Vector2(304f, 540f) };
                Texture2D soft = FxSoft();
                Texture2D bgT = Resources.Load<Texture2D>("hatch/bg_tunnel");
                // The egg texture tries two resource paths; the crack texture falls back to the
                // egg texture.
                Texture2D eggT = Resources.Load<Texture2D>("pets/pet_egg") ?? Resources.Load<Texture2D>("items/pet_egg");
                crackT = Resources.Load<Texture2D>("pets/pet_egg_crack") ?? eggT;

                over = new VisualElement();
                over.AddToClassList("gacha"); over.AddToClassList("petfusefx");
                over.style.position = Position.Absolute;
                over.style.left = 0; over.style.top = 0; over.style.right = 0; over.style.bottom = 0;
                over.style.backgroundColor = new Color(12 / 255f, 10 / 255f, 9 / 255f, 1f);
                over.style.overflow = Overflow.Hidden;
                // cam holds every stage element, with its transform origin at the top-left corner,
                // so one transform on it acts on the whole 380×640 stage.
                cam = FxEl(over, null);
                cam.style.transformOrigin = new TransformOrigin(0, 0);
                FxPlace(cam, 0f, 0f, 380f, 640f);
                // The background keeps its aspect ratio at 440 wide: a 1024×1536 texture gives bh
                // = 660, and 77% of it sits above y = 430.
                float bh = bgT != null ? 440f * bgT.height / bgT.width : 660f;
                FxPlace(FxEl(cam, bgT), -30f, 430f - 0.77f * bh, 440f, bh);
                dim = FxEl(cam, null);
                // dim reaches 300 units past every stage edge.
                FxPlace(dim, -300f, -300f, 980f, 1240f);
                dim.style.backgroundColor = new Color(4 / 255f, 5 / 255f, 10 / 255f, 1f);
                fire = FxEl(cam, soft);
                FxPlace(fire, -40f, 200f, 460f, 420f);
                backCv = new FxCanvas(); cam.Add(backCv);
                pool = FxEl(cam, soft);
                FxPlace(pool, 70f, 392f, 240f, 60f);
                nestGlow = FxEl(cam, soft);
                nestSh = FxEl(cam, soft);
                FxPlace(nestSh, 90f, 420f, 200f, 26f);
                nestSh.style.unityBackgroundImageTintColor = new Color(0f, 0f, 0f, 0.55f);
                nest = FxEl(cam, Resources.Load<Texture2D>("petfuse/nest"));
                FxPlace(nest, 100f, 380f, 180f, 56f);
                // Each material gets four layers: shadow, glow, sprite and a tint copy. Sprite and
                // tint use a bottom-centre origin, so scaling keeps the feet in place.
                petEl = new VisualElement[3]; petTint = new VisualElement[3]; petSh = new VisualElement[3]; petGlow = new VisualElement[3];
                for (int i = 0; i < 3; i++)
                {
                    // A null or short spr passes null to PetTexBig for the missing slots.
                    Texture2D pt = PetTexBig(spr != null && i < spr.Length ? spr[i] : null);
                    petSh[i] = FxEl(cam, soft);
                    petSh[i].style.unityBackgroundImageTintColor = new Color(0f, 0f, 0f, 0.6f);
                    petGlow[i] = FxEl(cam, soft);
                    petEl[i] = FxEl(cam, pt);
                    petEl[i].style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(100));
                    petTint[i] = FxEl(cam, FxWhite(pt));
                    petTint[i].style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(100));
                }
                eggGlow = FxEl(cam, soft);
                eggGlow.style.display = DisplayStyle.None;
                eggBox = FxEl(cam, null);
                // The 104-unit egg box is centred at x = 190 (138 + 52), with its bottom at EY.
                FxPlace(eggBox, 138f, EY - 104f, 104f, 104f);
                eggBox.style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(100));
                eggBox.style.display = DisplayStyle.None;
                egg = FxEl(eggBox, eggT);
                eggWhite = FxEl(eggBox, FxWhite(eggT));
                eggTint = FxEl(eggBox, FxWhite(eggT));
                foreach (var e in new[] { egg, eggWhite, eggTint }) FxPlace(e, 0f, 0f, 104f, 104f);
                // Children paint in add order, so shards, rays, the reveal layers and frontCv draw
                // over the egg, and frontCv draws over everything in cam.
                shardBox = FxEl(cam, null);
                raysCv = new FxCanvas(); cam.Add(raysCv);
                revGlow = FxEl(cam, soft); revGlow.style.opacity = 0f;
                revAura = FxEl(cam, soft); revAura.style.opacity = 0f;
                revSh = FxEl(cam, soft); revSh.style.unityBackgroundImageTintColor = new Color(0f, 0f, 0f, 0.5f);
                revPet = FxEl(cam, null);
                revPet.style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(100));
                revSh.style.display = revPet.style.display = DisplayStyle.None;
                frontCv = new FxCanvas(); cam.Add(frontCv);

                // ui, flash, confCv, cap and skipTip are added to over rather than cam, so cam's
                // transform does not move them.
                ui = FxEl(over, null);
                ui.style.left = 0; ui.style.top = 0; ui.style.right = 0; ui.style.bottom = 0;
                flash = FxEl(over, null);
                flash.style.left = 0; flash.style.top = 0; flash.style.right = 0; flash.style.bottom = 0;
                flash.style.opacity = 0f;
                confCv = new FxCanvas(); over.Add(confCv);
                cap = new Label("") { pickingMode = PickingMode.Ignore };
                cap.AddToClassList("gacha-cap");
                cap.style.position = Position.Absolute; cap.style.width = 240f;
                cap.style.unityTextAlign = TextAnchor.MiddleCenter;
                cap.style.opacity = 0f;
                over.Add(cap);
                skipTip = new Label("화면을 누르면 바로 결과") { pickingMode = PickingMode.Ignore };
                skipTip.AddToClassList("ap-skip");
                skipTip.style.position = Position.Absolute; skipTip.style.left = 0; skipTip.style.right = 0; skipTip.style.bottom = 24f;
                skipTip.style.unityTextAlign = TextAnchor.MiddleCenter;
                over.Add(skipTip);

                backCv.Draw = DrawBack;
                raysCv.Draw = DrawRays;
                frontCv.Draw = DrawFront;
                confCv.Draw = DrawConfetti;
                // Every click on the overlay goes to OnClick, which both skips and closes.
                over.RegisterCallback<ClickEvent>(OnClick);
                // These hooks route the fusion result or failure to this run; Close clears them.
                host._petFuseHold = OnResult;
                host._petFuseAbort = OnFail;
                host._gacha = over;
                host._root.Add(over);
                t = 0f;
                lastReal = Time.realtimeSinceStartup;
                job = over.schedule.Execute(_tickFx).Every(16);
            }

            // 타임라인: 등급 색 전환 → 금 → 깨짐 → 공개 → 정보 → 닫기 가능
            internal float ShiftAt() => 3.25f + wait;
            internal float CrackAt() => (up ? 3.75f : 3.45f) + wait;
            internal float BreakAt() => CrackAt() + 0.32f;
            internal float RevealT() => BreakAt() + 0.38f;
            internal float InfoAt() => RevealT() + 0.5f;
            internal float SkipT() => InfoAt() + 0.4f;

            internal Color RayColor(float tt)
            {
                // The colour holds rc0 until the shift (and always without a rank-up), then blends
                // to rc1 over 0.25 s.
                if (!up || tt < ShiftAt()) return rc0;
                return Color.Lerp(rc0, rc1, FK(tt, ShiftAt(), 0.25f));
            }

            /// <summary>재료 펫 i의 위치(x, y)와 진행도(z).</summary>
            internal Vector3 PetPos(int i, float tt)
            {
                // k is the material's flight progress over 0.45 s from its beat. x and y follow
                // FIO from home toward (190, EY − 10), lifted by a sine arc 120 units high at k =
                // 0.5; z returns k.
                float k = FK(tt, beats[i], 0.45f);
                float e = FIO(k);
                Vector2 h = home[i];
                return new Vector3(
                    Mathf.Lerp(h.x, 190f, e),
                    Mathf.Lerp(h.y - 10f, EY - 10f, e) - Mathf.Sin(k * Mathf.PI) * 120f,
                    k);
            }

            internal void Flash(float s)
            {
                // Only the real-time deadline is set here; coloured flashes come from TintFlash.
                stopUntil = Time.realtimeSinceStartup + s;
            }

            internal void TintFlash(Color c, float a, float d)
            {
                // Entries are stamped with the current timeline time t.
                flashes.Add((c, a, t, d));
            }

            internal void Shake(float a, float d)
            {
                shakes.Add((a, t, d));
            }

            /// <summary>
            /// Spawns n particles at random angles with speeds in [s0, s1]. vy is pushed upward by
            /// 0.3·speed, colours cycle white/c1/c2, and each life is 0.6–1.2× the given one.
            /// </summary>
            internal void Burst(float x, float y, int n, Color c1, Color c2, float s0, float s1, float g, float life)
            {
                for (int i = 0; i < n; i++)
                {
                    float ang = Rand() * 6.283f;
                    float sp = s0 + Rand() * (s1 - s0);
                    parts.Add(new FxQ
                    {
                        x = x,
                        y = y,
                        vx = Mathf.Cos(ang) * sp,
                        vy = Mathf.Sin(ang) * sp - sp * 0.3f,
                        g = g,
                        life = life * (0.6f + Rand() * 0.6f),
                        sz = 1.5f + Rand() * 2f,
                        c = i % 3 == 0 ? Color.white : i % 3 == 1 ? c1 : c2
                    });
                }
            }

            internal void Puff(float x, float y, int n, float spread)
            {
                for (int i = 0; i < n; i++)
                    puffs.Add(new Vector4(x + RandC() * spread, y, t, 5f + Rand() * 6f));
            }

            internal void Caption(string s)
            {
                // The early return skips repeated writes of the same text; an empty string hides
                // the caption.
                if (cap.text == s) return;
                cap.text = s;
                cap.style.opacity = string.IsNullOrEmpty(s) ? 0f : 1f;
            }

            internal void ApplyResult()
            {
                // Requires res to be set. built gates the crack rays, the rank-up ring, the reveal
                // rays and closing by click.
                built = true;
                up = res.up;
                rc1 = CardColor(PetRar(res.pet.r));
                Texture2D tex = PetTexBig(res.pet.sp);
                if (tex != null)
                {
                    revPet.style.backgroundImage = new StyleBackground(tex);
                    revPet.style.backgroundSize = new BackgroundSize(BackgroundSizeType.Contain);
                }
            }

            internal void Close()
            {
                // done makes Close run only once, even though the OK button, the follow-up
                // buttons, OnFail and clicks can all reach it.
                if (done) return;
                done = true;
                job?.Pause();
                over.RemoveFromHierarchy();
                host._gacha = null;
                host._petFuseHold = null;
                host._petFuseAbort = null;
                // Shard textures are destroyed here along with made, since this run owns both.
                foreach (Texture2D tex in made)
                {
                    if (tex != null) UnityEngine.Object.Destroy(tex);
                }
                if (shards != null)
                {
                    foreach (FxShard s in shards)
                    {
                        if (s.tex != null) UnityEngine.Object.Destroy(s.tex);
                    }
                }
                host.ReopenAfterFx();
            }

            internal void OnResult(PetFuseResult rr)
            {
                // Only stores the result; nothing on the stage changes here.
                res = rr;
            }

            internal void OnFail()
            {
                // A failure that arrives after a result is ignored so the sequence can finish;
                // before any result it closes the effect.
                if (res == null) Close();
            }

            internal void OnClick(ClickEvent e)
            {
                // StopPropagation keeps the click from reaching elements under the overlay.
                e.StopPropagation();
                // Clicks close the effect only after the result is built and the timeline has
                // passed SkipT. Earlier clicks only request a skip.
                if (built && t >= SkipT())
                {
                    Close();
                    return;
                }
                skipReq = true;
            }

            internal void BagNoticeOffer()
            {
                // The stamp is built once per run.
                if (stamp != null) return;
                stamp = new VisualElement();
                stamp.AddToClassList("fx-stamp");
                stamp.pickingMode = PickingMode.Ignore;
                var title = new Label("등급 상승!");
                title.AddToClassList("fx-stamp-t");
                stamp.Add(title);
                // Shows the material rarity name followed by the result's, e.g. names[2] →
                // names[3]; both indexes are clamped to 0..7.
                var sub = new Label(PetRarNames[Mathf.Clamp(r, 0, 7)] + " → " + PetRarNames[Mathf.Clamp(res.pet.r, 0, 7)]);
                sub.AddToClassList("fx-stamp-s");
                stamp.Add(sub);
                // userData records the timeline time at which each info element was created.
                stamp.userData = t;
                ui.Add(stamp);
            }

            internal float OriginY()
            {
                // Centres the 640-tall stage vertically: an overlay 800 tall gives 80.
                return over.layout.height / 2f - 320f;
            }

            /// <summary>새 펫의 등급·이름·효과·성장 안내.</summary>
            internal void ShowInfo()
            {
                float oy = OriginY();
                PetRow pet = res.pet;
                var row = new VisualElement();
                row.AddToClassList("asc-tagrow");
                row.pickingMode = PickingMode.Ignore;
                // The info rows use stage y 396, 422, 452 and 478, shifted by oy.
                row.style.top = oy + 396f;
                row.userData = t;
                ui.Add(row);
                var tag = new Label(PetRarNames[Mathf.Clamp(pet.r, 0, 7)]);
                tag.AddToClassList("asc-tag");
                tag.style.backgroundColor = rc1;
                row.Add(tag);
                AddText(pet.name, "fx-rname", 422f, oy, Color.white);
                AddText(PetEffRich(pet), "fx-rsub", 452f, oy, Color.Lerp(rc1, Color.white, 0.6f));
                Label hint = AddText(
                    "Lv.1 · 먹이로 Lv." + (host._s.pet != null ? host._s.pet.lvMax : 10) + " 까지 · 최대 +"
                    + PetPvMax(pet).ToString("0.#") + pet.unit + PetOffNote(pet),
                    "fx-hint", 478f, oy);
                // Centres a 250-wide hint; the right edge is set to auto so only left positions
                // it.
                hint.style.left = (over.layout.width - 250f) / 2f;
                hint.style.right = StyleKeyword.Auto;
            }

            internal Label AddText(string txt, string cls, float y, float oy, Color? col = null)
            {
                var lb = new Label(txt) { enableRichText = true };
                lb.AddToClassList(cls);
                lb.pickingMode = PickingMode.Ignore;
                lb.style.top = oy + y;
                if (col.HasValue) lb.style.color = col.Value;
                ui.Add(lb);
                lb.userData = t;
                return lb;
            }

            internal void ShowButtons()
            {
                var box = new VisualElement();
                box.AddToClassList("ap-btns");
                box.style.position = Position.Absolute;
                ui.Add(box);
                var ok = new Button(Close) { text = "확인" };
                ok.AddToClassList("ap-btn");
                ok.AddToClassList("ap-ok");
                box.Add(ok);

                // 같은 등급 묶음이 남아 있으면 그걸, 없으면 아무 묶음이나 이어서 합성.
                PetGroup? grp = null;
                // Prefers a group with the same rarity as the materials, and otherwise takes the
                // first group listed.
                foreach (PetGroup g in host.PetFuseGroups())
                {
                    if (g.r == r)
                    {
                        grp = g;
                        break;
                    }
                }
                if (!grp.HasValue)
                {
                    foreach (PetGroup g in host.PetFuseGroups())
                    {
                        grp = g;
                        break;
                    }
                }

                if (grp.HasValue)
                {
                    int gr = grp.Value.r;
                    // The group's rarity is captured before Close, then the picker is reopened
                    // with an empty selection.
                    var again = new Button(() =>
                    {
                        Close();
                        host.PetFusePick(gr, new List<string>());
                    }) { text = "한 번 더 합성" };
                    again.AddToClassList("ap-btn");
                    again.AddToClassList("ap-more");
                    box.Add(again);
                }
                else
                {
                    // With no group left, the second button equips the new pet by uid and then
                    // opens the pet sheet; its label depends on whether the pet mode is "own".
                    string uid = res.pet.u;
                    var take = new Button(() =>
                    {
                        Close();
                        host.Act(() => host._chat.PetEquip(uid), host.OpenPetSheet);
                    })
                    {
                        text = host._s.pet != null && host._s.pet.mode == "own" ? "대표로" : "데리고 다니기"
                    };
                    take.AddToClassList("ap-btn");
                    take.AddToClassList("ap-more");
                    box.Add(take);
                }
                box.userData = t;
            }

            // 뒤 레이어: 날아오는 펫의 잔상, 금이 갈 때의 빛줄기, 등급 상승 고리
            internal void DrawBack(Painter2D p, float w, float h)
            {
                for (int i = 0; i < 3; i++)
                {
                    Vector3 cur = PetPos(i, t);
                    // Trails are drawn only while a pet is in flight: after its beat and before
                    // its progress reaches 1.
                    if (t < beats[i] || cur.z >= 1f) continue;
                    float fade = FK(cur.z, 0f, 0.5f);
                    // The trail's height drops from 76 at k = 0 to 19 at k = 1.
                    float hgt = 76f * (1f - 0.75f * cur.z * cur.z * cur.z);
                    // Eight samples 25 ms apart. Alpha runs from 0.3·8/9 down to 0.3·1/9, times
                    // fade, and each sample is three stacked circles of radius 18, 12 and 6.
                    for (int e = 1; e <= 8; e++)
                    {
                        Vector3 trail = PetPos(i, t - e * 0.025f);
                        float a = 0.3f * (1f - e / 9f) * fade;
                        for (int k = 3; k >= 1; k--)
                        {
                            p.fillColor = WithA(Color.Lerp(rc0, Color.white, 0.3f), a * 0.35f);
                            p.BeginPath();
                            p.Arc(new Vector2(trail.x, trail.y - hgt * 0.4f), 6f * k, 0f, 360f, ArcDirection.Clockwise);
                            p.Fill(FillRule.NonZero);
                        }
                    }
                }

                // Rays are drawn only between crack and reveal, and only after the result is
                // built; there are 4 until the break, then 7.
                if (built && t >= CrackAt() && t < RevealT())
                {
                    Color col = RayColor(t);
                    int cnt = t >= BreakAt() ? 7 : 4;
                    // Ray length grows from 70 to 110 over 0.4 s after the crack.
                    float len = 70f + 40f * FK(t, CrackAt(), 0.4f);
                    Vector2 o = new Vector2(190f, EY - 46.8f);
                    for (int n = 0; n < cnt; n++)
                    {
                        for (int k = 0; k < 3; k++)
                        {
                            // Rays fan 0.36 rad apart around straight up (−π/2), with a 0.04 rad
                            // wobble. Each ray has three wedges at 0.45, 0.725 and 1.0× length,
                            // each longer one narrower and less white.
                            float ang = -1.5707964f + (n - (cnt - 1) / 2f) * 0.36f + Mathf.Sin(t * 3f + n) * 0.04f;
                            float l = len * (0.45f + 0.275f * k);
                            float hw = 0.05f - 0.012f * k;
                            p.fillColor = WithA(Color.Lerp(col, Color.white, 0.65f - k * 0.2f), 0.24f + 0.06f * Mathf.Sin(t * 20f + n));
                            p.BeginPath();
                            p.MoveTo(o);
                            p.LineTo(o + new Vector2(Mathf.Cos(ang - hw), Mathf.Sin(ang - hw)) * l);
                            p.LineTo(o + new Vector2(Mathf.Cos(ang + hw), Mathf.Sin(ang + hw)) * l);
                            p.ClosePath();
                            p.Fill(FillRule.NonZero);
                        }
                    }
                }

                // On a rank-up, a ring grows from radius 30 to 230 over 0.9 s from ShiftAt, fading
                // and thinning as it grows.
                if (built && up && t >= ShiftAt())
                {
                    float v = FK(t, ShiftAt(), 0.9f);
                    if (v < 1f)
                    {
                        p.strokeColor = WithA(Color.Lerp(rc1, Color.white, 0.5f), 1f - v);
                        p.lineWidth = 4f * (1f - v) + 1f;
                        p.BeginPath();
                        p.Arc(new Vector2(190f, EY - 41.600002f), 30f + 200f * FOut(v), 0f, 360f, ArcDirection.Clockwise);
                        p.Stroke();
                    }
                }
            }

            // 공개 뒤: 도는 후광 빛줄기와 퍼지는 고리
            internal void DrawRays(Painter2D p, float w, float h)
            {
                // After the reveal, rays and rings are centred at stage point (190, 252).
                if (!built || t < RevealT()) return;
                float since = t - RevealT();
                Vector2 c = new Vector2(190f, 252f);
                // Fades in from 0.05 s after the reveal; without a rank-up it peaks at 75%.
                float a = FK(since, 0.05f, 0.5f) * (up ? 1f : 0.75f);
                // A rank-up gets 24 faster rays at full strength. Otherwise there are 16
                // rays at 75% alpha.
                int cnt = up ? 24 : 16;
                float spin = t * (up ? 0.45f : 0.3f);
                for (int i = 0; i < cnt; i++)
                {
                    for (int k = 0; k < 3; k++)
                    {
                        float ang = spin + i * 6.283f / cnt;
                        // Wedge half-widths cycle through 0.045, 0.065 and 0.085 rad. The three
                        // lengths 100, 165 and 230 share one alpha, so the overlapping wedges are
                        // brightest near the centre.
                        float hw = 0.045f + 0.02f * (i % 3);
                        float len = 100f + 65f * k;
                        p.fillColor = WithA(Color.Lerp(rc1, Color.white, 0.3f), 0.14f * a);
                        p.BeginPath();
                        p.MoveTo(c);
                        p.LineTo(c + new Vector2(Mathf.Cos(ang - hw), Mathf.Sin(ang - hw)) * len);
                        p.LineTo(c + new Vector2(Mathf.Cos(ang + hw), Mathf.Sin(ang + hw)) * len);
                        p.ClosePath();
                        p.Fill(FillRule.NonZero);
                    }
                }
                // A rank-up sends three rings 0.18 s apart, otherwise one; each grows from radius
                // 20 to 250 over 0.85 s.
                for (int i = 0; i < (up ? 3 : 1); i++)
                {
                    float v = FK(since, i * 0.18f, 0.85f);
                    if (v <= 0f || v >= 1f) continue;
                    p.strokeColor = WithA(Color.Lerp(rc1, Color.white, 0.5f), 1f - v);
                    p.lineWidth = 3f * (1f - v) + 1f;
                    p.BeginPath();
                    p.Arc(c, 20f + 230f * FOut(v), 0f, 360f, ArcDirection.Clockwise);
                    p.Stroke();
                }
            }
        }
    }
}
