/*
 * Runs two frame-driven overlay animations for the chat window: a gold chest opening with a
 * multiplier ladder and double-or-half offers, and an item appraisal reveal. GoldChestFxRun.Tick
 * runs per frame. It reads replies stored on owner (_gcOpen, _gcDouble, _gcTake) and moves a
 * string phase through shake, burst, count, ladder, offer, flip, take and done, sending requests
 * through owner._chat on the way. AppraiseFxRun keeps the appraisal overlay's state in public
 * fields, and its timing helpers all chain from GlowStart, so the whole schedule shifts with wait.
 * BuildResult chooses the result to show and builds the card, and Close tears the overlay down and
 * then runs any held follow-up action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalleNo.Core;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        private sealed partial class GoldChestFxRun
        {
            /// <summary>
            /// Lays out the elements from the overlay's current size, moves the coins, and then
            /// runs the branch for the current phase. It always ends by asking cv to repaint, so
            /// the canvas redraws the moved coins every tick.
            /// </summary>
            internal void Tick()
            {
                // When the overlay panel is gone, the scheduled job is paused and owner._gacha is
                // cleared. In the count, ladder, offer and flip phases a take request is still
                // sent, so leaving mid-animation still asks for the gold. Shake and burst send
                // nothing.
                if (over.panel == null)
                {
                    job.Pause();
                    owner._gacha = null;
                    if (phase == "offer" || phase == "flip" || phase == "ladder" || phase == "count")
                        owner._chat.GoldChest("take");
                    return;
                }
                // Uses realtimeSinceStartup, so the clock ignores Time.timeScale.
                now = Time.realtimeSinceStartup - t0;
                var slot = over.layout;
                W = slot.width;
                H = slot.height;
                // Until the overlay has a positive laid-out width, the whole tick is skipped,
                // including coin motion and phase changes.
                if (W <= 0f) return;
                cx = W / 2f;
                // The centre sits 70 px above the middle, and the amount, row, captions and
                // buttons are stacked at fixed offsets below it.
                cy = H / 2f - 70f;
                // Half the chest size: 56 px when sprite frames exist, otherwise 36 px, so left
                // and top centre the chest on (cx, cy).
                var sz = hasFrames ? 56f : 36f;
                chest.style.left = cx - sz;
                chest.style.top = cy - sz;
                amt.style.top = cy + 60f;
                row.style.top = cy + 112f;
                cap.style.top = cy + 176f;
                cap2.style.top = cy + 198f;
                btns.style.top = cy + 224f;

                // A fixed step of 1/60 s is used whatever the real frame time, so coin speed
                // follows the tick rate.
                var dt = 1f / 60f;
                // Walking backwards lets RemoveAt drop a coin without skipping the next one.
                // Item1/Item2 are integrated as position and Item3/Item4 as velocity.
                for (int ci = coins.Count - 1; ci >= 0; ci--)
                {
                    var coin = coins[ci];
                    if (phase == "done")
                    {
                        // In done, each coin's velocity is reset to 4 × the remaining gap to a
                        // point 130 px right of centre near the top. For example, a 300 px gap
                        // gives 1200 px/s, which covers 20 px that tick, so the coins home in and
                        // slow down as they arrive.
                        coin.Item3 = (cx + 130f - coin.Item1) * 4f;
                        coin.Item4 = (-H / 2f + 40f - coin.Item2) * 4f;
                    }
                    else
                    {
                        // In every other phase, coins fall under a 720 px/s² gravity, and they are
                        // removed once they pass 20 px below the bottom edge.
                        coin.Item4 += 720f * dt;
                    }
                    coin.Item1 += coin.Item3 * dt;
                    coin.Item2 += coin.Item4 * dt;
                    coin.Item6 += 0.3f;
                    coins[ci] = coin;
                    if (coin.Item2 > H / 2f + 20f) coins.RemoveAt(ci);
                }

                // Shake and burst choose their own frames; every other phase holds frame 5.
                if (phase != "shake" && phase != "burst") Frame(5);
                if (phase == "shake")
                {
                    // The shake grows with Sp(). At 0.5 the sideways amplitude is 2 + 5 = 7 px and
                    // the rotation amplitude is 2 + 3 = 5°.
                    var sp = Sp();
                    chest.style.translate = new Translate(
                        Mathf.Sin(sp * 60f) * (2f + sp * 10f), 0f);
                    chest.style.rotate = new Rotate(
                        Mathf.Sin(sp * 50f) * (2f + sp * 6f));
                    Frame(sp < 0.45f ? 0 : 1);
                    // The sent flag makes send run at most once, once Sp() passes 0.3, while the
                    // chest is still shaking.
                    if (!sent && sp > 0.3f) { sent = true; send?.Invoke(); }
                    // Past 0.6 the transform is reset before the burst, so the chest does not stay
                    // offset or tilted.
                    if (sp > 0.6f)
                    {
                        chest.style.translate = new Translate(0f, 0f);
                        chest.style.rotate = new Rotate(0f);
                        Burst(70, 520f);
                        Next("burst");
                    }
                }
                else if (phase == "burst")
                {
                    var bt = Sp();
                    // This is a half-sine pulse over 0.25 s. It peaks at 1 + 0.12 at 0.125 s.
                    // After 0.25 s the sine of π keeps the scale at 1.
                    var sc = 1f + 0.12f * Mathf.Sin(Mathf.Min(1f, bt / 0.25f) * Mathf.PI);
                    chest.style.scale = new Scale(new Vector2(sc, sc));
                    Frame(bt < 0.08f ? 2 : bt < 0.18f ? 3 : 4);
                    // During the first 0.5 of the burst phase, each tick has a 50% chance to add
                    // three more particles.
                    if (bt < 0.5f && rnd.NextDouble() < 0.5) Burst(3, 300f);
                    cap.text = "골드 상자";
                    // The ellipsis shows only while the open reply has not arrived.
                    cap2.text = owner._gcOpen == null ? "…" : "";
                    // The phase waits for both 0.35 of burst time and the open reply. The server's
                    // index is clamped into muls, so the ladder can only land on a real cell.
                    if (bt > 0.35f && owner._gcOpen != null)
                    {
                        target = Mathf.Clamp(owner._gcOpen.mulIdx, 0, muls.Length - 1);
                        Next("count");
                    }
                }
                else if (phase == "count")
                {
                    // The count runs over 1.2: shown = base × Ease(ct) with up to 0.4% random
                    // jitter, so the digits flicker. At ct = 0.5 and base 1000, Ease gives 0.875,
                    // which shows about 875–878. At ct = 1 it shows exactly base.
                    var ct = Mathf.Min(1f, Sp() / 1.2f);
                    shown = (long)Mathf.Round(owner._gcOpen.@base * Ease(ct)
                        * (1f + (ct < 1f ? (float)rnd.NextDouble() * 0.004f : 0f)));
                    amt.text = AmtStr(shown) + "<size=14><color=#FFFFFF> 골드</color></size>";
                    cap.text = "기본 " + owner._gcOpen.minutes + "분치";
                    cap2.text = "";
                    // After 1.4 the ladder sequence is built as two full passes over every
                    // multiplier index, then 0..target, so it always ends on target. With 5
                    // multipliers and target 2 this gives 10 + 3 = 13 steps, and the last step is
                    // 2.
                    if (Sp() > 1.4f)
                    {
                        seq.Clear();
                        for (int r = 0; r < 2; r++)
                            for (int i = 0; i < muls.Length; i++) seq.Add(i);
                        for (int i = 0; i <= target; i++) seq.Add(i);
                        Next("ladder");
                        cap.text = "배수는?";
                    }
                }
                else if (phase == "ladder")
                {
                    var lt = Sp();
                    var acc = 0f;
                    var step = -1;
                    for (int k = 0; k < seq.Count; k++)
                    {
                        // Step k lasts 0.08 + 0.22 × (k/count)^2.2 s, so the ladder slows toward
                        // the end. Halfway through, a step takes about 0.128 s. The current step
                        // is the first one whose running total exceeds lt, and step stays −1 once
                        // lt passes the total.
                        var dur = 0.08f + 0.22f * Mathf.Pow(k / (float)seq.Count, 2.2f);
                        acc += dur;
                        if (lt < acc) { step = k; break; }
                    }
                    // Once the ladder ends, the lit marks are cleared and only the target cell
                    // gets gc-hit. The displayed amount switches to the server's amount rather
                    // than base × multiplier.
                    if (step < 0)
                    {
                        for (int i = 0; i < cells.Length; i++)
                        {
                            cells[i].RemoveFromClassList("gc-lit");
                            cells[i].EnableInClassList("gc-hit", i == target);
                        }
                        amount = owner._gcOpen.amount;
                        amt.text = AmtStr(amount) + "<size=14><color=#FFFFFF> 골드</color></size>";
                        var m = muls[target];
                        // Only the last multiplier counts as a jackpot. Any multiplier ≥
                        // 10 gets the gold caption.
                        var jp = target == muls.Length - 1;
                        cap.text = jp ? "잭팟!!! ×" + m.ToString("0.#")
                            : m >= 10f ? "대박! ×" + m.ToString("0.#") : "×" + m.ToString("0.#");
                        cap.style.color = m >= 10f ? gold : Color.white;
                        // The near-miss line appears only when the ladder stopped on the
                        // second-to-last multiplier, and it names the last one.
                        cap2.text = target == muls.Length - 2
                            ? "×" + muls[muls.Length - 1].ToString("0") + " 이 바로 옆이었는데…" : "";
                        Burst(m >= 10f ? 90 : 30, 600f);
                        ShowOffer();
                    }
                    else
                    {
                        var idx = seq[step];
                        // Classes and text are touched only when the lit index changes, so
                        // repeated ticks on the same step do no work. The preview amount is base ×
                        // muls[idx], rounded.
                        if (idx != lit)
                        {
                            lit = idx;
                            for (int i = 0; i < cells.Length; i++)
                                cells[i].EnableInClassList("gc-lit", i == idx);
                            amt.text = AmtStr((long)Mathf.Round(
                                owner._gcOpen.@base * muls[idx])) + "<size=14><color=#FFFFFF> 골드</color></size>";
                        }
                    }
                }
                else if (phase == "offer")
                {
                    // cap2 is rewritten only when it is empty or already shows a double-count
                    // message, so the ladder's near-miss line survives. The message shows
                    // doubleMax − doubles remaining, or the limit once it is used up.
                    if (string.IsNullOrEmpty(cap2.text) || cap2.text.StartsWith("더블"))
                        cap2.text = doubles < doubleMax
                            ? "더블 " + (doubleMax - doubles) + "번 남음 · 고를 때까지 기다립니다"
                            : "더블은 " + doubleMax + "번까지 · [받기]";
                }
                else if (phase == "flip")
                {
                    // The phase waits at least 1.4 and for the double reply, then applies win or
                    // loss, counts the double and returns to the offer. With no reply by 6, it
                    // moves to take and sends the take request itself.
                    if (Sp() >= 1.4f && owner._gcDouble != null)
                    {
                        flipWin = owner._gcDouble.win;
                        amount = owner._gcDouble.amount;
                        doubles++;
                        amt.text = AmtStr(amount) + "<size=14><color=#FFFFFF> 골드</color></size>";
                        cap.text = flipWin ? "더블 성공! ×2" : "으악… 절반";
                        cap.style.color = flipWin ? gold : new Color(1f, 0.54f, 0.54f);
                        cap2.text = "";
                        if (flipWin) Burst(60, 600f);
                        ShowOffer();
                    }
                    else if (Sp() >= 6f) { Next("take"); owner._chat.GoldChest("take"); }
                }
                else if (phase == "take")
                {
                    // Take waits for the server's take reply to show the final amount. Without a
                    // reply, it stops after 6.
                    if (owner._gcTake != null)
                    {
                        amount = owner._gcTake.amount;
                        amt.text = AmtStr(amount) + "<size=14><color=#FFFFFF> 골드</color></size>";
                        Next("done");
                        cap2.text = "골드 +" + AmtStr(amount);
                    }
                    else if (Sp() > 6f) Stop();
                }
                else if (phase == "done")
                {
                    // Done lingers one unit of Sp() while the coins home in, then stops.
                    if (Sp() > 1f) Stop();
                }
                cv.MarkDirtyRepaint();
            }
        }

        private sealed partial class AppraiseFxRun
        {
            /// <summary>
            /// The shared random source for Rnd01, RandSigned and Burst.
            /// </summary>
            public System.Random rnd;
            /// <summary>
            /// Added to GlowStart, so every scheduled moment below moves by the same amount.
            /// </summary>
            public float wait;
            public List<ApRow> rows;
            public int tier;
            public List<FxP> parts;
            public float t;
            public VisualElement over;
            public bool done;
            public IVisualElementScheduledItem job;
            public ChatWindowUI owner;
            /// <summary>
            /// Set by OnSkipDown.
            /// </summary>
            public bool skipReq;
            public bool sent;
            /// <summary>
            /// Guarded by sent so that it runs at most once.
            /// </summary>
            public Action send;
            public bool built;
            /// <summary>
            /// The item actually displayed, which BuildResult may set to a different item than
            /// itemId.
            /// </summary>
            public string shownId;
            /// <summary>
            /// The rarity colour of shownId, used to tint the glow.
            /// </summary>
            public Color rc;
            public string itemId;
            public VisualElement col;
            public VisualElement rimg;
            public Label n1;
            public Label n2;
            public bool reroll;
            public VisualElement card;
            public float top;
            public VisualElement vrow;
            public Label vw;
            public Label vp;
            public Label hint;
            public VisualElement shim;
            public VisualElement btns;
            /// <summary>
            /// rrAt and rrSlot are passed unchanged to the reroll request and to the next
            /// AppraiseFx.
            /// </summary>
            public int rrAt;
            public int rrSlot;
            public FxCanvas topCv;
            public VisualElement flash;
            public Label skipTip;
            /// <summary>
            /// CX and CY are the centre that the glow discs and rays are drawn around.
            /// </summary>
            public float CX;
            public float CY;
            public List<Vector3> glints;
            public List<ApConf> confs;
            public float lastReal;
            public bool sparked;
            public bool tierFx;
            public float speed;
            public float W;
            public float H;
            public float IX;
            public float IY;
            public VisualElement ibox;
            public Label q;
            public Label pt;
            public VisualElement pb;
            public VisualElement pbi;
            public VisualElement lens;
            public float glT;
            public VisualElement limg;
            public VisualElement handle;
            public Label[] chips;
            public int NC;
            public VisualElement rmask;
            public VisualElement sil;
            public VisualElement[] outl;
            public VisualElement hero;
            public FxCanvas backCv;
            public FxCanvas heroCv;

            internal float Rnd01() { return (float)rnd.NextDouble(); }
            internal float RandSigned() { return Rnd01() - 0.5f; }
            /// <summary>
            /// The chain of start times: glow at 2.47 + wait, names 0.56 later, card 0.3 after
            /// that. With wait 0 these are 2.47, 3.03 and 3.33.
            /// </summary>
            internal float GlowStart() { return 2.47f + wait; }
            internal float NameStart() { return GlowStart() + 0.56f; }
            internal float CardStart() { return NameStart() + 0.3f; }
            // The hero lifts once the reveal circle (0.3 s from GlowStart) has opened, before the names come in.
            internal float SettleAt() { return GlowStart() + 0.3f; }
            /// <summary>
            /// The last row lingers 0.95 instead of 0.56 when the tier is 2 or more.
            /// </summary>
            internal float RowDur(int i)
            {
                return i == rows.Count - 1 && tier >= 2 ? 0.95f : 0.56f;
            }
            /// <summary>
            /// Each earlier row adds 0.18 + its duration + 0.17. With wait 0, tier 0 and three
            /// rows, the rows start at 3.63, 4.54 and 5.45. RowEnd(2) is then 6.19, VerdictAt 6.45,
            /// ButtonsAt 7.00 and EndAt 7.30.
            /// </summary>
            internal float RowStart(int i)
            {
                var t2 = CardStart() + 0.3f;
                for (int j = 0; j < i; j++) t2 += 0.18f + RowDur(j) + 0.17f;
                return t2;
            }
            internal float RowEnd(int i) { return RowStart(i) + 0.18f + RowDur(i); }
            internal float VerdictAt()
            {
                // With no rows, the verdict comes 0.4 after the card starts.
                return rows.Count > 0 ? RowEnd(rows.Count - 1) + 0.26f : CardStart() + 0.4f;
            }
            internal float ButtonsAt() { return VerdictAt() + 0.55f; }
            internal float EndAt() { return ButtonsAt() + 0.3f; }
            /// <summary>
            /// Adds n particles at (x, y) at random angles. Speed is a distance drawn from d0..d1
            /// divided by 0.45, so at constant speed each particle would cover that distance in
            /// 0.45 s. Colours alternate between a and b, and each particle records t as its start.
            /// </summary>
            internal void Burst(float x, float y, int n, Color a, Color b, float d0, float d1)
            {
                for (int i = 0; i < n; i++)
                {
                    var ang = Rnd01() * 6.283f;
                    var v = (d0 + Rnd01() * (d1 - d0)) / 0.45f;
                    parts.Add(new FxP
                    {
                        x = x,
                        y = y,
                        vx = Mathf.Cos(ang) * v,
                        vy = Mathf.Sin(ang) * v,
                        life = 0.5f + Rnd01() * 0.3f,
                        at = t,
                        g = 120f,
                        c = i % 2 == 0 ? a : b,
                        sz = 3f + Rnd01() * 2.5f
                    });
                }
            }

            /// <summary>
            /// Returns the element's centre relative to the overlay's top-left, so it matches
            /// overlay-local drawing coordinates. It needs both elements to be laid out.
            /// </summary>
            internal Vector2 CenterOf(VisualElement e)
            {
                var o = over.worldBound;
                var r = e.worldBound;
                return new Vector2(r.center.x - o.x, r.center.y - o.y);
            }

            /// <summary>
            /// The done guard makes repeated clicks or button presses tear down only once.
            /// ReopenAfterFx runs after the hold.
            /// </summary>
            internal void Close()
            {
                if (done) return;
                done = true;
                job?.Pause();
                over.RemoveFromHierarchy();
                owner._gacha = null;
                // The hold is read and cleared before it runs, so it runs at most once. A hold set
                // after Close (the next-item buttons) starts the next appraisal.
                var h = owner._apHold;
                owner._apHold = null;
                h?.Invoke();
                owner.ReopenAfterFx();
            }

            /// <summary>
            /// Returns the bag index of the first non-null, ungraded, appraisable item and puts its
            /// id in nid. It returns −1 with a null nid when there is no bag or no such item.
            /// </summary>
            internal int FirstUnappraised(out string nid)
            {
                nid = null;
                int n = 0;
                var fi = -1;
                if (owner._s?.bag == null) return -1;
                for (int i = 0; i < owner._s.bag.Count; i++)
                {
                    var it = owner._s.bag[i];
                    if (it == null || it.graded || !Items.CanAppraise(it.id)) continue;
                    n++;
                    if (fi < 0)
                    {
                        fi = i;
                        nid = it.id;
                    }
                }
                return fi;
            }

            /// <summary>
            /// The event stops here so it does not reach elements underneath. After EndAt it does
            /// nothing. Before that, a skip also sends the request if it has not gone yet, so
            /// skipping never loses the request.
            /// </summary>
            internal void OnSkipDown(PointerDownEvent e)
            {
                e.StopPropagation();
                if (t >= EndAt()) return;
                skipReq = true;
                if (!sent)
                {
                    sent = true;
                    send?.Invoke();
                }
            }

            /// <summary>
            /// A click closes the overlay only after the animation has reached EndAt.
            /// </summary>
            internal void OnClick(ClickEvent e)
            {
                e.StopPropagation();
                if (t >= EndAt()) Close();
            }

            internal void BuildResult()
            {
                built = true;
                var a = owner._apRes;
                // With several results, the one with the smallest key wins. The key is top when it
                // is positive, so top 3 beats top 12. Otherwise it is 1000 minus the gold, crit
                // and farm rolls, so higher rolls win. Null entries are skipped, and if none
                // qualify, _apRes stays.
                if (owner._apAll != null && owner._apAll.Length > 1)
                {
                    float best = float.MaxValue;
                    foreach (var r in owner._apAll)
                    {
                        if (r == null) continue;
                        var sum = RolledOf(r.roll, PickOption.Gold)
                            + RolledOf(r.roll, PickOption.Crit)
                            + RolledOf(r.roll, PickOption.Farm);
                        var key = r.top > 0f ? r.top : 1000f - sum;
                        if (key < best)
                        {
                            best = key;
                            a = r;
                        }
                    }
                }
                owner._apRes = a;
                shownId = a.id;
                rc = Rarities.Color(Items.RarityOf(shownId));
                // The art is replaced only when the chosen item differs from the one already
                // animated.
                if (shownId != itemId)
                {
                    ApSetArt(col, shownId);
                    ApSetArt(rimg, shownId);
                }
                n1.text = Items.NameOf(shownId);
                n1.style.color = rc;
                n2.text = owner._apAll != null && owner._apAll.Length > 1
                    ? owner._apAll.Length + "개 중 가장 잘 나온 것"
                    : Rarities.Name(Items.RarityOf(shownId)) + (reroll ? " · 옵션 재설정 완료" : " · 감정 완료");
                var total = 0f;
                card = ApBox(over, "ap-card");
                card.style.opacity = 0f;
                card.pickingMode = PickingMode.Ignore;
                foreach (var t2 in PickOptions.All)
                {
                    Items.Range(shownId, t2, out var minV, out var maxV);
                    // Options whose range is empty or inverted get no row, which also keeps the
                    // division below from dividing by zero.
                    if (maxV <= minV) continue;
                    // On a reroll, the stored shift moves both bounds of that option's range.
                    if (reroll && owner._s.rerollShift != null && (int)t2 < owner._s.rerollShift.Length)
                    {
                        minV += owner._s.rerollShift[(int)t2];
                        maxV += owner._s.rerollShift[(int)t2];
                    }
                    var inf = owner._s.Opt(t2);
                    var v = RolledOf(a.roll, t2);
                    // The value's position in its range, clamped to 0..1. For a range of 10..20
                    // and a value of 17, this is 0.7.
                    var tt = Mathf.Clamp01((v - minV) / (maxV - minV));
                    var ar = new ApRow
                    {
                        o = t2,
                        lo = minV,
                        hi = maxV,
                        v = v,
                        t = tt,
                        g = GradeOf(tt),
                        unit = inf.unit,
                        from = minV,
                        bt = 0f
                    };
                    // On a reroll, the row starts from the previous roll, and bt places the old
                    // marker on the bar.
                    if (owner._apBefore != null)
                    {
                        ar.from = RolledOf(owner._apBefore, t2);
                        ar.bt = Mathf.Clamp01((ar.from - minV) / (maxV - minV));
                    }
                    ar.row = new VisualElement();
                    ar.row.AddToClassList("ap-row");
                    ar.row.pickingMode = PickingMode.Ignore;
                    ar.row.style.opacity = 0f;
                    card.Add(ar.row);
                    ar.k = ApLabel(ar.row, inf.name, "ap-k");
                    ar.k.style.opacity = 0f;
                    // The value label starts at from (the minimum, or the old roll), not at the
                    // new value.
                    ar.val = ApLabel(ar.row, "+" + PickOptions.Text(t2, ar.from, inf.unit), "ap-v");
                    if (owner._apBefore != null)
                    {
                        ar.val.AddToClassList("ap-v-rr");
                        ar.k.AddToClassList("ap-k-rr");
                    }
                    ar.bar = new VisualElement();
                    ar.bar.AddToClassList("ap-bar");
                    ar.bar.pickingMode = PickingMode.Ignore;
                    ar.row.Add(ar.bar);
                    var seg = new VisualElement();
                    seg.AddToClassList("ap-segs");
                    seg.pickingMode = PickingMode.Ignore;
                    ar.bar.Add(seg);
                    // Five segments coloured by GradeColors, with only the outer ends rounded.
                    ar.segs = new VisualElement[5];
                    for (int i = 0; i < 5; i++)
                    {
                        var s = new VisualElement();
                        s.AddToClassList("ap-seg");
                        s.pickingMode = PickingMode.Ignore;
                        s.style.backgroundColor = GradeColors[i];
                        if (i == 4) s.style.marginRight = 0f;
                        seg.Add(s);
                        ar.segs[i] = s;
                    }
                    ar.segs[0].style.borderTopLeftRadius = ar.segs[0].style.borderBottomLeftRadius = 4f;
                    ar.segs[4].style.borderTopRightRadius = ar.segs[4].style.borderBottomRightRadius = 4f;
                    if (owner._apBefore != null)
                    {
                        var old = ApBox(ar.bar, "ap-mk");
                        old.AddToClassList("ap-mk-old");
                        old.style.left = Length.Percent(ar.bt * 100f);
                    }
                    ar.mk = ApBox(ar.bar, "ap-mk");
                    var ln = new VisualElement();
                    ln.AddToClassList("ap-lh");
                    ln.pickingMode = PickingMode.Ignore;
                    ar.bar.Add(ln);
                    ApLabel(ln, PickOptions.Text(t2, minV, inf.unit), "ap-lht");
                    ApLabel(ln, PickOptions.Text(t2, maxV, inf.unit), "ap-lht");
                    ar.bd = new VisualElement();
                    ar.bd.AddToClassList("ap-bd");
                    ar.bd.pickingMode = PickingMode.Ignore;
                    ar.bd.style.backgroundColor = GradeColors[ar.g];
                    ar.row.Add(ar.bd);
                    ar.shine = ApBox(ar.bd, "ap-shine");
                    ApLabel(ar.bd, GradeNames[ar.g], "ap-bdt");
                    rows.Add(ar);
                    total += tt;
                }
                top = a.top;
                // A positive top uses the server's tier, clamped to 0..3. Otherwise the tier comes
                // from the average range position: 0.9 or more gives 3, 0.7 gives 2, 0.45 gives 1,
                // and anything lower gives 0. For example, 0.8 and 0.6 average 0.7, which gives
                // tier 2.
                tier = top > 0f
                    ? Mathf.Clamp(a.tier, 0, 3)
                    : (rows.Count > 0 ? (total / rows.Count >= 0.9f ? 3 : total / rows.Count >= 0.7f ? 2 :
                        total / rows.Count >= 0.45f ? 1 : 0) : 0);
                vrow = new VisualElement();
                vrow.AddToClassList("ap-vrow");
                vrow.pickingMode = PickingMode.Ignore;
                vrow.style.opacity = 0f;
                card.Add(vrow);
                ApLabel(vrow, "종합 평가", "ap-vk");
                vw = ApLabel(vrow, ApWords[tier], "ap-vw");
                vw.style.color = ApWordCols[tier];
                // Tier 1 and up show the top percent. Tier 0 shows the bottom percent as 100 −
                // top, but at least 0.1, so top 85 shows bottom 15%.
                vp = ApLabel(vrow, top <= 0 ? "" : tier >= 1
                    ? "상위 " + ApPct(top) + "%" : "하위 " + ApPct(Mathf.Max(0.1f, 100 - top)) + "%", "ap-vp");
                vp.style.opacity = 0f;
                if (top <= 0) vp.style.display = DisplayStyle.None;
                // The reroll hint appears only for a tier 0 result on a first appraisal.
                if (tier == 0 && !reroll)
                {
                    hint = ApLabel(card, "옵션 재설정권으로 다시 굴릴 수 있어요", "ap-hint");
                    hint.style.opacity = 0f;
                }
                shim = ApBox(card, "ap-shim");
                shim.style.left = -80f;
                var ok = new Button(Close) { text = "확인" };
                ok.AddToClassList("ap-btn");
                ok.AddToClassList("ap-ok");
                btns.Add(ok);
                string nid = null;
                // The next-item button is offered only for a single, non-reroll appraisal.
                int fi = owner._apAll != null && owner._apAll.Length > 1 || reroll ? -1 : FirstUnappraised(out nid);
                var rr = reroll ? owner._s.CountItem("tk_reroll") : 0;
                if (reroll && rr > 0)
                {
                    var id3 = shownId;
                    var a3 = rrAt;
                    var s3 = rrSlot;
                    // Close runs first and consumes any earlier hold. The shift array is then
                    // copied at click time, so the new hold restores these values and sends the
                    // reroll, whatever happens to the array meanwhile.
                    var more = new Button(() =>
                    {
                        Close();
                        float[] snap = null;
                        if (owner._s.rerollShift != null)
                        {
                            snap = new float[owner._s.rerollShift.Length];
                            Array.Copy(owner._s.rerollShift, snap, snap.Length);
                        }
                        owner._apHold = () =>
                        {
                            if (snap != null)
                            {
                                for (int j = 0; j < snap.Length; j++)
                                    MillRanking.SetRerollShift(owner._s, (PickOption)j, snap[j]);
                            }
                            owner._chat.Reroll(a3, s3);
                        };
                        owner.AppraiseFx(id3, 1, owner._apHold, true, a3, s3);
                    })
                    { text = "한 번 더 재설정  <size=11>재설정권 " + rr + "</size>" };
                    more.AddToClassList("ap-btn");
                    more.AddToClassList("ap-more");
                    btns.Add(more);
                }
                if (fi >= 0)
                {
                    var fid = nid;
                    var at = 0;
                    // Counts every remaining appraisable item for the button label, using the same
                    // test as FirstUnappraised.
                    foreach (var it in owner._s.bag)
                        if (it != null && !it.graded && Items.CanAppraise(it.id)) at++;
                    var less = new Button(() =>
                    {
                        Close();
                        owner._apHold = () => owner._chat.Appraise(fi, fid);
                        owner.AppraiseFx(fid, 1, owner._apHold);
                    })
                    { text = "하나 더 감정  <size=11>미감정 " + at + "</size>" };
                    less.AddToClassList("ap-btn");
                    less.AddToClassList("ap-more");
                    btns.Add(less);
                }
                // Each call moves its element to the top, so the buttons end up above the skip
                // tip, then the flash, then the top canvas.
                topCv.BringToFront();
                flash.BringToFront();
                skipTip.BringToFront();
                btns.BringToFront();
            }

            /// <summary>
            /// Draws 12 motes whose x, height band and speed come from index arithmetic, so they
            /// are the same on every run. Mote 1, for example, cycles 0.475 times per second at
            /// 0.269 × w. Each cycle rises 180 px, with alpha following a sine so that it fades in
            /// and out. All motes fade in over the first 0.4 of t.
            /// </summary>
            internal void DrawMotes(Painter2D p, float w, float h)
            {
                for (int i = 0; i < 12; i++)
                {
                    var f = (t * (0.3f + i * 37 % 10 / 40f) + i * 0.173f) % 1f;
                    var x = (i * 97 % 360) / 360f * w;
                    var y = h * (0.5f + (i * 53 % 50) / 100f) - f * 180f;
                    var c = Color.white;
                    c.a = 0.5f * Mathf.Sin(f * Mathf.PI) * Mathf.Clamp01(t / 0.4f);
                    p.fillColor = c;
                    FxRect(p, x, y, 2f, 2f);
                }
            }

            internal void DrawGlow(Painter2D p, float w, float h)
            {
                if (t < GlowStart()) return;
                // After GlowStart, the glow ramps in over 0.42 and flickers between 0.92 and 1.0
                // of full strength.
                var fade = ApOut(ApK(t, GlowStart(), 0.42f)) * (0.92f + 0.08f * Mathf.Sin(t * 7f));
                // Rays appear only for tier 2 and up, fading in from 0.2 after the verdict over
                // 0.5. Tier 2 gets 55% strength.
                var rays = tier >= 3 ? ApK(t, VerdictAt() + 0.2f, 0.5f) : tier == 2 ? 0.55f * ApK(t, VerdictAt() + 0.2f, 0.5f) : 0f;
                if (rays > 0f)
                {
                    // 18 rays, each drawn at three lengths (70, 135 and 200 px plus up to 40),
                    // turning at 0.45 rad per second.
                    int n = 18;
                    var ro = t * 0.45f;
                    for (int i = 0; i < n; i++)
                        for (int j = 0; j < 3; j++)
                        {
                            var ang = ro + i * 6.283f / n;
                            var s = 0.045f;
                            var len = 70f + 65f * j + 10f * (i * 53 % 5);
                            var c = new Color(1f, 0.84f, 0.43f, 0.11f * rays);
                            p.fillColor = c;
                            p.BeginPath();
                            p.MoveTo(new Vector2(CX, CY));
                            p.LineTo(new Vector2(CX + Mathf.Cos(ang - s) * len, CY + Mathf.Sin(ang - s) * len));
                            p.LineTo(new Vector2(CX + Mathf.Cos(ang + s) * len, CY + Mathf.Sin(ang + s) * len));
                            p.ClosePath();
                            p.Fill(FillRule.NonZero);
                        }
                }
                // Fourteen discs are drawn largest first, from radius 112 down to 8, each at 5%
                // alpha, so the centre stacks up to 14 layers. The inner discs shift toward white.
                for (int i = 14; i >= 1; i--)
                {
                    var c = Color.Lerp(rc, Color.white, 0.4f * (1f - i / 14f));
                    c.a = 0.05f * fade;
                    p.fillColor = c;
                    p.BeginPath();
                    p.Arc(new Vector2(CX, CY), 112f * i / 14f, Angle.Degrees(0f), Angle.Degrees(360f));
                    p.Fill(FillRule.NonZero);
                }
            }
        }

        /// <summary>Gold amounts with thousands separators, e.g. 1234567 → "1,234,567".</summary>
        static string AmtStr(long v) { return v.ToString("N0"); }

        /// <summary>Ease-out cubic, clamped to 0..1: fast at first, settling at the end.</summary>
        static float Ease(float k) { k = Mathf.Clamp01(k); return 1f - (1f - k) * (1f - k) * (1f - k); }

        // One option row of the appraisal card: the rolled value against its range, and its
        // elements (key, value, five-segment bar, marker, grade badge).
        private sealed class ApRow
        {
            public PickOption o;
            public float lo;
            public float hi;
            public float v;
            /// <summary>
            /// The rolled value's position in lo..hi, from 0 to 1.
            /// </summary>
            public float t;
            /// <summary>
            /// The grade index into GradeColors and GradeNames.
            /// </summary>
            public int g;
            public string unit;
            /// <summary>
            /// The value the row starts from, and bt is that value's position in the range.
            /// </summary>
            public float from;
            public float bt;
            public VisualElement row;
            public Label k;
            public Label val;
            public VisualElement bar;
            public VisualElement[] segs;
            public VisualElement mk;
            public VisualElement bd;
            public VisualElement shine;
            public bool landed;
        }
    }
}
