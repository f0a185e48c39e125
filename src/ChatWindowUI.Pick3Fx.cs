/*
 * Holds the event handlers and animation steps behind the three-card pick overlay and part of the
 * boss-fight view, each kept as a small helper object so that callbacks can reach the owning
 * ChatWindowUI. Once the card row has a real width, a deck of twelve cards rises, splits, riffles,
 * is cut, and deals one card per slot, and its completion callback makes the cards clickable.
 * Clicking a card runs the flip effect until its front is shown, and clicking it again selects it.
 * Most callbacks first check that the overlay they were created for is still the current _pick3,
 * so stale timers do nothing once the overlay has been replaced.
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
        // ── 세 장 뽑기 ──
        private sealed partial class Pick3Scope
        {
            // 우클릭 — 다 고른 뒤면 닫는다
            internal void OnPointerDown(PointerDownEvent e)
            {
                // Button 1 is the right mouse button. The event is stopped only when it actually
                // closes the overlay, so right-clicks before all cards are picked still reach
                // other handlers.
                if (e.button == 1 && owner._pick3Done)
                {
                    e.StopPropagation();
                    owner.Pick3Close();
                }
            }

            internal void OnConfirm()
            {
                // Needs a selection, and sends it at most once. _pick3Sent stays set, so repeated
                // clicks while the request is pending are ignored.
                if (owner._pick3Sel < 0 || owner._pick3Sent) return;
                owner._pick3Sent = true;
                owner._pick3Ok.SetEnabled(false);
                owner._pick3Hint.text = "…";
                // Copies the index into a local so that the lambda sends the value chosen at this
                // moment, even if the field changes before Act runs it.
                int sel = owner._pick3Sel;
                owner.Act(() => owner._chat.Pick3(sel), owner.OpenBag);
            }

            internal void StartFlips()
            {
                // StartFlips is the deck animation's completion callback. It runs once, and not at
                // all if this overlay is no longer the active one.
                if (flipsStarted || owner._pick3 != over) return;
                flipsStarted = true;
                owner._pick3Intro = false;
                owner._pick3IntroSkip = null;
                owner._pick3Hint.style.marginTop = 10f;
                owner._pick3Hint.text = "";
                // Only the first cands.Length card slots are made visible.
                for (int i = 0; i < cands.Length; i++)
                    owner._pick3Cards[i].style.opacity = 1f;
                owner._pick3Ready = true;
                owner._pick3Cap.text = "카드를 눌러 확인하세요";
                owner._pick3Sub.style.visibility = Visibility.Hidden;
            }

            internal void OnRowLayout(GeometryChangedEvent e)
            {
                // GeometryChangedEvent can fire many times and can arrive before layout, when the
                // width is still 0. The deck start positions depend on the row's measured size, so
                // the animation starts only on the first event with a positive width.
                if (started || row.layout.width <= 0f) return;
                started = true;
                owner.Pick3Deck(over, row, StartFlips);
            }
        }

        private sealed class Pick3CardClick
        {
            public VisualElement card;
            public int at;
            public Pick3Scope pick;

            internal void OnClick(ClickEvent e)
            {
                // The click is stopped so it doesn't also reach the overlay behind the card.
                e.StopPropagation();
                // A card whose userData already holds a string is treated as revealed, so the
                // click selects it. Any other card is flipped instead.
                if (card.userData is string)
                {
                    pick.owner.Pick3Select(at);
                    return;
                }
                pick.owner.Pick3Flip(pick.over, pick.row, at);
            }
        }

        // 덱 섞기 → 나누기 → 리플 → 떼기 → 세 장 배분
        private sealed class Pick3DeckShuffle
        {
            /// <summary>
            /// px and py mirror the left/top last written by Place, because later steps read
            /// positions back and the style values are not read here.
            /// </summary>
            public float[] px;
            public float[] py;
            public VisualElement[] deck;
            public ChatWindowUI ui;
            public VisualElement over;
            public VisualElement layer;
            public Action done;
            public bool skipped;
            public List<IVisualElementScheduledItem> jobs;
            public float deckX;
            public float deckY;
            public int half;
            public int[] order;
            public bool[] moved;
            public Vector2[] slots;

            /// <summary>
            /// Sets one card's position, rotation in degrees and uniform scale, and records the
            /// position in px/py.
            /// </summary>
            internal void Place(int i, float x, float y, float rot = 0f, float sc = 1f)
            {
                px[i] = x;
                py[i] = y;
                deck[i].style.left = x;
                deck[i].style.top = y;
                deck[i].style.rotate = new Rotate(rot);
                deck[i].style.scale = new Scale(new Vector2(sc, sc));
            }

            internal void Finish()
            {
                // If the overlay was replaced mid-animation, the layer is left in place and done
                // is not called.
                if (ui._pick3 != over) return;
                layer.RemoveFromHierarchy();
                done();
            }

            internal void Skip()
            {
                // Finish runs at most once, whether the animation is skipped or ends normally.
                if (skipped) return;
                skipped = true;
                Finish();
            }

            internal void Tween(float dur, float delay, Action<float> step, Action next)
            {
                // The start time is taken on the first tick, not when scheduling, so a StartingIn
                // delay does not eat into the tween's duration.
                float t0 = -1f;
                IVisualElementScheduledItem job = null;
                job = layer.schedule.Execute(() =>
                {
                    // Pausing on skip or detach stops every pending tween, so no further step or
                    // next callback runs.
                    if (skipped || layer.panel == null) { job.Pause(); return; }
                    if (t0 < 0f) t0 = Time.realtimeSinceStartup;
                    // Progress k goes from 0 to 1 over dur seconds and is clamped. The final tick
                    // therefore always calls step(1) before next, so each phase ends exactly at
                    // its end pose.
                    float k = Mathf.Clamp01((Time.realtimeSinceStartup - t0) / dur);
                    step(k);
                    if (k >= 1f)
                    {
                        job.Pause();
                        next?.Invoke();
                    }
                }).Every(16);
                if (delay > 0f) job.StartingIn((long)(delay * 1000f));
                jobs.Add(job);
            }

            internal void Rise(float k)
            {
                // Cards start 20 px below the overlay's bottom edge, because at e = 0 the y offset
                // adds (height + 20 - deckY), and they ease up into a stack. Each card sits 1.2 px
                // right of and 2 px above the one before it, and the stack fans slightly; with
                // half of 6, card 0 ends at -3.6° and card 11 at 3°.
                float e = FOut(k);
                for (int i = 0; i < 12; i++)
                    Place(i, deckX + i * 1.2f, deckY - i * 2f + (over.layout.height + 20f - deckY) * (1f - e), (i - half) * 0.6f * e, 1f);
            }

            internal void AfterRise()
            {
                Tween(0.35f, 0.15f, Split, AfterSplit);
            }

            internal void Split(float k)
            {
                float e = FOut(k);
                for (int i = 0; i < 12; i++)
                {
                    // Cards below index half form the left pile and the rest the right pile, 70 px
                    // either side and tilted 8°. i % half restarts the stacking offsets so each
                    // pile is built from its own base.
                    int side = i < half ? -1 : 1;
                    Place(i, deckX + side * 70f * e + i % half * 1.2f, deckY - i % half * 2f, side * 8f * e, 1f);
                }
            }

            internal void AfterSplit()
            {
                Tween(0.55f, 0f, Riffle, AfterRiffle);
            }

            internal void Riffle(float k)
            {
                for (int i = 0; i < 12; i++)
                {
                    // order lists the deck indices in the interleaved sequence. The i-th card to
                    // land starts moving at k = i/12·0.7 and takes 0.3 of the tween, so the last
                    // one, at i = 11, starts at about 0.64 and lands at about 0.94.
                    int ci = order[i];
                    int side = ci < half ? -1 : 1;
                    float lag = i / 12f * 0.7f;
                    float e = FOut(Mathf.Clamp01((k - lag) / 0.3f));
                    // When each card first starts to move it is re-added to the layer, which puts
                    // it on top. Draw order then follows order, and moved keeps this from
                    // repeating on every tick.
                    if (!moved[i] && e > 0f)
                    {
                        moved[i] = true;
                        layer.Add(deck[ci]);
                    }
                    // Each card slides from its pile to the centre, untilting, and hops up to 18
                    // px at mid-flight through sin(eπ).
                    Place(ci, deckX + side * 70f * (1f - e) + i * 0.6f, deckY - i * 1.6f - 18f * Mathf.Sin(e * 3.1415927f), side * 8f * (1f - e), 1f);
                }
            }

            internal void AfterRiffle()
            {
                // Re-adding every card in order fixes the final stacking even if a card was never
                // re-added during the riffle ticks.
                for (int i = 0; i < 12; i++) layer.Add(deck[order[i]]);
                var top = new int[half];
                var bot = new int[half];
                // The first half of order is the lower packet (bot) and the rest is the upper
                // packet (top) for the cut.
                for (int i = 0; i < half; i++)
                {
                    bot[i] = order[i];
                    top[i] = order[i + half];
                }
                bool swapped = false;
                Tween(0.4f, 0.05f, k =>
                {
                    float e = FOut(k);
                    // Halfway through, the upper packet is moved beneath the lower one in draw
                    // order. Inserting from the last card to the first at index 0 keeps the
                    // packet's internal order.
                    if (!swapped && e > 0.5f)
                    {
                        swapped = true;
                        for (int i = 0; i < half; i++) layer.Insert(0, deck[top[half - 1 - i]]);
                    }
                    // The upper packet swings right by up to 24 px and up by up to 40 px on an
                    // arc, then settles half·1.6 + 12 px lower than it started. The lower packet
                    // rises by half·1.6 px to take the top position.
                    for (int i = 0; i < half; i++)
                        Place(top[i], deckX + 24f * Mathf.Sin(e * 3.1415927f) + i * 0.6f, deckY - (half + i) * 1.6f - 40f * Mathf.Sin(e * 3.1415927f) + e * (half * 1.6f + 12f), 0f, 1f);
                    for (int i = 0; i < half; i++)
                        Place(bot[i], deckX + i * 0.6f, deckY - i * 1.6f - e * (half * 1.6f), 0f, 1f);
                }, Deal);
            }

            internal void Deal()
            {
                ui._pick3Sub.text = "세 장을 뽑습니다";
                // Each slot takes one card from the top of the visual stack: the last children of
                // the layer, mapped back to their deck index.
                int[] picked = new int[slots.Length];
                int count = layer.childCount;
                for (int i = 0; i < slots.Length; i++)
                    picked[i] = Array.IndexOf(deck, layer[count - 1 - i]);
                for (int i = 0; i < slots.Length; i++)
                {
                    int ci = picked[i];
                    int slot = i;
                    float x0 = px[ci];
                    float y0 = py[ci];
                    Vector2 tgt = slots[i];
                    // The dealt card is moved to the top so it passes over the rest of the deck.
                    layer.Add(deck[ci]);
                    Tween(0.42f, i * 0.25f, k =>
                    {
                        float e = FOut(k);
                        // Cards leave 0.25 s apart, arc up to 60 px, and grow to 1.12× mid-flight.
                        // Their tilt (slot - 1)·14° unwinds to 0, so with three slots that is
                        // -14°, 0° and 14°.
                        Place(ci, x0 + (tgt.x - x0) * e, y0 + (tgt.y - y0) * e - 60f * Mathf.Sin(e * 3.1415927f), (slot - 1) * 14f * (1f - e), 1f + 0.12f * Mathf.Sin(e * 3.1415927f));
                    }, null);
                }
                var rest = new List<int>();
                for (int i = 0; i < 12; i++)
                    if (Array.IndexOf(picked, i) < 0) rest.Add(i);
                var ry = new float[12];
                // The start y values are snapshotted because Place overwrites py on every tick.
                // Without the copy the 20 px drop would compound each frame.
                foreach (int i in rest) ry[i] = py[i];
                // The leftover cards drop and fade after the last deal has begun plus 0.35 s (1.1
                // s with three slots), and End runs when they finish.
                Tween(0.35f, slots.Length * 0.25f + 0.35f, k =>
                {
                    foreach (int i in rest)
                    {
                        Place(i, px[i], ry[i] + 20f * k, 0f, 1f);
                        deck[i].style.opacity = 1f - k;
                    }
                }, End);
            }

            internal void End()
            {
                if (!skipped)
                {
                    skipped = true;
                    Finish();
                }
            }
        }

        // 카드 뒤집기 — 떨림·빛·금 → 섬광 → 앞면·도장
        private sealed class Pick3FlipFx
        {
            public ChatWindowUI ui;
            public VisualElement over;
            public System.Random rnd;
            public VisualElement card;
            public Color[] steps;
            public Glow glow;
            public CardCracks cracks;
            public int tier;
            public string id;
            public VisualElement row;
            public Rarity rar;
            public Color c;
            public Vector2 center;
            public VisualElement fx;

            internal void CountFlip()
            {
                // Counts completed flips. Once every card is face up, the caption changes 500 ms
                // later, but only if this overlay is still showing.
                ui._pick3Flipped = ui._pick3Flipped + 1;
                if (ui._pick3Flipped >= ui._pick3Cards.Length && !ui._pick3AllUp)
                {
                    ui._pick3AllUp = true;
                    ui._root.schedule.Execute(() =>
                    {
                        if (ui._pick3 == over)
                        {
                            ui._pick3Cap.text = "아이템을 선택하세요";
                            ui._pick3Sub.style.visibility = Visibility.Hidden;
                        }
                    }).ExecuteLater(500);
                }
            }

            internal float Jitter()
            {
                // Returns a value in [-0.5, 0.5).
                return (float)rnd.NextDouble() - 0.5f;
            }

            internal void Charge(float k)
            {
                // Wobble amplitude grows quadratically from 1 to 10 as the charge k goes from 0 to
                // 1. The incommensurate sine rates make the shake look irregular.
                float amp = 1f + 9f * k * k;
                float t = Time.realtimeSinceStartup;
                float dx = Mathf.Sin(t * 60f) * amp * 0.5f;
                float dy = Mathf.Cos(t * 47f) * amp * 0.4f;
                float rot = Mathf.Sin(t * 53f) * amp * 0.35f;
                // The lift eases out over the first third of the charge to -12 px and then holds
                // there.
                float lift = -12f * (1f - Mathf.Pow(1f - Mathf.Min(1f, k * 3f), 3f));
                card.style.translate = new Translate(dx, lift + dy);
                card.style.rotate = new Rotate(rot);
                float s = 1f + 0.06f * k;
                card.style.scale = new Scale(new Vector2(s, s));
                // Picks the colour step by progress. With 4 steps, k = 0.6 gives index 2, and k =
                // 1 would give 4, which is clamped to 3.
                int step = Mathf.Min(steps.Length - 1, (int)(k * steps.Length));
                glow.Tint = steps[step];
                cracks.Tint = steps[step];
                glow.style.opacity = 0.35f + 0.65f * k;
                float gs = 0.45f + 0.75f * k;
                glow.style.scale = new Scale(new Vector2(gs, gs));
                // Cracks appear only after k = 0.45 and reach full growth at k = 1.
                cracks.Grow = Mathf.Max(0f, (k - 0.45f) / 0.55f);
                if (tier >= 5 && k > 0.75f)
                {
                    // For tier 5 and up, the last quarter of the charge shakes the whole overlay
                    // by up to ±2 px (shake reaches 4 at k = 1, times a jitter of ±0.5).
                    float shake = (k - 0.75f) * 4f * 4f;
                    over.style.translate = new Translate(Jitter() * shake, Jitter() * shake);
                }
            }

            internal void Burst()
            {
                // Clears any screen shake left over from Charge before the flash.
                over.style.translate = new Translate(0f, 0f);
                var white = new VisualElement();
                white.AddToClassList("p3-white");
                white.pickingMode = PickingMode.Ignore;
                over.Add(white);
                // The white flash covers the card swap. The front is shown and the glow and cracks
                // are removed only once the flash is fully opaque.
                ui.Anim(white, 0.16f, 0f, k => white.style.opacity = k, () =>
                {
                    glow.RemoveFromHierarchy();
                    cracks.RemoveFromHierarchy();
                    card.style.overflow = Overflow.Visible;
                    card.style.rotate = new Rotate(0f);
                    ui.Pick3ShowFront(card, id);
                    card.style.scale = new Scale(new Vector2(1.25f, 1.25f));
                    card.style.translate = new Translate(0f, -6f);
                    // Higher tiers fade the flash more slowly: 1 for tier 5 and up, 0.7 for tier
                    // 4, 0.45 otherwise.
                    float fade = tier >= 5 ? 1f : tier >= 4 ? 0.7f : 0.45f;
                    ui.Anim(white, fade, 0f, k => white.style.opacity = Mathf.Pow(1f - k, 3f), () => white.RemoveFromHierarchy());
                    if (tier >= 5) ui.Anim(over, 0.6f, 0f, ShakeStep, ShakeEnd);
                    ui.Pick3Burst(over, row, card, rar, true);
                    ui.Anim(card, 0.38f, 0f, Settle, null);
                    var stamp = new Label(StampText[tier]);
                    stamp.AddToClassList("p3-stamp");
                    stamp.pickingMode = PickingMode.Ignore;
                    stamp.style.color = c;
                    stamp.style.fontSize = tier >= 5 ? 24 : 15;
                    // The stamp is a 220-wide label centred on the card and placed 78 px below its
                    // centre.
                    stamp.style.left = center.x - 110f;
                    stamp.style.width = 220f;
                    stamp.style.top = center.y + 70f + 8f;
                    stamp.style.opacity = 0f;
                    fx.Add(stamp);
                    ui.Anim(stamp, 0.32f, 0.12f, k =>
                    {
                        float e = 1f - Mathf.Pow(1f - k, 3f);
                        stamp.style.opacity = e;
                        // The stamp shrinks from 2.6× to 1.0× for tier 5 and up, or from 1.8× to
                        // 1.0× otherwise, as it fades in. It then holds before fading out and
                        // removing itself.
                        float s = (tier >= 5 ? 2.6f : 1.8f) - (tier >= 5 ? 1.6f : 0.8f) * e;
                        stamp.style.scale = new Scale(new Vector2(s, s));
                    }, () => ui.Anim(stamp, 0.5f, 1.4f, k => stamp.style.opacity = 1f - k, () => stamp.RemoveFromHierarchy()));
                    if (tier >= 4) ui.Pick3Rain(fx, tier, c);
                    // The flip counts as done only after the reveal, so the "select" caption waits
                    // for the last front to appear.
                    CountFlip();
                });
            }

            internal void ShakeStep(float k)
            {
                // Overlay shake decays linearly from ±5 px to nothing, and ShakeEnd resets it
                // exactly to zero.
                float shake = (1f - k) * 10f;
                over.style.translate = new Translate(Jitter() * shake, Jitter() * shake);
            }

            internal void ShakeEnd()
            {
                over.style.translate = new Translate(0f, 0f);
            }

            internal void Settle(float k)
            {
                float e = 1f - Mathf.Pow(1f - k, 3f);
                // Scales from 1.25 back to 1 with a small sin bump. At k = 0.5 that is 1.25 -
                // 0.21875 + 0.06 ≈ 1.09, and the -6 px lift eases back to 0.
                float s = 1.25f - 0.25f * e + Mathf.Sin(k * 3.1415927f) * 0.06f;
                card.style.scale = new Scale(new Vector2(s, s));
                card.style.translate = new Translate(0f, -6f * (1f - e));
            }
        }

        // ── 보스전 ──
        private sealed partial class RaidFightRun
        {
            public BossArt boss;
            public IVisualElementScheduledItem bobJob;
            public float bob0;
            public ChatWindowUI owner;
            public VisualElement fill;
            public long hp;
            public RaidResult r;
            public Label hpl;
            public VisualElement tbar;
            public IVisualElementScheduledItem tjob;
            public int limit;
            public float tStart;
            public VisualElement tfill;
            public Label tl;
            public FightView fv;
            public bool fvEnded;
            public IVisualElementScheduledItem job;
            public bool ended;
            public VisualElement wrap;
            public int i;
            public System.Random rnd;
            public VisualElement stage;
            public int n;
            public Action cachedAction;

            // 숨 쉰다 — 타격 때는 잠깐 부푼다
            internal void BobTick()
            {
                // Stops the scheduled breathing once the boss element has left the panel.
                if (boss.panel == null) { bobJob.Pause(); return; }
                float a = Time.realtimeSinceStartup - bob0;
                // The punch weight falls linearly from _dgPunch to 0 over 0.15 s after _dgPunchAt,
                // adding up to 12% size on a hit. Breathing alone varies width by ±2% and height
                // by ±3%.
                float p = Mathf.Clamp01(1f - (Time.realtimeSinceStartup - owner._dgPunchAt) / 0.15f) * owner._dgPunch;
                boss.style.scale = new Scale(new Vector2(1f + 0.02f * Mathf.Sin(a * 2.2f) + 0.12f * p, 1f + 0.03f * Mathf.Sin(a * 2.2f) + 0.12f * p));
            }

            internal void RefreshHp()
            {
                // The Max(1, …) guard keeps an hpMax of 0 from dividing by zero. The bar width is
                // clamped to 0–100%, but the label percentage is not; for example, hp 2500 of
                // 10000 shows "2,500  (25%)" with culture grouping.
                fill.style.width = Length.Percent(Mathf.Clamp01(hp / Mathf.Max(1f, (float)r.hpMax)) * 100f);
                hpl.text = hp.ToString("N0") + "  (" + Mathf.RoundToInt(100f * hp / Mathf.Max(1f, (float)r.hpMax)) + "%)";
            }
        }
    }
}
