/*
 * Turns one server action result into on-screen feedback. ReportAction switches on the packet's
 * act string, reads the matching payload field, and does nothing when that payload is null or, for
 * most acts, not ok. The rest becomes chat lines (Sys, Mine, AlertAdd), toasts, the in-sheet
 * enhancement effect, or a hand-off to an effect player. The *FxTake helpers share one pattern:
 * they get a callback that shows the result; when one returns false, the result is shown at once.
 * Several fields carry state between this method and those players: _enhFx, _afterToast,
 * _forgeSub, _ascQuiet, and the reel flags.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Core;
using TalleNo.Net;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        // ----- 행동 결과 응답 -----
        private void ReportAction(ProgPacket p)
        {
            // An act string that matches no case falls through the switch, so that packet produces
            // no feedback.
            switch (p.act)
            {
                case "enhance":
                    // Advances the tutorial 1.6 seconds later, but only on an ok enhance while the
                    // tutorial is at its enhancement step. This runs before the null check on enh,
                    // so it tests p.enhance itself.
                    if (_tut != null && _tutStep == TutEnhStep && p.enhance != null && p.enhance.ok)
                        _root.schedule.Execute(TutAfterEnhance).ExecuteLater(1600);
                    var enh = p.enhance;
                    if (enh == null) break;
                    // Batch path: a non-null batch with at least one try means several attempts
                    // ran in one request. The else-branches below handle a refused request or a
                    // single attempt.
                    if (p.batch != null && p.batch.tried > 0)          // 연타
                    {
                        var b = p.batch;
                        // mode "plain" picks the normal-enhance label; any other mode gets the
                        // random label. The stop reason is added on its own line only when the
                        // server sent one.
                        AlertAdd((enh.mode == "plain" ? "일반 강화" : "랜덤 강화") + " " + b.tried + "번"
                            + " — 성공 " + b.wins + " · 실패 " + b.fails + "  (+" + b.plusFrom + " → +" + b.plusTo
                            + ", " + b.spent.ToString("N0") + " 골드)" + (!string.IsNullOrEmpty(b.stopped) ? "\n" + b.stopped : ""), false);
                        // Both the batch flag and the enhance flag must say the item broke. The
                        // break after the toast leaves the whole case, so no summary, strip or
                        // bonus roulette is built for a broken batch.
                        if (b.broken && enh.broken)
                        {
                            string broke = Items.NameOf(enh.brokenId);
                            string consol = ConsolText(enh);
                            // Slot 0 is the pickaxe slot: a broken pickaxe is replaced by the
                            // basic one, while any other slot is left empty.
                            Sys(broke + " +" + enh.brokenPlus + " 이(가) 강화 중에 터졌습니다… "
                                + (enh.slot != 0 ? SlotName((EquipSlot)enh.slot) + " 칸이 비었습니다." : "기본 곡괭이를 끼웠습니다.")
                                + consol);
                            // A wow of -1 together with broken: true marks this as the destruction
                            // toast, titled with the broken item's id.
                            Toast("터졌다…", broke + " +" + enh.brokenPlus + " 이(가) 사라졌습니다" + consol, false, null, enh.brokenId, -1, null, 0, broken: true);
                            break;
                        }
                        // These stay null, empty and null when the packet has no per-attempt list,
                        // and the toast and effect below accept them that way.
                        List<ToastLine> lines = null;
                        string summary = "";
                        EnhanceBonus roll = null;
                        if (p.enhanceAll != null && p.enhanceAll.Length > 0)
                        {
                            lines = new List<ToastLine>();
                            var optSum = new float[3];
                            foreach (var e in p.enhanceAll)
                            {
                                if (e.ok)
                                {
                                    // One green row per successful attempt: the new level, the
                                    // option name and the gain formatted in that option's unit.
                                    lines.Add(new ToastLine("+" + e.plus + "  " + e.optName + " +" + PickOptions.Text((PickOption)e.opt, e.gain, e.unit), new Color(0.16f, 0.50f, 0.20f)));
                                    if (e.opt >= 0 && e.opt < 3) optSum[e.opt] += e.gain;
                                    if (HasBonus(e.bonus))
                                    {
                                        lines.Add(new ToastLine("+" + e.bonus.plus + "  보너스 룰렛 대기!", new Color(0.85f, 0.45f, 0f), rainbow: true));
                                        // When several attempts in a batch trigger a bonus, only
                                        // the last one is kept in roll, so only that one gets a
                                        // roulette.
                                        roll = e.bonus;            // 연타 중 나온 건 마지막 것만 따로 돌림
                                    }
                                }
                                else lines.Add(new ToastLine(e.broken ? "터짐…" : e.dropped ? "하락 +" + e.dropFrom + " → +" + e.plus : "실패", e.dropped ? new Color(0.85f, 0.2f, 0.2f) : new Color(0.62f, 0.67f, 0.72f)));
                            }
                            // 합계 줄 — 대기 중인 보너스는 뺀다
                            var sl = new List<string>();
                            // Builds the stat summary from the player state _s. The total is base
                            // + ref + added + bonus. A pending roulette bonus on this option is
                            // subtracted because the state already includes it. Example: 10 + 2 +
                            // 5 + 3 = 20; with a pending roll gain of 3 the line shows 17,
                            // followed by this batch's summed gain in parentheses.
                            foreach (PickOption po in PickOptions.All)
                            {
                                var oi = _s.Opt(po);
                                float tot = oi.baseAmt + oi.refAmt + oi.added + oi.bonus;
                                if (roll != null && roll.opt == (int)po) tot -= roll.gain;
                                sl.Add(ShortOpt(po) + " " + PickOptions.Text(po, tot, oi.unit) + (optSum[(int)po] > 0 ? "  (+" + PickOptions.Text(po, optSum[(int)po], oi.unit) + ")" : ""));
                            }
                            summary = string.Join("\n", sl);
                        }
                        // The equipped item's name for the target slot; slot 0 falls back to the
                        // pickaxe slot.
                        string name = enh.slot != 0 ? _s.GetEquipped((EquipSlot)enh.slot) : _s.GetEquipped(EquipSlot.Pickaxe);
                        // For a gear slot the per-option summary is replaced by a single line:
                        // slot, option, the gear's accumulated added value, and the sum of
                        // successful gains in this batch. Example: gains 0.5 and 0.3 give
                        // "(+0.8)".
                        if (enh.slot != 0 && p.enhanceAll != null && p.enhanceAll.Length > 0)
                        {
                            float gainSum = 0f;
                            foreach (var e in p.enhanceAll) if (e.ok) gainSum += e.gain;
                            var gg = _s.GearEnhOf((EquipSlot)enh.slot);
                            PickOption opt = (PickOption)enh.opt;
                            summary = SlotName((EquipSlot)enh.slot) + " " + enh.optName + " 강화 +" + PickOptions.Text(opt, gg != null ? gg.added : 0, enh.unit) + (gainSum > 0 ? "  (+" + PickOptions.Text(opt, gainSum, enh.unit) + ")" : "");
                        }
                        // A big toast is used only when at least one attempt won and WowOfPlus
                        // rates the level jump at 2 or more. Otherwise the result goes to the
                        // in-sheet effect _enhFx.
                        if (b.wins > 0 && WowOfPlus(b.plusFrom, b.plusTo) >= 2)
                        {
                            Toast("+" + b.plusFrom + " → +" + b.plusTo, summary + (roll != null ? "\n닫으면 +" + roll.plus + " 보너스 룰렛!" : ""), b.wins > 0, null, name, WowOfPlus(b.plusFrom, b.plusTo), lines, b.plusTo);
                            // roll is copied to a local so the closure keeps this value.
                            // _afterToast runs the roulette when the toast closes, and TellBonus
                            // reports its outcome afterwards.
                            if (roll != null) { var r = roll; _afterToast = () => BonusRoulette(r, () => TellBonus(r)); }
                        }
                        else
                        {
                            // One strip code per attempt, in packet order: 4 success with bonus, 1
                            // success, 5 saved by a guard ticket, 3 level drop, 2 any other
                            // failure, including a break.
                            var strip = new List<int>();
                            if (p.enhanceAll != null) foreach (var e in p.enhanceAll)
                                strip.Add(e.ok ? (HasBonus(e.bonus) ? 4 : 1) : (e.guarded ? 5 : e.dropped ? 3 : 2));
                            int guarded = 0;
                            if (p.enhanceAll != null) foreach (var e in p.enhanceAll) if (e.guarded) guarded++;
                            // kind 1 if anything won, else 2. plusFrom is -1 when the batch ended
                            // on the same level it started, so the effect shows no level change.
                            // Summary newlines become " · " so the text fits one line.
                            _enhFx = new EnhFx { at = Time.realtimeSinceStartup, kind = b.wins > 0 ? 1 : 2,
                                plusFrom = b.plusTo != b.plusFrom ? b.plusFrom : -1,
                                text = ("+" + b.plusFrom + " → +" + b.plusTo + " · 성공 " + b.wins + " · 실패 " + b.fails) + (guarded > 0 ? " · 방지권 " + guarded + "장" : ""),
                                strip = strip, summary = summary.Replace("\n", " · "), bonus = roll };
                            // Reopens the enhancement sheet only when that sheet is the one
                            // currently titled on screen, so it redraws with the new values.
                            if (_sheetTitleText == "장비 강화") OpenPickaxe();
                        }
                    }
                    else if (!enh.attempted)
                    {
                        // The request was refused before any attempt; the server's reason is shown
                        // as a system line.
                        Sys(enh.reason);
                    }
                    else
                    {
                        // Single-attempt path. The label notes the scrolls used, if any.
                        string verb = enh.mode == "plain" ? "일반 강화" : "랜덤 강화";
                        if (enh.scrolls > 0) verb += " · 스크롤 " + enh.scrolls + "장";
                        var eg = enh.slot != 0 ? _s.GearEnhOf((EquipSlot)enh.slot) : null;
                        // Gain range for grading: a gear slot uses its own min/max. The pickaxe
                        // uses the per-option arrays in _s, with a bounds check on enh.opt and 0
                        // when the array is missing or too short.
                        float smin = eg != null ? eg.gainMin : (_s.gainMin != null && enh.opt < _s.gainMin.Length ? _s.gainMin[enh.opt] : 0);
                        float smax = eg != null ? eg.gainMax : (_s.gainMax != null && enh.opt < _s.gainMax.Length ? _s.gainMax[enh.opt] : 0);
                        string name = enh.slot != 0 ? _s.GetEquipped((EquipSlot)enh.slot) : _s.GetEquipped(EquipSlot.Pickaxe);
                        if (enh.ok)
                        {
                            AlertAdd(verb + " 성공 (" + (enh.slot != 0 ? SlotName((EquipSlot)enh.slot) + " " : "") + "+" + enh.plus + ")\n"
                                + enh.optName + " +" + PickOptions.Text((PickOption)enh.opt, enh.gain, enh.unit)
                                + " → 강화 누적 +" + PickOptions.Text((PickOption)enh.opt, enh.value, enh.unit), false);
                            // Jackpot means a random-mode roll that landed within 0.001 of the
                            // maximum gain. It needs a positive maximum, so an unknown range (0)
                            // never counts.
                            bool jackpot = enh.mode != "plain" && smax > 0 && enh.gain >= smax - 0.001f;
                            // The grade comes from where the gain sits in the range: (gain − min)
                            // / (max − min), clamped to 0..1. Example: min 1, max 3, gain 2.5
                            // gives 0.75. Plain mode and an empty or inverted range get no tag,
                            // which also avoids dividing by zero.
                            string gradeTag = enh.mode == "plain" || smax <= smin ? "" : "  " + GradeNames[GradeOf(Mathf.Clamp01((enh.gain - smin) / (smax - smin)))];
                            bool bonus = HasBonus(enh.bonus);
                            // Rates the one-step climb from plus−1 to plus. A small climb plays
                            // the in-sheet effect. A larger one gets a toast whose wow is the
                            // climb rating, raised to at least 2 for a jackpot.
                            if (WowOfPlus(enh.plus - 1, enh.plus) < 2)
                            {
                                _enhFx = new EnhFx { at = Time.realtimeSinceStartup, kind = 1, jackpot = jackpot,
                                    opt = enh.opt, gain = enh.gain, unit = enh.unit, plusFrom = enh.plus - 1,
                                    text = (jackpot ? "대박! " : "성공 · ") + enh.optName + " +" + PickOptions.Text((PickOption)enh.opt, enh.gain, enh.unit) + (jackpot ? "  최대치" : gradeTag),
                                    bonus = bonus ? enh.bonus : null };
                                if (_sheetTitleText == "장비 강화") OpenPickaxe();
                            }
                            else
                            {
                                Toast((jackpot ? "대박!  " : "강화 성공!  ") + "+" + enh.plus,
                                    enh.optName + " +" + PickOptions.Text((PickOption)enh.opt, enh.gain, enh.unit) + (jackpot ? "  (최대치!)" : gradeTag)
                                    + (bonus ? "\n닫으면 +" + enh.bonus.plus + " 보너스 룰렛!" : ""),
                                    true, null, name, Mathf.Max(WowOfPlus(enh.plus - 1, enh.plus), jackpot ? 2 : 1), null, enh.plus);
                                // As in the batch path, a bonus roll is queued in _afterToast, so
                                // the roulette starts after the player closes the toast.
                                if (bonus) { var b = enh.bonus; _afterToast = () => BonusRoulette(b, () => TellBonus(b)); }
                            }
                        }
                        else if (enh.guarded)
                        {
                            // A guard ticket turned a break into a plain failure; the remaining
                            // ticket count is shown in both the alert and the kind 4 effect.
                            AlertAdd(verb + " 실패 — 터질 뻔했지만 파괴 방지권이 막았습니다 (남은 " + enh.guardLeft + "장)", false);
                            _enhFx = new EnhFx { at = Time.realtimeSinceStartup, kind = 4,
                                text = "파괴 방지권이 막았습니다 · 남은 " + enh.guardLeft + "장" };
                            if (_sheetTitleText == "장비 강화") OpenPickaxe();
                        }
                        else if (enh.broken)
                        {
                            // The item was destroyed. The message names the broken item and level,
                            // then says the slot is empty or the basic pickaxe was equipped, then
                            // adds the consolation text.
                            string broke = Items.NameOf(enh.brokenId);
                            string consol = enh.broken ? ConsolText(enh) : "";
                            Sys(verb + " 실패 — " + broke + " +" + enh.brokenPlus + " 이(가) 터졌습니다… "
                                + (enh.slot != 0 ? SlotName((EquipSlot)enh.slot) + " 칸이 비었습니다." : "기본 곡괭이를 끼웠습니다.")
                                + consol);
                            Toast("터졌다…", broke + " +" + enh.brokenPlus + " 이(가) 사라졌습니다" + consol, false, null, enh.brokenId, -1, null, 0, broken: true);
                        }
                        else if (enh.dropped)
                        {
                            // The lost-option part appears only when the server named an option;
                            // the amount is shown with a minus sign.
                            string opt = !string.IsNullOrEmpty(enh.dropOptName) ? " · " + enh.dropOptName + " −" + PickOptions.Text((PickOption)enh.dropOpt, enh.dropAmount, enh.dropUnit) : "";
                            AlertAdd(verb + " 실패 — 하락 +" + enh.dropFrom + " → +" + enh.plus + opt + " (" + enh.cost.ToString("N0") + "골드 소모)", false);
                            // kind 3 is the drop effect. plusFrom is the level before the drop,
                            // gain is negative, opt is -1 when no option was lost, and a null unit
                            // becomes empty.
                            _enhFx = new EnhFx { at = Time.realtimeSinceStartup, kind = 3, plusFrom = enh.dropFrom,
                                text = "하락 +" + enh.dropFrom + " → +" + enh.plus + opt,
                                opt = string.IsNullOrEmpty(enh.dropOptName) ? -1 : enh.dropOpt, gain = -enh.dropAmount, unit = enh.dropUnit ?? "" };
                            if (_sheetTitleText == "장비 강화") OpenPickaxe();
                        }
                        else
                        {
                            // A failure that kept the level. A non-zero break chance is shown as a
                            // percent with at most one decimal, e.g. 0.125 → "12.5".
                            AlertAdd(verb + " 실패 (" + enh.cost.ToString("N0") + "골드 소모, 단계 유지" + (enh.breakChance > 0 ? ", 파괴 " + (enh.breakChance * 100f).ToString("0.#") + "% 는 피함" : "") + ")", false);
                            _enhFx = new EnhFx { at = Time.realtimeSinceStartup, kind = 2,
                                text = "실패 · 단계 유지" + (enh.breakChance > 0 ? " · 파괴 " + (enh.breakChance * 100f).ToString("0.#") + "% 는 피함" : "") };
                            if (_sheetTitleText == "장비 강화") OpenPickaxe();
                        }
                    }
                    break;

                case "equip":
                    var equip = p.equip;
                    if (equip == null) break;
                    {
                        string ename = Items.NameOf(equip.id);
                        // Josa picks the Korean particle that fits the item name; swapped chooses
                        // the "replaced" wording over "equipped".
                        Mine(equip.swapped ? ename + Josa.Ro(ename) + " 교체했습니다." : ename + Josa.Eul(ename) + " 장착했습니다.");
                    }
                    break;

                case "fuse":
                    var fuse = p.fuse;
                    if (fuse == null) break;
                    string bestReward = null;
                    int bestTier = 0;
                    bool bestBurst;
                    // Treated as a group result when there is more than one fuse entry or any
                    // aggregated entries.
                    bool grouped = (p.fuseAll != null && p.fuseAll.Length > 1) || (p.fuseAgg != null && p.fuseAgg.Length > 0);
                    if (grouped)
                    {
                        var bestR = Rarity.일반;
                        // Picks the best non-burst group by rarity. A strictly higher rarity is
                        // needed to replace the current pick, so the first group wins ties, and
                        // the null check accepts the first non-burst group even at the lowest
                        // rarity.
                        foreach (var g in FuseGroups(p))
                            if (!g.burst && (bestReward == null || Items.RarityOf(g.reward) > bestR)) { bestReward = g.reward; bestR = Items.RarityOf(g.reward); bestTier = g.tier; }
                        // With no surviving group, the effect is told everything burst.
                        bestBurst = bestReward == null;
                    }
                    else { bestBurst = fuse.burst || string.IsNullOrEmpty(fuse.reward); bestReward = bestBurst ? null : fuse.reward; bestTier = fuse.tier; }
                    // fcr fixes the packet for the deferred callback; fgrp repeats the grouping
                    // test so the effect also receives the group list.
                    var fcr = p; bool fgrp = (p.fuseAll != null && p.fuseAll.Length > 1) || (p.fuseAgg != null && p.fuseAgg.Length > 0);
                    // FuseFxTake returning true means the effect will call FuseResultUI when it
                    // ends; false means show the result now.
                    if (!FuseFxTake(() => FuseResultUI(fcr), bestReward, bestTier, bestBurst, fgrp ? FuseGroups(p) : null))
                        FuseResultUI(p);
                    break;

                case "avatarSet":
                    var av = p.avatarSet;
                    if (av == null || !av.ok) break;
                    // Only a successful change is reported; failures are dropped silently here.
                    Sys("프로필 사진을 [" + AvatarName(av.avatar) + "] 으로 바꿨습니다.");
                    break;

                case "recombDone":                     // 재합성기 결과
                    var rc = p.recombDone;
                    // A recombination result without a reward id is ignored.
                    if (rc == null || !rc.ok || string.IsNullOrEmpty(rc.reward)) break;
                    if (!ForgeFxTake(() => RecombResultUI(rc), rc.reward)) RecombResultUI(rc);
                    break;

                case "fuseEquipAllDone":               // 한꺼번에 묶음 N개 — 가장 좋은 결과를 연출에 쓴다
                    var feAll = p.fuseEquipAllDone;
                    if (feAll == null || !feAll.ok || feAll.results == null) break;
                    // faBestR starts at -1, so any surviving result replaces it; a null faBest
                    // means every bundle burst.
                    string faBest = null; int faBestR = -1;
                    foreach (var fr in feAll.results)   // 터지지 않은 것 중 가장 좋은 결과
                    {
                        if (fr.burst || string.IsNullOrEmpty(fr.reward)) continue;
                        int rk = (int)Items.RarityOf(fr.reward);
                        if (rk > faBestR) { faBestR = rk; faBest = fr.reward; }
                    }
                    // While a forge effect is already playing, its subtitle is set for this batch.
                    // The second assignment replaces it when nothing survived.
                    if (ForgeFxRunning) { _forgeSub = feAll.n + "묶음 중 가장 좋은 것 · 미감정"; if (faBest == null) _forgeSub = feAll.n + "묶음이 전부 터졌습니다"; }
                    // faBest == null is passed as the burst flag, so the effect shows a burst when
                    // every bundle failed.
                    if (!ForgeFxTake(() => FuseEquipAllResultUI(feAll), faBest, faBest == null))
                        FuseEquipAllResultUI(feAll);
                    break;

                case "fuseEquipDone":                  // 장비 합성기 결과
                    var feq = p.fuseEquipDone;
                    if (feq == null || !feq.ok) break;
                    // A missing reward counts as a burst even if the burst flag is false.
                    bool feBurst = feq.burst || string.IsNullOrEmpty(feq.reward);
                    if (!ForgeFxTake(() => FuseEquipResultUI(feq), feBurst ? null : feq.reward, feBurst, feq.tier))   // 연출 먼저, 끝나면 결과 팝업
                        FuseEquipResultUI(feq);
                    break;

                case "appraise":
                    {
                        var ap = p.appraise;
                        if (ap == null) break;
                        string aname = Items.NameOf(ap.id);
                        // 한꺼번에 감정(appraiseAll) — 몇 개를 어떤 등급으로 감정했는지 + 가장 잘 나온 것 하나
                        if (p.appraiseAll != null && p.appraiseAll.Length > 1)
                        {
                            var names = new List<string>();
                            var lines = new List<ToastLine>();
                            // The best appraisal is the one with the largest sum of rolled values
                            // over all options. A strictly greater sum is needed, so the earliest
                            // entry wins ties.
                            TalleNo.Net.AppraiseResult best = null; float bestSum = -1f;
                            foreach (var r in p.appraiseAll)
                            {
                                names.Add("<color=#" + LogHex(Items.RarityOf(r.id)) + ">" + Items.NameOf(r.id) + "</color>");
                                lines.Add(new ToastLine(Items.NameOf(r.id), Rarities.Color(Items.RarityOf(r.id)), itemId: r.id));
                                float s = 0f; foreach (PickOption o in PickOptions.All) s += RolledOf(r.roll, o);
                                if (s > bestSum) { bestSum = s; best = r; }
                            }
                            int gn = p.appraiseAll.Length;
                            string allMsg = gn + "개 감정 완료 — " + string.Join(", ", names);
                            // When the appraisal effect takes over, the combined chat line is
                            // deferred to its end and no toast is built here.
                            if (AppraiseFxTake(ap, p.appraiseAll, () => Sys(allMsg))) break;
                            Sys(allMsg);
                            var best_ = new List<string>();
                            foreach (PickOption o in PickOptions.All)
                            {
                                // Options that rolled zero are left out of the best item's list.
                                float v = RolledOf(best.roll, o); if (v == 0) continue;
                                var oi = _s.Opt(o);
                                best_.Add(oi.name + " +" + PickOptions.Text(o, v, oi.unit));
                            }
                            int gnT = p.appraiseAll.Length;
                            // The toast is titled with the best item, tinted by its rarity, and
                            // lists every appraised item as colored rows.
                            Toast(Items.NameOf(best.id), gnT + "개 중 가장 잘 나온 것\n" + (best_.Count > 0 ? string.Join("\n", best_) : "옵션 없음"), good: true, tint: Rarities.Color(Items.RarityOf(best.id)), itemId: best.id, wow: -1, list: lines);
                            break;
                        }
                        // Single appraisal: one line per non-zero option, each with a grade word
                        // and color from GradeWord and GradeColor.
                        var ops = new List<string>();
                        var oLines = new List<ToastLine>();
                        foreach (PickOption o in PickOptions.All)
                        {
                            float v = RolledOf(ap.roll, o);
                            if (v == 0) continue;
                            var oi = _s.Opt(o);
                            ops.Add(oi.name + " +" + PickOptions.Text(o, v, oi.unit));
                            // GradeWord can return an empty string; the grade is then omitted from
                            // the row.
                            string grade = GradeWord(ap.id, o, v);
                            oLines.Add(new ToastLine(ShortOpt(o) + " +" + PickOptions.Text(o, v, oi.unit) + (grade.Length > 0 ? "  " + grade : ""), GradeColor(ap.id, o, v)));
                        }
                        string oneMsg = aname + " 감정 완료\n" + (ops.Count > 0 ? string.Join(" · ", ops) : "옵션 없음");
                        if (AppraiseFxTake(ap, null, () => Sys(oneMsg))) break;
                        Sys(oneMsg);
                        // A null list is passed when no option rolled, so the toast shows no rows.
                        Toast(aname, "감정 완료", good: true, tint: Rarities.Color(Items.RarityOf(ap.id)), itemId: ap.id, wow: -1, list: oLines.Count > 0 ? oLines : null);
                        break;
                    }

                case "unequip":
                    var unequip = p.unequip;
                    if (unequip == null) break;
                    {
                        string uname = Items.NameOf(unequip.id);
                        // Unequip reports the item name with its object particle as the player's
                        // own line.
                        Mine(uname + Josa.Eul(uname) + " 해제했습니다.");
                    }
                    break;

                case "reroll":
                    var rr = p.reroll;
                    if (rr == null || !rr.ok) break;
                    string rname = Items.NameOf(rr.id);
                    var roLines = new List<ToastLine>();
                    var roSum = new List<string>();
                    float roTotal = 0f;
                    foreach (PickOption o in PickOptions.All)
                    {
                        // Compares the roll before and after for each option; an option that was
                        // zero both times is skipped.
                        float ov = RolledOf(rr.before, o), nv = RolledOf(rr.roll, o);
                        if (ov == 0 && nv == 0) continue;
                        var oi = _s.Opt(o);
                        float diff = nv - ov;
                        roTotal += diff;
                        // Differences under 0.0005 count as unchanged and get "="; otherwise ▲ for
                        // up and ▼ for down.
                        string arrow = Mathf.Abs(diff) < 0.0005f ? "=" : (diff > 0 ? "▲" : "▼");
                        string line = ShortOpt(o) + " " + PickOptions.Text(o, ov, oi.unit) + " → " + PickOptions.Text(o, nv, oi.unit) + " " + arrow;
                        roSum.Add(line);
                        string grade = GradeWord(rr.id, o, nv);
                        roLines.Add(new ToastLine(line + (grade.Length > 0 ? "  " + grade : ""), GradeColor(rr.id, o, nv)));
                    }
                    string roMsg = rname + " 옵션 재설정 — " + string.Join(" · ", roSum);
                    if (RerollFxTake(rr, () => Sys(roMsg))) break;
                    Sys(roMsg);
                    // roTotal is the raw sum of differences across options. A total of zero or
                    // more marks the toast good, and only a positive total gets wow 1.
                    Toast(rname, "옵션 재설정 완료", roTotal >= 0, Rarities.Color(Items.RarityOf(rr.id)), rr.id, roTotal > 0 ? 1 : -1, roLines);
                    break;

                case "enhreset":
                    var ehr = p.enhreset;
                    if (ehr == null || !ehr.ok) break;
                    string ehrName = Items.NameOf(ehr.id);
                    // Resets enhancement to +0; the toast notes that appraised values stay.
                    Sys(ehrName + " +" + ehr.plusBefore + " 강화 초기화 — +0 으로 돌아갔습니다.");
                    Toast(ehrName + " +0", "+" + ehr.plusBefore + " 강화가 초기화됐습니다\n감정값은 그대로입니다", good: true, tint: Rarities.Color(Items.RarityOf(ehr.id)), itemId: ehr.id, wow: -1);
                    break;

                case "questDone":                     // 일일 퀘스트 완료
                    var qd = p.questDone;
                    if (qd == null || !qd.ok) break;
                    // The count suffix is added only when more than one was received.
                    string qrName = Items.NameOf(qd.reward) + (qd.count > 1 ? " ×" + qd.count : "");
                    // When the quest effect is ready, _ascQuiet is raised around the chat line;
                    // finally restores it even if Sys throws.
                    bool qfxReady = QfxReady();
                    if (qfxReady) _ascQuiet = true;
                    try { Sys("일일 퀘스트(" + (qd.name ?? qd.which) + ") 완료 — " + qrName + Josa.Eul(Items.NameOf(qd.reward)) + " 받았습니다."); }
                    finally { if (qfxReady) _ascQuiet = false; }
                    // Count is clamped to at least 1 for the effect row. When QuestFx plays, the
                    // toast below is skipped.
                    if (QuestFx("완료", new List<(string id, int n, string label, bool hero)> { (qd.reward, Mathf.Max(1, qd.count), QfxLabel(qd.reward, Mathf.Max(1, qd.count)), false) }))
                        break;
                    Toast("퀘스트 완료!", qrName + Josa.Eul(Items.NameOf(qd.reward)) + " 받았습니다", true, null, qd.reward, -1);
                    break;

                case "attendDone":                     // 출석 체크 보상
                    var at = p.attendDone;
                    if (at == null || !at.ok) break;
                    // Only the first base reward is named in the text; an empty string marks that
                    // there is none.
                    string arew = at.rewards != null && at.rewards.Length > 0 ? RewardName(at.rewards[0]) : "";
                    // A missing extras array is treated as empty so the loops and Length checks
                    // below are safe.
                    var extras = at.extras ?? new AttendExtra[0];
                    string brag = "";
                    // Each bonus reward adds a brag line: "perfect" means a full month, anything
                    // else is credited to the current streak.
                    foreach (var x in extras) brag += "\n" + (x.why == "perfect" ? "이달 개근! " : at.streak + "일 연속! ") + RewardName(x.id, x.n) + " 덤";
                    // cell 0 or less means the month's attendance cells are already full.
                    string acell = at.cell > 0 ? "출석 " + at.cell + "칸째" : "출석 (이달 칸은 다 채웠어요)";
                    bool atFx = QfxReady();
                    // Same quiet toggle as the quest case, set just for the chat line.
                    if (atFx) _ascQuiet = true;
                    Sys(acell + (arew.Length > 0 ? " — " + arew : "") + (extras.Length == 0 ? "" : " · " + string.Join(" · ", Array.ConvertAll(extras, e => RewardName(e.id, e.n)))) + " 받았습니다.");
                    if (atFx) _ascQuiet = false;
                    var atRows = new List<(string id, int n, string label, bool hero)>();
                    // Base rewards with a null entry or empty id are skipped; extras are marked
                    // hero rows with their reason prefixed.
                    if (at.rewards != null) foreach (var r in at.rewards) if (r != null && !string.IsNullOrEmpty(r.id)) atRows.Add((r.id, Mathf.Max(1, r.n), QfxLabel(r.id, Mathf.Max(1, r.n)), false));
                    foreach (var x in extras) atRows.Add((x.id, Mathf.Max(1, x.n), (x.why == "perfect" ? "이달 개근! " : at.streak + "일 연속! ") + QfxLabel(x.id, Mathf.Max(1, x.n)), true));
                    if (QuestFx("출석", atRows))
                        break;
                    // Toast icon: the last extra if there are extras, else the first base reward,
                    // else none.
                    string aheroId = extras.Length > 0 ? extras[extras.Length - 1].id : (at.rewards != null && at.rewards.Length > 0 ? at.rewards[0].id : null);   // 덤이 있으면 마지막 덤, 아니면 첫 보상
                    // Gold gets no item icon. wow rises from 1 to 2 when any extra was granted.
                    Toast(acell, (arew.Length > 0 ? arew + " 받았습니다" : "연속 " + at.streak + "일째") + brag, good: true, itemId: aheroId == "gold" ? null : aheroId, wow: extras.Length == 0 ? 1 : 2);
                    break;

                case "lock":
                    // The payload field is named with @ because lock is a C# keyword; its own
                    // @lock flag tells lock from unlock.
                    var lk = p.@lock;
                    if (lk == null || !lk.ok) break;
                    Mine(Items.NameOf(lk.id) + Josa.Eul(Items.NameOf(lk.id)) + (lk.@lock ? " 잠갔습니다." : " 잠금 해제했습니다."));
                    break;

                case "dungeonDone":
                    var du = p.dungeonDone;
                    if (du == null || !du.ok) break;
                    // Dungeon results go straight to their player after the ok check.
                    PlayDungeon(du);
                    break;

                case "raidDone":                       // 성역 레이드
                    var rd = p.raidDone;
                    if (rd == null || !rd.ok) break;
                    PlayRaid(rd);
                    break;

                case "pick3Open":                      // 3개 중 선택 상자
                    var p3 = p.pick3Open;
                    if (p3 == null || !p3.ok || p3.cands == null) break;
                    // A missing chest id falls back to "chest_pick" before the pick screen opens.
                    _pick3Chest = string.IsNullOrEmpty(p3.chest) ? "chest_pick" : p3.chest;
                    Pick3Screen(p3.cands, p3.resumed);
                    break;

                case "pick3Done":
                    var p3d = p.pick3Done;
                    if (p3d == null || !p3d.ok) break;
                    Pick3Resolve(p3d);
                    break;

                case "titleClaim":                     // 칭호 획득
                    var tc = p.titleClaim;
                    if (tc == null || !tc.ok) break;
                    string tcr = RewardText(tc.reward);
                    // For the fallback toast, the tier index into TierNames is clamped to 0..5.
                    // wow maps tier 5+ to 3, tier 4 to 2, tier 3 to 1, and lower tiers to 0.
                    Mine("칭호 [" + tc.name + "]" + Josa.Eul(tc.name) + " 받았습니다. 보상: " + tcr);
                    // 간단한 모드이거나 뽑기 중이면 풀스크린 연출 대신 토스트
                    if (!Simple && _gacha == null) TitlePlaqueFx(tc);
                    else Toast("칭호 획득!  [" + tc.name + "]", TierNames[Mathf.Clamp(tc.tier, 0, 5)] + " 등급 · 보상: " + tcr, true,
                        TierColor(tc.tier), tc.reward != null && tc.reward.Length > 0 ? tc.reward[0].id : null,
                        wow: tc.tier >= 5 ? 3 : tc.tier >= 4 ? 2 : tc.tier >= 3 ? 1 : 0);
                    break;

                case "titleSet":
                    var ts = p.titleSet;
                    if (ts == null || !ts.ok) break;
                    // An empty title means the player removed their title.
                    Mine(string.IsNullOrEmpty(ts.title) ? "칭호를 뗐습니다." : "칭호 [" + ts.name + "]" + Josa.Eul(ts.name) + " 달았습니다.");
                    break;

                // ----- 제작(Ascend) 응답 -----
                case "craft":
                    {
                        var cr = p.craft;
                        // The craft reward is wrapped in a new AscendResult so the ascend effect
                        // can play it; CraftResultUI runs when it ends or at once.
                        if (cr == null || !cr.ok || string.IsNullOrEmpty(cr.reward)) break;
                        // 제작 연출 — 끝나면 결과 팝업
                        if (!AscendFxTake(() => CraftResultUI(cr), new TalleNo.Net.AscendResult { ok = true, reward = cr.reward }))
                            CraftResultUI(cr);
                        break;
                    }
                case "legendRes":
                    {
                        var lr = p.legendRes;
                        if (lr == null || !lr.ok) break;
                        // Same defer-or-show pattern, passing the legend result itself to the
                        // effect.
                        if (!AscendFxTake(() => LegendResultUI(lr), lr))
                            LegendResultUI(lr);
                        break;
                    }
                case "ascend":
                    {
                        var ar = p.ascend;
                        if (ar == null || !ar.ok) break;
                        // Ascend results use the same effect and fallback.
                        if (!AscendFxTake(() => AscendResultUI(ar), ar))
                            AscendResultUI(ar);
                        break;
                    }
                case "refineRes":
                    var rf = p.refineRes;
                    if (rf == null || !rf.ok) break;
                    // Refine results are handled entirely by RefineGot.
                    RefineGot(rf);
                    break;
                case "taechoRes":
                    {
                        var tRes = p.taechoRes;
                        if (tRes == null || !tRes.ok) break;
                        // Taecho results use the same ascend effect path.
                        if (!AscendFxTake(() => TaechoResultUI(tRes), tRes))
                            TaechoResultUI(tRes);
                        break;
                    }
                case "optreset":
                    var or = p.optreset;
                    if (or == null || !or.ok) break;
                    // orv is the cleared accumulation, e.g. option name + value in its unit,
                    // reused in both the chat line and toast.
                    string orn = Items.NameOf(or.id), orv = or.optName + " +" + PickOptions.Text((PickOption)or.opt, or.value, or.unit);
                    Sys(orn + " " + or.optName + " 강화 초기화 — " + orv + " (" + or.count + "번) 사라짐, +" + or.plusBefore + " → +" + or.plus);
                    // 옵션 하나의 강화 누적만 0으로 — 감정값은 그대로
                    Toast(orn + " +" + or.plus, or.optName + " 강화가 초기화됐습니다\n" + orv + " · " + or.count + "번 · +" + or.plusBefore + " → +" + or.plus,
                        good: true, tint: Rarities.Color(Items.RarityOf(or.id)), itemId: or.id, wow: -1);
                    break;

                case "chest":
                    // 상자 열기 — 나온 보상을 연출로 보여 준다.
                    var ch = p.chest;
                    if (ch == null) break;
                    // A near miss sets the reel flag and marks the chest tutorial as seen. The
                    // tutorial advances here at once only in simple mode or when no reel is
                    // running.
                    if (p.nearMiss)
                    {
                        _reelNearMiss = true;
                        _tutChestSeen = true;
                        if (Simple || _reel == null) TutAfterChest();
                    }
                    string chReward = ch.reward;
                    string boxName = Items.NameOf(string.IsNullOrEmpty(ch.chest) ? "chest" : ch.chest);
                    // A mimic returns the chest itself, so one more can be opened.
                    if (ch.mimic) Sys("미믹 상자가 " + boxName + Josa.Eul(boxName) + " 그대로 뱉어냈습니다! 하나 더 열 수 있습니다.");
                    // Effect count is at least 1; the multi-open path below may replace it with
                    // the best item's count.
                    int fxN = Mathf.Max(1, ch.count);
                    System.Action chShow;
                    // Multi-open path, used only when more than one reward id came back.
                    if (p.chestAll != null && p.chestAll.Length > 1)
                    {
                        string best = chReward; var bestR = Items.RarityOf(chReward);
                        int bestN = ch.count; var cl = new List<string>();
                        var chLines = new List<ToastLine>();
                        for (int cii = 0; cii < p.chestAll.Length; cii++)
                        {
                            // Counts come from the parallel chestAllN array; a missing or shorter
                            // array means 1 for that row.
                            string idi = p.chestAll[cii]; int ni = (p.chestAllN != null && cii < p.chestAllN.Length) ? p.chestAllN[cii] : 1;
                            var ri = TalleNo.Core.Items.RarityOf(idi);
                            string rowN = TalleNo.Core.Items.NameOf(idi) + (ni > 1 ? " ×" + ni : "");
                            cl.Add("<color=#" + LogHex(ri) + ">" + rowN + "</color>");
                            chLines.Add(new ToastLine(rowN, Rarities.Color(ri), itemId: idi));
                            // Best is chosen by strictly higher rarity, starting from ch.reward,
                            // so equal rarities keep the earlier choice.
                            if (ri > bestR) { best = idi; bestR = ri; bestN = ni; }
                        }
                        // The reel landing and headline use the single best item and its count.
                        chReward = best; fxN = bestN;   // 이펙트·대표명은 최고 등급 한 개 기준
                        // chestOpened, when positive, is the real number opened; otherwise the
                        // number of rewards is used.
                        int opened = p.chestOpened > 0 ? p.chestOpened : p.chestAll.Length;    // 가방이 차서 멈춘 경우 실제로 연 횟수
                        if (p.batchFull > 0) Sys("가방이 " + p.batchFull + "칸에 닿아 상자를 " + opened + "개까지만 열었습니다. 감정·판매·장비 합성으로 가방을 비운 뒤 이어서 여세요.");
                        // 장비는 등급별 개수, 이용권·상자·스크롤·광석은 합계
                        var cn = new int[9]; int ores = 0, scr = 0, schest = 0, sticket = 0;
                        // Equipment is counted per rarity index with at least 1 each. Scrolls,
                        // ores, chests and tickets are summed as sent. Unknown ids are skipped.
                        for (int ci0 = 0; ci0 < p.chestAll.Length; ci0++)
                        {
                            var d0 = TalleNo.Core.Items.Get(p.chestAll[ci0]); int n0 = (p.chestAllN != null && ci0 < p.chestAllN.Length) ? p.chestAllN[ci0] : 1;
                            if (d0 == null) continue;
                            if (d0.Kind == TalleNo.Core.ItemKind.Equip) cn[(int)d0.Rarity] += UnityEngine.Mathf.Max(1, n0);
                            else if (d0.Kind == TalleNo.Core.ItemKind.Scroll) scr += n0;
                            else if (d0.Kind == TalleNo.Core.ItemKind.Ore) ores += n0;
                            else if (d0.Kind == TalleNo.Core.ItemKind.Chest) schest += n0;
                            else if (d0.Kind == TalleNo.Core.ItemKind.Ticket) sticket += n0;
                        }
                        var parts = new List<string>();
                        // Rarity counts are listed from the highest index down, colored by rarity.
                        for (int r0 = cn.Length - 1; r0 >= 0; r0--) if (cn[r0] > 0) parts.Add("<color=#" + LogHex((TalleNo.Core.Rarity)r0) + ">" + TalleNo.Core.Rarities.Name((TalleNo.Core.Rarity)r0) + " " + cn[r0] + "</color>");
                        if (sticket > 0) parts.Add("이용권 " + sticket);
                        if (schest > 0) parts.Add("상자 " + schest);
                        if (scr > 0) parts.Add("스크롤 " + scr);
                        if (ores > 0) parts.Add("광석 " + ores);
                        string chSummary = string.Join(" · ", parts);
                        // The first reveal shows at most the first six rows in packet order. Its
                        // follow-up callback reveals the full list.
                        chShow = () => ChestReveal(
                            opened + "개 열었다 — 가장 좋은 것만 보여줍니다",
                            cl.Count > 6 ? cl.GetRange(0, 6) : cl,
                            () => ChestReveal(opened + "개 모두", cl));
                    }
                    else
                    {
                        string chName = TalleNo.Core.Items.NameOf(chReward) + (ch.count > 1 ? " ×" + ch.count : "");
                        // Whether a reel was spinning is captured now, so the single reveal knows
                        // how it was reached.
                        bool reeled = _reel != null;
                        chShow = () => ChestReveal2(chReward, chName, reeled);
                    }
                    // The jackpot flag is stored for the reel before it lands.
                    _reelJack = ch.jackpot;
                    // A spinning reel lands on the chosen reward first and then runs the reveal;
                    // with no reel the reveal runs now.
                    if (_reel != null) ChestReelLand(chReward, fxN, chShow);  // 릴이 돌던 중 결과가 왔다
                    else chShow();
                    break;

                case "mkpost":
                    var mp = p.mkpost;
                    if (mp == null) break;
                    string mn = Items.NameOf(mp.id);
                    // The listing message includes the count only when above 1 and the price with
                    // thousands separators.
                    Sys(mn + (mp.count > 1 ? " ×" + mp.count : "") + Josa.Eul(mn) + " " + mp.price.ToString("N0") + " 골드에 거래소에 올렸습니다.");
                    break;

                case "mkcancel":
                    var mcc = p.mkcancel;
                    if (mcc == null) break;
                    string mcn = Items.NameOf(mcc.id);
                    Sys(mcn + Josa.Eul(mcn) + " 거래소에서 내려 가방으로 돌려받았습니다.");
                    break;

                case "mkbuy":
                    var mb = p.mkbuy;
                    if (mb == null) break;
                    string bn = Items.NameOf(mb.id);
                    // Purchase from another player: chat line plus a toast with the price spent
                    // and the seller.
                    Sys(mb.seller + " 님의 " + bn + (mb.count > 1 ? " ×" + mb.count : "") + Josa.Eul(bn) + " " + mb.price.ToString("N0") + " 골드에 샀습니다.");
                    Toast(bn + (mb.count > 1 ? " ×" + mb.count : ""), "−" + mb.price.ToString("N0") + " 골드 · " + mb.seller + " 님에게서", true, Rarities.Color(Items.RarityOf(mb.id)), mb.id, -1);
                    break;

                case "hatched":
                case "petEquipped":
                case "petFed":
                case "petFused":
                case "petFreed":
                    // All pet growth acts share one handler that reads its own payload from the
                    // packet.
                    GrowthResult(p);
                    break;

                case "chestCrafted":
                    var ccr = p.chestCrafted;
                    if (ccr == null || !ccr.ok) break;
                    string cncr = Items.NameOf(ccr.id), oncr = Items.NameOf(ccr.oreId);
                    // tries defaults to 1 when not sent. Ore used falls back to oreN when oreUsed
                    // is zero.
                    int crTries = ccr.tries > 0 ? ccr.tries : 1, crUsed = ccr.oreUsed > 0 ? ccr.oreUsed : ccr.oreN;
                    Action crRes;
                    // Three outcomes: several tries report made and failed counts (wow equals the
                    // made count), a single success, or a single failure that lists the ore lost.
                    if (crTries > 1)
                        crRes = () =>
                        {
                            Sys(oncr + " " + crUsed.ToString("N0") + "개로 " + crTries + "번 두들겨 " + cncr + " " + ccr.made + "개를 만들었습니다. (실패 " + ccr.failed + ")");
                            if (ccr.made > 0) Toast(cncr + " " + ccr.made + "개!", crTries + "번 중 " + ccr.made + "번 성공 · " + oncr + " " + crUsed.ToString("N0") + "개", good: true, tint: Rarities.Color(Items.RarityOf(ccr.id)), itemId: ccr.id, wow: ccr.made);
                            else Toast("모두 실패…", oncr + " " + crUsed.ToString("N0") + "개가 사라졌습니다", good: false, itemId: ccr.oreId, wow: 0);
                        };
                    else if (ccr.success) crRes = () =>
                    {
                        Sys(oncr + " " + ccr.oreN + "개로 " + cncr + Josa.Eul(cncr) + " 만들었습니다.");
                        Toast(cncr + " 제작 성공!", oncr + " " + ccr.oreN + "개 → " + cncr, good: true, tint: Rarities.Color(Items.RarityOf(ccr.id)), itemId: ccr.id, wow: 1);
                    };
                    else crRes = () =>
                    {
                        Sys(oncr + " " + ccr.oreN + "개로 " + cncr + " 제작에 실패했습니다…");
                        Toast("제작 실패…", oncr + " " + ccr.oreN + "개가 사라졌습니다", good: false, itemId: ccr.oreId, wow: 0);
                    };
                    // During a running forge effect, its subtitle and burst caption are set for
                    // this craft. The deferred callback clears _forgeSub before showing the
                    // result. The "today/cap" note appears only when a cap is set.
                    if (ForgeFxRunning)     // 연출 중이면 연출이 끝난 뒤 결과를 보여 준다
                    {
                        string crCap = ccr.cap > 0 ? " · 오늘 " + ccr.today + "/" + ccr.cap : "";
                        _forgeSub = crTries > 1
                            ? cncr + " " + ccr.made + "개 · " + crTries + "번 중 · 성공 " + Pct(ccr.p) + crCap
                            : (ccr.success ? cncr + " 하나 · 성공 " + Pct(ccr.p) + crCap : oncr + " " + ccr.oreN + "개가 사라졌습니다");
                        _forgeBurstCap = "…실패했습니다";
                        if (!ForgeFxTake(() => { _forgeSub = null; crRes(); }, ccr.success ? ccr.id : null, !ccr.success))
                            crRes();
                    }
                    else crRes();
                    break;

                case "fueled":
                    var fu = p.fueled;
                    if (fu == null || !fu.ok) break;
                    // Shows the fuel burned, the current efficiency multiplier from _s.fuel and
                    // the remaining burn time.
                    Toast("화로에 " + Items.NameOf(fu.id) + " " + fu.used.ToString("N0") + "개",
                        "효율 ×" + _s.fuel.mul.ToString("0.#") + " · " + Hours(TimeSpan.FromSeconds(FuelLeftSec())) + " 남음",
                        true, new Color(0.94f, 0.38f, 0.10f), fu.id, 0);
                    break;

                case "goldChest":
                    var gc = p.goldChest;
                    if (gc == null || !gc.ok) break;
                    // When the gold chest effect takes the result, nothing else happens here.
                    if (GoldChestFxTake(gc)) break;
                    // 연출 없이 연 상자(간단한 모드)는 바로 받는다 — 결과는 아래 take에서 알림.
                    if (gc.act == "open") { _chat.GoldChest("take"); break; }
                    // The amount toast appears on take; a multiplier of 10 or more raises wow to
                    // 2.
                    if (gc.act == "take")
                        Toast("+" + gc.amount.ToString("N0") + " 골드", "골드 상자 ×" + gc.mul.ToString("0.#"), true, new Color(1f, 0.85f, 0.29f), "chest_gold", gc.mul >= 10f ? 2 : 0);
                    break;

                case "lottoBought":                    // 광석 복권 1장 구매
                    var lb = p.lottoBought;
                    if (lb == null || !lb.ok) break;
                    // The toast shows the ticket label and how many more can be bought this week.
                    Toast("광석 복권 " + lb.label, "이번 주 " + lb.left + "장 더 살 수 있어요", true, new Color(0.91f, 0.66f, 0.16f), "lotto_ticket", 0);
                    // Reopens the bag only if it is the sheet on screen, so the new ticket
                    // appears.
                    if (_sheetTitleText == "인벤토리") OpenBag();
                    break;

                case "hotBought":                      // 시바 코인으로 핫타임 이용권 산 것
                    var hb = p.hotBought;
                    if (hb == null || !hb.ok) break;
                    Toast("핫타임 이용권 +1", "시바 코인 −1 · 남은 코인 " + hb.coins, true, new Color(1f, 0.69f, 0.23f), "tk_hot", 0);
                    // Whichever of the donate or bag sheets is open is redrawn with the new coin
                    // and ticket counts.
                    if (_sheetTitleText == "후원하기") OpenDonate();
                    else if (_sheetTitleText == "인벤토리") OpenBag();
                    break;

                case "dispatchSent":                     // 보내기 — 잠시 뒤 연출
                    var dsa = p.dispatchSent;
                    if (dsa == null) break;
                    // The send effect is scheduled 60 ms later on the root's scheduler instead of
                    // running inside this handler.
                    _root.schedule.Execute(() => DispSendFx(dsa)).ExecuteLater(60);
                    break;

                case "hotUsed":                        // 핫타임 이용권을 써서 배율을 켰다(혼자/다같이)
                    var hu = p.hotUsed;
                    if (hu == null || !hu.ok) break;
                    // mode "all" is the shared hot time; any other mode is solo.
                    bool hall = hu.mode == "all";
                    // Full effect unless in simple mode or during a gacha. A non-positive ticket
                    // length falls back to 60 minutes. The fallback toast shows the end time in
                    // Korean format.
                    if (!Simple && _gacha == null)
                        HotUseFx(hall, hu.mult, _s.hotTicketMins > 0 ? _s.hotTicketMins : 60);
                    else
                        Toast((hall ? "다같이 핫타임" : "혼자 핫타임") + " ×" + hu.mult.ToString("0.#"),
                            MsgTime(hu.until).ToString("tt h:mm", new System.Globalization.CultureInfo("ko-KR")) + " 까지 · 접속 중에만", true, new UnityEngine.Color(1f, 0.69f, 0.23f), "tk_hot", 1);
                    // Only a solo hot time is written to _s.hotMe here; the shared one is not set
                    // by this case.
                    if (!hall)   // 혼자 켠 것은 내 상태에 바로 기록
                        _s.hotMe = new TalleNo.Core.HotInfo { mult = hu.mult, until = hu.until };
                    // Status is refreshed after the state change so the multiplier shows.
                    RefreshStatus();
                    if (_sheetTitleText == "후원하기") OpenDonate();
                    else if (_sheetTitleText == "인벤토리") OpenBag();
                    break;

                case "renamed":
                    var rn = p.renamed;
                    if (rn == null || !rn.ok) break;
                    // The name is applied to the chat client before the message; cost is shown
                    // only when positive.
                    _chat.SetMyName(rn.name);
                    Sys("닉네임을 [" + rn.name + "] 으로 정했습니다." + (rn.cost > 0 ? " (−" + rn.cost.ToString("N0") + " 골드)" : ""));
                    Toast("닉네임 [" + rn.name + "]", rn.free ? "앞으로 이 이름으로 불립니다" : "−" + rn.cost.ToString("N0") + " 골드", true, null, null, 0);
                    if (_sheetTitleText == "인벤토리") OpenBag();
                    break;

                case "mksold":
                    var mso = p.mksold;
                    if (mso == null) break;
                    string msn = Items.NameOf(mso.id);
                    // An outside notification is raised with the item art texture, separate from
                    // the in-app feedback below.
                    NotifyOut("sold", msn + (mso.count > 1 ? " ×" + mso.count : "") + " 팔렸어요", "거래소 판매",
                        "+" + mso.gain.ToString("N0") + " 골드 · " + mso.buyer + " 님", ItemArt.Tex(mso.id));
                    // Outside simple mode the chat line is written quietly and the sale goes to
                    // the sold-effect queue instead of a toast.
                    bool mso2 = !Simple && _root != null;   // 연출 중엔 이 줄을 말풍선 대신 로그로
                    bool msoq = _ascQuiet;
                    if (mso2) _ascQuiet = true;
                    Sys(mso.buyer + " 님이 " + msn + (mso.count > 1 ? " ×" + mso.count : "") + Josa.Eul(msn) + " " + mso.price.ToString("N0") + " 골드에 사 갔습니다. (수수료 뗀 " + mso.gain.ToString("N0") + " 골드)");
                    // Restores the previous quiet value rather than clearing it, so a quiet state
                    // set elsewhere survives.
                    _ascQuiet = msoq;
                    if (mso2) SoldFxEnqueue(mso);
                    else Toast("팔렸습니다!  +" + mso.gain.ToString("N0") + " 골드", msn + " → " + mso.buyer + " 님", good: true, itemId: mso.id, wow: -1);
                    break;

                case "buy":
                    var bought = p.buy;
                    if (bought == null) break;
                    string bname = Items.NameOf(bought.id);
                    // swapN above zero means the item was paid for with another item instead of
                    // gold.
                    if (bought.swapN > 0)
                    {
                        Sys(Items.NameOf(bought.swapId) + " " + bought.swapN.ToString("N0") + "개를 " + bname + " " + bought.count + "개와 바꿨습니다.");
                        Toast(bname + " ×" + bought.count, "−" + Items.NameOf(bought.swapId) + " " + bought.swapN.ToString("N0") + "개", true, Rarities.Color(Items.RarityOf(bought.id)), bought.id, 0);
                    }
                    else
                    {
                        // Gold purchase reports the unit price and the total cost.
                        Sys(bname + " " + bought.count + "개를 개당 " + bought.each.ToString("N0") + " 골드에 샀습니다 (" + bought.cost.ToString("N0") + " 골드)");
                        Toast(bname + " ×" + bought.count, "−" + bought.cost.ToString("N0") + " 골드", true, Rarities.Color(Items.RarityOf(bought.id)), bought.id, 0);
                    }
                    break;

                case "graidHit":                      // 길드 레이드 보스 — 망치 한 방
                    var gh = p.graidHit;
                    if (gh == null || !gh.ok) break;
                    PlayGRaid(gh);
                    break;

                case "buybackDone":                    // 되사기 완료
                    var bb = p.buybackDone;
                    if (bb == null || !bb.ok) break;
                    // The level suffix is added only when the item was above +0.
                    string bbn = Items.NameOf(bb.id) + (bb.plus > 0 ? " +" + bb.plus : "");
                    Sys(bbn + Josa.Eul(bbn) + " 다시 샀습니다 (-" + bb.price.ToString("N0") + " 골드)");
                    break;

                case "sell":
                    var sold = p.sell;
                    if (sold == null) break;
                    // The chat line always reports count, payout and fee.
                    Sys(sold.count + "개를 팔아 " + sold.payout.ToString("N0") + " 골드 (수수료 " + sold.fee.ToString("N0") + ")");
                    // The toast is shown only when the sold list is non-empty.
                    if (sold.sold != null && sold.sold.Length > 0)
                        Toast(sold.payout.ToString("N0") + " 골드", sold.count + "개 팔았습니다", true, null, null, -1);
                    break;

            }
        }
    }
}
