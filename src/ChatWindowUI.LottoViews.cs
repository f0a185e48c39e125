/*
 * Nested helpers for ChatWindowUI's lottery screens. Tick drives a timed effect: a ticket pops in
 * and shatters, orbs fly to a target point, a puff and a banner play, and the banner then flies
 * into the hot pill. The lobby, last-draw and pick context classes hold the references their UI
 * handlers need. LottoCellCtx toggles an index in the shared pick list and calls Refresh to redraw
 * every cell and the chosen row. LottoRaceRun maps elapsed time onto race time and paints the
 * course with Painter2D.
 */
using System;
using System.Collections.Generic;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        private sealed partial class HotUseFxRun
        {
            /// <summary>
            /// Every style is set from the absolute time t, not stepped from the last frame, so
            /// skipped frames do no harm. The overlay plays from 0 to 2.3 s, orbs start at 1.45 s,
            /// landing happens at 2.05 s, the banner plays after that, and Finish runs at 5.3 s. It
            /// must keep being called until Finish.
            /// </summary>
            internal void Tick()
            {
                // If the root is no longer attached to a panel, the run ends at once instead of
                // writing styles to UI that is not shown.
                if (owner._root.panel == null)
                {
                    Finish();
                    return;
                }
                // jump is added to the elapsed time, so a positive jump starts the timeline
                // further along.
                float t = Time.realtimeSinceStartup - t0 + jump;
                if (!overGone)
                {
                    // Dim ramps from 0 to 0.55 over the first 0.25 s and fades out between 1.9 and
                    // 2.3 s; at t=2.1 it is 0.55·1·(1−0.5)=0.275.
                    dim.style.opacity = 0.55f * Mathf.Clamp01(t / 0.25f) * (1f - Mathf.Clamp01((t - 1.9f) / 0.4f));
                    if (t < 1.25f)
                    {
                        // The ticket scales in through FfBack over 0.3 s and then holds at 1.
                        float s = t < 0.3f ? FfBack(t / 0.3f) : 1f;
                        // Shake begins at 0.6 s, and its amplitude grows linearly to full at 1.2
                        // s, oscillating at 60 rad/s.
                        float shake = t > 0.6f ? Mathf.Sin(t * 60f) * 4f * U * Mathf.Clamp01((t - 0.6f) / 0.6f) : 0f;
                        ticket.style.scale = new Scale(new Vector2(s, s));
                        ticket.style.translate = new Translate(shake, 0f);
                        ticket.style.rotate = new Rotate(-5f + shake * 0.3f);
                        glow.style.opacity = 0.55f * Mathf.Clamp01((t - 0.4f) / 0.7f);
                        cap.style.opacity = Mathf.Clamp01((t - 0.3f) / 0.2f);
                    }
                    else
                    {
                        // d counts from the 1.25 s break, when the whole ticket is hidden and its
                        // two halves take over.
                        float d = t - 1.25f;
                        ticket.style.display = DisplayStyle.None;
                        glow.style.opacity = Mathf.Max(0f, 0.55f - d);
                        cap.style.opacity = Mathf.Max(0f, 1f - d * 3f);
                        hl.style.display = DisplayStyle.Flex;
                        hr.style.display = DisplayStyle.Flex;
                        // The halves move to opposite sides. The vertical term 300d²−60d first
                        // lifts and then drops: −3·U at d=0.1, 0 at d=0.2 and 45·U at d=0.5.
                        foreach (var (half, side) in new[] { (hl, -1f), (hr, 1f) })
                        {
                            half.style.translate = new Translate(side * (40f + 260f * d) * U, (300f * d * d - 60f * d) * U);
                            half.style.rotate = new Rotate(side * 80f * d - 5f);
                            // The halves fade out between d=0.4 and d=0.9.
                            half.style.opacity = 1f - Mathf.Clamp01((d - 0.4f) / 0.5f);
                        }
                        // A short white-out runs from 0.8 down to 0 over the first 0.12 s after
                        // the break.
                        flash.style.opacity = d < 0.12f ? 0.8f * (1f - d / 0.12f) : 0f;
                        foreach (var piece in fl)
                        {
                            // Item3 is each piece's lifetime, and once d passes it the piece stays
                            // invisible.
                            if (d > piece.Item3)
                            {
                                piece.Item1.style.opacity = 0f;
                            }
                            else
                            {
                                float k = d / piece.Item3;
                                piece.Item1.style.opacity = 1f - k;
                                // Each piece drifts by its velocity Item2 times d, and the
                                // −60·U·d² term bends it further up the screen over time.
                                piece.Item1.style.translate = new Translate(piece.Item2.x * d, piece.Item2.y * d - 60f * U * d * d);
                                // Pieces shrink toward 0.3 of their size as k reaches 1.
                                piece.Item1.style.scale = new Scale(Vector2.one * (1f - k * 0.7f));
                            }
                        }
                    }
                    // At 2.3 s the overlay is removed exactly once, and overGone skips this whole
                    // branch afterwards. owner._gacha is cleared only if it still refers to this
                    // overlay, so a newer one is left in place.
                    if (t >= 2.3f)
                    {
                        overGone = true;
                        over.RemoveFromHierarchy();
                        if (owner._gacha == over) owner._gacha = null;
                    }
                }

                foreach (var orb in orbs)
                {
                    // Each orb starts at 1.45 s plus its own delay Item3 and travels for 0.55 s.
                    // It is hidden both before it starts and once p reaches 1.
                    float p = Mathf.Clamp01((t - 1.45f - orb.Item3) / 0.55f);
                    if (p <= 0f || p >= 1f)
                    {
                        orb.Item1.style.opacity = 0f;
                    }
                    else
                    {
                        float e = FfEaseIn(p);
                        // The size is read back from the orb's inline width so the orb can be
                        // positioned by its centre.
                        float size = orb.Item1.style.width.value.value;
                        orb.Item1.style.opacity = 1f;
                        orb.Item1.BringToFront();
                        orb.Item1.style.left = Mathf.Lerp(orb.Item2.x, tgt.x, e) - size / 2f;
                        // Item4 sets the arc height: sin(pπ) lifts the orb most at the midpoint of
                        // its path and not at all at either end.
                        orb.Item1.style.top = Mathf.Lerp(orb.Item2.y, tgt.y, e) - Mathf.Sin(p * Mathf.PI) * orb.Item4 - size / 2f;
                    }
                }

                // The landed flag makes this a one-time step. _hotHold is released before
                // RefreshStatus so the refresh sees the new value.
                if (!landed && t >= 2.05f)
                {
                    landed = true;
                    owner._hotHold = false;
                    owner.RefreshStatus();
                    for (int i = 0; i < 12; i++)
                    {
                        // Angles spread ±0.8 rad around straight up (−π/2). Speeds run from 60 to
                        // 150 and sizes from 12 to 26, both times U.
                        float ang = -Mathf.PI / 2f + ((float)rnd.NextDouble() - 0.5f) * 1.6f;
                        float speed = (60f + (float)rnd.NextDouble() * 90f) * U;
                        float size = (12f + (float)rnd.NextDouble() * 14f) * U;
                        VisualElement dot = MakeBox(owner._root, tgt.x - size / 2f, tgt.y - size / 2f, size, size);
                        dot.style.backgroundImage = new StyleBackground(FxSoft());
                        dot.style.unityBackgroundImageTintColor = new Color(1f, 0.6f, 0.18f);
                        puff.Add((dot, new Vector2(Mathf.Cos(ang) * speed, Mathf.Sin(ang) * speed), size));
                    }
                }

                if (landed)
                {
                    // since counts from the 2.05 s landing and times the puff, frame, banner and
                    // pill.
                    float since = t - 2.05f;
                    foreach (var dot in puff)
                    {
                        dot.Item1.style.translate = new Translate(dot.Item2.x * since, dot.Item2.y * since);
                        // The puff dots fade out over 0.7 s while they keep moving outward.
                        dot.Item1.style.opacity = Mathf.Clamp01(1f - since / 0.7f);
                    }
                    if (owner._noticeLine != null)
                    {
                        // The notice line pops from 1.35 back to 1 over 0.12 s.
                        float s = since < 0.12f ? Mathf.Lerp(1.35f, 1f, since / 0.12f) : 1f;
                        owner._noticeLine.style.scale = new Scale(new Vector2(s, s));
                    }
                    foreach (VisualElement edge in frame)
                    {
                        edge.BringToFront();
                        // BringToFront keeps the edges above the puff dots added at landing. Their
                        // glow follows sin over 1.6 s, peaking at 0.8 s, multiplied by a 0.85–1.0
                        // flicker at 20 rad/s.
                        edge.style.opacity = 0.75f * Mathf.Sin(Mathf.Clamp01(since / 1.6f) * Mathf.PI) * (0.85f + 0.15f * Mathf.Sin(t * 20f));
                    }
                    // The banner starts 0.1 s after landing, stays up until bandT reaches 2.3 s,
                    // and then flies to the pill over 0.5 s.
                    float bandT = since - 0.1f;
                    band.BringToFront();
                    float fly = Mathf.Clamp01((bandT - 2.3f) / 0.5f);
                    float flyE = FfEaseIn(fly);
                    if (bandT < 2.3f)
                    {
                        band.style.opacity = Mathf.Clamp01(bandT / 0.25f);
                        // The banner fades in over 0.25 s and slides down from −30·U into place.
                        band.style.translate = new Translate(0f, (1f - FfEaseOut(bandT / 0.35f)) * -30f * U);
                        // The pill stays hidden while the banner is up, so the banner appears to
                        // turn into it.
                        if (owner._hotPill != null) owner._hotPill.style.opacity = 0f;
                    }
                    else if (fly < 1f)
                    {
                        // The target is the pill's rectangle in root coordinates once it has a
                        // positive laid-out width. Until then it is a 160×24 (times U) rectangle
                        // centred horizontally just above bandY.
                        Rect to = owner._hotPill == null || !(owner._hotPill.worldBound.width > 0f)
                            ? new Rect(W / 2f - 80f * U, bandY - 2f * U, 160f * U, 24f * U)
                            : owner.RootRect(owner._hotPill);
                        band.style.translate = new Translate(0f, 0f);
                        band.style.opacity = 1f;
                        band.style.left = Mathf.Lerp(18f * U, to.x, flyE);
                        band.style.top = Mathf.Lerp(bandY, to.y, flyE);
                        band.style.width = Mathf.Lerp(W - 36f * U, to.width, flyE);
                        band.style.height = Mathf.Lerp(54f * U, to.height, flyE);
                        // The corner radius moves from 14 to half the target height, so the banner
                        // ends with a pill shape.
                        float radius = Mathf.Lerp(14f, to.height / 2f, flyE);
                        band.style.borderTopLeftRadius = band.style.borderTopRightRadius = band.style.borderBottomLeftRadius = band.style.borderBottomRightRadius = radius;
                        // The banner's contents fade out during the first half of the flight, from
                        // fly 0 to 0.5.
                        float fade = 1f - Mathf.Clamp01(fly / 0.5f);
                        bi.style.opacity = fade;
                        bt.style.opacity = fade;
                        bs.style.opacity = fade;
                        if (owner._hotPill != null) owner._hotPill.style.opacity = 0f;
                    }
                    else
                    {
                        band.style.display = DisplayStyle.None;
                        if (owner._hotPill != null)
                        {
                            owner._hotPill.style.opacity = 1f;
                            // pop counts from the end of the flight, and the pill scales from 1.18
                            // back to 1 over 0.14 s.
                            float pop = bandT - 2.3f - 0.5f;
                            float s = pop < 0.14f ? Mathf.Lerp(1.18f, 1f, pop / 0.14f) : 1f;
                            owner._hotPill.style.scale = new Scale(new Vector2(s, s));
                        }
                    }
                }

                // Scale and opacity are set from elapsed time, so the last frame may stop mid-pop.
                // These lines force the final values before Finish ends the run.
                if (t >= 5.3f)
                {
                    if (owner._noticeLine != null) owner._noticeLine.style.scale = new Scale(Vector2.one);
                    if (owner._hotPill != null)
                    {
                        owner._hotPill.style.opacity = 1f;
                        owner._hotPill.style.scale = new Scale(Vector2.one);
                    }
                    Finish();
                }
            }
        }

        /// <summary>
        /// Holds what the lobby's handlers need: the remaining-time label, the lottery view and the
        /// row that takes the tier cards.
        /// </summary>
        private sealed class LottoLobbyCtx
        {
            public Label left;
            public ChatWindowUI owner;
            public LottoView v;
            public VisualElement tiers;

            internal void UpdateLeft()
            {
                // The remaining time is drawAt minus the current milliseconds. The carry-over part
                // is added only when carry is above zero and is written with thousands separators.
                left.text = owner.LottoWhen() + " 추첨 · " + LottoLeft(v.drawAt - NowMs()) + " 남음"
                    + (v.carry > 0L ? " · 이월 " + v.carry.ToString("N0") + " 포함" : "");
            }

            /// <summary>
            /// Each call adds one card. flexGrow 1 with flexBasis 0 makes all cards share the row
            /// width equally, whatever their text.
            /// </summary>
            internal void AddTier(string name, string cond, long amt, string sub)
            {
                VisualElement box = owner.LottoCardBox(Color.white);
                box.style.flexGrow = 1f;
                box.style.flexBasis = 0f;
                box.style.marginRight = 4f;
                box.style.alignItems = Align.Center;
                box.style.paddingTop = box.style.paddingBottom = 6f;
                box.Add(owner.LottoLabel(name, 12, new Color(0.15f, 0.2f, 0.24f), true));
                Label condLabel = owner.LottoLabel(cond, 10, new Color(0.42f, 0.48f, 0.53f), false);
                condLabel.style.marginTop = 1f;
                box.Add(condLabel);
                Label amtLabel = owner.LottoLabel(amt.ToString("N0"), 12, new Color(0.69f, 0.47f, 0f), true);
                amtLabel.style.marginTop = 2f;
                box.Add(amtLabel);
                box.Add(owner.LottoLabel(sub, 9, new Color(0.42f, 0.48f, 0.53f), false));
                tiers.Add(box);
            }

            internal void OpenPick()
            {
                owner.LottoPickPop();
            }
        }

        private sealed class LottoLastCtx
        {
            public ChatWindowUI owner;
            public LottoLast l;

            internal void Race()
            {
                owner._chat.LottoRace();
            }

            internal string TierText(int k)
            {
                // Returns "없음" when there is no count array, k is past its end, or the count is
                // zero or less. Only cnt's length is checked, so per must have an entry at every
                // index where cnt is positive. The name is appended only when the names array
                // exists and its entry is non-empty.
                if (l.cnt == null || l.cnt.Length <= k || l.cnt[k] <= 0) return "없음";
                return l.cnt[k].ToString() + "명 · 각 " + l.per[k].ToString("N0")
                    + (l.names != null && !string.IsNullOrEmpty(l.names[k]) ? "  (" + l.names[k] + ")" : "");
            }
        }

        /// <summary>
        /// sel holds the chosen cell indices in the order they were picked, with at most five
        /// distinct entries. The cells list is indexed by the same numbers.
        /// </summary>
        private sealed class LottoPickCtx
        {
            public List<int> sel;
            public List<VisualElement> cells;
            public VisualElement chosen;
            public ChatWindowUI owner;
            public Button buy;

            internal void Refresh()
            {
                for (int i = 0; i < cells.Count; i++)
                {
                    // A cell's position in sel is its pick order, and −1 means the cell is not
                    // picked; the badge shows order+1, so the first pick shows 1.
                    int order = sel.IndexOf(i);
                    VisualElement cell = cells[i];
                    cell.style.backgroundColor = order >= 0 ? new Color(1f, 0.96f, 0.85f) : new Color(0.95f, 0.96f, 0.97f);
                    Color edge = order >= 0 ? new Color(0.91f, 0.66f, 0.16f) : new Color(0f, 0f, 0f, 0f);
                    cell.style.borderTopColor = cell.style.borderRightColor = cell.style.borderBottomColor = cell.style.borderLeftColor = edge;
                    // Every cell must contain a Label named "lp-n" for its order badge.
                    Label num = cell.Q<Label>("lp-n");
                    num.text = order >= 0 ? (order + 1).ToString() : "";
                    num.style.display = order >= 0 ? DisplayStyle.Flex : DisplayStyle.None;
                }
                // The chosen row is rebuilt on every call with exactly five slots: a ball for each
                // pick in order, then empty outlined circles for the rest.
                chosen.Clear();
                for (int i = 0; i < 5; i++)
                {
                    if (i < sel.Count)
                    {
                        VisualElement ball = owner.LottoBall(sel[i], 32f, true, false);
                        ball.style.marginRight = 4f;
                        chosen.Add(ball);
                    }
                    else
                    {
                        var slot = new VisualElement();
                        slot.style.width = 32f;
                        slot.style.height = 32f;
                        slot.style.marginRight = 4f;
                        slot.style.borderTopLeftRadius = slot.style.borderTopRightRadius = slot.style.borderBottomLeftRadius = slot.style.borderBottomRightRadius = 16f;
                        slot.style.borderTopWidth = slot.style.borderRightWidth = slot.style.borderBottomWidth = slot.style.borderLeftWidth = 1.5f;
                        Color line = new Color(0.79f, 0.82f, 0.85f);
                        slot.style.borderTopColor = slot.style.borderRightColor = slot.style.borderBottomColor = slot.style.borderLeftColor = line;
                        chosen.Add(slot);
                    }
                }
                // Buy is enabled only with five picks and gold not below the price. The button may
                // be null, and then nothing is changed.
                if (buy != null) buy.SetEnabled(sel.Count == 5 && !(owner._s.gold < owner._lotto.price));
            }

            internal void RandomPick()
            {
                sel.Clear();
                // Each pick is removed from the pool, so the five numbers from 0–9 never repeat,
                // and their order is random.
                var pool = new List<int> { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 };
                var rng = new System.Random();
                while (sel.Count < 5)
                {
                    int k = rng.Next(pool.Count);
                    sel.Add(pool[k]);
                    pool.RemoveAt(k);
                }
                Refresh();
            }

            internal void ClearPick()
            {
                sel.Clear();
                Refresh();
            }

            internal void Buy()
            {
                // Nothing is bought unless exactly five numbers are picked. The picks are copied
                // into an array before the popup closes and the request goes out.
                if (sel.Count != 5) return;
                int[] pick = sel.ToArray();
                owner.ClosePop();
                owner.Act(() => owner._chat.LottoBuy(pick), owner.OpenShop);
            }
        }

        private sealed class LottoCellCtx
        {
            public int idx;
            public LottoPickCtx pick;

            internal void OnClick(ClickEvent e)
            {
                // Stopping propagation keeps the click inside the cell, so ancestor elements do
                // not also handle it.
                e.StopPropagation();
                // Clicking a picked cell removes it, and the later picks move up one place in
                // order. An unpicked cell is added only while fewer than five are picked, so a
                // sixth click is ignored.
                int at = pick.sel.IndexOf(idx);
                if (at >= 0) pick.sel.RemoveAt(at);
                else if (pick.sel.Count < 5) pick.sel.Add(idx);
                pick.Refresh();
            }
        }

        private sealed partial class LottoRaceRun
        {
            /// <summary>
            /// tmap samples race time 120 times per second of elapsed time, and RaceTime indexes it
            /// directly.
            /// </summary>
            public List<float> tmap;
            public float TEND;
            public float LOW;
            public LottoStage st;
            public LottoSeg[] segs;
            public float FIN;
            public float curT;
            public VisualElement world;
            public int shownSlots;
            public VisualElement[] slots;
            public ChatWindowUI owner;
            public int[] order;
            public List<int[]> mine;
            public string mineKey;
            public VisualElement mineRow;
            public int bonus;
            public bool closed;
            public IVisualElementScheduledItem job;
            public VisualElement over;
            public float t0;
            public float fps;
            public int F;
            public int[] done;
            public float[] Y;
            public float[] X;
            public Queue<Vector3> camHist;
            public VisualElement dyn;
            public VisualElement[] balls;
            public float ball;
            public VisualElement[] dots;
            public float T6;
            public Label lead;
            public List<(VisualElement, float)> gears;
            public List<(VisualElement, int)> bricks;
            public VisualElement mcart;
            public VisualElement startCart;
            public Label last1;
            public VisualElement endDim;
            public Label endL;
            public List<(VisualElement, float, float, float)> conf;
            public Button close;

            /// <summary>
            /// The elapsed time t is turned into a table index with floor(t·120); at t=0.5 the
            /// index is 60. Zero or negative t gives 0. Past the end of the table, the value is the
            /// last entry plus (t−TEND)·LOW. tmap must not be empty.
            /// </summary>
            internal float RaceTime(float t)
            {
                if (t <= 0f) return 0f;
                int i = (int)(t * 120f);
                if (i >= tmap.Count) return tmap[tmap.Count - 1] + (t - TEND) * LOW;
                return tmap[i];
            }

            // 코스 좌표 → 월드(캔버스) 좌표. bju와 공의 top과 같은 +320 오프셋이다.
            internal Vector2 ToWorld(float x, float y)
            {
                return new Vector2(x, y - -320f);
            }

            internal void DrawTrack(MeshGenerationContext ctx)
            {
                Painter2D p = ctx.painter2D;
                // Water is filled before the track lines so they draw on top of it. A null water
                // array is treated as empty.
                foreach (LottoWater w in st.water ?? new LottoWater[0])
                {
                    p.fillColor = new Color(0.24f, 0.55f, 0.86f, 0.28f);
                    p.BeginPath();
                    p.MoveTo(ToWorld(w.x1, w.y1));
                    p.LineTo(ToWorld(w.x2, w.y1));
                    p.LineTo(ToWorld(w.x2, w.y2));
                    p.LineTo(ToWorld(w.x1, w.y2));
                    p.ClosePath();
                    p.Fill(FillRule.NonZero);
                }
                p.lineCap = LineCap.Round;
                foreach (LottoSeg seg in segs)
                {
                    // Walls are stroked twice along the same line: a 7 px dark line, then a 2 px
                    // lighter line over it.
                    if (seg.k == "wall")
                    {
                        p.strokeColor = new Color(0.42f, 0.29f, 0.16f);
                        p.lineWidth = 7f;
                        p.BeginPath();
                        p.MoveTo(ToWorld(seg.a, seg.b));
                        p.LineTo(ToWorld(seg.c, seg.d));
                        p.Stroke();
                        p.strokeColor = new Color(0.66f, 0.47f, 0.29f);
                        p.lineWidth = 2f;
                        p.BeginPath();
                        p.MoveTo(ToWorld(seg.a, seg.b));
                        p.LineTo(ToWorld(seg.c, seg.d));
                        p.Stroke();
                    }
                    else if (seg.k == "pin")
                    {
                        p.fillColor = new Color(0.91f, 0.72f, 0.28f);
                        p.BeginPath();
                        // A pin is a filled circle of radius seg.r centred at (a, b).
                        p.Arc(ToWorld(seg.a, seg.b), seg.r, new Angle(0f), new Angle(360f), ArcDirection.Clockwise);
                        p.ClosePath();
                        p.Fill(FillRule.NonZero);
                    }
                    else if (seg.k == "belt")
                    {
                        p.strokeColor = new Color(0.16f, 0.18f, 0.2f);
                        p.lineWidth = 11f;
                        p.BeginPath();
                        p.MoveTo(ToWorld(seg.a, seg.b));
                        p.LineTo(ToWorld(seg.c, seg.d));
                        p.Stroke();
                        p.fillColor = new Color(0.54f, 0.58f, 0.62f);
                        // A belt is an 11 px dark stroke with a 6 px-radius grey cap drawn at each
                        // end.
                        foreach (Vector2 end in new[] { ToWorld(seg.a, seg.b), ToWorld(seg.c, seg.d) })
                        {
                            p.BeginPath();
                            p.Arc(end, 6f, new Angle(0f), new Angle(360f), ArcDirection.Clockwise);
                            p.ClosePath();
                            p.Fill(FillRule.NonZero);
                        }
                    }
                }
                // The finish line is a checkerboard of 8 columns by 2 rows of 8×5 squares, from
                // x=128 to x=192, starting at y=FIN, with neighbouring squares in alternating
                // colours.
                for (int col = 0; col < 8; col++)
                {
                    float x = 128 + col * 8;
                    for (int row = 0; row < 2; row++)
                    {
                        p.fillColor = (col + row) % 2 == 0 ? Color.white : new Color(0.13f, 0.13f, 0.13f);
                        p.BeginPath();
                        p.MoveTo(ToWorld(x, FIN + row * 5));
                        p.LineTo(ToWorld(x + 8f, FIN + row * 5));
                        p.LineTo(ToWorld(x + 8f, FIN + row * 5 + 5f));
                        p.LineTo(ToWorld(x, FIN + row * 5 + 5f));
                        p.ClosePath();
                        p.Fill(FillRule.NonZero);
                    }
                }
            }
        }
    }
}
