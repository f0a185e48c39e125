/*
 * Builds two sheets for the chat window: a leaderboard picked by tab and a quest/attendance panel.
 * OpenRank2 adds tabs to _sheetBody and calls _chat.Rank when the cached _rank is for another key.
 * Otherwise it draws a podium for the top three, a scroll list from fourth place and a pinned bar
 * with the player's own rank. Rank arrows come from comparing with ranks saved in PlayerPrefs per
 * key. OpenQuests2 reopens the sheet, registers itself as _reopen and draws from _s.quest or
 * _s.attend; its buttons pass OpenQuests2 to Act after the server call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Core;
using TalleNo.Net;

namespace TalleNo.App
{
    [RequireComponent(typeof(UIDocument))]
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>
        /// Appends to _sheetBody and never clears it itself; the tab handlers clear it before
        /// calling again, so other callers need an empty body or the views would stack.
        /// </summary>
        void OpenRank2()
        {
            var tabs = new VisualElement(); tabs.AddToClassList("bag-tabs"); tabs.AddToClassList("rank-tabs");
            tabs.style.marginTop = 2;
            // Each key is stored in _rankBy and sent to _chat.Rank. It also picks the value format
            // in RankShort and RankValue and names the PlayerPrefs entry for the arrows.
            foreach (var (k, lb2) in new[] { ("gear", "장비값"), ("lv", "레벨"), ("floor", "스테이지"), ("plus", "강화"), ("mined", "채굴"), ("artifact", "아티팩트") })
            {
                // k comes from the foreach deconstruction, a fresh variable each pass, so each
                // button keeps its own key.
                var tab = new Button(() => { _rankBy = k; _sheetBody.Clear(); OpenRank2(); }) { text = lb2 };
                tab.AddToClassList("bag-tab");
                if (_rankBy == k) tab.AddToClassList("bag-tab-on");
                tabs.Add(tab);
            }
            _sheetBody.Add(tabs);
            // 다른 탭이면 새로 부른다, 이전 탭 것이 잠깐 보이게 두지 않는다
            if (_rank == null || _rank.by != _rankBy)
            {
                // Only the tabs and a loading hint are drawn here; the board itself appears only
                // on a call where _rank.by equals _rankBy.
                _chat.Rank(_rankBy);
                _sheetBody.Add(HintRow("불러오는 중…"));
                return;
            }
            // Null rows count as empty: then no podium or list rows appear, but the header and the
            // own-rank bar can still show.
            var rows = _rank.rows ?? Array.Empty<RankRow>();
            var hd = new Label("매일 오전 10시 갱신" + (string.IsNullOrEmpty(_rank.rankAt) ? "" : " · " + _rank.rankAt));
            hd.AddToClassList("rank-at"); _sheetBody.Add(hd);
            // 직전 순위를 읽고 이번 순위를 적어 둔다
            var prev = new Dictionary<string, int>();
            {
                // The ranks of the last update seen are kept under the key, its time (rankAt) under
                // key + "@", and the ranks of the update before it under key + "<". A new update
                // compares against the last one and moves it back; the same update shown again
                // compares against the one before, so its arrows stay. Entries are "name=rank"
                // joined by '|'. Splitting at the last '=' keeps names that contain '='. cut > 0
                // skips empty segments and entries with an empty name.
                string key = PrefRank + _rankBy, at = _rank.rankAt ?? "";
                // A missing "@" entry returns null, which never equals at because at is coalesced
                // to "", so the first view of a key always counts as fresh.
                bool fresh = PlayerPrefs.GetString(key + "@", null) != at;
                // Example: after update A and then B, key holds B and key< holds A; opening B
                // again reads key<, so the arrows still compare B with A.
                foreach (var seg in PlayerPrefs.GetString(fresh ? key : key + "<", "").Split('|'))
                {
                    int cut = seg.LastIndexOf('='); int pr;
                    // "a=b=3" gives name "a=b" and rank 3; "=3" is skipped since cut is 0, and the
                    // empty string from an empty entry has cut -1. A repeated name keeps its last
                    // rank.
                    if (cut > 0 && int.TryParse(seg.Substring(cut + 1), out pr)) prev[seg.Substring(0, cut)] = pr;
                }
                // This rewrites the whole list once an update. Players who dropped off the list
                // lose their saved rank.
                if (fresh)
                {
                    var sb = new List<string>();
                    // The saved rank is the row's position plus one, so it relies on rows arriving
                    // sorted.
                    for (int i = 0; i < rows.Length; i++) sb.Add(rows[i].name + "=" + (i + 1));
                    // The old list must be copied to key< before key is overwritten, or the
                    // previous ranks would be lost.
                    PlayerPrefs.SetString(key + "<", PlayerPrefs.GetString(key, "")); PlayerPrefs.SetString(key + "@", at);
                    PlayerPrefs.SetString(key, string.Join("|", sb)); PlayerPrefs.Save();
                }
            }
            // Reads the prev map filled above. Example: was 7, now 4 gives "▲3"; was 2, now 5
            // gives "▼3"; no entry or same rank gives "".
            string Delta(string name, int now)
            {
                int was;
                if (!prev.TryGetValue(name, out was) || was == now) return "";
                return was > now ? "▲" + (was - now) : "▼" + (now - was);
            }
            // 1~3위 시상식
            if (rows.Length >= 1)
            {
                var pod = new VisualElement(); pod.AddToClassList("pod");
                // The places are added in the order 2, 1, 3, so with three or more rows first
                // place is the middle card.
                int[] ord = rows.Length >= 3 ? new[] { 1, 0, 2 } : rows.Length == 2 ? new[] { 1, 0 } : new[] { 0 };
                foreach (var i in ord)
                {
                    var r = rows[i];
                    int rank = i + 1;
                    var c = new VisualElement(); c.AddToClassList("pod-p"); c.AddToClassList("pod-" + rank);
                    var av = new VisualElement(); av.AddToClassList("avatar"); av.AddToClassList("pod-av");
                    // An avatar id of zero or less falls back to 1; first place is drawn larger,
                    // 54 against 44.
                    FillAvatar(av, r.avatar > 0 ? r.avatar : 1, rank == 1 ? 54f : 44f, r.sp == 1);
                    c.Add(av);
                    if (rank == 1) { var cr = new Label("👑"); cr.AddToClassList("pod-crown"); c.Add(cr); }
                    var nm = new Label(r.name); nm.AddToClassList("pod-name");
                    // The podium marks the player by name colour, while the list below uses the
                    // rank-me class.
                    if (r.name == _chat.MyName) nm.style.color = new Color(0.78f, 0.55f, 0f);
                    c.Add(nm);
                    var vl = new Label(RankShort(_rankBy, r.v)); vl.AddToClassList("pod-v"); c.Add(vl);
                    var bar = new VisualElement(); bar.AddToClassList("pod-bar");
                    var bn = new Label(rank.ToString()); bn.AddToClassList("pod-bar-n"); bar.Add(bn);
                    c.Add(bar);
                    // who and me are copied for the click lambda so each card opens its own
                    // player.
                    string who = r.name;
                    bool me = r.name == _chat.MyName;
                    c.RegisterCallback<ClickEvent>(_ => OpenOthers(who, "_", me));
                    pod.Add(c);
                }
                _sheetBody.Add(pod);
            }
            var list = new ScrollView(ScrollViewMode.Vertical); list.AddToClassList("rank-list"); list.AddToClassList("rank-list2");
            // Starts at index 3 because places 1 to 3 are on the podium; with fewer than four rows
            // the list stays empty but is still added.
            for (int i = 3; i < rows.Length; i++)
            {
                var r = rows[i];
                int rank = i + 1;
                var row = new VisualElement(); row.AddToClassList("rank-row"); row.AddToClassList("rank-row2");
                bool me = r.name == _chat.MyName; if (me) row.AddToClassList("rank-me");
                var no = new Label(rank.ToString()); no.AddToClassList("rank-no"); row.Add(no);
                var av = new VisualElement(); av.AddToClassList("avatar"); av.AddToClassList("rank-av");
                FillAvatar(av, r.avatar > 0 ? r.avatar : 1, 26f, r.sp == 1);
                row.Add(av);
                // The tier comes from r.tt when positive, otherwise it is worked out from the
                // title text.
                if (!string.IsNullOrEmpty(r.title)) row.Add(TitleTag(r.title, r.tt > 0 ? r.tt : TierOfTitle(r.title), false, true));
                var nm = new Label(r.name + (me ? "  (나)" : "")); nm.AddToClassList("rank-name"); row.Add(nm);
                var vl = new Label(RankValue(_rankBy, r.v)); vl.AddToClassList("rank-val"); row.Add(vl);
                // 전날보다 바뀌었을 때만 화살표, 새로 들어온 사람은 아무것도 붙이지 않는다
                string delta = Delta(r.name, rank);
                // Only list rows get arrows; podium cards never show a change.
                if (delta.Length > 0)
                {
                    var d = new Label(delta); d.AddToClassList("rank-delta");
                    // The first character of the delta picks the colour: green for a rise, red for
                    // a fall.
                    d.style.color = delta[0] == '▲' ? (StyleColor)new Color(0.13f, 0.64f, 0.36f) : (StyleColor)new Color(0.85f, 0.22f, 0.22f);
                    row.Add(d);
                }
                string who = r.name;
                row.RegisterCallback<ClickEvent>(_ => OpenOthers(who, "_", me));
                list.Add(row);
            }
            _sheetBody.Add(list);
            // 아래 고정 줄, 내 순위
            if (_rank.me != null && _rank.me.rank > 0)
            {
                var mr = new VisualElement(); mr.AddToClassList("rank-mebar");
                var ml = new Label("내 순위"); ml.AddToClassList("rank-mebar-l"); mr.Add(ml);
                var mk = new Label(_rank.me.rank + "위"); mk.AddToClassList("rank-mebar-r"); mr.Add(mk);
                // 1위이거나 위 사람과 값이 같으면 '몇 명 중' 으로 보여 준다,
                // '다음 순위까지 0' 은 거짓 목표가 되므로 안 보여 준다
                string sub = _rank.me.rank <= 1 || _rank.me.upV <= _rank.me.v
                    ? " · " + _rank.total + "명 중"
                    : " · " + (_rank.me.rank - 1) + "위까지 " + RankShort(_rankBy, _rank.me.upV - _rank.me.v);
                // Example: rank 5, v 100, upV 150 gives " · 4위까지 " followed by RankShort of 50.
                var su = new Label(sub); su.AddToClassList("rank-mebar-l"); mr.Add(su);
                var spc = new VisualElement(); spc.style.flexGrow = 1f; mr.Add(spc);
                var ms = new Label(RankValue(_rankBy, _rank.me.v)); ms.AddToClassList("rank-mebar-v"); mr.Add(ms);
                _sheetBody.Add(mr);
            }
        }
        /// <summary>
        /// Keys without a case here, such as gear and mined, fall through to Compact.
        /// </summary>
        static string RankShort(string by, long v)
        {
            if (by == "plus") return "+" + v;
            if (by == "artifact") return v + "개";
            if (by == "lv") return "Lv." + v;
            if (by == "floor") return v + "층";
            return Compact(v);
        }
        void OpenQuests2()
        {
            OpenSheet("퀘스트", null);
            // Registering itself as _reopen lets the sheet be redrawn through that field.
            _reopen = OpenQuests2;
            _sheetTool.Clear();
            // 퀘스트 / 출석, 만들 때 받아 온 자료(attend)를 그대로 쓴다, 서버를 더 두드리지 않는다
            var tabs = new VisualElement(); tabs.AddToClassList("bag-tabs");
            var labels = new[] { "오늘", "출석" };
            // 받을 것이 있는 탭에만 빨간 점
            var dots = new[] { QuestReady(), AttendReady() };
            // A tab index above 1 is reset to the quest tab.
            if (_questTab > 1) _questTab = 0;
            for (int i = 0; i < labels.Length; i++)
            {
                int idx = i;
                // idx copies i because a for-loop variable is shared by all iterations; capturing
                // i would give every button the final value.
                var b = new Button(() => { _questTab = idx; OpenQuests2(); }) { text = labels[i] };
                b.AddToClassList("bag-tab");
                if (_questTab == idx) b.AddToClassList("bag-tab-on");
                if (dots[i])
                {
                    var wrap = new VisualElement(); wrap.AddToClassList("tab-wrap");
                    wrap.Add(b);
                    // The dot ignores picking so clicks on it reach the button under it.
                    var dot = new VisualElement(); dot.AddToClassList("tab-dot"); dot.pickingMode = PickingMode.Ignore;
                    wrap.Add(dot);
                    tabs.Add(wrap);
                }
                else tabs.Add(b);
            }
            _sheetTool.Add(tabs);
            if (_questTab == 0)
            {
                var q = _s.quest;
                // Returning on an empty list keeps the ring fraction below from being 0/0.
                if (q == null || q.list == null || q.list.Length == 0) { _sheetBody.Add(HintRow("퀘스트를 불러오는 중…")); return; }
                int done = 0;
                foreach (var it in q.list) if (it.claimed) done++;
                // 첫머리에 아이온식 히어로 카드
                var hero = new VisualElement(); hero.AddToClassList("q-hero");
                // done counts claimed quests; 2 of 3 gives a fill of about 0.67.
                var ring = new Ring((float)done / q.list.Length, new Color(1f, 0.9f, 0f), 56f);
                ring.AddToClassList("q-ring");
                var rt = new Label(done + "/" + q.list.Length); rt.AddToClassList("q-ring-t");
                ring.Add(rt);
                hero.Add(ring);
                var htxt = new VisualElement(); htxt.AddToClassList("q-hero-txt");
                var ht = new Label("오늘 퀘스트"); ht.AddToClassList("q-hero-t"); htxt.Add(ht);
                var nowK = DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(9));
                // 한국 시각 자정까지 남은 시간
                var left = nowK.Date.AddDays(1) - nowK.DateTime;
                // nowK is UTC+9, so left runs to the next midnight there. At 22:30 that is 1 hour
                // 30 minutes; under an hour the hours part is dropped.
                var hs = new Label("셋 다 하면 " + Items.NameOf(q.allReward) + (q.allRewardCount > 1 ? " ×" + q.allRewardCount : "") + " · " + (left.Hours > 0 ? left.Hours + "시간 " : "") + left.Minutes + "분 남음");
                hs.AddToClassList("q-hero-s"); htxt.Add(hs);
                hero.Add(htxt);
                // 보상 상자 + 보상 받기 (상자가 받을 상태를 겸한다)
                bool allCan = q.allDone && !q.allClaimed;
                // allCan is fixed when the sheet is built. The button is also disabled when it is
                // false, and the lambda checks it again.
                var box = new Button(() => { if (allCan) { QfxMark(hero, false); Act(() => _chat.QuestClaim("all"), OpenQuests2); } }) { text = q.allClaimed ? "받음" : allCan ? "보상 받기" : done + " / " + q.list.Length };
                box.AddToClassList("q-hero-btn");
                if (allCan) box.AddToClassList("q-hero-btn-on");
                box.SetEnabled(allCan);
                hero.Add(box);
                _sheetBody.Add(hero);
                foreach (var it in q.list) _sheetBody.Add(QuestRow(it));
            }
            else
            {
                var a = _s.attend;
                // Without a positive cell count and a table the panel shows a loading hint
                // instead.
                if (a == null || a.cells <= 0 || a.table == null) { _sheetBody.Add(HintRow("출석을 불러오는 중…")); return; }
                // 이달 출석, 오늘 출석이 이어지나 보이게
                var h = new VisualElement(); h.AddToClassList("inv2-sec");
                var hl = new Label(a.month + "월 출석  " + Tinted(a.count + " / " + a.cells, new Color(0.42f, 0.48f, 0.53f)));
                hl.AddToClassList("inv2-sec-t"); h.Add(hl);
                _sheetBody.Add(h);
                // 그 달이 <칸> 칸보다 짧으면 그 달의 끝일이 마지막 칸, 사라진 칸은 다음 달로 미루지 않는다
                int rest = a.daysInMonth - a.dayOfMonth + (a.today ? 0 : 1);
                int left2 = a.cells - a.count;
                // rest counts today only if not yet attended. Example: 30-day month, day 25, not
                // attended gives rest 6; with cells 28 and count 20, left2 is 8 > 6, so the note
                // shows "(이달은 26칸까지)".
                var ex = new Label("빠진 날은 건너뛰고 다음 칸부터 이어집니다 · " +
                    (left2 > 0 ? "남은 " + left2 + "칸 · 이달 남은 " + rest + "일" + (left2 > rest ? " (이달은 " + (a.count + rest) + "칸까지)" : "")
                               : "이달 칸을 다 채웠어요, 다음 달 1일에 새로"));
                ex.AddToClassList("q-p"); ex.style.whiteSpace = WhiteSpace.Normal; ex.style.marginBottom = 4f;
                _sheetBody.Add(ex);
                // 출석 칸, 오늘 자리에 표시를 단다
                var strip = new VisualElement(); strip.AddToClassList("att-strip");
                VisualElement todayEl = null;
                // If today is already attended, today's cell is the last filled one; otherwise it
                // is the next. With every cell filled and no attendance today, todayIdx is cells +
                // 1 and no cell is marked.
                int todayIdx = a.today ? a.count : a.count + 1;
                for (int i = 1; i <= a.cells; i++)
                {
                    // The table needs at least cells entries, read from index 0 to cells - 1.
                    var rw = a.table[i - 1];
                    var cell = new VisualElement(); cell.AddToClassList("att-cell");
                    bool done = i <= a.count;
                    bool tod = i == todayIdx && i <= a.cells;
                    if (done) cell.AddToClassList("att-on");
                    if (tod) { cell.AddToClassList("att-today"); todayEl = cell; }
                    // The last cell is big; every seventh cell before it is special.
                    if (i == a.cells) cell.AddToClassList("attend-big");
                    else if (i % 7 == 0) cell.AddToClassList("attend-special");
                    if (rw.id == "gold") cell.Add(GoldCoin(18f));
                    else { var reel = new ItemArt(rw.id, 18f); reel.pickingMode = PickingMode.Ignore; cell.Add(reel); }
                    var dl = new Label(i + (tod && !a.today ? "★" : "")); dl.AddToClassList("attend-dl"); dl.pickingMode = PickingMode.Ignore; cell.Add(dl);
                    // Gold is shown in thousands with integer division, so 2500 reads "2k"; other
                    // rewards read "×n".
                    if (rw.n > 1) { var nl = new Label(rw.id == "gold" ? rw.n / 1000 + "k" : "×" + rw.n); nl.AddToClassList("attend-n"); nl.pickingMode = PickingMode.Ignore; cell.Add(nl); }
                    _tip.Attach(cell, i + "칸째: " + RewardName(rw));
                    if (done)
                    {
                        var st = new Icon(IconKind.Check, 20f) { Tint = new Color32(224, 57, 57, 255) };
                        st.AddToClassList("att-stamp");
                        st.pickingMode = PickingMode.Ignore;
                        cell.Add(st);
                    }
                    strip.Add(cell);
                }
                _sheetBody.Add(strip);
                // 연속 보너스와 개근 보상, 아이온처럼 카드로 둔다
                var bonus = new VisualElement(); bonus.AddToClassList("attend-bonus");
                bonus.style.marginTop = 0; bonus.style.marginBottom = 8;
                // 다음 연속 보너스까지 남은 날
                int streakAway = a.streakEvery > 0 ? a.streakEvery - a.streak % a.streakEvery : 0;
                bool atStreak = a.streakEvery > 0 && a.streak > 0 && a.streak % a.streakEvery == 0;
                // The box is highlighted when a streak runs and is on a multiple or at most two
                // days short of one.
                bonus.Add(AttendBonusBox("연속 " + a.streakEvery + "일", a.streakBonus,
                    a.streak <= 0 ? "오늘 출석하면 1일째" : "지금 연속 " + a.streak + "일째" + (atStreak && a.today ? " — 받았어요!" : streakAway == 1 || atStreak ? " — 오늘 출석하면!" : " · " + streakAway + "일 남음"),
                    a.streak > 0 && (atStreak || streakAway <= 2)));
                bonus.Add(AttendBonusBox("개근 " + a.cells + "일", a.perfectBonus, a.perfectOk ? (a.count >= a.cells ? "이달 개근 달성!" : "아직 하루도 안 빠졌어요") : "이달은 빠진 날이 있어요", a.perfectOk));
                _sheetBody.Add(bonus);
                // 오늘 것, 받음이면 오늘 받은 것 / 받기 전이면 받게 될 것
                var rw2 = a.today ? (a.count > 0 ? a.table[a.count - 1] : null) : (a.count < a.cells ? a.table[a.count] : null);
                var rowv = new VisualElement(); rowv.AddToClassList("q-row");
                var tile = new VisualElement(); tile.AddToClassList("q-tile");
                // rw2 is today's reward at index count - 1 once attended, else the next cell at
                // index count; at either end it is null and a scroll tile is drawn.
                if (rw2 != null) { if (rw2.id == "gold") tile.Add(GoldCoin(22f)); else tile.Add(new ItemArt(rw2.id, 22f)); }
                else tile.Add(new ItemArt("scroll", 22f));
                rowv.Add(tile);
                var col = new VisualElement(); col.AddToClassList("q-col");
                var n2 = new Label(!a.today ? (rw2 == null ? "이달 칸은 다 채웠어요 — 연속 보너스만" : (a.count + 1) + "칸째 — " + RewardName(rw2)) : (rw2 != null ? "오늘 받음 — " + RewardName(rw2) : "오늘 출석 완료")); n2.AddToClassList("q-t"); col.Add(n2);
                var d2 = new Label(!a.today ? (a.count + 1 == a.cells ? "이달 마지막 칸 — 프리즘 원석" : "연속 " + a.streak + "일 · 오늘 출석하면 " + (a.streak + 1) + "일") : "내일 또 만나요"); d2.AddToClassList("q-p"); col.Add(d2);
                rowv.Add(col);
                // The effect goes on today's cell when one was marked, otherwise on this row, and
                // the flag says which.
                var go = new Button(() => { QfxMark(todayEl ?? rowv, todayEl != null); Act(() => _chat.Attend(), OpenQuests2); }) { text = a.today ? "완료" : "출석" };
                go.AddToClassList("q-claim");
                // After attending today the button is disabled and greyed.
                go.SetEnabled(!a.today);
                if (a.today) go.AddToClassList("q-claim-off");
                rowv.Add(go);
                rowv.style.borderBottomWidth = 0;
                _sheetBody.Add(rowv);
            }
        }
        /// <summary>
        /// Example: 3725 gives "1시간 2분 5초"; under an hour the hours part is left out, while minutes
        /// show even when zero.
        /// </summary>
        static string QuestSec(long v) => (v >= 3600 ? v / 3600 + "시간 " : "") + (v % 3600 / 60) + "분 " + (v % 60) + "초";
    }
}
