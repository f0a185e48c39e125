/*
 * Builds the dungeon sheet, with three segments for regular dungeons, weekday dungeons and raids,
 * from the dungeon snapshot in _s.dungeon. OpenDungeons clears nothing itself; it calls OpenSheet
 * and then appends rows, and every tab, segment or sub-button handler changes a selection field
 * and calls OpenDungeons again, so the whole sheet is rebuilt on each click. The selection fields
 * _dgTab, _dgSel, _wdSel, _wdSun and _raidSel persist between rebuilds and are range-checked on
 * each pass. DungeonBody draws the hero card, reward gauge and entry button shared by regular and
 * weekday dungeons. DgStrip builds the tab strips and keeps their scroll offsets in _dgScroll
 * across rebuilds.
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
        private void OpenDungeons()
        {
            OpenSheet("던전", null);
            // Stored so that code outside this method can redraw the same sheet after the data
            // changes.
            _reopen = OpenDungeons;
            var dv = _s.dungeon;
            // With no list, nothing but a loading hint is shown, and the selection fields are left
            // untouched until data arrives.
            if (dv == null || dv.list == null || dv.list.Length == 0)
            {
                _sheetBody.Add(HintRow("던전을 불러오는 중…"));
                return;
            }
            {
                // 위쪽 — 남은 횟수 · 입장권.
                var week = dv.week;
                // The list can shrink between snapshots, so a stale index falls back to the first
                // dungeon instead of indexing out of range.
                if (_dgSel >= dv.list.Length) _dgSel = 0;
                // If the weekday data is missing or empty, the weekday tab cannot be drawn, so the
                // view drops back to the regular tab.
                if (_dgTab == 1 && (week == null || week.days == null || week.days.Length == 0)) _dgTab = 0;
                var tools = new VisualElement();
                tools.AddToClassList("bag-tabs");
                if (_dgTab == 1)
                {
                    var wl = new Label("요일 " + week.left + " / " + week.perDay);
                    // The counter pill turns red once no runs are left; the weekday tab shows only
                    // its own counter.
                    wl.AddToClassList("bag-tab"); wl.AddToClassList(week.left > 0 ? "bag-tab-on" : "dg-pill-red");
                    tools.Add(wl);
                }
                else
                {
                    var dl = new Label("오늘 " + dv.left + " / " + dv.perDay);
                    dl.AddToClassList("bag-tab"); dl.AddToClassList(dv.left > 0 ? "bag-tab-on" : "dg-pill-red");
                    tools.Add(dl);
                    var tl = new Label("입장권 " + dv.tickets);
                    // The ticket pill is highlighted only when daily runs are used up and a ticket
                    // can still be spent, which is the only case where tickets matter.
                    tl.AddToClassList("bag-tab"); if (dv.left == 0 && dv.tickets > 0) tl.AddToClassList("bag-tab-on");
                    tl.style.marginLeft = 4;
                    tools.Add(tl);
                }
                _sheetTool.Add(tools);
                // 던전 · 요일 던전 · 레이드 — 줄에 버튼.
                var seg = new VisualElement();
                // Each segment button ignores clicks on the active tab; otherwise it switches
                // _dgTab and rebuilds the sheet.
                void Seg(int tab, string text, bool dot)
                {
                    int t = tab;
                    // The button's text is set after construction, so the local copy t is the
                    // value the click handler closes over.
                    var sb = new Button(() => { if (_dgTab == t) return; _dgTab = t; OpenDungeons(); }) { text = text };
                    sb.AddToClassList("dg-seg-b");
                    if (_dgTab == tab) sb.AddToClassList("dg-seg-on");
                    if (dot)
                    {
                        var dt = new VisualElement();
                        dt.AddToClassList("dg-seg-dot");
                        // The dot ignores picking so that clicks land on the button beneath it.
                        dt.pickingMode = PickingMode.Ignore;
                        sb.Add(dt);
                    }
                    seg.Add(sb);
                }
                seg.AddToClassList("dg-seg");
                Seg(0, "던전", false);
                if (week != null && week.days != null && week.days.Length != 0)
                    Seg(1, "요일 던전", _dgTab != 1 && week.left > 0);
                Seg(2, "레이드", false);
                _sheetBody.Add(seg);
                var stats = new DgStats();
                stats.row = new VisualElement();
                stats.row.AddToClassList("dg-stats");
                Cell("공격력", dv.atk.ToString("0.#"), "골드 획득량", false, ref stats);
                Cell("크리티컬", (dv.crit * 100f).ToString("0.#") + "%", "×" + dv.critMul.ToString("0.#"), false, ref stats);
                // Times of 60 seconds or more are shown in whole minutes by integer division, so
                // 90 seconds reads as 1 minute.
                Cell("제한 시간", dv.timeSec >= 60 ? (dv.timeSec / 60) + "분" : dv.timeSec + "초", dv.timeSec + "대", true, ref stats);
                _sheetBody.Add(stats.row);
                if (_dgTab == 2)
                {
                    // The raid strip uses fit mode, so its two tabs share the width and no scroll
                    // offset is restored for kind 2.
                    _sheetBody.Add(DgStrip(new List<Button> { RaidTab(), GuildRaidTab() }, _raidSel, 2, true));
                    if (_raidSel == 1) GuildRaidBody(); else RaidBody(dv);
                    return;
                }
                if (_dgTab == 1)
                {
                    // 요일 던전 — 요일 탭 + (전체 칸은) 던전 고르는 줄 + 히어로·최고 기록 + 보상 막대.
                    int todIdx = 0;
                    // If no day is flagged today, index 0 is used; if several are flagged, the
                    // last one wins.
                    for (int i = 0; i < week.days.Length; i++) if (week.days[i].today) todIdx = i;
                    // An out-of-range or unset _wdSel (below zero) selects today's entry.
                    int sel = (_wdSel < 0 || _wdSel >= week.days.Length) ? todIdx : _wdSel;
                    var tabs = new List<Button>();
                    for (int i = 0; i < week.days.Length; i++)
                    {
                        var wd = week.days[i];
                        int idx = i;
                        // The all-days entry with id "*" is drawn with the "w_all" art key; other
                        // days use their own id.
                        var tb = DungeonTabButton(wd.id == "*" ? "w_all" : wd.id, wd.name,
                            wd.today ? "오늘" : DowName[Mathf.Clamp(wd.dow, 0, 6)],
                            i == sel, () => { _wdSel = idx; OpenDungeons(); }, wd.today ? "dg-tab-b-today" : null);
                        if (!wd.today) tb.AddToClassList("dg-tab-dim");
                        tabs.Add(tb);
                    }
                    _sheetBody.Add(DgStrip(tabs, sel, 1));
                    var wday = week.days[sel];
                    DungeonInfo wcur = null;
                    // The all-days entry has no dungeon of its own, so a sub-row of buttons
                    // chooses among every weekday dungeon, indexed by _wdSun.
                    if (wday.id == "*")
                    {
                        var subRow = new VisualElement();
                        subRow.AddToClassList("bag-tabs");
                        subRow.style.marginTop = 8;
                        subRow.style.justifyContent = Justify.Center;
                        for (int i = 0; i < week.list.Length; i++)
                        {
                            int idx = i;
                            var b = new Button(() => { _wdSun = idx; OpenDungeons(); }) { text = week.list[i].name };
                            b.AddToClassList("bag-tab");
                            // _wdSun is clamped here and below, so a stale index highlights and
                            // opens the nearest valid dungeon.
                            if (i == Mathf.Clamp(_wdSun, 0, week.list.Length - 1)) b.AddToClassList("bag-tab-on");
                            b.style.marginRight = 4;
                            subRow.Add(b);
                        }
                        _sheetBody.Add(subRow);
                        wcur = week.list[Mathf.Clamp(_wdSun, 0, week.list.Length - 1)];
                    }
                    else
                        foreach (var wd2 in week.list) if (wd2.id == wday.id) wcur = wd2;
                    // A day whose id matches no dungeon in week.list shows a loading hint instead
                    // of a body.
                    if (wcur == null) { _sheetBody.Add(HintRow("요일 던전을 불러오는 중…")); return; }
                    DungeonBody(dv, wcur, true, wday.today, DowName[Mathf.Clamp(wday.dow, 0, 6)]);
                    return;
                }
                // 던전 탭 줄 — 잠긴 칸은 흐리게 · 이름 + 아래 Lv.N.
                var dgTabs = new List<Button>();
                for (int i = 0; i < dv.list.Length; i++)
                {
                    var d = dv.list[i];
                    int idx = i;
                    var tb = DungeonTabButton(d.id, d.name, d.locked ? "Lv." + d.needLv : null,
                        i == _dgSel, () => { _dgSel = idx; OpenDungeons(); });
                    if (d.locked) tb.AddToClassList("dg-tab-dim");
                    dgTabs.Add(tb);
                }
                _sheetBody.Add(DgStrip(dgTabs, _dgSel, 0));
                // _dgSel was range-checked at the top, so this index is valid.
                DungeonBody(dv, dv.list[_dgSel], false, true, null);
            }
        }

        // 히어로(아트·이름·체력·내 예상 + 최고 기록) · 보상 막대 · 입장 띠 — 일반 던전과 요일 던전이 함께 쓴다.
        private void DungeonBody(DungeonView dv, DungeonInfo cur, bool week, bool today, string dow)
        {
            // The better of the best and last runs, limited to 0 to 1, drives both the record
            // label and the gauge fill.
            float best = Mathf.Clamp01(Mathf.Max(cur.best, cur.last));
            // A time limit of zero or below is treated as 60 seconds for the estimate.
            int used = dv.timeSec > 0 ? dv.timeSec : 60;
            // Percentage of the estimated time the limit covers, capped at 100; for example, a
            // 60-second limit against an est of 80 gives round(75) = 75%. An est of zero or below
            // gives 0.
            int match = cur.est > 0 ? Mathf.Min(100, Mathf.RoundToInt(100f * used / cur.est)) : 0;
            // —— 히어로: 큰 아트 · 이름 · 체력 · 내 예상 — 최고 기록이 카드에 그대로 든다 ——
            var hero = new VisualElement();
            hero.AddToClassList("dg-hero");
            hero.AddToClassList("dg-" + cur.id); // 던전별 색
            if (week) hero.AddToClassList("dg-hero-week"); // 요일 던전
            var big = new VisualElement(); big.AddToClassList("dg-hero-big"); big.Add(new BossArt(cur.id, 70)); hero.Add(big);
            var htxt = new VisualElement();
            htxt.AddToClassList("enh-hero-txt");
            var nm = new Label(cur.name); nm.AddToClassList("enh-hero-name"); htxt.Add(nm);
            // For weekday dungeons the day names from cur.days are joined with "·", and "일" is
            // always appended after them; for regular dungeons the floor is the dungeon's position
            // in dv.list plus one.
            var sub = new Label(week ? cur.boss + " · " + string.Join("·", System.Linq.Enumerable.Select(cur.days ?? new int[0], d => DowName[Mathf.Clamp(d, 0, 6)]).Concat(new[] { "일" })) + "요일"
                : cur.boss + " · " + (Array.IndexOf(dv.list, cur) + 1) + "층");
            sub.AddToClassList("enh-hero-sub"); htxt.Add(sub);
            var hprow = new VisualElement();
            hprow.style.flexDirection = FlexDirection.Row;
            hprow.style.alignItems = Align.FlexEnd;
            hprow.style.marginTop = 3;
            var hp = new Label((week ? "체력 ≈ " : "체력 ") + cur.hp.ToString("N0"));
            hp.AddToClassList("dg-hero-hp"); hprow.Add(hp);
            var match2 = new Label(week ? "내게 맞춤" : "내 예상 " + match + "%");
            match2.AddToClassList("enh-hero-d"); match2.style.marginLeft = 6; match2.style.marginBottom = 1;
            hprow.Add(match2);
            htxt.Add(hprow);
            hero.Add(htxt);
            var rec = new VisualElement();
            rec.AddToClassList("dg-hero-best");
            // A value of zero means no record, so a dash is shown instead of 0%.
            var bv = new Label(best > 0 ? Mathf.RoundToInt(best * 100) + "%" : "—"); bv.AddToClassList("dg-hero-bv"); rec.Add(bv);
            var bl = new Label(best > 0 ? "최고 기록" : "기록 없음"); bl.AddToClassList("dg-hero-bl"); rec.Add(bl);
            hero.Add(rec);
            _sheetBody.Add(hero);

            // —— 보상 막대 — 이 던전의 고유 재료들 ——
            var gauge = new VisualElement();
            gauge.AddToClassList("dg-g");
            if (best > 0)
            {
                var gf = new VisualElement();
                gf.AddToClassList("dg-g-fill");
                // The fill and the marker below share the same percentage, so the marker sits at
                // the end of the fill.
                gf.style.width = Length.Percent(best * 100f);
                gauge.Add(gf);
            }
            // Four ticks divide the gauge into fifths, at 20, 40, 60 and 80 percent.
            for (int i = 1; i < 5; i++)
            {
                var tk = new VisualElement();
                tk.AddToClassList("dg-g-tick");
                tk.style.left = Length.Percent(i * 20f);
                gauge.Add(tk);
            }
            if (best > 0)
            {
                var mk = new VisualElement(); mk.AddToClassList("dg-g-me"); mk.style.left = Length.Percent(best * 100f);
                gauge.Add(mk);
            }
            _sheetBody.Add(gauge);
            var icons = new VisualElement();
            icons.AddToClassList("dg-gauge-icons");
            var stacks = new Dictionary<int, int>();
            if (cur.rewards != null)
                foreach (var rr in cur.rewards)
                {
                    // Rewards whose min rounds to the same hundredth share a key, and rk counts
                    // how many earlier icons already sit at that point.
                    int key = Mathf.RoundToInt(rr.min * 100f);
                    stacks.TryGetValue(key, out var rk);
                    stacks[key] = rk + 1;
                    // The icon's left edge is mapped from min and limited to 0 to 326; for
                    // example, min 0.5 gives 348 × 0.5 − 11 = 163.
                    float baseX = Mathf.Clamp(348f * rr.min - 11f, 0f, 326f);
                    float posX = baseX + rk * 24f;
                    // Repeats step 24 to the right, so a second icon at 0.5 lands at 187; at min
                    // 1.0 the base clamps to 326, so a second icon would reach 350 and goes to 302
                    // instead.
                    if (posX > 326f) posX = baseX - rk * 24f; // 오른쪽 끝에서 시작한 줄은 왼쪽으로 쌓는다
                    var ic = new VisualElement();
                    ic.AddToClassList("dg-gauge-ic");
                    ic.style.left = posX;
                    var rc = RewardColor(rr.id);
                    ic.style.borderTopColor = ic.style.borderBottomColor = ic.style.borderLeftColor = ic.style.borderRightColor = rc;
                    ic.Add(new ItemArt(RewardArt(rr.id), 16f));
                    if (rr.n > 1) { var ln = new Label("×" + rr.n); ln.AddToClassList("dg-gauge-n"); ln.pickingMode = PickingMode.Ignore; ic.Add(ln); }
                    // Copies for the closure, so each click handler keeps its own reward and
                    // anchor.
                    var rrr = rr;
                    var anchor = ic;
                    // Stopping propagation keeps the click from also reaching handlers on parent
                    // elements.
                    ic.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); RewardPop(anchor, cur, rrr); });
                    icons.Add(ic);
                }
            _sheetBody.Add(icons);
            // —— 입장 띠 — 입장 + 남은 횟수 ——
            {
                string id = cur.id;
                bool can; string go, alt;
                if (week)
                {
                    var w = dv.week;
                    // Weekday entry needs both that the dungeon is open today and that weekday
                    // runs remain; tickets do not apply here.
                    can = today && w.left > 0;
                    go = today == false ? dow + "요일에 열림" : w.left > 0 ? "입장" : "오늘은 끝";
                    alt = today == false ? "오늘은 다른 요일 던전" : w.left > 0 ? "오늘 요일 던전 " + w.left + "번" : "내일 다시";
                }
                else if (cur.locked) { can = false; go = "Lv." + cur.needLv + " 부터"; alt = "레벨을 올리면 열립니다"; }
                else
                {
                    // A regular dungeon can be entered with a daily run or, once those are gone,
                    // with a ticket.
                    can = dv.left > 0 || dv.tickets > 0;
                    go = dv.left > 0 ? "입장" : dv.tickets > 0 ? "입장권으로 입장" : "오늘은 끝";
                    alt = dv.left > 0 ? "오늘 " + dv.left + "번 남음" : dv.tickets > 0 ? dv.tickets + "장 남음" : "내일 다시";
                }
                // The click sends the dungeon id through _chat.Dungeon wrapped in Act; when can is
                // false the button is disabled, so this never fires.
                var row = new Button(() => Act(() => _chat.Dungeon(id), null));
                row.AddToClassList("enh-go"); row.AddToClassList("shop-go"); row.SetEnabled(can);
                var g = new Label(go); g.AddToClassList("enh-go-t"); row.Add(g);
                var a = new Label(alt); a.AddToClassList("enh-go-c"); row.Add(a);
                _sheetBody.Add(row);
            }
            // Shown only in the same case that makes the ticket pill light up: regular, unlocked,
            // no daily runs left and at least one ticket.
            if (!week && !cur.locked && dv.left == 0 && dv.tickets > 0)
            {
                var hint = new Label("오늘 횟수를 다 썼습니다 · 입장권 한 장으로 한 번 더");
                hint.AddToClassList("hint"); hint.style.unityTextAlign = TextAnchor.MiddleCenter;
                _sheetBody.Add(hint);
            }
        }

        // 던전 위 능력치 줄과 그 한 칸 — 큰 값, 이름, 작은 설명. 마지막 칸에는 오른쪽 구분선이 없다.
        struct DgStats { public VisualElement row; }
        /// <summary>
        /// The struct holds only a reference to the row element, so each call appends its cell to
        /// that shared row.
        /// </summary>
        static void Cell(string name, string value, string sub, bool last, ref DgStats s)
        {
            var c = new VisualElement(); c.AddToClassList("dg-stat");
            if (last) c.AddToClassList("dg-stat-last");
            var v = new Label(value); v.AddToClassList("dg-stat-v"); c.Add(v);
            var n = new Label(name); n.AddToClassList("dg-stat-n"); c.Add(n);
            // An empty or null sub omits the small caption line entirely.
            if (!string.IsNullOrEmpty(sub)) { var sl = new Label(sub); sl.AddToClassList("dg-stat-s"); c.Add(sl); }
            s.row.Add(c);
        }

        // 던전 탭 띠 — 가로로 넘긴다. kind(0 던전 · 1 요일 · 2 레이드)마다 넘긴 자리를 _dgScroll에
        // 기억하고, 처음(-1)에는 고른 칸이 보이게 넘긴다. fit이면 넘기지 않고 칸을 고르게 나눈다.
        VisualElement DgStrip(List<Button> tabs, int sel, int kind, bool fit = false)
        {
            // Fit mode returns a plain row where each tab grows to an equal share, with no
            // scrolling and no offset memory.
            if (fit)
            {
                var row = new VisualElement(); row.AddToClassList("dg-strip"); row.AddToClassList("dg-strip-fit");
                row.style.flexDirection = FlexDirection.Row;
                foreach (var b in tabs) { b.style.flexGrow = 1; row.Add(b); }
                return row;
            }
            var sv = new ScrollView(ScrollViewMode.Horizontal); sv.AddToClassList("dg-strip");
            // The scrollbar is hidden, so the strip is moved only by dragging or by the offset set
            // below.
            sv.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            foreach (var b in tabs) sv.Add(b);
            EventCallback<GeometryChangedEvent> once = null;
            once = _ =>
            {
                // Placed once, on the first layout; later scrolling is only remembered.
                sv.UnregisterCallback(once);
                // A saved offset of zero or more is restored as is; otherwise, the first time, the
                // selected tab is scrolled into view, provided sel is in range.
                if (_dgScroll[kind] >= 0f) sv.scrollOffset = new Vector2(_dgScroll[kind], 0f);
                else if (sel >= 0 && sel < tabs.Count) sv.ScrollTo(tabs[sel]);
            };
            sv.RegisterCallback(once);
            // Every scroll writes the new offset back, so the next rebuild of this strip kind
            // reopens at the same position.
            sv.horizontalScroller.valueChanged += x => _dgScroll[kind] = x;
            return sv;
        }
    }
}
