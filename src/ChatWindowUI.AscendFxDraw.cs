/*
 * Builds and animates the result panel of an ascend or craft run. AddLabel and AddButtons put UI
 * Toolkit elements on ui. Each Draw method paints one Painter2D layer from the shared run time t,
 * and Step advances the run from prev to tt. Step fires each timed event once, when a mark such as
 * a beat, RevealAt(), BurstAt() or ShatterAt() falls inside (prev, tt], and it fills and moves the
 * parts, confs and shards that the drawing shows. The flags built and ok pick the branch: a built
 * success plays the pillar, burst and confetti, a built failure plays cracks, hits and a shatter,
 * and beams and rising motes play on any run.
 */
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Core;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        private sealed partial class AscendFxRun
        {
            /// <summary>
            /// Creates a label that ignores picking, so pointer events pass through it, and places
            /// its top at scope.oy plus y: with scope.oy 40 and y 12 the top is 52. scope is only
            /// read here. The colour is set only when col has a value; otherwise the USS class cls
            /// decides it. userData receives the run time t at creation.
            /// </summary>
            internal Label AddLabel(string txt, string cls, float y, [Optional] Color? col, ref ResultOrigin scope)
            {
                var label = new Label(txt);
                label.AddToClassList(cls);
                label.pickingMode = PickingMode.Ignore;
                label.style.top = scope.oy + y;
                if (col.HasValue)
                    label.style.color = col.Value;
                ui.Add(label);
                label.userData = t;
                return label;
            }

            /// <summary>
            /// Adds the button row: a confirm button that calls Close, and at most one repeat
            /// button chosen by the run's kind. A craft run checks prism stock against prismNeed.
            /// The other kinds count matching unlocked equipment in the bag and remember the first
            /// matching slot, which the repeat button hands to the owner after closing this run.
            /// The repeat label differs between a success (ok) and a failure.
            /// </summary>
            internal void AddButtons()
            {
                var row = new VisualElement();
                row.AddToClassList("ap-btns");
                // Absolute positioning takes the row out of ui's layout flow, so it neither pushes
                // nor is pushed by the labels added before it.
                row.style.position = Position.Absolute;
                ui.Add(row);
                var okBtn = new Button(Close) { text = "확인" };
                okBtn.AddToClassList("ap-btn");
                okBtn.AddToClassList("ap-ok");
                row.Add(okBtn);
                if (craft)
                {
                    // The repeat is offered only while the bag holds at least prismNeed prisms:
                    // with prismNeed 3 and 2 prisms in the bag, only the confirm button appears.
                    if (owner.BagCount("prism") >= owner._s.prismNeed)
                    {
                        var more = new Button(CraftAgain) { text = "한 번 더 합성" };
                        more.AddToClassList("ap-btn");
                        more.AddToClassList("ap-more");
                        row.Add(more);
                    }
                }
                else if (leg)
                {
                    // first stays -1 until a slot matches, while count covers every matching slot.
                    // A null stack, an id Items.Get does not return, a locked stack and the
                    // eq_pick_basic item are all skipped.
                    var first = -1;
                    var count = 0;
                    for (var i = 0; i < owner._s.bag.Count; i++)
                    {
                        var stack = owner._s.bag[i];
                        var def = stack == null ? null : Items.Get(stack.id);
                        if (def != null && def.Kind == ItemKind.Equip && stack.id != "eq_pick_basic" && Items.RarityOf(stack.id) == Rarity.전설 && !stack.@lock)
                        {
                            count++;
                            if (first < 0)
                                first = i;
                        }
                    }
                    // With legendNeed 2 and matches at slots 3 and 7, the button appears and
                    // targets slot 3.
                    if (count >= owner._s.legendNeed)
                    {
                        var at = first;
                        var again = new Button(() =>
                        {
                            // Close runs before ConfirmLegendUp, so this run is closed before the
                            // owner starts the next upgrade.
                            Close();
                            owner.ConfirmLegendUp(at);
                        }) { text = ok ? "한 번 더 승급" : "다시 승급" };
                        again.AddToClassList("ap-btn");
                        again.AddToClassList("ap-more");
                        row.Add(again);
                    }
                }
                else if (tae)
                {
                    // Same scan as the legendary branch, but for unlocked artifact-rarity
                    // equipment and without the eq_pick_basic exclusion.
                    var first = -1;
                    var count = 0;
                    for (var i = 0; i < owner._s.bag.Count; i++)
                    {
                        var stack = owner._s.bag[i];
                        var def = stack == null ? null : Items.Get(stack.id);
                        if (def != null && def.Kind == ItemKind.Equip && Items.RarityOf(stack.id) == Rarity.아티팩트 && !stack.@lock)
                        {
                            count++;
                            if (first < 0)
                                first = i;
                        }
                    }
                    // Both conditions must hold: enough artifacts for taechoNeed, and at least
                    // taechoOre of ore_moon.
                    if (count >= owner._s.taechoNeed && owner.BagCount("ore_moon") >= owner._s.taechoOre)
                    {
                        var at = first;
                        var again = new Button(() =>
                        {
                            Close();
                            owner.ConfirmTaecho(at);
                        }) { text = ok ? "한 번 더 승급" : "다시 승급" };
                        again.AddToClassList("ap-btn");
                        again.AddToClassList("ap-more");
                        row.Add(again);
                    }
                }
                else
                {
                    // Remaining kind: scans for unlocked mythic-rarity equipment and compares the
                    // count with ascendNeed.
                    var first = -1;
                    var count = 0;
                    for (var i = 0; i < owner._s.bag.Count; i++)
                    {
                        var stack = owner._s.bag[i];
                        var def = stack == null ? null : Items.Get(stack.id);
                        if (def != null && def.Kind == ItemKind.Equip && Items.RarityOf(stack.id) == Rarity.신화 && !stack.@lock)
                        {
                            count++;
                            if (first < 0)
                                first = i;
                        }
                    }
                    if (count >= owner._s.ascendNeed)
                    {
                        var at = first;
                        var again = new Button(() =>
                        {
                            Close();
                            owner.ConfirmAscend(at);
                        }) { text = ok ? "한 번 더 승급" : "다시 승급" };
                        again.AddToClassList("ap-btn");
                        again.AddToClassList("ap-more");
                        row.Add(again);
                    }
                }
                // The row gets the same userData stamp, the run time t, as the labels from
                // AddLabel.
                row.userData = t;
            }

            /// <summary>
            /// Closes this run and starts a new one through owner.AscendFx with the same mats and
            /// send, passing true and then two false flags.
            /// </summary>
            internal void CraftAgain()
            {
                Close();
                owner.AscendFx(mats, true, send, false, false);
            }

            internal void DrawBeams(Painter2D p, float w, float h)
            {
                // build and glow are the gathering and charge progress, and cy is the item's
                // height at t. The beams aim 20 units below cy and the orbs 10 below it.
                var build = GatherProgress(t);
                var glow = AscendCharge(t);
                var cy = ItemY(t);
                // Stays 1 unless a built attempt failed. Then it takes 1 minus FK(t, ShatterAt(), 0.3f),
                // so the rays fade after ShatterAt().
                var fade = !built || ok ? 1f : 1f - FK(t, ShatterAt(), 0.3f);
                // After a success, the beams stop at BurstAt(), when the burst takes over.
                if (ok && built && t >= BurstAt())
                    return;
                // One beam per material. k is the beam's progress, which starts 0.02 s before the
                // material's beat and lasts 0.45 s; the beam is drawn only while k lies strictly
                // between 0 and 1.
                for (var i = 0; i < NM; i++)
                {
                    var beat = beats[i];
                    var k = FK(t, beat - 0.02f, 0.45f);
                    if (k <= 0f || k >= 1f)
                        continue;
                    // Alpha fades in over the first 15% of k and then falls as 1 - k: at k = 0.075
                    // it is 0.925 * 0.5 = 0.46, and at k = 0.5 it is 0.5.
                    var alpha = (1f - k) * (k < 0.15f ? k / 0.15f : 1f);
                    var from = new Vector2(peds[i].x, PedY(i, t));
                    var to = new Vector2(190f, cy + 20f);
                    p.lineCap = LineCap.Round;
                    // The same line is stroked three times, wide and faint, then medium and tinted
                    // toward white, then a thin white core. Each later stroke paints over the
                    // earlier one, which gives the beam its glow.
                    p.strokeColor = WithA(matC, alpha * 0.22f);
                    p.lineWidth = 16f;
                    p.BeginPath();
                    p.MoveTo(from);
                    p.LineTo(to);
                    p.Stroke();
                    p.strokeColor = WithA(Color.Lerp(matC, Color.white, 0.5f), alpha * 0.7f);
                    p.lineWidth = 5f;
                    p.BeginPath();
                    p.MoveTo(from);
                    p.LineTo(to);
                    p.Stroke();
                    p.strokeColor = WithA(Color.white, alpha);
                    p.lineWidth = 1.8f;
                    p.BeginPath();
                    p.MoveTo(from);
                    p.LineTo(to);
                    p.Stroke();
                    // fly is the orb's progress over 0.25 s from the beat, and Step fires the item
                    // burst at beat + 0.25, when the orb arrives. Cubing it makes the orb start
                    // slowly and speed up: at fly = 0.5 it has covered 12.5% of the way.
                    var fly = FK(t, beat, 0.25f);
                    if (fly > 0f && fly < 1f)
                    {
                        var ease = fly * fly * fly;
                        var pos = Vector2.Lerp(from, new Vector2(190f, cy + 10f), ease);
                        // Halos are drawn from the largest radius (30) down to the smallest (5),
                        // so the smaller, whiter ones sit on top. Ring 6 mixes in 40% white and
                        // ring 1 mixes in 90%.
                        for (var ring = 6; ring >= 1; ring--)
                        {
                            p.fillColor = WithA(Color.Lerp(matC, Color.white, 0.4f + 0.1f * (6 - ring)), 0.16f);
                            p.BeginPath();
                            p.Arc(pos, 5f * ring, 0f, 360f, ArcDirection.Clockwise);
                            p.Fill(FillRule.NonZero);
                        }
                        p.fillColor = Color.white;
                        p.BeginPath();
                        p.Arc(pos, 4f, 0f, 360f, ArcDirection.Clockwise);
                        p.Fill(FillRule.NonZero);
                    }
                }
                // The ray burst appears once build passes 0.1 and fade is above 0. With build and
                // glow both at 1 the rays reach 90 + 90 + 60 = 240, and their alpha is 0.4 times
                // fade.
                if (build > 0.1f && fade > 0f)
                {
                    var len = 90f + 90f * build + 60f * glow;
                    var rayAlpha = (0.2f * build + 0.2f * glow) * fade;
                    for (var s = 0; s < 16; s++)
                    {
                        // The angle step is 6.283 / 16, and the hue steps by 1 / 16
                        // plus a drift of 0.25 per second.
                        var ang = rot + s * 6.283f / 16f;
                        // The % 1 keeps the drifting hue inside the 0 to 1 range that HSVToRGB
                        // expects.
                        var col = Color.HSVToRGB((s / 16f + t * 0.25f) % 1f, 0.6f, 1f);
                        // Each ray is three overlapping thin triangles from the centre, with a
                        // half-angle of 0.034 rad. They reach 45%, 72.5% and 100% of len with
                        // alpha factors 0.55, 0.42 and 0.29, so the ray is brightest near the
                        // centre, where all three overlap.
                        for (var x = 0; x < 3; x++)
                        {
                            var reach = len * (0.45f + 0.275f * x);
                            var half = 0.034f;
                            p.fillColor = WithA(col, rayAlpha * (0.55f - x * 0.13f));
                            p.BeginPath();
                            p.MoveTo(new Vector2(190f, cy));
                            p.LineTo(new Vector2(190f + Mathf.Cos(ang - half) * reach, cy + Mathf.Sin(ang - half) * reach));
                            p.LineTo(new Vector2(190f + Mathf.Cos(ang + half) * reach, cy + Mathf.Sin(ang + half) * reach));
                            p.ClosePath();
                            p.Fill(FillRule.NonZero);
                        }
                    }
                }
                if (glow > 0f)
                {
                    // Inward sparks run while the charge is above 0 and, on a built run, only
                    // until RevealAt().
                    if (!built || t < RevealAt())
                    {
                        for (var i = 0; i < 24; i++)
                        {
                            // life loops from 0 to 1 about 1.3 times a second, with each spark
                            // offset by 0.137. dist = 150 * (1 - life³) pulls the spark in toward
                            // the centre, slowly at first, and sin(life * pi) fades it in and out.
                            // i * 47 % 360 spreads the 24 hues around the wheel.
                            var life = (t * 1.3f + i * 0.137f) % 1f;
                            var ang = i * 2.39f + t * 0.6f;
                            var dist = 150f * (1f - life * life * life);
                            var col = Color.HSVToRGB(i * 47 % 360 / 360f, 0.45f, 1f);
                            p.fillColor = WithA(col, glow * Mathf.Sin(life * Mathf.PI));
                            p.BeginPath();
                            p.Arc(new Vector2(190f + Mathf.Cos(ang) * dist, cy + Mathf.Sin(ang) * dist), 1.6f + life * 1.4f, 0f, 360f, ArcDirection.Clockwise);
                            p.Fill(FillRule.NonZero);
                        }
                    }
                }
            }

            /// <summary>
            /// Cracks show only on a built failure, between RevealAt() and ShatterAt(); Step spawns
            /// the shards at that same ShatterAt() mark. Both passes loop over all cracks, so every
            /// wide red under-stroke is laid before any thin white core.
            /// </summary>
            internal void DrawCracks(Painter2D p, float w, float h)
            {
                if (!built || ok || t < RevealAt() || t >= ShatterAt())
                    return;
                p.lineCap = LineCap.Round;
                p.lineJoin = LineJoin.Round;
                for (var pass = 0; pass < 2; pass++)
                {
                    for (var i = 0; i < cracks.Count; i++)
                    {
                        var line = cracks[i];
                        // Crack i starts 0.08 s after crack i - 1 and grows over 0.4 s. reach
                        // counts segments, so a 5-point crack at progress 0.6 has reach 2.4. A
                        // crack with one point has reach 0 and is skipped.
                        var reach = FK(t, RevealAt() + i * 0.08f, 0.4f) * (line.Length - 1);
                        if (reach <= 0f)
                            continue;
                        p.strokeColor = pass == 0 ? new Color(1f, 0.35f, 0.4f, 0.45f) : new Color(1f, 0.98f, 0.98f, 0.95f);
                        p.lineWidth = pass == 0 ? 4.5f : 1.5f;
                        p.BeginPath();
                        p.MoveTo(line[0]);
                        // Full segments are drawn up to point whole, then a partial one: for reach
                        // 2.4 the path runs to point 2 and then 40% of the way to point 3. The
                        // check below skips the partial step once reach equals the last index,
                        // where whole + 1 would be past the end.
                        var whole = Mathf.FloorToInt(reach);
                        for (var k = 1; k <= whole; k++)
                            p.LineTo(line[k]);
                        if (whole < line.Length - 1)
                            p.LineTo(Vector2.Lerp(line[whole], line[whole + 1], reach - whole));
                        p.Stroke();
                    }
                }
            }

            internal void DrawPillar(Painter2D p, float w, float h)
            {
                // Success only, from RevealAt() until 0.1 s after BurstAt(), so it overlaps the start of
                // the burst.
                if (!built || !ok || t < RevealAt() || t >= BurstAt() + 0.1f)
                    return;
                // fadeIn ramps over the first 0.18 s, while grow spans the whole gap from
                // RevealAt() to BurstAt(). Over that gap the base widens from 26 to 86 and bottom
                // moves from 300 to 360.
                var fadeIn = FK(t, RevealAt(), 0.18f);
                var grow = FK(t, RevealAt(), BurstAt() - RevealAt());
                var top = ItemY(t) + 26f;
                var bottom = 300f + 60f * grow;
                var topHalf = 8f;
                var bottomHalf = 26f + 60f * grow;
                // The five layers widen by 1, 1.55, 2.1, 2.65 and 3.2, and their alpha is divided
                // by spread squared, so the outer layer has 1 / 10.24 of the inner layer's
                // strength.
                for (var layer = 0; layer < 5; layer++)
                {
                    var spread = 1f + layer * 0.55f;
                    // Each layer is 16 trapezoid bands running from top down to bottom + 30. The
                    // colour runs from a whitened cyan to CYANL, and alpha falls by (1 - k0)^1.6,
                    // so the pillar is brightest right under the item.
                    for (var j = 0; j < 16; j++)
                    {
                        float k0 = j / 16f;
                        float k1 = (j + 1) / 16f;
                        var y0 = Mathf.Lerp(top, bottom + 30f, k0);
                        var y1 = Mathf.Lerp(top, bottom + 30f, k1);
                        var x0 = Mathf.Lerp(topHalf, bottomHalf, k0) * spread;
                        var x1 = Mathf.Lerp(topHalf, bottomHalf, k1) * spread;
                        p.fillColor = WithA(Color.Lerp(Color.Lerp(CYANL, Color.white, 0.6f), CYANL, k0), 0.34f * fadeIn / (spread * spread) * Mathf.Pow(1f - k0, 1.6f));
                        p.BeginPath();
                        p.MoveTo(new Vector2(190f - x0, y0));
                        p.LineTo(new Vector2(190f + x0, y0));
                        p.LineTo(new Vector2(190f + x1, y1));
                        p.LineTo(new Vector2(190f - x1, y1));
                        p.ClosePath();
                        p.Fill(FillRule.NonZero);
                    }
                }
                // Fourteen 2 by 3 motes loop along the pillar from top toward bottom about 1.6
                // times a second. They spread sideways as they go and fade in and out with sin(s *
                // pi).
                for (var i = 0; i < 14; i++)
                {
                    var s = (t * 1.6f + i * 0.19f) % 1f;
                    p.fillColor = new Color(0.86f, 0.98f, 1f, 0.85f * Mathf.Sin(s * Mathf.PI) * fadeIn);
                    FxRect(p, 190f + Mathf.Sin(i * 7.3f) * bottomHalf * 0.7f * s - 1f, Mathf.Lerp(top, bottom, s) - 1f, 2f, 3f);
                }
            }

            internal void DrawBurst(Painter2D p, float w, float h)
            {
                // Draws nothing before BurstAt(), and nothing at all after a failure.
                if (!built || t < BurstAt())
                    return;
                // The burst is centred on the fixed point (190, 300), the same point Step uses for
                // its burst at BurstAt(), and does not follow ItemY.
                var center = new Vector2(190f, 300f);
                var since = t - BurstAt();
                if (ok)
                {
                    // show starts 0.05 s after BurstAt() and ramps over 0.5 s, and spin turns the
                    // whole fan 0.45 radians per second.
                    var show = FK(since, 0.05f, 0.5f);
                    var spin = t * 0.45f;
                    for (var i = 0; i < 24; i++)
                    {
                        // The three rings reuse the same angle with lengths 110, 185 and 260, so
                        // the inner part of a spoke is painted three times and is up to three
                        // times as opaque. Half-widths cycle through 0.04, 0.06 and 0.08 by i % 3,
                        // and every fourth spoke is gold.
                        for (var ring = 0; ring < 3; ring++)
                        {
                            var ang = spin + i * 6.283f / 24f;
                            var half = 0.04f + 0.02f * (i % 3);
                            var len = 110f + 75f * ring;
                            p.fillColor = WithA(i % 4 == 0 ? GOLD : CYANL, 0.14f * show);
                            p.BeginPath();
                            p.MoveTo(center);
                            p.LineTo(center + new Vector2(Mathf.Cos(ang - half), Mathf.Sin(ang - half)) * len);
                            p.LineTo(center + new Vector2(Mathf.Cos(ang + half), Mathf.Sin(ang + half)) * len);
                            p.ClosePath();
                            p.Fill(FillRule.NonZero);
                        }
                    }
                    // Four shock rings start 0.16 s apart and each expands over 0.9 s, from radius
                    // 24 to 274 through FOut. Each ring thins from 4.5 to 1 and fades to clear,
                    // and the odd rings are gold.
                    for (var k = 0; k < 4; k++)
                    {
                        var wave = FK(since, k * 0.16f, 0.9f);
                        if (wave <= 0f || wave >= 1f)
                            continue;
                        p.strokeColor = WithA(k % 2 == 1 ? GOLD : CYANL, 1f - wave);
                        p.lineWidth = 3.5f * (1f - wave) + 1f;
                        p.BeginPath();
                        p.Arc(center, 24f + 250f * FOut(wave), 0f, 360f, ArcDirection.Clockwise);
                        p.Stroke();
                    }
                }
            }

            internal void DrawParticles(Painter2D p, float w, float h)
            {
                // Particles fade by their remaining life fraction. Dull ones are squares of side 2
                // * sz. Others are discs that shrink to half size as they age, with a faint halo
                // 2.2 times sz at 14% of their alpha.
                foreach (var q in parts)
                {
                    // Step removes a particle once age reaches life, so when Step runs before
                    // drawing this fraction stays above 0.
                    var life = 1f - q.age / q.life;
                    if (q.dull)
                    {
                        p.fillColor = WithA(q.c, life);
                        FxRect(p, q.x - q.sz, q.y - q.sz, q.sz * 2f, q.sz * 2f);
                    }
                    else
                    {
                        p.fillColor = WithA(q.c, life);
                        p.BeginPath();
                        p.Arc(new Vector2(q.x, q.y), q.sz * (0.5f + life * 0.5f), 0f, 360f, ArcDirection.Clockwise);
                        p.Fill(FillRule.NonZero);
                        p.fillColor = WithA(q.c, life * 0.14f);
                        p.BeginPath();
                        p.Arc(new Vector2(q.x, q.y), q.sz * 2.2f, 0f, 360f, ArcDirection.Clockwise);
                        p.Fill(FillRule.NonZero);
                    }
                }
                // The particles above are drawn on every run; the stars below only on a built run,
                // from BurstAt() on.
                if (!built || t < BurstAt())
                    return;
                var since = t - BurstAt();
                var center = new Vector2(190f, 300f);
                if (ok)
                {
                    for (var i = 0; i < 14; i++)
                    {
                        // The cycle lasts 1.5 / 0.9 = 1.67 s and the star shows for the first two
                        // thirds of it. Nothing appears for 0.3 s after BurstAt().
                        var phase = (t * 0.9f + i * 0.31f) % 1.5f;
                        if (phase > 1f || since < 0.3f)
                            continue;
                        var ang = i * 2.4f;
                        // i * 17 % 60 is integer arithmetic, evaluated as (i * 17) % 60, so star 4
                        // sits at 84 + 8 = 92. The y distance is squashed by 0.8 into an ellipse,
                        // and each star grows and shrinks with sin(phase * pi) while turning by
                        // phase * 2.
                        float dist = 84f + i * 17 % 60;
                        FxStar(p, center.x + Mathf.Cos(ang) * dist, center.y + Mathf.Sin(ang) * dist * 0.8f, 7f * Mathf.Sin(phase * Mathf.PI), phase * 2f, new Color(0.9f, 0.99f, 1f, Mathf.Sin(phase * Mathf.PI)));
                    }
                    // The return keeps the failure stars below from drawing after a success.
                    return;
                }
                for (var i = 0; i < 6; i++)
                {
                    // After a failure there are six dim stars on a 42 x 34 ellipse. The cycle is
                    // 2.25 s, each star is visible 1/1.8 of it, and they start 0.8 s after BurstAt().
                    var phase = (t * 0.8f + i * 0.41f) % 1.8f;
                    if (phase > 1f || since < 0.8f)
                        continue;
                    var ang = i * 2.2f;
                    FxStar(p, center.x + Mathf.Cos(ang) * 42f, center.y + Mathf.Sin(ang) * 34f, 5f * Mathf.Sin(phase * Mathf.PI), phase, new Color(0.92f, 0.92f, 1f, 0.8f * Mathf.Sin(phase * Mathf.PI)));
                }
            }

            internal void DrawConfetti(Painter2D p, float w, float h)
            {
                // Each piece is a 7 by 11 rectangle rotated by conf.r: its corners (±3.5, ±5.5) go
                // through the rotation (x cos - y sin, x sin + y cos). Pieces are skipped before
                // their start time and once they fall more than 20 below h.
                foreach (var conf in confs)
                {
                    if (t < conf.at || conf.y > h + 20f)
                        continue;
                    var cos = Mathf.Cos(conf.r);
                    var sin = Mathf.Sin(conf.r);
                    var pos = new Vector2(conf.x, conf.y);
                    p.fillColor = conf.c;
                    p.BeginPath();
                    p.MoveTo(pos + new Vector2(-3.5f * cos + 5.5f * sin, -3.5f * sin - 5.5f * cos));
                    p.LineTo(pos + new Vector2(3.5f * cos + 5.5f * sin, 3.5f * sin - 5.5f * cos));
                    p.LineTo(pos + new Vector2(3.5f * cos - 5.5f * sin, 3.5f * sin + 5.5f * cos));
                    p.LineTo(pos + new Vector2(-3.5f * cos - 5.5f * sin, -3.5f * sin + 5.5f * cos));
                    p.ClosePath();
                    p.Fill(FillRule.NonZero);
                }
            }

            /// <summary>
            /// Advances the run from time prev to tt, with a frame step of dt. Each event fires
            /// when its mark lies in (prev, tt], so it fires once even when a frame jumps over
            /// several marks. After the events, ambient motes may spawn, and all particles and
            /// started confetti move.
            /// </summary>
            internal void Step(float prev, float tt, float dt)
            {
                for (var i = 0; i < NM; i++)
                {
                    var beat = beats[i];
                    var ped = new Vector2(peds[i].x, PedY(i, tt));
                    // At the beat a burst leaves the pedestal. 0.25 s later, when the orb in
                    // DrawBeams ends its flight, a larger burst hits the item along with a small
                    // shake and a 0.05 s hit stop.
                    if (prev < beat && tt >= beat)
                        Burst(ped.x, ped.y, 12, matC, Color.white, 30f, 140f, 60f, 0.5f);
                    if (prev < beat + 0.25f && tt >= beat + 0.25f)
                    {
                        Burst(190f, ItemY(tt), 18, matC, Color.white, 60f, 220f, 0f, 0.5f);
                        Shake(2.5f, 0.18f);
                        HitStop(0.05f);
                    }
                }
                // Success reveal: a shake and a whitened cyan burst at the item.
                if (built && ok && prev < RevealAt() && tt >= RevealAt())
                {
                    Shake(5f, 0.3f);
                    Burst(190f, ItemY(tt), 30, Color.Lerp(CYANL, Color.white, 0.4f), Color.white, 80f, 300f, 200f, 0.8f);
                }
                // Success peak at BurstAt(): a flash, with a warmer tint for a tae run, then a hit
                // stop, a shake, a burst at (190, 300) and 80 confetti pieces.
                if (built && ok && prev < BurstAt() && tt >= BurstAt())
                {
                    Flash(tae ? new Color(1f, 0.93f, 0.86f) : new Color(0.92f, 0.99f, 1f), 0.95f, 0.55f);
                    HitStop(0.08f);
                    Shake(6f, 0.4f);
                    Burst(190f, 300f, 40, CYANL, Color.Lerp(CYANL, Color.white, 0.6f), 150f, 440f, 380f, 0.9f);
                    var palette = new Color32[]
                    {
                        new Color32(95, 216, 240, 255),
                        new Color32(255, 211, 107, 255),
                        new Color32(255, 255, 255, 255),
                        new Color32(8, 145, 178, 255),
                        new Color32(255, 140, 192, 255),
                    };
                    // Confetti is spread across the overlay's current layout width and starts 20
                    // to 110 above the top, falling at 120 to 280 per second. Start times are
                    // staggered up to 0.4 s after tt, and i % 5 gives each palette colour 16
                    // pieces.
                    var width = over.layout.width;
                    for (var i = 0; i < 80; i++)
                    {
                        confs.Add(new FxConf
                        {
                            x = Rand01() * width,
                            y = -20f - Rand01() * 90f,
                            vx = RandSigned() * 60f,
                            vy = 120f + Rand01() * 160f,
                            r = Rand01() * 6f,
                            w = RandSigned() * 12f,
                            c = palette[i % 5],
                            at = tt + Rand01() * 0.4f,
                        });
                    }
                }
                // Failure sequence: three hits, the shatter at ShatterAt(), then settling dust at
                // BurstAt() + 0.288.
                if (built && !ok)
                {
                    var start = RevealAt();
                    // Three hits at RevealAt(), +0.2 and +0.38 s, with shake strengths 2, 3.5 and 5.
                    var hits = new float[] { start, start + 0.2f, start + 0.38f };
                    for (var i = 0; i < 3; i++)
                    {
                        if (prev < hits[i] && tt >= hits[i])
                        {
                            Shake(2f + i * 1.5f, 0.18f);
                            Burst(190f, ItemY(tt), 8, new Color(1f, 0.54f, 0.6f), Color.white, 40f, 140f, 300f, 0.4f);
                        }
                    }
                    // Shatter: besides the shake, hit stop, flash and burst, 26 dull sparks are
                    // thrown upward (negative vy) and pulled down hard by g = 900.
                    if (prev < ShatterAt() && tt >= ShatterAt())
                    {
                        Shake(7f, 0.4f);
                        HitStop(0.08f);
                        Flash(new Color(1f, 0.45f, 0.5f), 0.3f, 0.35f);
                        Burst(190f, ItemY(tt), 30, Color.white, new Color(0.78f, 0.72f, 1f), 80f, 300f, 500f, 0.8f);
                        for (var i = 0; i < 26; i++)
                        {
                            parts.Add(new FxQ
                            {
                                x = 190f + RandSigned() * 60f,
                                y = ItemY(tt) + RandSigned() * 60f,
                                vx = RandSigned() * 300f,
                                vy = -Rand01() * 220f,
                                g = 900f,
                                life = 0.9f,
                                sz = 1f + Rand01() * 1.6f,
                                c = Color.HSVToRGB(Rand01(), 0.45f, 1f),
                                dull = true,
                            });
                        }
                        // The prism texture is cut into shards, and each shard gets its own
                        // element in shardBox.
                        shards = PrismShards(prT, 116, PINKL);
                        foreach (var shard in shards)
                        {
                            shard.el = FxEl(shardBox, shard.tex);
                            // The box is 116 wide and starts at 132, so its centre is 132 + 58 =
                            // 190, the prism's x. The y offset of 58 centres it on ItemY(tt) in the
                            // same way.
                            FxPlace(shard.el, 132f, ItemY(tt) - 58f, 116f, 116f);
                            // The shard's sx and sy become its element's transform origin.
                            shard.el.style.transformOrigin = new TransformOrigin(shard.sx, shard.sy);
                        }
                    }
                    // Settle: a light shake and ten grey dull specks at y = 330 that drift up and
                    // then sink slowly under g = 60.
                    var settle = BurstAt() + 0.28800002f;
                    if (prev < settle && tt >= settle)
                    {
                        Shake(2f, 0.15f);
                        for (var i = 0; i < 10; i++)
                        {
                            parts.Add(new FxQ
                            {
                                x = 190f + RandSigned() * 30f,
                                y = 330f,
                                vx = RandSigned() * 60f,
                                vy = -20f - Rand01() * 40f,
                                g = 60f,
                                life = 0.8f,
                                sz = 1.2f + Rand01(),
                                c = new Color(0.6f, 0.62f, 0.75f, 0.8f),
                                dull = true,
                            });
                        }
                    }
                }
                // Ambient motes: the chance per step is dt * 6, so about six spawn per second; at
                // 60 frames per second each step has a 10% chance. They rise from y = 600 across x
                // from -20 to 400 and live 4 to 6 s.
                if (Rand01() < dt * 6f)
                {
                    parts.Add(new FxQ
                    {
                        x = -20f + Rand01() * 420f,
                        y = 600f,
                        vx = RandSigned() * 10f,
                        vy = -18f - Rand01() * 20f,
                        g = 0f,
                        life = 4f + Rand01() * 2f,
                        sz = 0.9f + Rand01() * 0.9f,
                        c = new Color(0.55f, 0.7f, 1f, 0.55f),
                    });
                }
                // Walking the list backwards lets RemoveAt drop expired particles without skipping
                // the next one. Gravity changes the velocity before the position moves. vx is
                // multiplied by 0.3^dt, so 30% of it is left after one second at any frame rate.
                // The particle is written back before the age check.
                for (var i = parts.Count - 1; i >= 0; i--)
                {
                    var q = parts[i];
                    q.age += dt;
                    q.vy += q.g * dt;
                    q.x += q.vx * dt;
                    q.y += q.vy * dt;
                    q.vx *= Mathf.Pow(0.3f, dt);
                    parts[i] = q;
                    if (q.age >= q.life)
                        parts.RemoveAt(i);
                }
                // Confetti moves only after its start time, with no gravity or damping, and spins
                // at w radians per second.
                for (var i = 0; i < confs.Count; i++)
                {
                    var conf = confs[i];
                    if (tt >= conf.at)
                    {
                        conf.x += conf.vx * dt;
                        conf.y += conf.vy * dt;
                        conf.r += conf.w * dt;
                        confs[i] = conf;
                    }
                }
            }
        }

        // 결과 글씨들의 기준 높이(oy) — AddLabel이 ref로 받는다.
        private struct ResultOrigin
        {
            /// <summary>
            /// AddLabel reads oy and never changes it.
            /// </summary>
            public float oy;
        }

        /// <summary>
        /// The charge of the ascend ritual: 0 until the last beat's light has arrived (about 2.25
        /// s), then rising linearly to 1 at the reveal mark (3.45 s) and staying there.
        /// </summary>
        static float AscendCharge(float t) { return FK(t, 2.25f, 1.2f); }
    }
}
