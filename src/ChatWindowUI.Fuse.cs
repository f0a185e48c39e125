/*
 * Runs the timed fusion cast show, where every curve is a function of show time tt (or the field
 * t) measured against phase marks such as TDrop, TPour() and TReveal(). Heat, melt color, melt
 * amount, crack stages, glow, mold scale and camera keyframes feed the painters DrawChains,
 * DrawMelt and DrawMold. BuildReveal picks the resulting item, loads its art and cuts the mold
 * picture into shard textures through MakeShards. It must run before DrawMold draws anything,
 * which the built flag enforces. ShowResult and ShowButtons add the end labels and buttons, and
 * Close ends the show once, destroying the shard textures and handing control back to the owner.
 */
using System;
using System.Collections.Generic;
using TalleNo.Core;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI
    {
        // ─── 조합 쇼 ───────────────────────────
        private sealed partial class CastFx
        {
            /// <summary>
            /// Before TDropEnd the heat climbs linearly with the landed share, from 0.12 at none to
            /// 0.84 when landed equals N. For example, 2 of 4 landed gives 0.12 + 0.36 = 0.48.
            /// After that it eases the last 0.16 up to 1.0 over half a second.
            /// </summary>
            internal float HeatLevel(float tt)
            {
                if (tt < TDropEnd) return 0.12f + 0.72f * landed / N;
                return 0.84f + 0.16f * FK(tt, TDropEnd, 0.50f);
            }
            /// <summary>
            /// The phase checks run in priority order: Shifted uses the gold ramp, then Cracked,
            /// then the plain heat ramp. Once cracked, k is scaled from full down to half over 0.5
            /// s after TCrack(), and a sine flicker multiplies it by 0.84 to 1.0. So k = 1 ends
            /// between 0.42 and 0.5.
            /// </summary>
            internal Color MeltColor(float tt, float k)
            {
                if (Shifted(tt)) return Ramp(GoldRamp, k);
                if (Cracked(tt)) { float ft = FK(tt, TCrack(), 0.5f); return Ramp(HeatRamp, k * Mathf.Lerp(1f, 0.5f, ft) * (0.92f + 0.08f * Mathf.Sin(tt * 40f))); }
                return Ramp(HeatRamp, k);
            }

            // 쇳물량
            internal float MeltAmount(float tt)
            {
                // The cast makes this a float division. Before TPour() the level tracks the landed
                // portions; it then drains by PourFill() until TPourEnd().
                if (tt < TPour()) return (float)landed / N;
                // While pouring, the level is one minus the pour progress.
                if (tt < TPourEnd()) return 1f - PourFill(tt);
                return 0f;
            }
            /// <summary>
            /// Rotates the local offset l by th radians, then adds the pivot PV. For example, l =
            /// (10, 0) with th = π/2 lands at PV + (0, 10).
            /// </summary>
            internal Vector2 TiltPoint(Vector2 l, float th) // 용기 회전
            {
                float ca = Mathf.Cos(th), sa = Mathf.Sin(th);
                return new Vector2(PV.x + l.x * ca - l.y * sa, PV.y + l.x * sa + l.y * ca);
            }
            /// <summary>
            /// Each stage eases through FOut over 0.18 s from its TPiece time. The third stage
            /// takes 0.22 s.
            /// </summary>
            internal float[] CrackStages(float tt)
            {
                // Index 0 stays 0 so that entries 1 to 3 line up with TPiece(1) to TPiece(3).
                return new[] {
                    0f,
                    FOut(FK(tt, TPiece(1), 0.18f)),
                    FOut(FK(tt, TPiece(2), 0.18f)),
                    FOut(FK(tt, TPiece(3), 0.22f)),
                };
            }
            internal float CrackGlow(float tt)
            {
                // The baseline is 0.3. Each reached stage adds a lasting 0.18 plus a spike of 0.9
                // that decays at rate 7. Right at TPiece(1), amp is 1.38; one second later that stage
                // adds about 0.18.
                float amp = 0.3f;
                // Stages not yet reached add nothing, so the glow steps up as each TPiece passes.
                for (int i = 1; i <= 3; i++)
                    if (tt >= TPiece(i)) amp += 0.18f + 0.9f * Mathf.Exp(-(tt - TPiece(i)) * 7f);
                // Adds a flare of up to 1.3 that ramps in over the 0.3 s ending at TReveal().
                amp += 1.3f * FK(tt, TReveal() - 0.3f, 0.3f);
                return amp;
            }
            /// <summary>
            /// Each reached stage adds a small pop that decays at rate 12: 0.018, 0.026 and 0.034
            /// for stages 1 to 3. A quadratic swell of up to 0.025 is added in the last 0.3 s
            /// before the reveal. Right at TPiece(3), with earlier pops long decayed, the scale is
            /// about 1.034.
            /// </summary>
            internal float MoldScale(float tt)
            {
                float mg = 1f;
                for (int i = 1; i <= 3; i++)
                    if (tt >= TPiece(i)) mg += (0.018f + 0.008f * (i - 1)) * Mathf.Exp(-(tt - TPiece(i)) * 12f);
                mg += 0.025f * Mathf.Pow(FK(tt, TReveal() - 0.3f, 0.3f), 2f);
                return mg;
            }

            // ─── 카메라 타임라인
            internal void BuildCamKeys()
            {
                // Clearing first keeps repeated rebuilds from piling up rows. Each row is a time
                // followed by three values that CamAt interpolates into the x, y and z of its
                // result.
                CAM.Clear();
                CAM.Add(new[] { 0f, 1f, 190f, 330f });
                CAM.Add(new[] { TDrop, 1.2f, 150f, 285f });
                CAM.Add(new[] { TDropEnd, 1.26f, 142f, 270f });
                CAM.Add(new[] { TTilt() + 0.2f, 1.14f, 162f, 318f });
                CAM.Add(new[] { TPour() + 0.35f, 1.2f, 192f, 392f });
                CAM.Add(new[] { TPourEnd(), 1.3f, 200f, 452f });
                CAM.Add(new[] { TOpen() + 0.3f, 1.42f, 200f, 462f });
                CAM.Add(new[] { TReveal(), 1.34f, 200f, 458f });
                CAM.Add(new[] { TCard() + 0.55f, 1f, 190f, 320f });
                // The row at 999 repeats the final values, so any tt up to 999 finds a segment to
                // interpolate.
                CAM.Add(new[] { 999f, 1f, 190f, 320f });
            }
            internal Vector3 CamAt(float tt)
            {
                // Keyframes are rebuilt on every call, so they follow the current phase times from
                // TTilt(), TPour() and the rest. Rows must stay in ascending time order for the search
                // below.
                BuildCamKeys();
                // Finds the first row whose time is at or after tt and blends from the row before
                // it. The blend factor is the FK fraction of that segment, shaped by FSmooth.
                for (int i = 1; i < CAM.Count; i++)
                    if (tt <= CAM[i][0])
                    {
                        var a = CAM[i - 1]; var b = CAM[i];
                        float f = FSmooth(FK(tt, a[0], b[0] - a[0]));
                        return new Vector3(Mathf.Lerp(a[1], b[1], f), Mathf.Lerp(a[2], b[2], f), Mathf.Lerp(a[3], b[3], f));
                    }
                // Past the last row, this returns the same values the final rows hold.
                return new Vector3(1f, 190f, 320f);
            }
            internal void HitStop(float s)
            {
                // Hit stop only applies below speed 40. The end time uses the real-time clock,
                // which Time.timeScale does not affect. A later call replaces stopUntil, so it can
                // also shorten a pending stop.
                if (speed < 40f) stopUntil = Time.realtimeSinceStartup + s;
            }
            /// <summary>
            /// Each flash is stored with the current show time t as its start, together with its
            /// color, alpha and duration.
            /// </summary>
            internal void Flash(Color c, float a, float d)
                { flashes.Add((c, a, t, d)); }
            /// <summary>
            /// Shakes are stamped with the current t, the same way flashes are.
            /// </summary>
            internal void Shake(float a, float d)
                { shakes.Add((a, t, d)); }
            internal void Spray(float x, float y, int n, Color c1, Color c2, float s0, float s1, float g, float life)
            {
                // Each particle gets a random direction and a speed between s0 and s1.
                for (int i = 0; i < n; i++)
                {
                    // 6.283 is about 2π, so Rand01() is spread over the full circle. Subtracting
                    // 0.35·sp from vy tilts the spray upward, since UI y grows downward.
                    float ang = Rand01() * 6.283f, sp = s0 + Rand01() * (s1 - s0);
                    // Lifetime is scaled to 0.6–1.2 of life and size falls in 1.6–3.8. Even
                    // indices take c1 and odd ones take c2, so the colors alternate.
                    parts.Add(new FxQ
                    {
                        x = x, y = y, vx = Mathf.Cos(ang) * sp, vy = Mathf.Sin(ang) * sp - sp * 0.35f, g = g,
                        life = life * (0.6f + Rand01() * 0.6f), sz = 1.6f + Rand01() * 2.2f,
                        c = (i % 2 == 0 ? c1 : c2)
                    });
                }
            }

            /// <summary>
            /// Returns early when the text is unchanged. A null or empty caption is hidden through
            /// opacity instead of being removed.
            /// </summary>
            internal void SetCaption(string s)
                { if (cap.text == s) return; cap.text = s; cap.style.opacity = string.IsNullOrEmpty(s) ? 0f : 1f; }

            /// <summary>
            /// Sets built so that DrawMold may draw. up is true only for a tier gain of at least
            /// one without a burst.
            /// </summary>
            internal void BuildReveal()
            {
                built = true;
                up = owner._fuseTier >= 1 && !owner._fuseBurst;
                burst = owner._fuseBurst;
                shapeId = owner._fuseReward;
                if (burst || shapeId == null)
                {
                    var pool = new List<string>();
                    int rar = (int)Items.RarityOf(oreId);
                    foreach (var d in Items.All)
                        if (d != null && d.Kind == ItemKind.Equip && d.rarity == rar && d.CanAppraise && ItemArt.Tex(d.id) != null && !d.id.EndsWith("_hi") && !d.id.EndsWith("_lo"))
                            pool.Add(d.id);
                    shapeId = pool.Count > 0 ? pool[rnd.Next(pool.Count)] : "eq_pick_basic";
                }
                itemT = ItemArt.Tex(shapeId);
                silT = ItemArt.Silhouette(shapeId);
                // A burst uses a fixed red rim color. Otherwise the rim takes the chosen shape's
                // rarity color.
                rc = burst ? (Color)new Color32(0xE0, 0x39, 0x39, 0xFF) : Rarities.Color(Items.RarityOf(shapeId));
                // The silhouette goes on all five cavity and slag layers. The sizing loop below
                // runs even when silT is null.
                if (silT != null)
                {
                    cavEdge.style.backgroundImage = new StyleBackground(silT);
                    cavDark.style.backgroundImage = new StyleBackground(silT);
                    fillSil.style.backgroundImage = new StyleBackground(silT);
                    slagLi.style.backgroundImage = new StyleBackground(silT);
                    slagRi.style.backgroundImage = new StyleBackground(silT);
                }
                foreach (var e in new[] { cavEdge, cavDark, fillSil, slagLi, slagRi })
                    e.style.backgroundSize = new BackgroundSize(Length.Percent(100f), Length.Percent(100f));
                if (itemT != null)
                {
                    fillDet.style.backgroundImage = new StyleBackground(itemT);
                    coolArt.style.backgroundImage = new StyleBackground(itemT);
                    revItem.style.backgroundImage = new StyleBackground(itemT);
                    foreach (var e in new[] { fillDet, coolArt, revItem })
                        e.style.backgroundSize = new BackgroundSize(Length.Percent(100f), Length.Percent(100f));
                }
                // Each shard element covers the full 250×171 box at MOLD and pivots at its seed.
                // It starts hidden.
                shards = MakeShards(moldT, silT, rc);
                foreach (var s in shards)
                {
                    s.el = FxEl(shardBox, s.tex);
                    FxPlace(s.el, MOLD.x, MOLD.y, 250, 171);
                    s.el.style.transformOrigin = new TransformOrigin(s.sx, s.sy);
                    s.el.style.display = DisplayStyle.None;
                }
            }

            /// <summary>
            /// 틀이 깨질 때의 표면 파편 — 틀 그림을 9칸(3×3, 씨앗은 rnd로 흔든다)의 가장 가까운 씨앗
            /// 영역으로 나누고, 가운데 108×108 틀 구멍에서 sil이 불투명한 곳은 비워 둔다(그 자리엔
            /// 보물이나 잔해가 남는다). sx·sy는 250×171 상자 기준 회전축, vx·vy는 px/s, w는 rad/s.
            /// 틀 그림이 없거나 읽을 수 없으면 빈 목록.
            /// </summary>
            internal List<FxShard> MakeShards(Texture2D mold, Texture2D sil, Color rim)
            {
                var list = new List<FxShard>();
                if (mold == null) return list;
                // sp stays null if there is no silhouette or it can't be read. In that case Hole()
                // never cuts anything out.
                Color32[] mp, sp = null;
                // GetPixels32 throws on a texture that isn't readable. That case yields an empty
                // list instead of an error.
                try { mp = mold.GetPixels32(); } catch { return list; }
                if (sil != null) { try { sp = sil.GetPixels32(); } catch { sp = null; } }
                int W = mold.width, H = mold.height;
                if (W <= 0 || H <= 0) return list;
                const int n = 9;
                var seedX = new float[n]; var seedY = new float[n];
                for (int k = 0; k < n; k++)
                {
                    // Each seed is jittered within the middle 60% of its third of the 3×3 grid.
                    // For the center seed k = 4 with Rand01() = 0.5, that gives (1 + 0.2 + 0.3) /
                    // 3 · W = 0.5·W.
                    seedX[k] = (k % 3 + 0.2f + 0.6f * Rand01()) / 3f * W;
                    seedY[k] = (k / 3 + 0.2f + 0.6f * Rand01()) / 3f * H;
                }
                // y counts from the top here; texture rows run bottom-up.
                var cell = new byte[W * H];
                // Assigns every pixel to its nearest seed, which forms Voronoi cells. The cost
                // grows as W·H·9 distance checks.
                for (int y = 0; y < H; y++)
                    for (int x = 0; x < W; x++)
                    {
                        int best = 0; float bestD = float.MaxValue;
                        for (int k = 0; k < n; k++)
                        {
                            float dx = x - seedX[k], dy = y - seedY[k], d2 = dx * dx + dy * dy;
                            if (d2 < bestD) { bestD = d2; best = k; }
                        }
                        // A byte is enough, since seed indices run 0 to 8.
                        cell[y * W + x] = (byte)best;
                    }
                // 틀 구멍: 250×171 상자에서 (71, 54)부터 108×108.
                float hx0 = 71f / 250f * W, hy0 = 54f / 171f * H, hw = 108f / 250f * W, hh = 108f / 171f * H;
                // Maps a top-down pixel inside the hole rectangle to a silhouette pixel, flipping
                // the row because textures are stored bottom-up. It is true where the silhouette
                // alpha is at least 20, and false everywhere outside the rectangle.
                bool Hole(int x, int y)
                {
                    if (sp == null || x < hx0 || y < hy0 || x >= hx0 + hw || y >= hy0 + hh) return false;
                    int sx = Mathf.Clamp((int)((x - hx0) / hw * sil.width), 0, sil.width - 1);
                    int sy = Mathf.Clamp((int)((y - hy0) / hh * sil.height), 0, sil.height - 1);
                    return sp[(sil.height - 1 - sy) * sil.width + sx].a >= 20;
                }
                // Shard rims are the rim color moved 55% toward white.
                Color32 edge = Color.Lerp(rim, Color.white, 0.55f);
                // Each cell gets its own full-size texture. Pixels outside the cell stay at the
                // default transparent Color32, so every shard lines up with the whole mold
                // picture.
                for (int k = 0; k < n; k++)
                {
                    var px = new Color32[W * H];
                    bool any = false;
                    for (int y = 0; y < H; y++)
                        for (int x = 0; x < W; x++)
                        {
                            if (cell[y * W + x] != k) continue;
                            Color32 c = mp[(H - 1 - y) * W + x];
                            if (c.a < 20 || Hole(x, y)) continue;
                            any = true;
                            // A pixel counts as border when any of its four neighbors belongs to
                            // another cell. Only cells are compared here, not the hole.
                            bool border = (x + 1 < W && cell[y * W + x + 1] != k) || (x > 0 && cell[y * W + x - 1] != k)
                                || (y + 1 < H && cell[(y + 1) * W + x] != k) || (y > 0 && cell[(y - 1) * W + x] != k);
                            // Border pixels keep the source alpha but take the edge color.
                            px[(H - 1 - y) * W + x] = border ? new Color32(edge.r, edge.g, edge.b, c.a) : c;
                        }
                    // A cell with no visible pixels makes no shard, so the list can hold fewer
                    // than nine.
                    if (!any) continue;
                    var tex = new Texture2D(W, H, TextureFormat.RGBA32, false);
                    tex.filterMode = FilterMode.Bilinear;
                    tex.wrapMode = TextureWrapMode.Clamp;
                    tex.SetPixels32(px);
                    tex.Apply();
                    // 가운데에서 바깥쪽으로 튀고 살짝 솟았다가 떨어진다.
                    float ox = seedX[k] / W - 0.5f, oy = seedY[k] / H - 0.5f;
                    // The pivot is stored in 250×171 box units. ox and oy run from -0.5 to 0.5, so
                    // outer shards fly faster. A center seed (ox = oy = 0) gets only jitter
                    // sideways and a vy between -80 and -160, which is upward.
                    list.Add(new FxShard
                    {
                        tex = tex,
                        sx = seedX[k] / W * 250f,
                        sy = seedY[k] / H * 171f,
                        vx = ox * 320f + RandSigned() * 60f,
                        vy = oy * 160f - 80f - Rand01() * 80f,
                        w = RandSigned() * 4f,
                    });
                }
                return list;
            }

            internal void Close()
            {
                // The done flag makes closing run once, since the OK button, a click after TDone()
                // and Again all end here.
                if (done) return;
                done = true;
                // The job is paused before the overlay leaves the hierarchy.
                job?.Pause();
                over.RemoveFromHierarchy();
                owner._gacha = null;
                // Shard textures are made for each show in BuildReveal and released here.
                if (shards != null)
                    foreach (var s in shards)
                        if (s.tex != null) UnityEngine.Object.Destroy(s.tex);
                // The held callback is taken and cleared before it runs, so it fires at most once.
                // _fuseQuiet is set for its duration and reset in finally even if it throws.
                // ReopenAfterFx comes after.
                var hold = owner._fuseHold;
                owner._fuseHold = null;
                owner._fuseQuiet = true;
                try { hold?.Invoke(); }
                finally { owner._fuseQuiet = false; }
                owner.ReopenAfterFx();
            }

            internal void OnClick(ClickEvent e)
            {
                e.StopPropagation();
                // StopPropagation keeps the click off elements underneath. Before TDone(), a click
                // only asks to skip ahead.
                if (t >= TDone()) { Close(); return; }
                skipReq = true;
            }

            /// <summary>
            /// Labels are placed around cy, the overlay's vertical middle, so the overlay must
            /// already have a layout.
            /// </summary>
            internal void ShowResult()
            {
                float cy = over.layout.height / 2f;
                // A burst shows a failure title and a line naming the ore and oreTotal, formatted
                // with N0. It then returns before any reward UI is built.
                if (burst)
                {
                    var title = new Label("조합 실패…");
                    title.AddToClassList("fx-rname");
                    title.style.color = (Color)new Color32(0xFF, 0x7A, 0x6A, 0xFF);
                    title.style.top = cy - 2f;
                    ui.Add(title);
                    var lost = new Label("쇳물이 굳어 버렸어요 · " + Items.NameOf(oreId) + " " + oreTotal.ToString("N0") + "개가 사라졌어요");
                    lost.AddToClassList("fx-rsub");
                    lost.style.top = cy + 26f;
                    ui.Add(lost);
                    foreach (var l in new[] { title, lost }) l.pickingMode = PickingMode.Ignore;
                    return;
                }
                var rar = Items.RarityOf(shapeId);
                var nameCol = Color.Lerp(rc, Color.white, 0.3f);
                var name = new Label(Items.NameOf(shapeId));
                name.AddToClassList("fx-rname");
                name.style.color = nameCol;
                name.style.top = cy - 2f;
                ui.Add(name);
                // The tier text is "two up" for 2 or more, "one up" for 1, "one down" for a
                // negative tier, and empty for 0.
                string tierTxt = owner._fuseTier >= 2 ? "두 등급 위!!" : owner._fuseTier == 1 ? "한 등급 위!" : owner._fuseTier < 0 ? "한 등급 아래…" : "";
                // In batch mode (_fuseGroups set), the best-of-batch note replaces the tier text
                // and the unappraised tag.
                var sub = new Label(Rarities.Name(rar) + " · " + (owner._fuseGroups != null ? "여러 묶음 중 가장 좋은 것" : (tierTxt != "" ? tierTxt + " · " : "") + "미감정"));
                sub.AddToClassList("fx-rsub");
                sub.style.top = cy + 26f;
                ui.Add(sub);
                name.pickingMode = sub.pickingMode = PickingMode.Ignore;
                // The stamp's second line shows the rarity before the gain, rar minus the tier,
                // clamped at 0. For rar 3 and tier 2, it reads rarity 1 → 3. userData keeps the
                // time the stamp appeared.
                if (up)
                {
                    var stamp = new VisualElement();
                    stamp.AddToClassList("fx-stamp");
                    stamp.pickingMode = PickingMode.Ignore;
                    stamp.style.top = cy - 262f;
                    var stampT = new Label(owner._fuseTier >= 2 ? "대박! 두 등급 위" : "등급 상승!");
                    stampT.AddToClassList("fx-stamp-t");
                    stamp.Add(stampT);
                    var stampS = new Label(Rarities.Name((Rarity)Mathf.Max(0, (int)rar - owner._fuseTier)) + " → " + Rarities.Name(rar));
                    stampS.AddToClassList("fx-stamp-s");
                    stamp.Add(stampS);
                    ui.Add(stamp);
                    stamp.userData = t;
                }
                if (owner._fuseGroups != null)
                {
                    var box = new VisualElement();
                    box.AddToClassList("fx-batch");
                    box.pickingMode = PickingMode.Ignore;
                    box.style.top = cy + 52f;
                    ui.Add(box);
                    int total = 0, bursts = 0;
                    var byRar = new SortedDictionary<int, int>();
                    // Burst groups count only toward bursts. Every other group adds its count
                    // under its reward's rarity.
                    foreach (var g in owner._fuseGroups)
                    {
                        total += g.n;
                        if (g.burst) bursts += g.n;
                        else
                        {
                            int k = (int)Items.RarityOf(g.reward);
                            byRar[k] = (byRar.ContainsKey(k) ? byRar[k] : 0) + g.n;
                        }
                    }
                    var head = new VisualElement();
                    head.AddToClassList("fx-batch-h");
                    box.Add(head);
                    // The header counts only equipment that did not burst. The burst total is
                    // appended only when it is above zero.
                    var headT = new Label("장비 " + (total - bursts).ToString("N0") + "개" + (bursts > 0 ? " · 터짐 " + bursts : ""));
                    headT.AddToClassList("fx-batch-t");
                    head.Add(headT);
                    var chips = new VisualElement();
                    chips.style.flexDirection = FlexDirection.Row;
                    head.Add(chips);
                    // SortedDictionary keys come out ascending, so reversing them puts the highest
                    // rarity chip first.
                    var keys = new List<int>(byRar.Keys);
                    keys.Reverse();
                    foreach (var k in keys)
                    {
                        var chip = new Label(Rarities.Name((Rarity)k) + " " + byRar[k].ToString("N0"));
                        chip.AddToClassList("fx-chip");
                        chip.style.backgroundColor = Rarities.Color((Rarity)k);
                        chips.Add(chip);
                    }
                    var grid = new VisualElement();
                    grid.AddToClassList("fx-grid");
                    box.Add(grid);
                    var sorted = new List<FuseAgg>(owner._fuseGroups);
                    // Non-burst groups sort first. Within the same burst state, higher reward
                    // rarity comes first.
                    sorted.Sort((a, b) => a.burst == b.burst
                        ? ((int)Items.RarityOf(b.reward)).CompareTo((int)Items.RarityOf(a.reward))
                        : !a.burst ? -1 : 1);
                    int idx = 0;
                    foreach (var g in sorted)
                    {
                        if (g.burst) continue;
                        // idx is shared across groups, so the grid holds at most 27 cells in
                        // total. Each cell starts at opacity 0 and carries its index in userData.
                        for (int j = 0; j < g.n && idx < 27; j++, idx++)
                        {
                            var cell = new VisualElement();
                            cell.AddToClassList("fx-mi");
                            var col = Rarities.Color(Items.RarityOf(g.reward));
                            cell.style.borderTopColor = cell.style.borderBottomColor = cell.style.borderLeftColor = cell.style.borderRightColor = col;
                            cell.style.backgroundColor = WithA(col, 0.14f);
                            cell.Add(new ItemArt(g.reward, 26f));
                            cell.userData = idx;
                            cell.style.opacity = 0f;
                            grid.Add(cell);
                        }
                    }
                }
                else
                {
                    // A single-result show gets the bag hint instead of a grid. It sits in a
                    // 250-wide band centered across the overlay.
                    var hint = new Label("가방에 넣었어요 · 감정하면 옵션이 정해져요");
                    hint.AddToClassList("fx-hint");
                    hint.pickingMode = PickingMode.Ignore;
                    hint.style.top = cy + 56f;
                    hint.style.left = (over.layout.width - 250f) / 2f;
                    hint.style.right = StyleKeyword.Auto;
                    ui.Add(hint);
                }
            }

            internal void ShowButtons()
            {
                var btns = new VisualElement();
                btns.AddToClassList("ap-btns");
                btns.style.position = Position.Absolute;
                ui.Add(btns);
                var ok = new Button(Close) { text = "확인" };
                ok.AddToClassList("ap-btn");
                ok.AddToClassList("ap-ok");
                btns.Add(ok);
                // At least one fuse count is assumed, so a fuseCount of 0 still needs lots ore.
                // For example, lots 3 gives need 3. The retry button appears only when the bag
                // holds that many.
                int need = lots * Mathf.Max(1, owner._s.fuseCount);
                if (owner.BagCount(oreId) >= need)
                {
                    var more = new Button(Again) { text = burst ? "다시 조합" : "한 번 더 조합" };
                    more.AddToClassList("ap-btn");
                    more.AddToClassList("ap-more");
                    btns.Add(more);
                }
                // Like the stamp, the button row records the show time it appeared in userData.
                btns.userData = t;
            }

            internal void Again()
            {
                // Close runs first, including the held callback and the reopen. Only then does a
                // new show start with the same ore, lots and send.
                Close();
                owner.FuseFx(oreId, lots, send);
            }

            // 도가니를 매단 사슬 한 가닥 — 고리와 같은 색으로 어둡고 굵게, 밝고 가늘게 두 번 긋는다.
            internal struct ChainPainter { public Painter2D p; }
            void DrawChainStrand(Vector2 a, Vector2 b, ref ChainPainter c)
            {
                // The dark thick stroke goes down first and the light thin one on top. Swapping
                // them would hide the highlight.
                var p = c.p;
                p.strokeColor = new Color32(0x1B, 0x1C, 0x20, 0xFF); p.lineWidth = 3.5f;
                p.BeginPath(); p.MoveTo(a); p.LineTo(b); p.Stroke();
                p.strokeColor = new Color32(0x7A, 0x80, 0x8A, 0xFF); p.lineWidth = 1.5f;
                p.BeginPath(); p.MoveTo(a); p.LineTo(b); p.Stroke();
            }

            /// <summary>
            /// Draws nothing from TReveal() on. Two strands run from points on the tilted vessel to
            /// a gate ring 122 above the pivot, and a third goes from the gate up to y = -60.
            /// </summary>
            internal void DrawChains(Painter2D p, float w, float h)
            {
                ChainPainter lineCtx;
                lineCtx.p = p;
                if (t >= TReveal()) return;
                // wob adds a small sway on top of the tilt, so the chains swing with the vessel.
                float rot = TiltAngle(t) + wob * 0.06f;
                Vector2 ar = TiltPoint(new Vector2(-58f, -26f), rot), ge = TiltPoint(new Vector2(52f, -26f), rot);
                var gate = new Vector2(PV.x - 4f, PV.y - 122f);
                DrawChainStrand(ar, gate, ref lineCtx); DrawChainStrand(ge, gate, ref lineCtx); DrawChainStrand(gate, new Vector2(gate.x, -60f), ref lineCtx);
                p.strokeColor = new Color32(0x1B, 0x1C, 0x20, 0xFF); p.lineWidth = 3.5f;
                p.BeginPath(); p.Arc(gate, 6f, (Angle)0f, (Angle)360f, ArcDirection.Clockwise); p.Stroke();
                p.strokeColor = new Color32(0x7A, 0x80, 0x8A, 0xFF); p.lineWidth = 1.5f;
                p.BeginPath(); p.Arc(gate, 6f, (Angle)0f, (Angle)360f, ArcDirection.Clockwise); p.Stroke();
            }
            // 타원 위의 n개 점 — 중심 c, 반지름 rx·ry, rot(라디안)만큼 돌린다. 각도가 늘어나는 순서라
            // ClipConvex의 자르는 다각형으로 그대로 쓸 수 있다.
            internal static List<Vector2> EllipsePts(Vector2 c, float rx, float ry, float rot, int n)
            {
                var pts = new List<Vector2>(n);
                float cr = Mathf.Cos(rot), sr = Mathf.Sin(rot);
                for (int i = 0; i < n; i++)
                {
                    // Angles step by 2π/n from 0, so an n of 0 gives an empty list. The offset is
                    // rotated by rot the same way TiltPoint rotates.
                    float a = i * Mathf.PI * 2f / n, x = Mathf.Cos(a) * rx, y = Mathf.Sin(a) * ry;
                    pts.Add(new Vector2(c.x + x * cr - y * sr, c.y + x * sr + y * cr));
                }
                return pts;
            }
            // 다각형을 한 색으로 채운다. 잘려서 점이 셋 미만이면 그리지 않는다.
            internal static void FillPoly(Painter2D p, List<Vector2> pts, Color c)
            {
                // A null list is skipped the same way a short one is.
                if (pts == null || pts.Count < 3) return;
                p.fillColor = c;
                p.BeginPath();
                p.MoveTo(pts[0]);
                for (int i = 1; i < pts.Count; i++) p.LineTo(pts[i]);
                p.ClosePath();
                p.Fill(FillRule.NonZero);
            }
            // 쇳물
            internal void DrawMelt(Painter2D p, float w, float h)
            {
                if (t >= TReveal()) return;
                float rot = TiltAngle(t) + wob * 0.06f;
                float pc = HeatLevel(t);
                Color mc = MeltColor(t, pc);
                // O is the vessel opening. The 50×14 bowl ellipse clips every melt layer, and a
                // dimmer 47×13 glow is drawn under them with alpha 0.3·pc.
                var O = new Vector2(CPX + OPEN.x, CPY + OPEN.y);
                var bowl = EllipsePts(O, 50f, 14f, 0f, 28);
                FillPoly(p, EllipsePts(O, 47f, 13f, 0f, 28), WithA(mc, 0.3f * pc));
                float lot2 = MeltAmount(t);
                // Near-empty melt (0.005 or less) draws no surface, bubbles or ripples.
                if (lot2 > 0.005f)
                {
                    // fi is 0 before TTilt(), eases between TTilt() and TPour(), then stays 1, which
                    // slides the surface from OPEN toward the lip.
                    float fi = t < TTilt() ? 0f : t < TPour() ? FIO(FK(t, TTilt(), TPour() - TTilt())) : 1f;
                    // Before tilting, the surface rises with the amount. For example, lot2 = 0.5
                    // puts it at OPEN.y + 16.
                    var P = new Vector2(CPX + Mathf.Lerp(OPEN.x, LIP.x - 14f, fi), CPY + Mathf.Lerp(OPEN.y + 26f - 20f * Mathf.Min(1f, lot2), LIP.y + 7f, fi));
                    // The half-width grows from 26 to 54, reaching the cap at about lot2 = 0.71,
                    // and the height is 0.27 of the width. For example, lot2 = 0.5 gives hw = 45.6
                    // and hh ≈ 12.3.
                    float hw = 26f + 28f * Mathf.Min(1f, lot2 * 1.4f), hh = hw * 0.27f;
                    // The surface layers turn by -rot, opposite to the vessel tilt. Three nested
                    // ellipses get brighter toward an offset hot spot.
                    var body = ClipConvex(EllipsePts(P, hw, hh, -rot, 28), bowl);
                    FillPoly(p, body, MeltColor(t, 0.8f));
                    FillPoly(p, ClipConvex(EllipsePts(P + new Vector2(-hw * 0.15f, -hh * 0.2f), hw * 0.7f, hh * 0.6f, -rot, 28), bowl), MeltColor(t, 0.92f));
                    FillPoly(p, ClipConvex(EllipsePts(P + new Vector2(-hw * 0.25f, -hh * 0.3f), hw * 0.35f, hh * 0.3f, -rot, 28), bowl), MeltColor(t, 1f));
                    foreach (var b in bubbles)
                    {
                        // A bubble starts at b.z and lives 0.5 s. Its ring grows from radius 1.5
                        // to 4.5 while fading out.
                        float age = (t - b.z) / 0.5f; if (age < 0 || age > 1) continue;
                        p.strokeColor = WithA(MeltColor(t, 1f), (1f - age) * 0.9f); p.lineWidth = 1.2f;
                        p.BeginPath(); p.Arc(P + new Vector2(b.x * hw / 60f, b.y), b.y * 0f + 1.5f + 3f * age, (Angle)0f, (Angle)360f, ArcDirection.Clockwise); p.Stroke();
                    }
                    foreach (var rp in ripples)
                    {
                        // A ripple starts at rp.y and lives 0.6 s. It widens from 6 to 42 at a
                        // quarter of its width in height and fades from alpha 0.25.
                        float age = (t - rp.y) / 0.6f; if (age < 0 || age > 1) continue;
                        FillPoly(p, ClipConvex(EllipsePts(P + new Vector2(rp.x, 0f), 6f + age * 36f, (6f + age * 36f) * 0.24f, -rot, 28), bowl), WithA(MeltColor(t, 1f), (1f - age) * 0.25f));
                    }
                }
            }
            internal void DrawMold(Painter2D p, float w, float h)
            {
                CrackPainter paintCtx;
                paintCtx.p = p;
                // BuildReveal() must have run first, since rc, silT and shards come from it.
                if (t >= TReveal() || !built) return;
                // sA ramps from 0 to 1 over 0.9 s from TCool() and darkens the channel.
                float sA = FK(t, TCool(), 0.9f);
                // A burst cools to a dark reddish brown. Other casts cool to gray.
                Color dc = burst ? new Color32(0x1D, 0x14, 0x11, 0xFF) : new Color32(0x3A, 0x3F, 0x46, 0xFF);
                // The channel shape shows from just after TPour() until half a second after TPourEnd(),
                // shifting toward the dark color dc by sA.
                if (t >= TPour() + 0.1f && t < TPourEnd() + 0.5f)
                {
                    // Alpha drops from 1 to 0.4 over the half second after TPourEnd().
                    Color nc = Color.Lerp(MeltColor(t, 0.95f), dc, sA); nc.a = 1f - FK(t, TPourEnd(), 0.5f) * 0.6f;
                    p.fillColor = nc;
                    p.BeginPath();
                    p.MoveTo(new Vector2(108f, 30f)); p.LineTo(new Vector2(142f, 30f)); p.LineTo(new Vector2(129f, 48f)); p.LineTo(new Vector2(129f, 56f)); p.LineTo(new Vector2(121f, 56f)); p.LineTo(new Vector2(121f, 48f)); p.ClosePath(); p.Fill(FillRule.NonZero);
                }
                // The cracks are drawn in four passes from wide to thin: a rim-colored halo, a
                // near-black core, a bright line and a near-white highlight. The glow scales their
                // alpha, capped at 1. At amp = 1.38, the third pass gets 0.62 and the fourth 0.83.
                if (t >= TOpen())
                {
                    CrackProgress progCtx;
                    progCtx.pr = CrackStages(t);
                    float amp = CrackGlow(t);
                    DrawCracks(6f, WithA(rc, 0.1f * amp), ref paintCtx, ref progCtx); DrawCracks(3.1f, new Color(0.030f, 0.020f, 0.012f, 0.96f), ref paintCtx, ref progCtx); DrawCracks(1.4f, WithA(Color.Lerp(rc, Color.white, 0.25f), Mathf.Min(1f, 0.45f * amp)), ref paintCtx, ref progCtx); DrawCracks(0.55f, WithA(Color.Lerp(rc, Color.white, 0.8f), Mathf.Min(1f, 0.35f + 0.35f * amp)), ref paintCtx, ref progCtx);
                }
            }
        }
    }
}
