/*
 * Drives one frame of the appraisal overlay animation from a single timeline value t, advanced by
 * clamped real time times speed. It plays the intro while the result is pending: the item box
 * drops in, a lens sweeps a path with a progress gauge, and item chips fly out. Once owner._apGot
 * is set and t reaches GlowStart, it reveals the result with a burst, mask and squash. It then
 * rolls each stat row, stamps grades and plays tier effects. Layout, timing helpers and particle
 * lists are shared fields of AppraiseFxRun, and the three canvases are repainted at the end so
 * their drawing follows the same t.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Core;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        private sealed partial class AppraiseFxRun
        {
            internal void Tick()
            {
                // A detached overlay ends the run at once, before any style is touched.
                if (over.panel == null) { Close(); return; }
                float rt = Time.realtimeSinceStartup;
                // dt is capped at 0.05 s, so a 0.2 s frame hitch still advances t by only 0.05 ×
                // speed and no animation stage is jumped over.
                float dt = Mathf.Min(0.05f, rt - lastReal);
                lastReal = rt;
                // A skip is only honoured once the result has arrived; until then skipReq stays
                // set and is retried each frame.
                if (skipReq && owner._apGot)
                {
                    skipReq = false;
                    if (!built) BuildResult();
                    // Marking sparked, tierFx and every row landed, and clearing glints and
                    // particles, stops the skipped stages from firing their one-shot bursts late.
                    sparked = true; tierFx = true;
                    foreach (var r in rows) r.landed = true;
                    glints.Clear(); parts.Clear();
                    // t only moves forward, so a skip requested after the buttons are showing
                    // leaves t unchanged.
                    if (t < ButtonsAt()) t = ButtonsAt();
                }
                float nt = t + dt * speed;
                // While no result has arrived past GlowStart, wait tracks seconds beyond 2.47; for
                // example nt = 3.0 gives wait = 0.531. A failure or more than 6 s of waiting
                // closes the overlay.
                if (!owner._apGot && nt >= GlowStart())
                {
                    wait = nt - 2.47f + 0.001f;
                    if (owner._apFail || wait > 6f) { Close(); return; }
                }
                t = nt;
                var L = over.layout;
                // Before the first layout pass the width is 0, so positioning is skipped; t has
                // already advanced, though.
                if (L.width <= 0) return;
                W = L.width; H = L.height;
                // CY sits at 39% of the height but never above 200 px from the top. IX/IY are the
                // top-left of a 128-px item box centred on (CX, CY).
                CX = Mathf.Round(W / 2f); CY = Mathf.Round(Mathf.Max(200f, H * 0.39f));
                IX = CX - 64f; IY = CY - 64f;
                // The request callback fires exactly once, 0.3 s into the animation.
                if (!sent && t >= 0.3f) { sent = true; send?.Invoke(); }
                if (owner._apGot && !built && t >= GlowStart()) BuildResult();
                float e = GlowStart();
                // 배경 딤
                over.style.backgroundColor = new StyleColor(new Color(0.03f, 0.045f, 0.07f, 0.94f * ApOut(t / 0.22f)));

                float iin = ApK(t, 0f, 0.42f);
                float iy, is_, io;
                // For the first 70% of the intro the box drops from −40 to +4 px and grows from
                // 0.6 to 1.06. The last 30% settles it back to 0 px and 1.0.
                if (iin < 0.7f) { float s = ApOut(iin / 0.7f); iy = -40f + 44f * s; is_ = 0.6f + 0.46f * s; io = s; }
                else { float s = (iin - 0.7f) / 0.3f; iy = 4f - 4f * s; is_ = 1.06f - 0.06f * s; io = 1f; }
                // For tier 3 and above, a sine bump enlarges the box by up to 14% at the midpoint
                // of the window starting 0.2 s after the verdict.
                if (built && tier >= 3) { float z = ApK(t, VerdictAt() + 0.2f, 0.42f); if (z > 0f && z < 1f) is_ *= 1f + 0.14f * Mathf.Sin(z * Mathf.PI); }
                ibox.style.left = IX; ibox.style.top = IY;
                ibox.style.translate = new StyleTranslate(new Translate(0, iy));
                ibox.style.scale = new StyleScale(new Scale(new Vector2(is_, is_)));
                ibox.style.opacity = io;
                // The question mark fades in from 0.25 s over 0.3 s and fades out from GlowStart.
                // It wobbles in scale and tilt, ±0.08 and ±6°, at 6 rad/s.
                q.style.top = IY - 58; q.style.opacity = Mathf.Clamp01((t - 0.25f) / 0.3f) * (1f - ApK(t, e, 0.15f));
                q.style.scale = new StyleScale(new Scale(Vector2.one * (1.07f + 0.08f * Mathf.Sin(t * 6f))));
                q.style.rotate = new StyleRotate(new Rotate(6f * Mathf.Sin(t * 6f)));
                // 진행 게이지
                float g = ApK(t, 0.42f, 1.5f);
                // The bar stays at 0% until g passes 0.12 and reaches 100% at 0.12 + 0.88.
                float gp = Mathf.Clamp01((g - 0.12f) / 0.88f);
                // The gauge label and bar share one opacity: they fade in from 0.2 s and out from
                // GlowStart.
                float pOp = Mathf.Clamp01((t - 0.2f) / 0.25f) * (1f - ApK(t, e, 0.16f));
                pt.style.top = CY + 146; pt.style.opacity = pOp;
                pb.style.top = CY + 171; pb.style.left = CX - 75; pb.style.opacity = pOp;
                // From 1.92 s the label drops the percentage and shows an exclamation instead.
                pt.text = t >= 1.92f ? "…!" : ("살펴보는 중… " + Mathf.RoundToInt(gp * 100) + "%");
                pbi.style.width = Length.Percent(gp * 100);

                if (t >= 0.42f && t < e + 0.26f)
                {
                    lens.style.display = DisplayStyle.Flex;
                    float uSt = 1.45f, opSt = 1f, rotP = 0f; Vector2 L2;
                    if (t < 1.92f)
                    {
                        // The lens follows the path at eased progress g. A second sample just
                        // ahead gives the direction of travel.
                        var p = ApCatmull(ApIO(g));
                        var p2 = ApCatmull(ApIO(g + 0.012f));
                        L2 = new Vector2(CX, CY) + p;
                        // The handle tilts with the horizontal step to the next path point, scaled
                        // by 0.9 and clamped to ±14°.
                        rotP = Mathf.Clamp((p2.x - p.x) * 0.9f, -14f, 14f);
                        // A glint spawns at most every 0.11 s, only while the lens is within 80 px
                        // of centre. It is scattered ±44 px, and its z holds the spawn time.
                        if (t - glT > 0.11f && (L2 - new Vector2(CX, CY)).magnitude < 80f)
                        { glT = t; glints.Add(new Vector3(L2.x + RandSigned() * 44f, L2.y + RandSigned() * 44f, t)); }
                    }
                    else
                    {
                        L2 = new Vector2(CX, CY);
                        // After 1.92 s the lens parks at the centre. Magnification rises from 1.45
                        // to 1.9 and the lens grows to 1.12.
                        float k43 = ApOut(ApK(t, 1.92f, 0.22f));
                        uSt = 1.45f + 0.45f * k43; opSt = 1f + 0.12f * k43;
                        float sh = ApK(t, 2.1399999f, 0.24f);
                        // From about 2.14 s the lens jitters for 0.24 s, with an offset of up to
                        // ±5 px that decays linearly.
                        if (sh > 0f && sh < 1f) { float a = (1f - sh) * 2.5f; L2 += new Vector2(RandSigned() * a * 2, RandSigned() * a * 2); }
                        // While the result is late, a small 3% pulse shows the lens is still
                        // waiting.
                        if (wait > 0f && t < e) opSt += 0.03f * Mathf.Sin(t * 8f);
                        if (t >= e)
                        {
                            // At GlowStart the lens swells from 1.12 to 1.7 while fading out over
                            // 0.26 s.
                            float ck = ApK(t, e, 0.26f); opSt = 1.12f + 0.58f * ck; lens.style.opacity = 1f - ck;
                        }
                        else lens.style.opacity = 1f;
                    }
                    // The lens box is placed 50 px up and left of L2, so L2 is its centre.
                    lens.style.left = L2.x - 50; lens.style.top = L2.y - 50;
                    lens.style.scale = new StyleScale(new Scale(Vector2.one * opSt));
                    limg.style.width = 128f * uSt; limg.style.height = 128f * uSt;
                    // This offset maps the item point under L2 to lens-local (50, 50). For
                    // example, 50 + uSt·(IX − L2.x) + uSt·(L2.x − IX) = 50, so the magnified image
                    // stays aligned with the lens centre.
                    limg.style.left = 50 + uSt * (IX - L2.x); limg.style.top = 50 + uSt * (IY - L2.y);
                    handle.style.rotate = new StyleRotate(new Rotate(-45f + rotP));
                }
                else lens.style.display = DisplayStyle.None;

                // 아이템 칩 — 이동 중 추적
                for (int i = 0; i < NC; i++)
                {
                    var ch = chips[i];
                    // A null userData means the chip has not launched yet. The launch point and
                    // time are cached in it as (x, y, time) so later frames reuse them.
                    if (ch.userData == null)
                    {
                        // Launch time is where the gauge window (start 0.42, length 1.5) reaches
                        // this chip's ApChipK fraction. The chip starts at the lens path position
                        // for that fraction.
                        float lt = 0.42f + 1.5f * ChatWindowUI.ApChipK[i];
                        if (t < lt) continue;
                        var Lc = new Vector2(CX, CY) + ApCatmull(ApIO(ChatWindowUI.ApChipK[i]));
                        ch.userData = new Vector3(Lc.x, Lc.y, lt);
                    }
                    var launch = (Vector3)ch.userData;
                    var chipRect = ch.layout; float chw = chipRect.width; chipRect = ch.layout; float chh = chipRect.height;
                    var targ = new Vector2(CX, CY) + ChatWindowUI.ApChipAt[i];
                    float ka = ApK(t, launch.z, 0.38f);
                    float ks = ApBack(ka);
                    // The chip flies from its launch point to its target offset around the centre
                    // over 0.38 s, growing from 0.2 to full scale. It is fully opaque after 40% of
                    // the flight.
                    Vector2 cpos = Vector2.LerpUnclamped(new Vector2(launch.x, launch.y), targ, ks);
                    float csc = Mathf.LerpUnclamped(0.2f, 1f, ks);
                    float cop = Mathf.Clamp01(ka * 2.5f);
                    // After SettleAt, chips dim to at most 85%.
                    if (t >= SettleAt()) cop = Mathf.Min(cop, 0.85f);
                    // Once built, a chip with a matching row flies into that row's key label and
                    // fades as it shrinks to 0.8. Chips beyond the row count fade out from the
                    // first row's start.
                    if (built && i < rows.Count)
                    {
                        float kdn = ApK(t, RowStart(i), 0.3f);
                        if (kdn > 0f)
                        {
                            var rp = CenterOf(rows[i].k);
                            float e2 = ApIO(kdn);
                            cpos = Vector2.Lerp(targ, new Vector2(rp.x, rp.y), e2);
                            csc = 1f - 0.2f * e2; cop = .85f * (1f - kdn);
                        }
                    }
                    else if (built && t >= RowStart(0)) cop *= 1f - ApK(t, RowStart(0), 0.3f);
                    else if (!built && t >= e) cop = Mathf.Min(cop, 1f);
                    ch.style.left = cpos.x - chw / 2; ch.style.top = cpos.y - chh / 2;
                    ch.style.scale = new StyleScale(new Scale(Vector2.one * csc));
                    ch.style.opacity = cop;
                }

                // 터짐
                if (t >= e)
                {
                    // The reveal burst fires once, with 18 particles at the centre.
                    if (!sparked) { sparked = true; Burst(CX, CY, 18, new Color(1f, 0.91f, 0.66f), Color.white, 60f, 130f); }
                    float k5 = ApK(t, e, 0.38f);
                    flash.style.backgroundColor = Color.white;
                    // The white flash ramps to 0.55 over the first 15% of 0.38 s, then falls back
                    // to 0.
                    flash.style.opacity = 0.55f * (k5 < 0.15f ? k5 / 0.15f : (1f - (k5 - 0.15f) / 0.85f));
                    float kc = ApK(t, e, 0.3f);
                    if (kc < 1f)
                    {
                        // The reveal mask is a circle whose radius grows from 56 to 122 px over
                        // 0.3 s.
                        float rr = 56f + 66f * ApOut(kc);
                        rmask.style.display = DisplayStyle.Flex;
                        rmask.style.left = CX - rr; rmask.style.top = CY - rr;
                        rmask.style.width = 2 * rr; rmask.style.height = 2 * rr;
                        ApRadius(rmask, rr);
                        // The inner image is offset against the mask's top-left, so it stays fixed
                        // on screen while the circle grows.
                        rimg.style.left = IX - (CX - rr); rimg.style.top = IY - (CY - rr);
                    }
                    else
                    {
                        rmask.style.display = DisplayStyle.None;
                        col.style.opacity = 1f;
                        sil.style.display = DisplayStyle.None;
                        foreach (var o in outl) o.style.display = DisplayStyle.None;
                        // After the mask, the item does a squash-and-stretch over 0.42 s. Its
                        // keyframes are (1.2, 0.86) at one third, (0.92, 1.1) at two thirds and
                        // (1, 1) at the end.
                        float kd = ApK(t, e + 0.3f, 0.42f);
                        float skx = 1f, sky = 1f;
                        if (kd < 1f / 3f) { float s = kd * 3f; skx = 1f + 0.2f * s; sky = 1f - 0.14f * s; }
                        else if (kd < 2f / 3f) { float s = kd * 3f - 1f; skx = 1.2f - 0.28f * s; sky = 0.86f + 0.24f * s; }
                        else { float s = kd * 3f - 2f; skx = 0.92f + 0.08f * s; sky = 1.1f - 0.1f * s; }
                        col.style.scale = new StyleScale(new Scale(new Vector2(skx, sky)));
                    }
                    // From SettleAt the hero rises 88 px and shrinks to 72% around the overlay
                    // centre, making room for the card.
                    float kf = ApIO(ApK(t, SettleAt(), 0.44f));
                    hero.style.transformOrigin = new TransformOrigin(CX, CY);
                    hero.style.translate = new StyleTranslate(new Translate(0, -88 * kf));
                    hero.style.scale = new StyleScale(new Scale(Vector2.one * (1f - 0.28f * kf)));
                }
                else flash.style.opacity = 0f;

                if (built)
                {
                    float kh = ApK(t, NameStart(), 0.32f);
                    float bk = ApBack(kh);
                    n1.style.top = CY - 38; n2.style.top = CY - 13;
                    // Name lines are fully visible halfway through their 0.32 s pop and slide up 8
                    // px; only n1 also scales from 0.9.
                    n1.style.opacity = n2.style.opacity = Mathf.Clamp01(kh * 2f);
                    n1.style.translate = n2.style.translate = new StyleTranslate(new Translate(0, 8 * (1 - bk)));
                    n1.style.scale = new StyleScale(new Scale(Vector2.one * Mathf.LerpUnclamped(0.9f, 1f, bk)));
                    float kpop = ApK(t, NameStart(), 0.34f);
                    float kb = ApBack(kpop);
                    card.style.top = CY + 12; card.style.opacity = Mathf.Clamp01(kpop * 2f);
                    card.style.translate = new StyleTranslate(new Translate(0, 30 * (1 - kb)));
                    for (int i = 0; i < rows.Count; i++)
                    {
                        var r = rows[i];
                        // Each row fades in at RowStart, shows its key 0.22 s later, and counts up
                        // from 0.18 s over RowDur. From RowEnd it shows its final state.
                        float at = RowStart(i), cRolT = RowEnd(i);
                        bool onT = i == rows.Count - 1;
                        float kin = ApK(t, at, 0.2f);
                        r.row.style.opacity = kin; r.row.style.translate = new StyleTranslate(new Translate(0, 6 * (1 - kin)));
                        r.k.style.opacity = ApK(t, at + 0.22f, 0.16f);
                        float cp = ApK(t, at + 0.18f, RowDur(i));
                        // The last row uses the ApOut4 curve when the tier is 2 or higher.
                        float e5 = (onT && tier >= 2) ? ApOut4(cp) : ApOut(cp);
                        // Values round to the option's step: 1 for Count, 0.1 for Crit, otherwise
                        // 0.01. For example, a rolling 12.347 shows as 12.35.
                        float step = r.o == PickOption.Count ? 1f : (r.o == PickOption.Crit ? 0.1f : 0.01f);
                        float val = Mathf.Round((r.from + (r.v - r.from) * e5) / step) * step;
                        float pct = Mathf.Lerp(r.bt, r.t, e5) * 100f;
                        string dn = "";
                        // A delta suffix appears only when earlier values exist and the roll has
                        // ended. A change under half a step shows "=", otherwise a green up or red
                        // down arrow with the absolute change.
                        if (owner._apBefore != null && t >= cRolT)
                        {
                            float d = r.v - r.from;
                            dn = (Mathf.Abs(d) < step * 0.5f) ? " <size=10><color=#8A99A6>=</color></size>" :
                                " <size=10><color=" + (d > 0 ? "#2FA84F>▲" : "#E03939>▼") + PickOptions.Text(r.o, Mathf.Abs(d), "") + "</color></size>";
                        }
                        // After RowEnd the exact r.v replaces the rounded rolling value.
                        r.val.text = "+" + PickOptions.Text(r.o, t >= cRolT ? r.v : val, r.unit) + dn;
                        r.mk.style.left = Length.Percent(pct);
                        // Each of the five segments lights when the marker passes its 20% start.
                        // For example, pct 45 lights segments 0–2.
                        for (int s2 = 0; s2 < 5; s2++) r.segs[s2].style.opacity = (cp > 0 && pct >= s2 * 20f - 0.01f) ? 1f : 0.22f;
                        var col5 = ChatWindowUI.GradeColors[r.g];
                        if (t >= cRolT)
                        {
                            r.val.style.color = col5;
                            float ks3 = ApK(t, cRolT, 0.28f);
                            float sc, rot, bdOp;
                            // The grade badge stamps down. Over the first 65% of 0.28 s it shrinks
                            // from 2.2 to 0.9, turns from −16° to 2° and fades in, then it settles
                            // to 1.0 and 0°.
                            if (ks3 < 0.65f) { float e8 = ks3 / 0.65f; sc = Mathf.Lerp(2.2f, 0.9f, e8); rot = Mathf.Lerp(-16f, 2f, e8); bdOp = e8; }
                            else { float e8 = (ks3 - 0.65f) / 0.35f; sc = Mathf.Lerp(0.9f, 1f, e8); rot = Mathf.Lerp(2f, 0f, e8); bdOp = 1f; }
                            r.bd.style.opacity = bdOp;
                            r.bd.style.scale = new StyleScale(new Scale(Vector2.one * sc));
                            r.bd.style.rotate = new StyleRotate(new Rotate(rot));
                            float e9 = ApK(t, cRolT, 0.26f);
                            r.mk.style.scale = new StyleScale(new Scale(Vector2.one * Mathf.LerpUnclamped(1.8f, 1f, ApBack(e9))));
                            float e10 = ApK(t, cRolT, 0.6f);
                            // The row tint starts at alpha 0.34 for grade 3 and above, otherwise
                            // 0.18, and fades to 0.07 over 0.6 s.
                            Color bg = col5; bg.a = Mathf.Lerp(r.g >= 3 ? 0.34f : 0.18f, 0.07f, e10);
                            r.row.style.backgroundColor = bg;
                            // Grade 4 rows also get a shine sweep, from −14 to 40 px, starting 0.2
                            // s after landing.
                            if (r.g == 4)
                            {
                                float e11 = ApK(t, cRolT + 0.2f, 0.45f);
                                r.shine.style.left = Mathf.Lerp(-14f, 40f, e11);
                                r.shine.style.display = (e11 > 0f && e11 < 1f) ? DisplayStyle.Flex : DisplayStyle.None;
                            }
                            // landed makes the grade burst fire once per row. Only grades 3 and 4
                            // burst, and grade 4 gets more and wider particles.
                            if (!r.landed)
                            {
                                r.landed = true;
                                var bp = CenterOf(r.bd);
                                if (r.g == 4) Burst(bp.x, bp.y, 8, col5, new Color(1f, 0.91f, 0.66f), 20f, 50f);
                                else if (r.g == 3) Burst(bp.x, bp.y, 4, col5, new Color(1f, 0.91f, 0.66f), 16f, 36f);
                            }
                        }
                        else { r.bd.style.opacity = 0f; r.shine.style.display = DisplayStyle.None; }
                    }
                    float kt = VerdictAt();
                    vrow.style.opacity = ApK(t, kt, 0.2f);
                    float kv2 = ApK(t, kt, 0.32f);
                    // The verdict word stamps from 2.0 to 0.95 in the first 70% of 0.32 s, then
                    // eases to 1.0.
                    float vs = kv2 < 0.7f ? Mathf.Lerp(2f, 0.95f, kv2 / 0.7f) : Mathf.Lerp(0.95f, 1f, (kv2 - 0.7f) / 0.3f);
                    vw.style.scale = new StyleScale(new Scale(Vector2.one * vs));
                    vw.style.opacity = Mathf.Clamp01(kv2 / 0.7f);
                    float kp = ApK(t, kt + 0.22f, 0.25f);
                    vp.style.opacity = kp;
                    vp.style.translate = new StyleTranslate(new Translate(-6 * (1 - kp), 0));
                    if (hint != null) hint.style.opacity = ApK(t, kt + 0.35f, 0.3f);
                    // Tier effects fire once, 0.2 s after the verdict. Tier 3 adds 60 confetti
                    // pieces across the width above the top edge. They cycle five colours, start
                    // up to 0.35 s apart and live 1.6–2.8 s.
                    if (t >= kt + 0.2f && !tierFx)
                    {
                        tierFx = true;
                        var bp = CenterOf(vw);
                        if (tier == 3)
                        {
                            Burst(bp.x, bp.y, 14, new Color(1f, .79f, .24f), new Color(.88f, .22f, .22f), 30f, 90f);
                            for (int i = 0; i < 60; i++)
                                confs.Add(new ApConf { x = Rnd01() * W, y = -20f, vx = RandSigned() * 40f, rot = Rnd01() * 6f, vr = (Rnd01() < .5f ? -1 : 1) * (4f + Rnd01() * 8f),
                                    at = t + Rnd01() * .35f, life = 1.6f + Rnd01() * 1.2f, c = new[] { new Color(1f, .79f, .24f), new Color(.88f, .22f, .22f), new Color(.31f, .7f, .91f), new Color(.18f, .66f, .31f), new Color(.61f, .42f, .88f) }[i % 5] });
                        }
                        else if (tier == 2) Burst(bp.x, bp.y, 10, new Color(.94f, .55f, 0), new Color(1f, .91f, .66f), 24f, 70f);
                        else if (tier == 1) Burst(bp.x, bp.y, 5, new Color(.18f, .66f, .31f), Color.white, 16f, 40f);
                    }
                    // Tier 2 and above sweeps a shimmer across the full width over 0.8 s and tints
                    // the card border. Tier 3 pulses the alpha between 0.45 and 0.95, and tier 2
                    // fades from 0.9 to 0 over 0.9 s.
                    if (tier >= 2)
                    {
                        float ks5 = ApK(t, kt + 0.2f, 0.8f);
                        shim.style.left = Mathf.Lerp(-80f, W, ApIO(ks5));
                        shim.style.display = (ks5 > 0f && ks5 < 1f) ? DisplayStyle.Flex : DisplayStyle.None;
                        Color bc = tier == 3
                            ? new Color(1f, 0.79f, 0.24f, t >= kt + 0.2f ? 0.45f + 0.5f * Mathf.Abs(Mathf.Sin((t - kt) * 3.9f)) : 0f)
                            : new Color(0.94f, 0.55f, 0f, 0.9f * (1f - ApK(t, kt + 0.2f, 0.9f)) * (t >= kt + 0.2f ? 1f : 0f));
                        ChatWindowUI.ApBorderCol(card, bc);
                    }
                    else shim.style.display = DisplayStyle.None;
                    if (tier == 3)
                    {
                        float kgg = ApK(t, kt + 0.2f, 0.42f);
                        // Tier 3 reuses the flash element with a gold tint that peaks at 0.3
                        // opacity.
                        if (kgg > 0f && kgg < 1f) { flash.style.backgroundColor = new Color(1f, .84f, .42f); flash.style.opacity = 0.3f * (kgg < 0.2f ? kgg / 0.2f : (1f - (kgg - 0.2f) / 0.8f)); }
                    }
                    float kbtn = ApK(t, ButtonsAt(), 0.26f);
                    btns.style.display = kbtn > 0 ? DisplayStyle.Flex : DisplayStyle.None;
                    btns.style.opacity = kbtn; btns.style.translate = new StyleTranslate(new Translate(0, 10f * (1 - kbtn)));
                    // Buttons ignore pointer input until their fade-in is complete.
                    btns.pickingMode = kbtn < 1 ? PickingMode.Ignore : PickingMode.Position;
                    // The skip tip fades out as the buttons arrive.
                    skipTip.style.opacity = 1f - ApK(t, ButtonsAt(), 0.15f);
                }
                float shake = 0f;
                float kfm = ApK(t, e, 0.22f);
                // Shake is 3 px decaying over 0.22 s after the burst. For tier 3 a 4 px verdict
                // shake also applies, and the larger one wins. Vertical movement is 0.6 of
                // horizontal.
                if (t >= e && kfm < 1f) shake = 3f * (1f - kfm);
                if (built && tier == 3) { float k = ApK(t, VerdictAt() + 0.2f, 0.3f); if (t >= VerdictAt() + 0.2f && k < 1f) shake = Mathf.Max(shake, 4f * (1f - k)); }
                over.style.translate = new StyleTranslate(new Translate(RandSigned() * 2f * shake, RandSigned() * 1.2f * shake));
                if (built)
                {
                    float gold = 0f;
                    // Each grade 4 row jitters the card horizontally by up to 2 px for 0.16 s
                    // after its roll ends. A later row in the loop overwrites an earlier one's
                    // value.
                    for (int i = 0; i < rows.Count; i++)
                        if (rows[i].g == 4) { float kw = ApK(t, RowEnd(i), 0.16f); if (t >= RowEnd(i) && kw < 1f) gold = 2f * (1f - kw); }
                    card.style.left = 22f + RandSigned() * 2f * gold;
                }
                // The three canvases are marked for repaint every frame so their drawing keeps
                // pace with the styles set above.
                backCv.MarkDirtyRepaint(); heroCv.MarkDirtyRepaint(); topCv.MarkDirtyRepaint();
            }
        }
    }
}
