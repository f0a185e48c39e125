/*
 * Plays back the chat window's mini-game effects: a raid fight replay that steps through
 * precomputed per-hit damage with a countdown bar, floating damage numbers and a result summary; a
 * ranking board that marks how each name moved against a remembered earlier ranking, with tab and
 * click handlers; and a bonus roulette whose gems orbit an ellipse while trails, rings, rays,
 * particles and stars are painted. The raid replay is timer-driven: HitStep runs until hp reaches
 * zero or all n hits are shown, then FinishFight either hands off to a fight view or calls
 * ShowResult directly, and the fvEnded and ended flags keep each ending from running twice. The
 * roulette is driven by a single clock t that the drawing methods read; a click can jump t forward
 * to skip, and a later click finishes it.
 */
using System;
using System.Collections.Generic;
using TalleNo.Core;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;
namespace TalleNo.App
{
    [RequireComponent(typeof(UIDocument))]
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>레이드 전투 연출 — 타이머, 피해 숫자, 결과 요약.</summary>
        sealed partial class RaidFightRun
        {
            /// <summary>
            /// Runs as a scheduled job, and pauses itself once the bar has left its panel. Elapsed
            /// time is capped at limit, so the fill never goes negative. For example, with limit 30
            /// and 12.4 s elapsed, the width is 58.67% and the label shows CeilToInt(17.6) = 18.
            /// </summary>
            internal void TickTimer()
            {
                if (tbar.panel == null)
                {
                    tjob.Pause();
                    return;
                }
                float elapsed = Mathf.Min(limit, Time.realtimeSinceStartup - tStart);
                tfill.style.width = Length.Percent(Mathf.Clamp01((limit - elapsed) / limit) * 100f);
                tl.text = Mathf.CeilToInt(limit - elapsed) + "초";
            }

            /// <summary>
            /// hpMax is floored at 1 so that a zero maximum cannot divide by zero. For example, v
            /// 4500 with hpMax 9000 gives "4,500  (50%)", with culture-dependent separators.
            /// </summary>
            internal string HpText(long v)
            {
                return v.ToString("N0") + "  (" + Mathf.RoundToInt(100f * v / Mathf.Max(1f, r.hpMax)) + "%)";
            }

            /// <summary>
            /// Without a fight view this goes straight to ShowResult. Otherwise fvEnded lets the
            /// view's ending start only once, the hit job is paused, and ShowResult is passed as
            /// the callback to run after the view's end sequence.
            /// </summary>
            internal void FinishFight()
            {
                if (fv == null)
                {
                    ShowResult();
                    return;
                }
                if (fvEnded) return;
                fvEnded = true;
                job?.Pause();
                // For example, hpAfter 2,345 of hpMax 10,000 gives 23.45, which rounds to 23.
                int left = Mathf.RoundToInt(100f * r.hpAfter / Mathf.Max(1f, r.hpMax));
                fv.End(r.killed,
                    r.killed ? r.boss + Josa.Eul(r.boss) + " 쓰러뜨렸습니다! 막타!" : "이번 피해 " + r.total.ToString("N0") + " — 남은 체력 " + left + "%",
                    "누적 " + (r.myShare * 100f).ToString("0.#") + "% · " + r.rank + "위 / " + r.joined + "명 · 골드 +" + r.gold.ToString("N0"),
                    Mathf.Max(0, limit - r.seconds),
                    Mathf.Clamp01(r.hpAfter / Mathf.Max(1f, r.hpMax)),
                    HpText(r.hpAfter),
                    ShowResult);
            }

            /// <summary>
            /// Can be reached both directly and through the fight view's callback, so the ended
            /// flag stops labels, chat lines and toasts from being added twice. Both jobs stop,
            /// then hp and the timer snap to the result's final values instead of the animated
            /// ones.
            /// </summary>
            internal void ShowResult()
            {
                if (ended) return;
                ended = true;
                job?.Pause();
                tjob?.Pause();
                hp = r.hpAfter;
                RefreshHp();
                tl.text = Mathf.Max(0, limit - r.seconds) + "초";
                tfill.style.width = Length.Percent(Mathf.Clamp01((float)(limit - r.seconds) / limit) * 100f);
                // Clears any shake offset a pending HitStep left behind. A killed boss is faded
                // and tilted.
                boss.style.translate = new Translate(0f, 0f);
                if (r.killed)
                {
                    boss.style.opacity = 0.25f;
                    boss.style.rotate = new Rotate(12f);
                }
                int left = Mathf.RoundToInt(100f * r.hpAfter / Mathf.Max(1f, r.hpMax));
                var result = new Label(r.killed ? r.boss + Josa.Eul(r.boss) + " 쓰러뜨렸습니다! 막타!" : "이번 피해 " + r.total.ToString("N0") + " — 남은 체력 " + left + "%");
                result.AddToClassList("dg-result");
                wrap.Add(result);
                var share = new Label("누적 " + r.myDmg.ToString("N0") + " (" + (r.myShare * 100f).ToString("0.#") + "%) · " + r.rank + "위 / " + r.joined + "명");
                share.AddToClassList("dg-gold");
                share.style.fontSize = 12f;
                share.style.color = new Color(0.36f, 0.3f, 0.6f);
                wrap.Add(share);
                var gold = new Label("싸우며 캔 골드 +" + r.gold.ToString("N0"));
                gold.AddToClassList("dg-gold");
                wrap.Add(gold);
                // Posts a one-line summary with the same figures through owner.Sys.
                owner.Sys("[레이드] " + r.boss + "에게 " + r.total.ToString("N0") + " 피해"
                    + (r.killed ? " — 쓰러뜨렸습니다!" : " (남은 체력 " + left + "%)")
                    + " · 누적 " + (r.myShare * 100f).ToString("0.#") + "% " + r.rank + "위 (골드 +" + r.gold.ToString("N0") + ")");
                // The kill toast takes priority. A phase toast appears only when the phase changed
                // and phaseTo is a valid index into a non-null phases array.
                if (r.killed)
                {
                    owner.Toast(r.boss + " 처치!", "보상은 지급함으로 옵니다 · 기여 " + (r.myShare * 100f).ToString("0.#") + "% " + r.rank + "위", true, RaidColor, null, 3, null, 0, false);
                }
                else if (r.phaseTo != r.phaseFrom && owner._raid != null && owner._raid.phases != null && r.phaseTo < owner._raid.phases.Length)
                {
                    owner.Toast(owner._raid.phases[r.phaseTo].name + " 단계!", "남은 체력 " + left + "%" + (r.phaseTo == 2 ? " · 모두 크리 +20%p" : ""), true, RaidColor, null, 1, null, 0, false);
                }
                var back = new Button(BackToRaid) { text = "레이드로" };
                back.AddToClassList("quest-btn");
                back.AddToClassList("quest-btn-on");
                back.AddToClassList("dg-back");
                wrap.Add(back);
            }

            internal void BackToRaid()
            {
                // The tab index is set before OpenDungeons so that the reopened view sees it.
                owner._dgTab = 2;
                owner.OpenDungeons();
            }

            /// <summary>
            /// Handles one hit per tick and stops once the fight has ended or the panel is
            /// detached. Index i is read before the end check, so n must not exceed r.dmg.Length. A
            /// missing or short crits array counts as no crit. hp is clamped at zero, and the fight
            /// ends when hp reaches 0 or all n hits have been shown.
            /// </summary>
            internal void HitStep()
            {
                if (ended || wrap.panel == null)
                {
                    job.Pause();
                    return;
                }
                int dmg = r.dmg[i];
                bool crit = r.crits != null && i < r.crits.Length && r.crits[i];
                hp = Math.Max(0L, hp - dmg);
                i++;
                RefreshHp();
                fv?.Hit(dmg, crit, Mathf.Clamp01(hp / Mathf.Max(1f, r.hpMax)), HpText(hp));

                var pop = new DamagePop();
                pop.label = new Label((crit ? "CRIT " : "") + dmg.ToString("N0"));
                pop.label.AddToClassList("dg-dmg");
                if (crit) pop.label.AddToClassList("dg-dmg-crit");
                pop.label.pickingMode = PickingMode.Ignore;
                // x falls in [60, 200) and y in [40, 80). y is kept on the pop so that Step can
                // rise from it.
                float x = 60f + (float)rnd.NextDouble() * 140f;
                pop.y = 40f + (float)rnd.NextDouble() * 40f;
                pop.label.style.left = x;
                pop.label.style.top = pop.y;
                wrap.Add(pop.label);
                pop.t0 = Time.realtimeSinceStartup;
                // Each pop runs its own job about every 16 ms and removes itself when done.
                pop.job = pop.label.schedule.Execute(pop.Step).Every(16L);

                // The boss is jittered ±5 px horizontally (±10 on a crit) and ±3 px vertically.
                // Each hit schedules its own reset 120 ms later.
                boss.style.translate = new Translate((float)(rnd.NextDouble() * 10d - 5d) * (crit ? 2f : 1f), (float)(rnd.NextDouble() * 6d - 3d));
                boss.schedule.Execute(ResetBossPose).ExecuteLater(120L);
                owner.HitFx(stage, boss, crit, rnd);
                if (hp <= 0L || i >= n) FinishFight();
            }

            internal void ResetBossPose()
            {
                boss.style.translate = new Translate(0f, 0f);
            }
        }

        /// <summary>떠오르며 사라지는 피해 숫자 하나.</summary>
        sealed class DamagePop
        {
            public float t0;
            public Label label;
            public float y;
            public IVisualElementScheduledItem job;

            /// <summary>
            /// k is the pop's age over 0.8 s. The label rises 34 px over that time, stays opaque
            /// until k 0.4, then fades linearly to 0 at k 1. For example, at 0.56 s k is 0.7, top
            /// is y − 23.8 and opacity is 0.5. At k ≥ 1 the job pauses and the label is removed.
            /// </summary>
            internal void Step()
            {
                float k = (Time.realtimeSinceStartup - t0) / 0.8f;
                label.style.top = y - k * 34f;
                label.style.opacity = 1f - Mathf.Clamp01((k - 0.4f) / 0.6f);
                if (k >= 1f)
                {
                    job.Pause();
                    label.RemoveFromHierarchy();
                }
            }
        }

        /// <summary>순위표 — 지난 순위와 비교한 등락 표시.</summary>
        sealed class RankBoard
        {
            public ChatWindowUI owner;
            /// <summary>
            /// Earlier rank per name. Must be non-null before RankDelta is called.
            /// </summary>
            public Dictionary<string, int> prev;

            /// <summary>
            /// An unknown or unchanged name gives an empty string. For example, before 3 and now 5
            /// gives "▼2"; before 5 and now 3 gives "▲2".
            /// </summary>
            internal string RankDelta(string name, int rank)
            {
                if (!prev.TryGetValue(name, out int before) || before == rank) return "";
                if (before <= rank) return "▼" + (rank - before);
                return "▲" + (before - rank);
            }
        }

        sealed class RankTab
        {
            public string k;
            public RankBoard board;

            internal void Select()
            {
                // The previous _rank is cleared before a new ranking for key k is requested and
                // the stats view is reopened.
                board.owner._rankBy = k;
                board.owner._rank = null;
                board.owner._chat.Rank(k);
                board.owner.OpenStats();
            }
        }

        sealed class RankRowClick
        {
            public bool me;
            public string who;
            public RankBoard board;

            internal void OnClick(ClickEvent e)
            {
                // Stops propagation so enclosing handlers do not also react. The player's own row
                // opens no profile.
                e.StopPropagation();
                if (!me) board.owner.OpenProfile(who);
            }
        }

        sealed class RankNameClick
        {
            public bool me;
            public string who;
            public RankBoard board;

            internal void OnClick(ClickEvent e)
            {
                // Same behaviour as the row handler. Stopping propagation keeps an enclosing row's
                // handler from firing a second time.
                e.StopPropagation();
                if (!me) board.owner.OpenProfile(who);
            }
        }

        /// <summary>강화 보너스 룰렛 연출 — 보석 궤도, 파티클, 별.</summary>
        sealed partial class BonusRouletteRun
        {
            public ChatWindowUI owner;
            public EnhanceBonus b;
            public Action done;
            public int pick;
            public System.Random rnd;
            /// <summary>
            /// Effect clock read by Progress and the draw methods. OnClick sets it to 5.05 to skip
            /// ahead.
            /// </summary>
            public float t;
            public float[] baseA;
            public float total;
            public List<FxQ> parts;
            /// <summary>
            /// Guards Finish so that it runs at most once.
            /// </summary>
            public bool done2;
            public VisualElement over;
            public bool skipped;
            public List<(float, float, float)> shakes;
            public float stopUntil;
            public float SY;
            public Color oc;
            public float SX;
            public IVisualElementScheduledItem job;
            public float lastReal;
            public VisualElement cam;
            public VisualElement dim;
            public VisualElement fire;
            public VisualElement halo;
            public VisualElement pickBox;
            public VisualElement pickHot;
            public VisualElement sock;
            public VisualElement sockGlow;
            public VisualElement sockGem;
            public VisualElement[] gemEl;
            public VisualElement[] gemGlow;
            public VisualElement[] gemIc;
            public VisualElement frontGems;
            public VisualElement backGems;
            public VisualElement fly;
            public VisualElement flash;
            public Label title;
            public Label sub;
            public Label cap;
            public VisualElement card;
            public Label num;
            public float lo;
            public VisualElement fillEl;
            public float kv;
            public VisualElement mark;
            public Label stamp;
            public VisualElement btns;
            public VisualElement ui;
            public Label skipTip;
            public FxCanvas trailCv;
            public FxCanvas fxCv;

            internal void Replay()
            {
                // Starts a fresh roulette with the same bonus and callback.
                owner.BonusRoulette(b, done);
            }

            internal string ValueText(float v)
            {
                return PickOptions.Text((PickOption)pick, v, b.unit);
            }

            internal float Rand()
            {
                return (float)rnd.NextDouble();
            }

            internal float RandSigned()
            {
                // Returns a value in [-0.5, 0.5).
                return Rand() - 0.5f;
            }

            internal float Progress(float start, float duration)
            {
                // Fraction of the window [start, start + duration] that t has reached, clamped.
                // For example, t 1.6 with start 0.45 and duration 2.3 gives 0.5.
                return Mathf.Clamp01((t - start) / duration);
            }

            internal Vector3 GemPos(int index, float tt)
            {
                // The angle is the gem's base angle plus FIO of its progress through the 0.45–2.75
                // window times total, plus a small wobble. The point lies on an ellipse centred at
                // (190, 288) with radii 128 and 44, and z maps sin(angle) to 0..1 as depth. For
                // example, angle 0 gives (318, 288, 0.5) and angle π/2 gives (190, 332, 1).
                float angle = baseA[index] + FIO((tt - 0.45f) / 2.3f) * total + Mathf.Sin(tt * 2f) * 0.02f;
                return new Vector3(190f + Mathf.Cos(angle) * 128f, 288f + Mathf.Sin(angle) * 44f, (Mathf.Sin(angle) + 1f) / 2f);
            }

            internal void Burst(float x, float y, int n, Color c1, float s0, float s1, float g, float life)
            {
                // Only adds particles to parts. Speeds lie between s0 and s1, and subtracting
                // 0.3·speed from vy biases them upward on screen. Lifetime is 60–120% of life, and
                // colours cycle through white, c1 and a half-white blend.
                for (int k = 0; k < n; k++)
                {
                    float dir = Rand() * 6.283f;
                    float speed = s0 + Rand() * (s1 - s0);
                    parts.Add(new FxQ
                    {
                        x = x,
                        y = y,
                        vx = Mathf.Cos(dir) * speed,
                        vy = Mathf.Sin(dir) * speed - speed * 0.3f,
                        g = g,
                        life = life * (0.6f + Rand() * 0.6f),
                        sz = 1.3f + Rand() * 1.8f,
                        c = k % 3 == 0 ? Color.white : k % 3 == 1 ? c1 : Color.Lerp(c1, Color.white, 0.5f)
                    });
                }
            }

            internal void Finish()
            {
                // Owner references are cleared only if they still point at this overlay. The done
                // callback runs before ReopenAfterFx.
                if (done2) return;
                done2 = true;
                over.RemoveFromHierarchy();
                if (owner._roulette == over) owner._roulette = null;
                if (owner._gacha == over) owner._gacha = null;
                done?.Invoke();
                owner.ReopenAfterFx();
            }

            internal void OnClick(ClickEvent e)
            {
                e.StopPropagation();
                // Before 5.05, the first click jumps t to 5.05 and clears particles, shakes and
                // stopUntil. Once t is at or past 5.05, any click finishes.
                if (t >= 5.05f)
                {
                    Finish();
                    return;
                }
                if (!skipped)
                {
                    skipped = true;
                    t = 5.05f;
                    parts.Clear();
                    shakes.Clear();
                    stopUntil = 0f;
                }
            }

            internal void OnPointerDown(PointerDownEvent e)
            {
                // A right-button press can only finish, never skip.
                if (e.button == 1 && t >= 5.05f) Finish();
            }

            internal void DrawTrails(Painter2D p, float w, float h)
            {
                // Draws only between 0.75 and 2.75. fade is a sine over the 0.45–2.75 window,
                // peaking at t 1.6.
                if (t <= 0.75f || t >= 2.75f) return;
                float fade = Mathf.Sin(Progress(0.45f, 2.3f) * Mathf.PI);
                for (int gem = 0; gem < 3; gem++)
                {
                    for (int step = 1; step <= 6; step++)
                    {
                        // Six ghost positions sit 0.018 apart behind each of the three gems. Alpha
                        // scales by (1 − step/7), so the oldest ghost is faintest, and size grows
                        // with depth z from 18 to 32, times 0.9.
                        Vector3 pos = GemPos(gem, t - step * 0.018f);
                        float size = Mathf.Lerp(18f, 32f, pos.z) * 0.9f;
                        // Three concentric translucent circles stack their alpha, so each ghost is
                        // densest at the centre.
                        for (int ring = 3; ring >= 1; ring--)
                        {
                            p.fillColor = WithA(BonusCol[gem], 0.08f * fade * (1f - step / 7f));
                            p.BeginPath();
                            p.Arc(new Vector2(pos.x, pos.y), size * ring / 2f, 0f, 360f, ArcDirection.Clockwise);
                            p.Fill(FillRule.NonZero);
                        }
                    }
                }
            }

            internal void DrawFx(Painter2D p, float w, float h)
            {
                // Vertical bob of ±3 px around SY.
                float bob = Mathf.Sin(t * 1.8f) * 3f;
                float cy = SY + bob;
                if (t >= 3.45f)
                {
                    for (int wave = 0; wave < 2; wave++)
                    {
                        // Two rings start 0.15 apart and each lasts 0.8. The radius grows from 16
                        // to 216 while the width shrinks from 4 to 1 and the ring fades.
                        float k = Progress(3.45f + wave * 0.15f, 0.8f);
                        if (k <= 0f || k >= 1f) continue;
                        p.strokeColor = WithA(Color.Lerp(oc, Color.white, 0.4f), 1f - k);
                        p.lineWidth = 3f * (1f - k) + 1f;
                        p.BeginPath();
                        p.Arc(new Vector2(SX, cy), 16f + 200f * FOut(k), 0f, 360f, ArcDirection.Clockwise);
                        p.Stroke();
                    }
                    // Ray intensity ramps in over 0.3, then drops to 40% between 4.85 and 5.65.
                    float rays = Progress(3.45f, 0.3f) * (1f - Progress(4.85f, 0.8f) * 0.6f);
                    for (int ray = 0; ray < 14; ray++)
                    {
                        for (int band = 0; band < 3; band++)
                        {
                            // There are 14 wedges 0.449 rad apart, each drawn at three lengths
                            // (50, 85, 120) and rotating slowly with t.
                            float angle = t * 0.4f + ray * 0.449f;
                            float len = 50f + 35f * band;
                            p.fillColor = WithA(oc, 0.12f * rays);
                            p.BeginPath();
                            p.MoveTo(new Vector2(SX, cy));
                            p.LineTo(new Vector2(SX + Mathf.Cos(angle - 0.05f) * len, cy + Mathf.Sin(angle - 0.05f) * len));
                            p.LineTo(new Vector2(SX + Mathf.Cos(angle + 0.05f) * len, cy + Mathf.Sin(angle + 0.05f) * len));
                            p.ClosePath();
                            p.Fill(FillRule.NonZero);
                        }
                    }
                }
                foreach (FxQ q in parts)
                {
                    // Alpha is 1 at birth and reaches 0 when age equals life. The core shrinks to
                    // half size while a faint halo of 2.3× size stays around it.
                    float a = 1f - q.age / q.life;
                    p.fillColor = WithA(q.c, a);
                    p.BeginPath();
                    p.Arc(new Vector2(q.x, q.y), q.sz * (0.5f + 0.5f * a), 0f, 360f, ArcDirection.Clockwise);
                    p.Fill(FillRule.NonZero);
                    p.fillColor = WithA(q.c, a * 0.15f);
                    p.BeginPath();
                    p.Arc(new Vector2(q.x, q.y), q.sz * 2.3f, 0f, 360f, ArcDirection.Clockwise);
                    p.Fill(FillRule.NonZero);
                }
                if (t >= 3.75f)
                {
                    for (int s = 0; s < 10; s++)
                    {
                        // phase cycles over 0..1.5, and values above 1 are skipped, so each star
                        // shows for two thirds of its cycle. Size and alpha follow sin(phase·π),
                        // peaking at 0.5.
                        float phase = (t * 0.9f + s * 0.31f) % 1.5f;
                        if (phase > 1f) continue;
                        float angle = s * 2.4f;
                        // The integer remainder applies before the add, so distances run from 70
                        // to 109. For example, s 3 gives 51 % 40 = 11, so the distance is 81.
                        float dist = 70f + s * 17 % 40;
                        FxStar(p, 190f + Mathf.Cos(angle) * dist, 262f + Mathf.Sin(angle) * dist * 0.8f, 5f * Mathf.Sin(phase * Mathf.PI), phase * 2f, new Color(1f, 0.97f, 0.88f, Mathf.Sin(phase * Mathf.PI)));
                    }
                }
            }
        }
    }
}
