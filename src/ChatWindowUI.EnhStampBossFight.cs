/*
 * Drives two timed UI Toolkit effects: an enhancement stamp animation and a boss-fight hit
 * overlay. EnhStampRun is stepped by its scheduled job through Tick, which reads the seconds
 * elapsed since fx.at, repositions and animates the hero, plus label, stamp box and strip, and
 * requests repaints that DrawBurst answers by painting flashes, rings, rays and particles into the
 * layer. When t reaches dur, Tick tears the effect down, restores styles and hands fx to
 * owner.FireBonus. BossFightFxRun keeps fight state on a clock measured from t0: QueueHit
 * schedules hits, ApplyHit applies one to the HP bar, spark list and damage numbers, Finish fixes
 * the end time, and pointer clicks skip, then close.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        private sealed partial class EnhStampRun
        {
            /// <summary>
            /// Shared state for one stamp run; DrawBurst and Tick both read fx.at as the zero of
            /// the effect's clock, so they stay in step.
            /// </summary>
            public ChatWindowUI owner;
            public EnhFx fx;
            public VisualElement hero;
            public VisualElement big;
            public Label plusLabel;
            public Label ghost;
            public VisualElement layer;
            public VisualElement stampBox;
            public Label stamp;
            public VisualElement strip;
            public Label sum;
            public bool hasStrip;
            public float dur;
            public Color col;
            /// <summary>
            /// nP is how many particles DrawBurst draws; pdir, pspd and psz are read with indices 0
            /// to nP-1.
            /// </summary>
            public int nP;
            public Vector2[] pdir;
            public float[] pspd;
            public float[] psz;
            public IVisualElementScheduledItem job;

            /// <summary>
            /// Paints in the layer's local coordinates and is rerun on each MarkDirtyRepaint from
            /// Tick; everything is computed from elapsed time, so no per-frame state is kept.
            /// </summary>
            internal void DrawBurst(MeshGenerationContext ctx)
            {
                Rect area = layer.contentRect;
                // A layer without width yet has not been laid out, so nothing is painted.
                if (area.width <= 0f) return;
                Painter2D p2d = ctx.painter2D;
                float t = Time.realtimeSinceStartup - fx.at;
                Rect bigRect = big.worldBound;
                Rect layerRect = layer.worldBound;
                // The burst is centred on the big element, converted from world space into the
                // layer's space by subtracting the layer's origin.
                Vector2 center = new Vector2(bigRect.center.x - layerRect.x, bigRect.center.y - layerRect.y);
                // Rays hold full strength until t = 0.5 s, then fade linearly to zero at t = 1.4
                // s.
                float rayFade = Mathf.Clamp01(1f - (t - 0.5f) / 0.9f);
                // Full-layer flash that fades over 0.5 s for kind 3 and over 0.35 s otherwise;
                // e.g. at t = 0.175 s a non-3 kind has flash 0.5.
                float flash = Mathf.Clamp01(1f - t / (fx.kind == 3 ? 0.5f : 0.35f));
                if (flash > 0f)
                {
                    bool hurt = fx.kind == 3;
                    // Kind 3 flashes reddish at alpha up to 0.45; other kinds flash pale
                    // yellow-white at alpha up to 0.6.
                    p2d.fillColor = new Color(1f, hurt ? 0.3f : 1f, hurt ? 0.25f : 0.9f, (hurt ? 0.45f : 0.6f) * flash);
                    p2d.BeginPath();
                    p2d.MoveTo(Vector2.zero);
                    p2d.LineTo(new Vector2(area.width, 0f));
                    p2d.LineTo(new Vector2(area.width, area.height));
                    p2d.LineTo(new Vector2(0f, area.height));
                    p2d.ClosePath();
                    p2d.Fill();
                }
                if (fx.kind == 1 || fx.kind == 4)
                {
                    // Expanding ring over the first 0.5 s: line width shrinks from 4 to 1 and
                    // alpha from 1 to 0.
                    float ringT = Mathf.Clamp01(t / 0.5f);
                    if (ringT < 1f)
                    {
                        p2d.strokeColor = new Color(col.r, col.g, col.b, 1f - ringT);
                        p2d.lineWidth = 3f * (1f - ringT) + 1f;
                        p2d.BeginPath();
                        // Radius eases out cubically from 14 to 124; at ringT = 0.5 it is 14 + 110
                        // × 0.875 = 110.25.
                        p2d.Arc(center, 14f + 110f * (1f - (1f - ringT) * (1f - ringT) * (1f - ringT)), 0f, 360f);
                        p2d.Stroke();
                    }
                }
                if (fx.kind == 1 || fx.kind == 4)
                {
                    // Jackpot bursts draw 16 wedges instead of 12, all turning at 70 degrees per
                    // second.
                    int rays = fx.jackpot ? 16 : 12;
                    float rot = t * 70f;
                    for (int i = 0; i < rays; i++)
                    {
                        float a0 = (rot + i * 360f / rays) * Mathf.Deg2Rad;
                        // Each wedge spans 0.15707964 rad, that is 9 degrees, from the centre out
                        // to 170 units.
                        float a1 = a0 + 0.15707964f;
                        float len = 170f;
                        p2d.fillColor = new Color(col.r, col.g, col.b, 0.28f * rayFade);
                        p2d.BeginPath();
                        p2d.MoveTo(center);
                        p2d.LineTo(center + new Vector2(Mathf.Cos(a0), Mathf.Sin(a0)) * len);
                        p2d.LineTo(center + new Vector2(Mathf.Cos(a1), Mathf.Sin(a1)) * len);
                        p2d.ClosePath();
                        p2d.Fill();
                    }
                }
                for (int p = 0; p < nP; p++)
                {
                    Vector2 pos;
                    float alpha;
                    if (fx.kind == 2)
                    {
                        // Kind 2 particles drift upward (negative y) and spread sideways. The
                        // per-particle offset is (10 * p) modulo 20, because *
                        // binds before %.
                        pos = center + new Vector2(pdir[p].x * 18f * t, -40f * t - 10f * p % 20f);
                        alpha = 0.35f * Mathf.Clamp01(1f - t / 1.3f);
                        p2d.fillColor = new Color(0.6f, 0.64f, 0.7f, alpha);
                        p2d.BeginPath();
                        p2d.Arc(pos, psz[p] * (2.5f + 3f * t), 0f, 360f);
                        p2d.Fill();
                    }
                    else
                    {
                        // Kind 3 particles keep 40 % of their sideways speed and fall with 30t +
                        // 160t² downward; other kinds fly out along pdir at pspd and pick up 120t²
                        // of downward drop.
                        if (fx.kind == 3)
                            pos = center + new Vector2(pdir[p].x * pspd[p] * 0.4f * t, 30f * t + 160f * t * t);
                        else
                            pos = center + pdir[p] * pspd[p] * t + new Vector2(0f, 120f * t * t);
                        // Non-kind-2 particles fade out linearly by t = 1.2 s; their colour is
                        // pulled partway from a warm white toward col.
                        alpha = Mathf.Clamp01(1f - t / 1.2f);
                        p2d.fillColor = new Color(Mathf.Lerp(1f, col.r, 0.5f), Mathf.Lerp(1f, col.g, 0.6f), Mathf.Lerp(0.8f, col.b, 0.7f), alpha);
                        p2d.BeginPath();
                        p2d.Arc(pos, psz[p], 0f, 360f);
                        p2d.Fill();
                    }
                }
            }

            /// <summary>
            /// Pins the stamp box just below the hero, 6 units lower, in coordinates relative to
            /// owner._root.
            /// </summary>
            internal void PlaceStampBox()
            {
                Rect rootRect = owner._root.worldBound;
                Rect heroRect = hero.worldBound;
                // The box stays hidden while the hero is off any panel, has NaN bounds or is not
                // wider than 1 unit, which is the case before layout runs.
                bool visible = hero.panel != null && !float.IsNaN(heroRect.x) && !float.IsNaN(heroRect.width) && heroRect.width > 1f && !float.IsNaN(rootRect.x);
                stampBox.style.visibility = visible ? Visibility.Visible : Visibility.Hidden;
                if (!visible) return;
                stampBox.style.left = heroRect.xMin - rootRect.x;
                stampBox.style.top = heroRect.yMax - rootRect.y + 6f;
                stampBox.style.width = heroRect.width;
                // 124 units tall when a strip is shown, 96 otherwise.
                stampBox.style.height = hasStrip ? 124f : 96f;
                stampBox.BringToFront();
            }

            /// <summary>
            /// Repositions only while the stamp box is still attached, so geometry events that come
            /// after teardown do nothing.
            /// </summary>
            internal void OnHeroGeometryChanged(GeometryChangedEvent e)
            {
                if (stampBox.parent != null) PlaceStampBox();
            }

            /// <summary>
            /// Per-frame step; all animation is derived from t, so a late or skipped frame only
            /// jumps ahead and does not drift.
            /// </summary>
            internal void Tick()
            {
                // If the hero has left the panel, the job stops and the stamp box is removed, and
                // nothing else is reset.
                if (hero.panel == null)
                {
                    job.Pause();
                    stampBox.RemoveFromHierarchy();
                    return;
                }
                float t = Time.realtimeSinceStartup - fx.at;
                layer.MarkDirtyRepaint();
                PlaceStampBox();
                // Stamp slams in from 1.9× down to 0.92× in 0.14 s, then settles to 1× by 0.26 s.
                float stampScale = t < 0.14f ? Mathf.Lerp(1.9f, 0.92f, t / 0.14f) : t < 0.26f ? Mathf.Lerp(0.92f, 1f, (t - 0.14f) / 0.12f) : 1f;
                stamp.style.scale = new Scale(Vector2.one * stampScale);
                float fadeStart = dur - 0.45f;
                // Fades in over 0.05 s and out over the last 0.45 s before dur; with dur = 2, at t
                // = 1.775 opacity is 0.5.
                stampBox.style.opacity = t < 0.05f ? t / 0.05f : t > fadeStart ? Mathf.Clamp01(1f - (t - fadeStart) / 0.45f) : 1f;
                float shakeAmp = fx.kind == 3 ? 6f : fx.kind == 2 ? 2.5f : 3.5f;
                // Horizontal shake at 70 rad/s whose amplitude, 6 for kind 3, 2.5 for kind 2 and
                // 3.5 otherwise, decays linearly to zero by 0.35 s.
                float shake = t < 0.35f ? Mathf.Sin(t * 70f) * shakeAmp * (1f - t / 0.35f) : 0f;
                hero.style.translate = new Translate(shake, 0f);
                if (fx.kind == 3)
                    big.style.translate = new Translate(0f, t < 0.5f ? 5f * Mathf.Sin(t / 0.5f * Mathf.PI) : 0f);
                big.style.opacity = fx.kind == 2 && t < 0.9f ? 0.55f + 0.45f * (t / 0.9f) : 1f;
                // Rolling number: for the first 0.45 s, while plusFrom is set and the label no
                // longer reads "+plusFrom", the old value slides out as a ghost and the new text
                // slides in.
                if (fx.plusFrom >= 0 && "+" + fx.plusFrom != plusLabel.text && t < 0.45f)
                {
                    // dir is -1 when the parsed shown value is below plusFrom, and +1 otherwise,
                    // including when the text does not parse.
                    float dir = int.TryParse(plusLabel.text.TrimStart('+'), out int shown) && shown < fx.plusFrom ? -1f : 1f;
                    // The ghost is created only once the label has a laid-out width, so it can
                    // copy the label's exact position and cover the old value.
                    if (ghost == null && plusLabel.layout.width > 0f)
                    {
                        ghost = new Label("+" + fx.plusFrom);
                        ghost.AddToClassList("enh-hero-plus");
                        ghost.pickingMode = PickingMode.Ignore;
                        ghost.style.position = Position.Absolute;
                        ghost.style.left = plusLabel.layout.x;
                        ghost.style.top = plusLabel.layout.y;
                        ghost.style.width = plusLabel.layout.width;
                        ghost.style.marginLeft = 0f;
                        hero.Add(ghost);
                    }
                    float ghostT = Mathf.Clamp01(t / 0.3f);
                    float riseT = Mathf.Clamp01((t - 0.06f) / 0.34f);
                    if (ghost != null)
                    {
                        // The ghost eases 30 units away (upward for dir = 1) over 0.3 s while
                        // fading out.
                        ghost.style.translate = new Translate(0f, -30f * dir * (1f - (1f - ghostT) * (1f - ghostT)));
                        ghost.style.opacity = 1f - ghostT;
                    }
                    // New value starts 0.06 s in, comes from 30 units on the other side and pops
                    // in scale from 0 to 1.3 at riseT 0.7, then back to 1; the 0.01 floor keeps
                    // the scale above zero.
                    float pop = riseT < 0.7f ? Mathf.Lerp(0f, 1.3f, riseT / 0.7f) : Mathf.Lerp(1.3f, 1f, (riseT - 0.7f) / 0.3f);
                    plusLabel.style.translate = new Translate(0f, 30f * dir * (1f - Mathf.Min(1f, riseT * 1.3f)));
                    plusLabel.style.opacity = Mathf.Clamp01(riseT * 2f);
                    plusLabel.style.scale = new Scale(Vector2.one * Mathf.Max(0.01f, pop));
                }
                else
                {
                    // After the roll-in window the ghost is dropped once and the label's offset
                    // and opacity are restored.
                    if (ghost != null)
                    {
                        ghost.RemoveFromHierarchy();
                        ghost = null;
                        plusLabel.style.translate = new Translate(0f, 0f);
                        plusLabel.style.opacity = 1f;
                    }
                    // Without a roll-in, kinds other than 2 pulse the label to 1.5× and back
                    // within 0.3 s.
                    plusLabel.style.scale = new Scale(Vector2.one * (t < 0.3f && fx.kind != 2 && fx.plusFrom < 0 ? 1f + 0.5f * Mathf.Sin(t / 0.3f * Mathf.PI) : 1f));
                }
                if (strip != null)
                {
                    // Strip items light one by one every 0.08 s starting at 0.25 s; at t = 0.41 s
                    // three are lit.
                    int lit = Mathf.Clamp(Mathf.FloorToInt((t - 0.25f) / 0.08f) + 1, 0, strip.childCount);
                    for (int i = 0; i < strip.childCount; i++)
                        strip[i].style.opacity = i < lit ? 1f : 0.1f;
                    if (sum != null)
                        sum.style.opacity = lit >= strip.childCount ? 1f : 0f;
                }
                if (t >= 0.6f)
                {
                    hero.RemoveFromClassList("enh-hero-hit");
                    hero.RemoveFromClassList("enh-hero-hurt");
                }
                // Teardown: the job is paused first so Tick does not run again, styles go back to
                // neutral, and FireBonus is called last with fx.
                if (t >= dur)
                {
                    job.Pause();
                    layer.RemoveFromHierarchy();
                    stampBox.RemoveFromHierarchy();
                    plusLabel.style.scale = new Scale(Vector2.one);
                    big.style.scale = new Scale(Vector2.one);
                    big.style.translate = new Translate(0f, 0f);
                    big.style.opacity = 1f;
                    hero.style.translate = new Translate(0f, 0f);
                    owner.FireBonus(fx);
                }
            }
        }

        private sealed partial class BossFightFxRun
        {
            public System.Random rnd;
            /// <summary>
            /// U scales spark speeds, dot sizes and label offsets.
            /// </summary>
            public float U;
            /// <summary>
            /// In each spark, the unnamed float receives 0.3 to 0.65 s and life starts at 0.
            /// </summary>
            public List<(Vector2 pos, Vector2 vel, float, float life, Color col, float dot)> parts;
            public float ghostFrom;
            public float shownFrac;
            public float ghostAt;
            public Label hpl;
            public float lastHit;
            public bool lastCrit;
            public int combo;
            public float bx;
            public float by;
            public VisualElement fxLayer;
            /// <summary>
            /// Each damage number holds its label, an optional CRIT tag, its spawn time, its anchor
            /// offset and whether it was a crit.
            /// </summary>
            public List<(Label lbl, Label sh, float at, float ox, float oy, bool crit)> nums;
            public Label comboL;
            public bool closed;
            public bool ending;
            /// <summary>
            /// Pending hits, keyed by the time on the t0 clock at which they should be applied.
            /// </summary>
            public List<(float at, long dmg, bool c, float frac, string text)> queue;
            public float t0;
            public Label breakL;
            public VisualElement over;
            public float W;
            public float breakAt;
            public bool killed;
            public string line1;
            public string line2;
            public int timeLeft;
            public Action onDone;
            public bool skipping;
            public float endAt;
            public float timeStop;
            public ChatWindowUI owner;
            public FightView fv;
            public VisualElement card;
            public float cardAt;
            public IVisualElementScheduledItem job;
            public float lastT;
            public VisualElement world;
            public VisualElement dim;
            public VisualElement bossWrap;
            public VisualElement bossWhite;
            public bool shattered;
            public VisualElement shadow;
            public float S;
            public Texture2D bossTex;
            public List<(VisualElement el, Vector2 vel, float ang, float at)> shards;
            public Label stampL;
            public float stampAt;
            public List<(VisualElement box, VisualElement face, Vector2 vel, float at, float floor, float ph)> coins;
            public float PY;
            public float PX;
            public VisualElement pick;
            public FxCanvas canvas;
            public VisualElement fill;
            public float BW;
            public VisualElement ghost;
            public VisualElement barFlash;
            public int limitSec;
            public VisualElement tfill;
            public Label tlab;
            public float H;
            public Label hint;
            public float PL;
            public Action<Painter2D, float, float> drawOverlay;

            /// <summary>
            /// Adds a radial burst of sparks at a point: 26 for a crit and 14 otherwise, each at a
            /// random angle and at 0.4 to 1.4 times the base speed of 260 (crit) or 170.
            /// </summary>
            internal void SpawnSparks(Vector2 at, bool crit)
            {
                int count = crit ? 26 : 14;
                for (int i = 0; i < count; i++)
                {
                    float ang = (float)rnd.NextDouble() * Mathf.PI * 2f;
                    float speed = (crit ? 260f : 170f) * (0.4f + (float)rnd.NextDouble()) * U;
                    // Half the sparks are pale gold; the others are white on crits and orange
                    // otherwise.
                    Color color = rnd.NextDouble() < 0.5 ? new Color(1f, 0.89f, 0.48f) : crit ? Color.white : new Color(1f, 0.6f, 0.24f);
                    parts.Add((at, new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * speed, 0.3f + (float)rnd.NextDouble() * 0.35f, 0f, color, (crit ? 4f : 3f) * U));
                }
            }

            /// <summary>
            /// Applies one hit: Item2 is damage, Item3 the crit flag, Item4 the new HP fraction and
            /// Item5 the HP text.
            /// </summary>
            internal void ApplyHit(float t, (float, long, bool, float, string) h)
            {
                // Freezes the trailing bar where its ease had reached: it waits 0.25 s after
                // ghostAt and then eases over 0.45 s toward shownFrac, and it restarts from that
                // point at t.
                ghostFrom = Mathf.Lerp(ghostFrom, shownFrac, FfEaseOut((t - ghostAt - 0.25f) / 0.45f));
                ghostAt = t;
                shownFrac = Mathf.Clamp01(h.Item4);
                hpl.text = h.Item5;
                lastHit = t;
                lastCrit = h.Item3;
                combo++;
                // Sides alternate by hit: even combo counts put sparks 26U right and the number
                // 64U right, odd counts use the left side.
                bool right = combo % 2 == 0;
                SpawnSparks(new Vector2(bx + (right ? 26f : -18f) * U, by + 10f * U), h.Item3);
                Label num = AddLabel(fxLayer, h.Item2.ToString("N0"), h.Item3 ? "ff-dmg-crit" : "ff-dmg");
                Label critTag = null;
                if (h.Item3)
                    critTag = AddLabel(fxLayer, "CRIT", "ff-crit-tag");
                nums.Add((num, critTag, t, bx + (right ? 1 : -1) * 64f * U, by - 70f * U, h.Item3));
                // The combo label changes only from the second hit on.
                if (combo >= 2)
                    comboL.text = combo + " HIT";
            }

            /// <summary>
            /// Ignored once the run is closed or ending; otherwise the hit is due 0.24 s after now
            /// on the t0 clock.
            /// </summary>
            internal void QueueHit(long dmg, bool crit, float frac, string text)
            {
                if (closed || ending) return;
                queue.Add((Time.realtimeSinceStartup - t0 + 0.24f, dmg, crit, frac, text));
            }

            internal void ShowBreak(string text)
            {
                if (closed) return;
                // Replaces any previous break label with a full-width one 40U above the boss
                // anchor.
                breakL?.RemoveFromHierarchy();
                breakL = AddLabel(over, text, "ff-break");
                breakL.style.left = 0f;
                breakL.style.width = W;
                breakL.style.top = by - 40f * U;
                breakAt = Time.realtimeSinceStartup - t0;
                ghostFrom = 1f;
                // Backdating ghostAt by 1 s makes the ghost's eased progress argument already 0.75
                // / 0.45 when the break happens, past its 0.25 s hold and 0.45 s ease.
                ghostAt = breakAt - 1f;
            }

            internal void Finish(bool isKill, string firstLine, string secondLine, int left, float frac, string text, Action done)
            {
                // Runs once; later calls, or calls after Close, are ignored.
                if (closed || ending) return;
                ending = true;
                killed = isKill;
                line1 = firstLine;
                line2 = secondLine;
                timeLeft = left;
                onDone = done;
                float now = Time.realtimeSinceStartup - t0;
                // The end time waits for the last queued hit, or for the last applied hit if none
                // is queued.
                float lastQueued = queue.Count > 0 ? queue[queue.Count - 1].Item1 : lastHit;
                // When skipping, pending hits are dropped and the bar and HP text snap to the
                // final values, with the ghost restarted 0.2 s back.
                if (skipping)
                    queue.Clear();
                if (skipping && Mathf.Abs(frac - shownFrac) > 0.0001f)
                {
                    ghostFrom = Mathf.Lerp(ghostFrom, shownFrac, FfEaseOut((now - ghostAt - 0.25f) / 0.45f));
                    ghostAt = now - 0.2f;
                    shownFrac = Mathf.Clamp01(frac);
                }
                if (skipping)
                    hpl.text = text;
                // Ends 0.35 s after the last hit and never before now; e.g. now = 3 and lastQueued
                // = 3.5 give endAt = 3.85.
                endAt = Mathf.Max(now, (skipping ? lastHit : lastQueued) + 0.35f);
                timeStop = now;
            }

            /// <summary>
            /// Removes the overlay once, clears owner._gacha only if it still points at this
            /// overlay, then calls the Finish callback if one was set.
            /// </summary>
            internal void Close()
            {
                if (closed) return;
                closed = true;
                over.RemoveFromHierarchy();
                if (owner._gacha == over)
                    owner._gacha = null;
                onDone?.Invoke();
            }

            /// <summary>
            /// Only the primary button counts, and the event is stopped so it does not reach
            /// elements beneath.
            /// </summary>
            internal void OnPointerDown(PointerDownEvent e)
            {
                if (e.button != 0) return;
                e.StopPropagation();
                float now = Time.realtimeSinceStartup - t0;
                // Before Finish, a click turns on skipping and notifies the fight view.
                if (!ending)
                {
                    skipping = true;
                    fv.Skip?.Invoke();
                    return;
                }
                // After Finish but before a card exists, a click only moves cardAt to now, so the
                // next click must also wait out the delay.
                if (card == null)
                {
                    cardAt = now;
                    return;
                }
                // Clicks within 0.35 s of cardAt are ignored; a later one closes the overlay.
                if (now - cardAt > 0.35f)
                    Close();
            }
        }
    }
}
