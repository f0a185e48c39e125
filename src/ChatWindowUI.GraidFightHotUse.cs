/*
 * Plays back a guild raid attack result and tears down a hot-use effect overlay. GraidFightRun
 * replays server-supplied hits one per Tick, adding each to cur, redrawing the HP bar through
 * GStage, popping damage numbers and shaking the boss, and showing a stage-break stamp whenever
 * the derived stage rises above shownStage. After the last hit, EndFight hands a summary to fv
 * when one exists. End, reached directly or through fv's result callback, snaps progress to the
 * final server total and appends summary labels, a chat line and a back button. HotUseFxRun builds
 * split texture halves, lets a pointer press skip ahead, and Finish removes its elements and
 * restores owner state once.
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
        private sealed partial class GraidFightRun
        {
            public ChatWindowUI owner;
            /// <summary>
            /// Server result: before, dmg and the per-hit hitDmg and hitCrit arrays drive both the
            /// replay and the final numbers.
            /// </summary>
            public GraidHitResult r;
            /// <summary>
            /// hp0 and mul are passed with a progress value to GStage, which yields the stage,
            /// progress within that stage and the stage's capacity.
            /// </summary>
            public long hp0;
            public float mul;
            public string gname;
            public VisualElement wrap;
            public VisualElement stage;
            public VisualElement boss;
            public VisualElement fill;
            public Label hpl;
            public Label tl;
            public VisualElement tfill;
            public FightView fv;
            /// <summary>
            /// fvEnded guards EndFight's hand-off to fv and ended guards End; they are separate
            /// because End runs later, from fv's callback.
            /// </summary>
            public bool fvEnded;
            public bool ended;
            public IVisualElementScheduledItem job;
            public IVisualElementScheduledItem tjob;
            public System.Random rnd;
            /// <summary>
            /// Running progress that grows by each replayed hit; End overwrites it with max(0,
            /// before) + dmg.
            /// </summary>
            public long cur;
            /// <summary>
            /// Highest stage for which ShowStageBreak has run, so each stage break is shown once.
            /// </summary>
            public int shownStage;
            /// <summary>
            /// i is the next index into r.hitDmg, and Tick ends the fight when i reaches n.
            /// </summary>
            public int i;
            public int n;
            public float fade;
            /// <summary>
            /// ResetShake delegate, created on the first Tick and reused by later ticks.
            /// </summary>
            public Action shakeReset;

            // 체력 막대 — 지금 단계 풀에서 남은 몫과 그 글씨
            internal void RefreshHpBar()
            {
                fill.style.width = Length.Percent(HpFrac(cur) * 100f);
                hpl.text = HpText(cur);
            }

            /// <summary>
            /// Shows the effect for the stage just entered, so to = 3 announces stage 2 cleared.
            /// Outside Simple mode, a white overlay first fades from 0.85 opacity to 0 over 0.45s
            /// and then removes itself.
            /// </summary>
            internal void ShowStageBreak(int to)
            {
                fade = 0.25f;
                if (!owner.Simple)
                {
                    var white = new VisualElement();
                    white.AddToClassList("hit-white");
                    white.pickingMode = PickingMode.Ignore;
                    stage.Add(white);
                    float w0 = Time.realtimeSinceStartup;
                    IVisualElementScheduledItem wj = null;
                    wj = white.schedule.Execute(() =>
                    {
                        float a = (Time.realtimeSinceStartup - w0) / 0.45f;
                        white.style.opacity = 0.85f * (1f - Mathf.Clamp01(a));
                        if (a >= 1f) { wj.Pause(); white.RemoveFromHierarchy(); }
                    }).Every(16);
                }
                var stamp = new Label((to - 1) + "단계 돌파!");
                stamp.AddToClassList("gr-break");
                stamp.pickingMode = PickingMode.Ignore;
                stage.Add(stamp);
                float s0 = Time.realtimeSinceStartup;
                IVisualElementScheduledItem sj = null;
                sj = stamp.schedule.Execute(() =>
                {
                    // Stops the animation once the stamp is no longer in a panel.
                    if (stamp.panel == null) { sj.Pause(); return; }
                    float a = Time.realtimeSinceStartup - s0;
                    // Drops from 1.9x to 0.95x over 0.18s, then settles toward 1x, using 0.12s
                    // as the length of that second step.
                    float s = a < 0.18f ? Mathf.Lerp(1.9f, 0.95f, a / 0.18f)
                        : a < 0.3f ? Mathf.Lerp(0.95f, 1f, (a - 0.18f) / 0.12f) : 1f;
                    stamp.style.scale = new Scale(new Vector2(s, s));
                    stamp.style.rotate = new Rotate(-8f);
                    // Opacity stays full until 1.1s and fades to 0 by 1.5s, when the job stops and
                    // the stamp is removed.
                    stamp.style.opacity = a < 1.1f ? 1f
                        : 1f - Mathf.Clamp01((a - 1.1f) / 0.4f);
                    if (a >= 1.5f) { sj.Pause(); stamp.RemoveFromHierarchy(); }
                }).Every(16);
            }

            /// <summary>
            /// Share of the current stage's pool that remains. With cap 1000 and hpN 250 it returns
            /// 0.75, clamped to 0..1.
            /// </summary>
            internal float HpFrac(long v)
            {
                var (_, hpN, cap) = GStage(v, hp0, mul);
                return Mathf.Clamp01((float)(cap - hpN) / (float)cap);
            }

            /// <summary>
            /// Formats the stage, the remaining amount via Big, and a percent rounded up, so 1 left
            /// of 1000 shows 1% rather than 0%.
            /// </summary>
            internal string HpText(long v)
            {
                var (s, hpN, cap) = GStage(v, hp0, mul);
                long left = cap - hpN;
                return s + "단계 · " + Big(left) + "  ("
                    + Mathf.CeilToInt(100f * left / cap) + "%)";
            }

            /// <summary>
            /// Without a fight view it goes straight to End. Otherwise it stops the hit job once
            /// and passes fv.End the damage summary and the bar state at the final total. End is
            /// the result callback, so End runs only when that callback fires.
            /// </summary>
            internal void EndFight()
            {
                if (fv == null) { End(); return; }
                if (fvEnded) return;
                fvEnded = true;
                job?.Pause();
                // Final progress from server values, with a negative before counted as 0: before
                // -5 and dmg 300 give 300.
                long endHp = Math.Max(0, r.before) + r.dmg;
                fv.End(false,
                    "이번 피해 " + r.dmg.ToString("N0") + " (크리 " + r.crits + "번)"
                        + (r.stageTo > r.stageFrom
                            ? " — " + (r.stageTo - 1) + "단계 돌파!" : ""),
                    (string.IsNullOrEmpty(gname) ? "우리 길드" : "[" + gname + "]")
                        + " " + r.stageTo + "단계 "
                        + Mathf.FloorToInt(r.pct * 100f) + "% · 골드 +"
                        + r.gold.ToString("N0"),
                    0, HpFrac(endHp), HpText(endHp),
                    () => End()); // 결과 버튼 = 진행도 갱신 후 종료 + 레이드 화면
            }

            /// <summary>
            /// Runs once and shows the server's final state even if not every hit was replayed,
            /// because cur is reset from r rather than taken from the ticks.
            /// </summary>
            internal void End()
            {
                if (ended) return;
                ended = true;
                job?.Pause();
                tjob?.Pause();
                cur = Math.Max(0, r.before) + r.dmg;
                RefreshHpBar();
                int s = GStage(cur, hp0, mul).Item1;
                // If the final total crosses a stage the ticks did not reach, the break effect
                // still plays here.
                if (s > shownStage)
                {
                    shownStage = s;
                    ShowStageBreak(s);
                }
                tl.text = "0초";
                tfill.style.width = Length.Percent(0);
                boss.style.translate = new Translate(0, 0);
                // 이번 전투 요약(서버 권위값).
                var sum = new Label("이번 피해 " + r.dmg.ToString("N0")
                    + " (크리 " + r.crits + "번)"
                    + (r.stageTo > r.stageFrom
                        ? " — " + (r.stageTo - 1) + "단계 돌파!" : ""));
                sum.AddToClassList("dg-result");
                wrap.Add(sum);
                // The rank is read only when guild data exists and the player is in a guild;
                // otherwise it is 0, and a rank of 0 or less is left out of the label.
                int gr2 = owner._graid != null && owner._graid.inGuild ? owner._graid.myRank : 0;
                var sg = new Label((string.IsNullOrEmpty(gname) ? "우리 길드" : "[" + gname + "]")
                    + " " + r.stageTo + "단계 " + Mathf.FloorToInt(r.pct * 100f) + "%"
                    + (gr2 > 0 ? " · 서버 " + gr2 + "위" : ""));
                sg.AddToClassList("dg-gold");
                sg.style.fontSize = 12;
                sg.style.color = new StyleColor(new Color(0.18f, 0.42f, 0.85f)); // 보너스와 구분되는 파랑
                wrap.Add(sg);
                var gl = new Label("싸우며 캔 골드 +" + r.gold.ToString("N0"));
                gl.AddToClassList("dg-gold");
                wrap.Add(gl);
                // 채팅에도 한 줄
                owner.Sys("[길드 레이드] " + r.boss + "에게 " + r.dmg.ToString("N0")
                    + " 피해 (크리 " + r.crits + "번)"
                    + (r.stageTo > r.stageFrom ? " · " + (r.stageTo - 1) + "단계 돌파!" : "")
                    + " · 골드 +" + r.gold.ToString("N0"));
                // The button calls BackToRaid.
                var back = new Button(BackToRaid);
                back.text = "길드 레이드로";
                back.AddToClassList("quest-btn");
                back.AddToClassList("quest-btn-on");
                back.AddToClassList("dg-back");
                wrap.Add(back);
            }

            /// <summary>
            /// Sets owner's dungeon tab and raid selection before OpenDungeons, so the rebuilt
            /// screen opens on those values.
            /// </summary>
            internal void BackToRaid()
            {
                owner._dgTab = 2;
                owner._raidSel = 1;
                owner.OpenDungeons();
            }

            internal void Tick()
            {
                // Once the fight has ended or wrap has left its panel, the job is paused and
                // nothing is replayed.
                if (ended || wrap.panel == null) { job.Pause(); return; }
                long dmg = r.hitDmg[i];
                // hitCrit may be null or shorter than hitDmg, and missing entries count as
                // non-crit.
                bool crit = r.hitCrit != null && i < r.hitCrit.Length && r.hitCrit[i];
                cur += dmg;
                i++;
                RefreshHpBar();
                int s = GStage(cur, hp0, mul).Item1;
                fv?.Hit(dmg, crit, HpFrac(cur), HpText(cur));
                if (s > shownStage)
                {
                    shownStage = s;
                    ShowStageBreak(s);
                    fv?.StageBreak((s - 1) + "단계 돌파!");
                }
                var pop = new Label((crit ? "CRIT " : "") + dmg.ToString("N0"));
                pop.AddToClassList("dg-dmg");
                if (crit) pop.AddToClassList("dg-dmg-crit");
                pop.pickingMode = PickingMode.Ignore;
                // Each pop starts at a random spot 60 to 200 px from the left and 40 to 80 px from
                // the top. It rises 34 px over 0.8s and fades out during the last 60% of that
                // time.
                float px = 60f + (float)rnd.NextDouble() * 140f;
                float py = 40f + (float)rnd.NextDouble() * 40f;
                pop.style.left = px; pop.style.top = py;
                wrap.Add(pop);
                float t0 = Time.realtimeSinceStartup;
                IVisualElementScheduledItem pj = null;
                pj = pop.schedule.Execute(() =>
                {
                    float a = (Time.realtimeSinceStartup - t0) / 0.8f;
                    pop.style.top = py - a * 34f;
                    pop.style.opacity = 1f - Mathf.Clamp01((a - 0.4f) / 0.6f);
                    if (a >= 1f) { pj.Pause(); pop.RemoveFromHierarchy(); }
                }).Every(16);
                // Random shake of -5..5 px horizontally, doubled on crits, and -3..3 px
                // vertically; ResetShake undoes it 120 ms later.
                boss.style.translate = new Translate(
                    (float)(rnd.NextDouble() * 10 - 5) * (crit ? 2f : 1f),
                    (float)(rnd.NextDouble() * 6 - 3));
                boss.schedule.Execute(shakeReset ?? (shakeReset = ResetShake)).ExecuteLater(120);
                owner.HitFx(stage, boss, crit, rnd);
                // Both paths out of EndFight pause job, so Tick does not read past hit n.
                if (i >= n) EndFight();
            }

            internal void ResetShake()
            {
                boss.style.translate = new Translate(0, 0);
            }
        }

        private sealed partial class HotUseFxRun
        {
            public VisualElement over;
            public float cx;
            public float S;
            public float cy;
            public Texture2D tex;
            public float jump;
            public float t0;
            public bool done;
            public IVisualElementScheduledItem job;
            public ChatWindowUI owner;
            public bool overGone;
            public List<(VisualElement, Vector2, float, float)> orbs;
            public List<(VisualElement, Vector2, float)> puff;
            public List<VisualElement> frame;
            public VisualElement band;
            public VisualElement dim;
            public float U;
            public VisualElement ticket;
            public VisualElement glow;
            public Label cap;
            public VisualElement hl;
            public VisualElement hr;
            public VisualElement flash;
            public List<(VisualElement, Vector2, float, float)> fl;
            public Vector2 tgt;
            public bool landed;
            public System.Random rnd;
            public float W;
            public float bandY;
            public VisualElement bi;
            public Label bt;
            public Label bs;

            /// <summary>
            /// Builds one hidden half of the texture card. The clipping box covers the left or
            /// right side of the S-wide area centered on cx, and the inner S-wide image is shifted
            /// by -S/2 in the right half, so each half shows its own side. The pivot sits on the
            /// seam at mid-height, so rotating or scaling either half hinges on the center line.
            /// </summary>
            internal VisualElement MakeHalf(bool left)
            {
                var half = MakeBox(over, left ? cx - S / 2f : cx, cy - S / 2f, S / 2f, S);
                half.style.overflow = Overflow.Hidden;
                half.style.display = DisplayStyle.None;
                var img = MakeBox(half, left ? 0f : -S / 2f, 0f, S, S);
                if (tex != null) img.style.backgroundImage = new StyleBackground(tex);
                half.style.transformOrigin = new TransformOrigin(
                    Length.Percent(left ? 100 : 0), Length.Percent(50f));
                return half;
            }

            /// <summary>
            /// Raises jump so that elapsed time plus jump is at least 2.05s: pressed 0.5s in, jump
            /// becomes 1.55. Max keeps a larger earlier jump, and stopping propagation keeps the
            /// press from reaching elements beneath.
            /// </summary>
            internal void OnSkipDown(PointerDownEvent e)
            {
                e.StopPropagation();
                jump = Mathf.Max(jump, 2.05f - (Time.realtimeSinceStartup - t0));
            }

            /// <summary>
            /// Teardown that runs once. It stops job, releases owner's _hotHold with a status
            /// refresh, and restores _hotPill to full opacity and scale. It removes the overlay
            /// unless overGone is set, and clears owner._gacha only if it still points to that
            /// overlay.
            /// </summary>
            internal void Finish()
            {
                if (done) return;
                done = true;
                job?.Pause();
                if (owner._hotHold)
                {
                    owner._hotHold = false;
                    owner.RefreshStatus();
                }
                if (owner._hotPill != null)
                {
                    owner._hotPill.style.opacity = 1f;
                    owner._hotPill.style.scale = new Scale(Vector2.one);
                }
                if (!overGone)
                {
                    over.RemoveFromHierarchy();
                    if (owner._gacha == over) owner._gacha = null;
                }
                // orbs, puff, frame and band are used without null checks, so they must be set
                // before Finish runs.
                foreach (var o in orbs) o.Item1.RemoveFromHierarchy();
                foreach (var p in puff) p.Item1.RemoveFromHierarchy();
                foreach (var f in frame) f.RemoveFromHierarchy();
                band.RemoveFromHierarchy();
            }
        }
    }
}
