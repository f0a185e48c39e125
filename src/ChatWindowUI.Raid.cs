/*
 * Builds the dragon-raid screens for the chat window from server-sent raid and dungeon state.
 * RaidBody lays out the raid tab: ticket pills, boss header, phase gauge, contribution, ranking,
 * rewards and the challenge button; it requests the raid view when none has arrived yet. PlayRaid
 * plays one raid attempt, applying the result's damage entries once per second against a countdown
 * bar, and every skip route ends in the same single finish step. RaidCard turns a raid broadcast
 * into a chat news card, and RefreshRaidBar keeps a small boss-HP row in the notice strip, built
 * once and then only updated.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TalleNo.Core;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>
        /// Fills the sheet's tool row and body from the dungeon view and the cached raid state;
        /// only the tool row is cleared here, so repeated calls do not stack ticket pills.
        /// </summary>
        void RaidBody(DungeonView dv)
        {
            _sheetTool.Clear();
            // The raid state is read once, so every section below uses the same object.
            var rv = _raid;
            {
                var tickets = new VisualElement();
                tickets.AddToClassList("bag-tabs");
                // Mathf.Max keeps the daily denominator at least 1, so a raidPerDay of 0 shows "0
                // / 1". The pill turns red once no free runs remain.
                var left = new Label("무료 " + dv.raidLeft + " / " + Mathf.Max(1, dv.raidPerDay));
                left.AddToClassList("bag-tab");
                left.AddToClassList(dv.raidLeft > 0 ? "bag-tab-on" : "dg-pill-red");
                tickets.Add(left);
                var tk = new Label("입장권 " + dv.tickets);
                tk.AddToClassList("bag-tab");
                // The ticket pill lights up only when free runs are used up and tickets remain,
                // the same case in which the challenge button offers a ticket run.
                if (dv.raidLeft == 0 && dv.tickets > 0) tk.AddToClassList("bag-tab-on");
                tk.style.marginLeft = 4;
                tickets.Add(tk);
                _sheetTool.Add(tickets);
            }
            // With no raid state yet, it shows a hint and a retry button and sends one request
            // right away when logged in. The early return means everything below can assume rv is
            // not null.
            if (rv == null)
            {
                _sheetBody.Add(HintRow("레이드 상태를 받는 중… 안 뜨면 아래를 눌러 주세요"));
                // The retry click checks _loggedIn at click time, not at build time.
                var retry = new Button(() => { if (_loggedIn) _chat.RaidView(); }) { text = "다시 받기" };
                retry.AddToClassList("quest-btn");
                retry.AddToClassList("quest-btn-on");
                _sheetBody.Add(retry);
                if (_loggedIn) _chat.RaidView();
                return;
            }
            bool alive = rv.alive;
            // The cast to float avoids integer division, and hpMax 0 yields 0. Example: hp 2500 of
            // 10000 gives 0.25, so pct is 25.
            float pctFrac = rv.hpMax > 0 ? Mathf.Clamp01((float)rv.hp / rv.hpMax) : 0f;
            int pct = Mathf.RoundToInt(pctFrac * 100f);

            // 용 히어로
            var hero = new VisualElement();
            hero.AddToClassList("dg-hero");
            hero.AddToClassList("dg-raid");
            var big = new VisualElement();
            big.AddToClassList("dg-hero-big");
            big.AddToClassList("dg-hero-big-raid");
            var rart = new BossArt("raid", 70);
            // When the dragon is not alive, the art is dimmed to 35% opacity.
            if (!alive) rart.style.opacity = 0.35f;
            big.Add(rart);
            hero.Add(big);

            var mid = new VisualElement();
            mid.AddToClassList("enh-hero-txt");
            var nm = new Label(rv.boss);
            nm.AddToClassList("enh-hero-name");
            mid.Add(nm);
            // Alive shows name, index and phase name. Otherwise killedAt > 0 separates a kill from
            // an escape, and both show nextAt formatted with ko-KR rules as month/day, AM/PM and
            // hour.
            string sub = alive
                ? rv.name + " · " + rv.n + "번째 용 · " + rv.phaseName + " 단계"
                : rv.killedAt > 0 ? "쓰러졌다 · 다음은 " + MsgTime(rv.nextAt).ToString("M/d tt h시", new CultureInfo("ko-KR")) + ""
                                  : "도망쳤다 · 다음은 " + MsgTime(rv.nextAt).ToString("M/d tt h시", new CultureInfo("ko-KR")) + "";
            var nsub = new Label(sub);
            nsub.AddToClassList("enh-hero-sub");
            mid.Add(nsub);
            var diceRow = new VisualElement();
            diceRow.style.flexDirection = FlexDirection.Row;
            diceRow.style.alignItems = Align.FlexEnd;
            diceRow.style.marginTop = 3;
            // Current and maximum HP are shown while alive, only maximum afterwards. N0 adds
            // thousands separators.
            var hpLine = new Label(alive
                ? "체력 " + rv.hp.ToString("N0") + " / " + rv.hpMax.ToString("N0")
                : "최대 체력 " + rv.hpMax.ToString("N0"));
            hpLine.AddToClassList("dg-hero-hp");
            diceRow.Add(hpLine);
            // The countdown to the escape time (rv.until) appears only while the dragon is alive.
            if (alive)
            {
                var diceLine = new Label("도망까지 " + RaidLeftText(rv.until));
                diceLine.AddToClassList("enh-hero-d");
                diceLine.style.marginLeft = 6;
                diceLine.style.marginBottom = 1;
                diceRow.Add(diceLine);
            }
            mid.Add(diceRow);
            hero.Add(mid);

            var best = new VisualElement();
            best.AddToClassList("dg-hero-best");
            // The big value is the percent while alive, a kill marker when killedAt > 0, and a
            // dash after an escape. It turns red at 20% or less, the same threshold the gauge uses
            // for its rage class.
            var bv = new Label(alive ? pct + "%" : rv.killedAt > 0 ? "처치" : "—");
            bv.AddToClassList("dg-hero-bv");
            bv.style.color = alive ? (pct <= 20 ? new Color(0.88f, 0.22f, 0.22f) : RaidColor)
                                   : new Color(0.54f, 0.58f, 0.63f);
            best.Add(bv);
            var bl = new Label(alive ? "남은 체력" : "지난 용");
            bl.AddToClassList("dg-hero-bl");
            best.Add(bl);
            hero.Add(best);
            _sheetBody.Add(hero);

            // 체력 게이지 — 단계 경계 눈금
            var gauge = new VisualElement();
            gauge.AddToClassList("dg-g");
            gauge.AddToClassList("raid-g");
            // The fill element is added only when some HP remains, so a dead boss has an empty
            // gauge.
            if (pctFrac > 0)
            {
                var gf = new VisualElement();
                gf.AddToClassList("dg-g-fill");
                gf.AddToClassList("raid-g-fill");
                if (pct <= 20) gf.AddToClassList("raid-g-fill-rage");
                gf.style.width = Length.Percent(pctFrac * 100f);
                gauge.Add(gf);
            }
            // The loop starts at 1, so the first phase gets no tick. Each other phase's from
            // fraction places a tick, e.g. from 0.5 puts it at 50% of the gauge width.
            if (rv.phases != null)
                for (int i = 1; i < rv.phases.Length; i++)
                {
                    var tick = new VisualElement();
                    tick.AddToClassList("dg-g-tick");
                    tick.AddToClassList("raid-g-tick");
                    tick.style.left = Length.Percent(rv.phases[i].from * 100f);
                    gauge.Add(tick);
                }
            _sheetBody.Add(gauge);

            // 단계 성격 칩
            var ph = new VisualElement();
            ph.AddToClassList("raid-phases");
            if (rv.phases != null)
                for (int i = 0; i < rv.phases.Length; i++)
                {
                    var rp = rv.phases[i];
                    // Each chip's range runs from its own from to the next phase's from, and the
                    // last ends at 0. Example: froms 1.0, 0.5 and 0.2 give 100~50%, 50~20% and
                    // 20~0%.
                    float to = i + 1 < rv.phases.Length ? rv.phases[i + 1].from : 0f;
                    // The damage multiplier is shown only when below 1, and the crit bonus only
                    // when positive, written as percentage points.
                    string txt = rp.name + " " + Mathf.RoundToInt(rp.from * 100) + "~" + Mathf.RoundToInt(to * 100) + "%"
                               + (rp.mult < 1f ? " · 피해 ×" + rp.mult.ToString("0.#") : "")
                               + (rp.critBonus > 0f ? " · 크리 +" + Mathf.RoundToInt(rp.critBonus * 100) + "%p" : "");
                    // Only the current phase's chip is highlighted, and none after the dragon is
                    // gone.
                    var on = alive && i == rv.phase;
                    var chip = Chip(txt, on ? RaidColor : (Color?)new Color(0.55f, 0.6f, 0.66f), on);
                    chip.AddToClassList("raid-phase-chip");
                    ph.Add(chip);
                }
            _sheetBody.Add(ph);

            // 내 기여
            var me = new VisualElement();
            me.AddToClassList("raid-me");
            // Zero or negative damage shows the not-yet-attacked text. Otherwise the share
            // fraction is shown as a percent with at most one decimal.
            var meL = new Label(rv.myDmg <= 0 ? "아직 안 때렸어요"
                : "내 기여 " + rv.myDmg.ToString("N0") + "  (" + (rv.myShare * 100f).ToString("0.#") + "%)");
            meL.AddToClassList("raid-me-t");
            me.Add(meL);
            var meGap = new VisualElement();
            // This spacer grows to push the rank and participant count to the right edge.
            meGap.style.flexGrow = 1;
            me.Add(meGap);
            // The rank prefix appears only for a positive rank.
            var meR = new Label((rv.myRank > 0 ? rv.myRank + "위 · " : "") + "참여 " + rv.joined + "명");
            meR.AddToClassList("raid-me-r");
            me.Add(meR);
            _sheetBody.Add(me);

            // 상위 기여자
            if (rv.top != null && rv.top.Length > 0)
            {
                var top = new VisualElement();
                top.AddToClassList("raid-top");
                for (int i = 0; i < rv.top.Length; i++)
                {
                    var t = rv.top[i];
                    var row = new VisualElement();
                    row.AddToClassList("raid-top-row");
                    if (i == 0) row.AddToClassList("raid-top-1");
                    var rk = new Label((i + 1).ToString());
                    rk.AddToClassList("raid-top-rk");
                    row.Add(rk);
                    var nn = new Label(t.name);
                    nn.AddToClassList("raid-top-nm");
                    row.Add(nn);
                    var bar = new VisualElement();
                    bar.AddToClassList("raid-top-bar");
                    var bf = new VisualElement();
                    bf.AddToClassList("raid-top-bf");
                    // Bar widths are relative to the first entry's share, so row 1 is always full.
                    // Example: shares 0.4 and 0.1 give 100% and 25%. Max avoids division by zero,
                    // and Clamp01 caps any share above the first.
                    bf.style.width = Length.Percent(Mathf.Clamp01(t.share / Mathf.Max(0.0001f, rv.top[0].share)) * 100f);
                    bar.Add(bf);
                    row.Add(bar);
                    var v = new Label(RaidShort(t.dmg) + "  " + (t.share * 100f).ToString("0.#") + "%");
                    v.AddToClassList("raid-top-v");
                    row.Add(v);
                    top.Add(row);
                }
                // The last-hit name appears only after a kill, not an escape, and only when a name
                // was sent.
                if (!alive && !string.IsNullOrEmpty(rv.lastName) && rv.killedAt > 0)
                {
                    var last = new Label("막타 " + rv.lastName);
                    last.AddToClassList("raid-last");
                    top.Add(last);
                }
                _sheetBody.Add(top);
            }

            // 보상 (처치 후)
            if (rv.rewards != null)
            {
                var rwT = new Label("처치 보상 · 기여도로 지급함에");
                rwT.AddToClassList("opt-title");
                _sheetBody.Add(rwT);
                var rw = new VisualElement();
                rw.AddToClassList("raid-rw");
                foreach (var rr in rv.rewards)
                {
                    var rrow = new VisualElement();
                    rrow.AddToClassList("raid-rw-row");
                    var tag = new Label(rr.tag);
                    tag.AddToClassList("raid-rw-tag");
                    rrow.Add(tag);
                    if (rr.items != null)
                        foreach (var it in rr.items)
                        {
                            // Each item gets a 16-pixel icon and a name, with a count suffix only
                            // when n is above 1.
                            rrow.Add(new ItemArt(RewardArt(it.id), 16f));
                            var nm2 = new Label(RaidRewardName(it.id) + (it.n > 1 ? " ×" + it.n : ""));
                            nm2.AddToClassList("raid-rw-n");
                            nm2.style.color = RewardColor(it.id);
                            rrow.Add(nm2);
                        }
                    rw.Add(rrow);
                }
                _sheetBody.Add(rw);
            }

            // 도전 (행동 버튼)
            bool canTry = alive && (dv.raidLeft > 0 || dv.tickets > 0);
            var go = new Button(() =>
            {
                // The click sends the raid request through Act.
                Act(() => _chat.Raid());
            });
            go.AddToClassList("enh-go");
            go.AddToClassList("shop-go");
            go.AddToClassList("raid-go");
            go.SetEnabled(canTry);
            var gi = new Label(!alive ? "용이 잠들어 있다" : dv.raidLeft > 0 ? "도전" : dv.tickets > 0 ? "입장권으로 도전" : "오늘은 끝");
            gi.AddToClassList("enh-go-t");
            go.Add(gi);
            // While alive this shows the remaining free runs or tickets; otherwise it shows when
            // the next dragon appears.
            string cost = alive
                ? (dv.raidLeft > 0 ? "오늘 " + dv.raidLeft + "번 남음 · 60초" : dv.tickets > 0 ? dv.tickets + "장 남음" : "내일 다시")
                : MsgTime(rv.nextAt).ToString("M/d tt h시", new CultureInfo("ko-KR")) + " 에 다시";
            var gc = new Label(cost);
            gc.AddToClassList("enh-go-c");
            go.Add(gc);
            _sheetBody.Add(go);
        }

        /// <summary>
        /// Two ids starting with "*" map to category labels; every other id is resolved through
        /// Items.NameOf.
        /// </summary>
        static string RaidRewardName(string id)
        {
            if (id == "*mythic") return "신화 장비";
            if (id == "*artifact") return "아티팩트 장비";
            return Items.NameOf(id);
        }

        /// <summary>용 레이드 연출(BGR-19) — 피해가 1초 간격으로 들어가며 체력 줄이 깎임. 제한 시간 바(기본 60초). 스킵=브로드캐스트/탭.</summary>
        void PlayRaid(RaidResult r)
        {
            // The sheet is opened under the result's name, and _reopen is cleared.
            OpenSheet(r.name);
            _reopen = null;
            var wrap = new VisualElement();
            wrap.AddToClassList("dg-fight");
            wrap.AddToClassList("dg-arena-raid");
            var stage = new VisualElement();
            stage.AddToClassList("dg-stage");
            stage.AddToClassList("dg-stage-raid");
            var mon = new BossArt("raid", 128);
            mon.AddToClassList("dg-fight-boss");
            stage.Add(mon);
            wrap.Add(stage);
            // Every 16 ms the boss's top is set to -4 + 5·sin(2πt/2.4), so it floats between -9
            // and +1 pixels with a 2.4-second period. It uses unscaled real time.
            float bob0 = Time.realtimeSinceStartup;
            IVisualElementScheduledItem bobJob = null;
            bobJob = mon.schedule.Execute(() =>
            {
                mon.style.top = -4 + MathF.Sin((Time.realtimeSinceStartup - bob0) * (MathF.PI * 2f / 2.4f)) * 5f;
            }).Every(16);
            var label = new Label(r.boss);
            label.AddToClassList("dg-fight-name");
            wrap.Add(label);
            var hpBar = new VisualElement();
            hpBar.AddToClassList("dg-hp");
            var hpFill = new VisualElement();
            hpFill.AddToClassList("dg-hp-fill");
            hpFill.AddToClassList("raid-hp-fill");
            hpBar.Add(hpFill);
            var hpLbl = new Label();
            hpLbl.AddToClassList("dg-hp-t");
            hpBar.Add(hpLbl);
            wrap.Add(hpBar);
            // This hp value is changed by the damage job and snapped by FinishAll, and RefreshHp
            // reads it each time. Max(1, hpMax) prevents division by zero, and the rage class
            // applies at 20% or less.
            int hp = r.hpBefore;
            string HpText(long v) => v.ToString("N0") + " / " + r.hpMax.ToString("N0");
            void RefreshHp() { float f = Mathf.Clamp01(hp / (float)Mathf.Max(1, r.hpMax)); hpFill.style.width = Length.Percent(f * 100f); hpLbl.text = hp.ToString("N0") + " / " + r.hpMax.ToString("N0"); hpFill.EnableInClassList("raid-hp-fill-rage", f <= 0.2f); }
            RefreshHp();
            // 제한 시간 바 — dungeon.timeSec(기본 60초)를 카운트다운
            int limit = (_s.dungeon != null && _s.dungeon.timeSec > 0) ? _s.dungeon.timeSec : 60;
            var tbar = new VisualElement();
            tbar.AddToClassList("dg-tbar");
            var tfill = new VisualElement();
            tfill.AddToClassList("dg-tbar-fill");
            tbar.Add(tfill);
            var tl = new Label(limit + "초");
            tl.AddToClassList("dg-tbar-t");
            tbar.Add(tl);
            wrap.Add(tbar);
            float tStart = Time.realtimeSinceStartup;
            // Remaining time is measured from tStart and clamped at 0. The label rounds up, so
            // 59.2 seconds left shows 60.
            void RefreshTime()
            {
                float left = Mathf.Max(0f, limit - (Time.realtimeSinceStartup - tStart));
                tfill.style.width = Length.Percent(left / limit * 100f);
                tl.text = Mathf.CeilToInt(left) + "초";
            }
            IVisualElementScheduledItem tjob = null;
            // The clock redraws about 30 times a second.
            tjob = tbar.schedule.Execute(RefreshTime).Every(33);
            _sheetBody.Add(wrap);
            // A null damage array counts as zero entries.
            int n = r.dmg == null ? 0 : r.dmg.Length;
            int i = 0;
            System.Random rnd = new System.Random();
            IVisualElementScheduledItem job = null;
            bool ended = false;
            // The fight view opens with the pre-attack HP fraction and text. It may be null, which
            // the ?. calls and the null check below allow for.
            var fv = FightOpen(r.name, r.boss, "raid", Mathf.Clamp01(r.hpBefore / Mathf.Max(1f, (float)r.hpMax)), HpText(r.hpBefore), limit);
            bool fvEnded = false;
            // Can be reached from a tap, a broadcast, the fight view's Skip, or the end of the
            // damage job. The ended flag makes any later calls do nothing. It stops all three
            // scheduled jobs and drops the broadcast hook. It then snaps hp to hpAfter, so the bar
            // is correct even if the entries don't add up to the change. The final RefreshTime
            // freezes the clock at the moment of finishing, and the result follows.
            void FinishAll()
            {
                if (ended) return;
                ended = true;
                job?.Pause();
                tjob?.Pause();
                bobJob?.Pause();
                _dgSkip = null;
                hp = r.hpAfter;
                RefreshHp();
                RefreshTime();
                new RaidFightRun { owner = this, r = r, fv = fv, wrap = wrap, boss = mon, fill = hpFill, hpl = hpLbl, tl = tl, tfill = tfill, limit = limit }.FinishFight();
            }
            // All three skip routes are wired before the damage job exists, so any of them can end
            // the fight from its first moment.
            FightTapSkip(wrap, FinishAll);
            _dgSkip = FinishAll; // 브로드캐스트가 연출을 건너뛰게
            if (fv != null) fv.Skip = FinishAll;
            // With no damage entries, the fight finishes at once. job is still null then, which
            // the ?. in FinishAll allows.
            if (n == 0) { FinishAll(); return; }
            const long ms = 1000; // 그룹 등장 간격 1초
            // Each tick applies one entry, updating the sheet bar and the fight view. The crit
            // flag is read only when the crits array reaches that index. The first tick after the
            // last entry calls FinishAll; for example, 3 entries take three hit ticks and a fourth
            // tick to finish.
            job = wrap.schedule.Execute(() =>
            {
                if (i < n)
                {
                    var d = r.dmg[i];
                    // HP is clamped at 0, so overkill entries never show negative HP.
                    hp = Mathf.Max(0, hp - d.amt);
                    RefreshHp();
                    fv?.Hit(d.amt, r.crits != null && i < r.crits.Length && r.crits[i], Mathf.Clamp01(hp / Mathf.Max(1f, (float)r.hpMax)), HpText(hp));
                    i++;
                }
                else { FinishAll(); }
            }).Every(ms);
        }

        /// <summary>broadcast kind=3(용 레이드 소식) — 채팅 카드. 누르면 레이드 탭(BGR-20).</summary>
        void RaidCard(Shout sh)
        {
            var purple = RaidColor;
            // A default boss name is used when the broadcast leaves it empty.
            var boss = string.IsNullOrEmpty(sh.boss) ? "흑요석 드래곤" : sh.boss;
            string line;
            var chips = new List<VisualElement>();
            bool win = false;
            // Only spawn, phase and kill are matched; any other event is rendered as an escape.
            // win is true for spawn and kill and is passed to NewsCard.
            switch (sh.ev)
            {
                case "spawn":
                    win = true;
                    line = "<color=#" + Hex(purple) + ">" + boss + "</color>" + Josa.Ee(boss) + " 깨어났다!";
                    chips.Add(Chip("체력 " + sh.hp.ToString("N0"), purple));
                    chips.Add(Chip("하루 1번 무료 · 입장권으로 더"));
                    chips.Add(Chip("누르면 레이드 →"));
                    break;
                case "phase":
                    {
                        string[] pn = { "비늘", "약화", "광폭" };
                        // Phase indexes outside the three-name table give an empty name. Phase 2
                        // and above switch to a red-orange color, highlight the HP chip and add
                        // the crit chip.
                        string pname = sh.phase < pn.Length && sh.phase >= 0 ? pn[sh.phase] : "";
                        var pc = sh.phase >= 2 ? new Color(1f, 0.42f, 0.35f) : purple;
                        line = boss + " — <color=#" + Hex(pc) + ">" + pname + " 단계!</color>";
                        // The percent is 100·hp / max(1, hpMax), rounded. Example: 3000 of 10000
                        // gives 30%.
                        chips.Add(Chip("남은 체력 " + Mathf.RoundToInt(100f * sh.hp / Mathf.Max(1, sh.hpMax)) + "%", pc, sh.phase >= 2));
                        if (sh.phase >= 2) chips.Add(Chip("모두 크리 +20%p", pc));
                        if (!string.IsNullOrEmpty(sh.by)) chips.Add(Chip(sh.by + " 님이 깎음"));
                        chips.Add(Chip("누르면 레이드 →"));
                        break;
                    }
                case "kill":
                    win = true;
                    line = "<color=#" + Hex(purple) + ">" + boss + "</color> 처치!"
                         + (sh.top != null && sh.top.Length > 0 ? "  1등 " + sh.top[0].name : "");
                    if (sh.top != null)
                        for (int i = 0; i < sh.top.Length && i < 3; i++)
                            chips.Add(Chip((i + 1) + "등 " + sh.top[i].name + " " + (sh.top[i].share * 100f).ToString("0") + "%",
                                i == 0 ? new Color(1f, 0.85f, 0.3f) : purple, i == 0));
                    if (!string.IsNullOrEmpty(sh.last)) chips.Add(Chip("막타 " + sh.last, new Color(1f, 0.6f, 0.3f)));
                    chips.Add(Chip("참여 " + sh.joined + "명"));
                    break;
                default: // fail
                    line = boss + Josa.Ee(boss) + " 도망쳤다…";
                    chips.Add(Chip("남은 체력 " + Mathf.RoundToInt(100f * sh.hp / Mathf.Max(1, sh.hpMax)) + "%"));
                    if (sh.nextAt > 0) chips.Add(Chip(MsgTime(sh.nextAt).ToString("M/d tt h시", new CultureInfo("ko-KR")) + " 에 다시"));
                    break;
            }
            // The broadcast is passed to NewsCard only for kills. Boss art is added only if the
            // card has a tile element.
            var card = NewsCard("레이드", purple, null, line, chips, sh.ev == "kill" ? sh : null, win);
            var tile = card.Q(null, "nc-tile");
            tile?.Add(new BossArt("raid", 30));
            // For every event other than a kill, the cheer button is hidden when the card has one.
            if (sh.ev != "kill")
            {
                var ch = card.Q<Button>(null, "cheer");
                if (ch != null) ch.style.display = DisplayStyle.None;
            }
            // A click opens the dungeon screen on tab 2. StopPropagation keeps the click from
            // reaching parent elements.
            card.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); _dgTab = 2; OpenDungeons(); });
            _lastTalkSender = null;
            Push(_talkRows, card, true);
        }

        /// <summary>채팅창 상단(방송) 줄에 용 체력을 보여 준다(BGR-19). 용이 안 떠 있으면 줄을 숨긴다. 핫스팟=레이드 탭.</summary>
        void RefreshRaidBar()
        {
            var notice = _root.Q("notice");
            // Without a notice element, nothing is built or updated.
            if (notice == null) return;
            bool show = _raid != null && _raid.alive && _s.loaded;
            // The row is created on the first call that needs it and kept in fields. Later calls
            // only toggle its display and update the gauge, so the boss name label is written only
            // here.
            if (_raidRow == null)
            {
                if (!show) return;
                _raidRow = new VisualElement();
                _raidRow.AddToClassList("raid-row");
                _raidRow.Add(new BossArt("raid", 16));
                var nm = new Label(_raid.boss);
                nm.AddToClassList("raid-row-t");
                _raidRow.Add(nm);
                var g = new VisualElement();
                g.AddToClassList("raid-row-g");
                _raidRowFill = new VisualElement();
                _raidRowFill.AddToClassList("raid-row-gf");
                g.Add(_raidRowFill);
                _raidRow.Add(g);
                _raidRowPct = new Label();
                _raidRowPct.AddToClassList("raid-row-p");
                _raidRow.Add(_raidRowPct);
                _raidRow.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); _dgTab = 2; OpenDungeons(); });
                notice.Add(_raidRow);
            }
            _raidRow.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            if (!show) return;
            // This uses the same fraction rule as RaidBody: a zero hpMax gives 0, and the rage
            // class applies at 20% or less.
            float f = _raid.hpMax > 0 ? Mathf.Clamp01((float)_raid.hp / _raid.hpMax) : 0f;
            _raidRowFill.style.width = Length.Percent(f * 100f);
            _raidRowFill.EnableInClassList("raid-row-gf-rage", f <= 0.2f);
            _raidRowPct.text = Mathf.RoundToInt(f * 100f) + "%";
        }
    }
}
