/*
 * Builds three parts of the chat window: a guild member popup menu, a stored alert log with short
 * on-screen toasts, and the guild raid page of the dungeon sheet. Alerts are added to _alerts in
 * arrival order and trimmed by age and count. They are drawn straight into the alert sheet when it
 * is open, and written to PlayerPrefs under a per-user key that AlertLoad sets and AlertSave
 * writes when the dirty flag is set, including on quit. Raid data arrives as JSON in OnGRaid and
 * is cached with its receive time. GuildRaidBody draws from that cache and asks the server again
 * when the cache is missing or older than 30 seconds. GRaidLadder, GRaidPill and GRaidCum build
 * the reward ladder inside it.
 */
using System;
using System.Collections.Generic;
using TalleNo.Core;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>
        /// Shows a popup for one guild member with actions gated by the viewer's role from _gme. A
        /// leader can toggle sub-leader, hand over leadership and kick. A sub-leader can kick only
        /// plain members. No action is offered on the viewer's own entry.
        /// </summary>
        private void MemberPop(VisualElement anchor, GuildMember m)
        {
            var pop = NewPop();
            pop.style.width = 220f;
            // The role suffix is left off when RoleName returns null or empty, so a member with an
            // unnamed role shows just the name.
            var nm = new Label(m.name + (string.IsNullOrEmpty(RoleName(m.role)) ? "" : " · " + RoleName(m.role)));
            nm.AddToClassList("item-name");
            pop.Add(nm);
            var meta = new Label("Lv." + m.lv + (m.online ? " · 접속 중" : ""));
            meta.AddToClassList("item-meta");
            pop.Add(meta);
            // The name is copied into a local so every button callback below sends the same name
            // when clicked later.
            var who = m.name;
            pop.Add(PopButton("프로필", () => { ClosePop(); OpenProfile(who); }));
            // With no _gme the role is empty, so neither the leader nor the sub-leader branch
            // matches and only the profile button appears.
            var myRole = _gme != null ? _gme.role : "";
            if (!m.me && myRole == "leader")
            {
                if (m.role == "sub")
                    pop.Add(PopButton("부길드장 해제", () => { ClosePop(); _chat.GRole(who, "member"); }));
                else
                    pop.Add(PopButton("부길드장으로", () => { ClosePop(); _chat.GRole(who, "sub"); }));
                pop.Add(PopButton("길드장 넘기기", () => { ClosePop(); _chat.GRole(who, "leader"); }));
            }
            if (!m.me && (myRole == "leader" || (myRole == "sub" && m.role == "member")))
            {
                var kk = PopButton("내보내기", () => { ClosePop(); _chat.GKick(who); });
                kk.AddToClassList("pop-danger");
                pop.Add(kk);
            }
            Place(pop, anchor, null);
        }

        /// <summary>
        /// Current UTC time in Unix milliseconds, the timebase for alert timestamps and for the age
        /// cutoff in AlertTrim.
        /// </summary>
        private static long NowMs()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// Empty or null text is ignored. Each new entry is marked dirty so the next AlertSave
        /// persists it.
        /// </summary>
        private void AlertAdd(string text, bool mine)
        {
            if (string.IsNullOrEmpty(text)) return;
            var e = new AlertEntry { at = NowMs(), text = text, mine = mine };
            _alerts.Add(e);
            AlertTrim();
            _alertDirty = true;
            // When the alert sheet is showing, the new row is appended directly instead of
            // rebuilding the sheet. After 30 ms the scroll offset is set to its largest value so
            // the view lands on the new row once layout has run.
            if (_sheetTitleText == "알림 기록")
            {
                _sheetBody.Add(AlertRow(e));
                _sheetBody.schedule.Execute(() =>
                {
                    var sv = _sheetBody;
                    if (sv != null) sv.scrollOffset = new Vector2(0, float.MaxValue);
                }).ExecuteLater(30);
            }
        }

        /// <summary>
        /// Assumes _alerts runs oldest to newest, so expired entries form a prefix. The first pass
        /// skips entries older than AlertKeepMs. The second drops more of the oldest until at most
        /// AlertMax remain. Both are removed in one RemoveRange. Example with AlertMax 2: five
        /// entries with two expired give cut 2, then three remain, so cut becomes 3 and one entry
        /// is left kept twice over.
        /// </summary>
        private void AlertTrim()
        {
            long keep = NowMs() - AlertKeepMs;
            int cut = 0;
            while (cut < _alerts.Count && _alerts[cut].at < keep) cut++;
            while (_alerts.Count - cut > AlertMax) cut++;
            if (cut > 0) _alerts.RemoveRange(0, cut);
        }

        /// <summary>
        /// Switches the log to a per-user PlayerPrefs key. Alerts added before this call are put
        /// after the stored ones, keeping oldest-first order for AlertTrim.
        /// </summary>
        private void AlertLoad(string uid)
        {
            _alertKey = "alerts:" + uid;
            var early = new List<AlertEntry>(_alerts);
            _alerts.Clear();
            try
            {
                // A missing or unreadable stored value yields null or throws. Either way only the
                // early entries remain.
                var s = JsonUtility.FromJson<AlertStore>(PlayerPrefs.GetString(_alertKey, ""));
                if (s != null && s.list != null) _alerts.AddRange(s.list);
            }
            catch { }
            _alerts.AddRange(early);
            AlertTrim();
            _alertDirty = true;
        }

        /// <summary>
        /// Writes nothing until AlertLoad has set a key and something has changed. The flag is
        /// cleared before the write, so a write that throws is not retried until another change
        /// marks the log dirty.
        /// </summary>
        private void AlertSave()
        {
            if (!_alertDirty || string.IsNullOrEmpty(_alertKey)) return;
            _alertDirty = false;
            try
            {
                PlayerPrefs.SetString(_alertKey, JsonUtility.ToJson(new AlertStore { list = _alerts }));
                PlayerPrefs.Save();
            }
            catch { }
        }

        /// <summary>
        /// Unity calls this on quit, so changes since the last save are written out.
        /// </summary>
        private void OnApplicationQuit()
        {
            AlertSave();
        }

        /// <summary>
        /// One row holds the entry time as local HH:mm plus its text. Entries not marked mine get
        /// the extra system style.
        /// </summary>
        private VisualElement AlertRow(AlertEntry e)
        {
            var row = new VisualElement();
            row.AddToClassList("alert-row");
            var h = new Label(DateTimeOffset.FromUnixTimeMilliseconds(e.at).ToLocalTime().ToString("HH:mm"));
            h.AddToClassList("alert-t");
            row.Add(h);
            var t = new Label(e.text);
            t.AddToClassList("alert-x");
            if (!e.mine) t.AddToClassList("alert-sys");
            row.Add(t);
            return row;
        }

        /// <summary>
        /// Rebuilds the alert sheet from _alerts. Setting _reopen lets the sheet code call this
        /// again to redraw it.
        /// </summary>
        private void OpenAlerts()
        {
            OpenSheet("알림 기록", null);
            _reopen = OpenAlerts;
            if (_alerts.Count == 0)
            {
                _sheetBody.Add(HintRow("채굴 보고와 시스템 알림이 여기에 하루치 쌓입니다."));
                return;
            }
            string prevDay = null;
            // Only the newest 400 entries are drawn. Example: with 450 stored, drawing starts at
            // index 50.
            int from = Mathf.Max(0, _alerts.Count - 400);
            for (int i = from; i < _alerts.Count; i++)
            {
                var e = _alerts[i];
                // Korean culture is fixed so month and weekday names do not follow the device
                // locale. A header is added each time the local day string changes from the
                // previous entry's.
                var day = DateTimeOffset.FromUnixTimeMilliseconds(e.at).ToLocalTime().ToString("M월 d일 dddd", new System.Globalization.CultureInfo("ko-KR"));
                if (day != prevDay)
                {
                    var d = new Label(day);
                    d.AddToClassList("alert-day");
                    _sheetBody.Add(d);
                    prevDay = day;
                }
                _sheetBody.Add(AlertRow(e));
            }
            // Scrolls to the end after layout, the same way AlertAdd does, with a 50 ms delay.
            _sheetBody.schedule.Execute(() =>
            {
                var sv = _sheetBody;
                if (sv != null) sv.scrollOffset = new Vector2(0, float.MaxValue);
            }).ExecuteLater(50);
        }

        /// <summary>
        /// Shows a short toast. It is skipped when there is no root, while _gacha is set, or while
        /// either quiet flag is on.
        /// </summary>
        private void Notify(string text)
        {
            if (string.IsNullOrEmpty(text) || _root == null) return;
            if (_gacha != null || _fuseQuiet || _ascQuiet) return;
            // The toast container is made once and ignores picking so clicks pass through. On
            // later calls it is brought to the front so elements added to the root since then do
            // not cover it.
            if (_notifyBox == null)
            {
                _notifyBox = new VisualElement();
                _notifyBox.AddToClassList("notify-box");
                _notifyBox.pickingMode = PickingMode.Ignore;
                _root.Add(_notifyBox);
            }
            else _notifyBox.BringToFront();
            var n = new Label(text);
            n.AddToClassList("notify");
            n.pickingMode = PickingMode.Ignore;
            _notifyBox.Add(n);
            while (_notifyBox.childCount > 3) _notifyBox.RemoveAt(0);
            // The fade class is added at 2.8 s and the label is removed at 3.3 s, leaving 500 ms
            // for the notify-out style to play.
            n.schedule.Execute(() => n.AddToClassList("notify-out")).ExecuteLater(2800);
            n.schedule.Execute(() => n.RemoveFromHierarchy()).ExecuteLater(3300);
        }

        /// <summary>
        /// A packet that fails to parse leaves the previous cache untouched. _graidAt uses real
        /// time since startup, the clock GuildRaidBody checks for the 30 s staleness test.
        /// </summary>
        private void OnGRaid(string raw)
        {
            GRaidPacket g = null;
            try { g = JsonUtility.FromJson<GRaidPacket>(raw); }
            catch { }
            if (g == null) return;
            _graid = g;
            _graidAt = Time.realtimeSinceStartup;
            // Redraws only when the dungeon sheet is open on tab 2 with the guild raid selected,
            // so packets arriving elsewhere just update the cache.
            if (_sheetTitleText == "던전" && _dgTab == 2 && _raidSel == 1) OpenDungeons();
        }

        private Button GuildRaidTab()
        {
            // The tab shows the guild's rank only when it is in a guild with a positive rank. That
            // same condition adds the guild style class.
            string tag = _graid != null && _graid.inGuild && _graid.myRank > 0
                ? _graid.myRank.ToString() + "위" : null;
            return DungeonTabButton("graid", "길드 레이드", tag, _raidSel == 1,
                () => { _raidSel = 1; OpenDungeons(); }, tag != null ? "dg-tab-b-guild" : null);
        }

        /// <summary>
        /// Formats remaining time. Negative values count as zero. Example: 90,000,000 ms is 25
        /// hours, giving 1 day and 1 hour. Under an hour the minutes are shown with a minimum of 1,
        /// so 59 seconds reads as 1 minute.
        /// </summary>
        private static string LeftText(long ms)
        {
            var t = TimeSpan.FromMilliseconds(Math.Max(0, ms));
            if (t.TotalDays >= 1) return ((int)t.TotalDays).ToString() + "일 " + t.Hours.ToString() + "시간";
            if (t.TotalHours >= 1) return t.Hours.ToString() + "시간 " + t.Minutes.ToString() + "분";
            return Math.Max(1, t.Minutes).ToString() + "분";
        }

        /// <summary>
        /// Shortens large numbers with the Korean units for 10^8 and 10^4, one optional decimal.
        /// Example: 123,456,789 gives 1.2 with the 10^8 unit, 45,000 gives 4.5 with the 10^4 unit,
        /// and 9,999 is printed whole with group separators.
        /// </summary>
        private static string Big(long v)
        {
            if (v >= 100000000L) return (v / 100000000f).ToString("0.#") + "억";
            if (v >= 10000L) return (v / 10000f).ToString("0.#") + "만";
            return v.ToString("N0");
        }

        /// <summary>
        /// Draws the guild raid page from the cached packet. A refresh is requested only when
        /// logged in and the cache is missing or older than 30 s. Meanwhile the current cache, or a
        /// loading hint, is shown, and OnGRaid redraws when the reply comes.
        /// </summary>
        private void GuildRaidBody()
        {
            _sheetTool.Clear();
            if (_graid == null || Time.realtimeSinceStartup - _graidAt > 30f)
                if (_loggedIn) _chat.GRaid();
            var g = _graid;
            if (g == null)
            {
                _sheetBody.Add(HintRow("길드 레이드를 불러오는 중…"));
                return;
            }
            var bar = new VisualElement();
            bar.AddToClassList("bag-tabs");
            var lim = new Label("오늘 " + g.left.ToString() + " / " + g.perDay.ToString());
            lim.AddToClassList("bag-tab");
            // The daily-attempts pill turns red once no attempts are left.
            lim.AddToClassList(g.left > 0 ? "bag-tab-on" : "dg-pill-red");
            bar.Add(lim);
            _sheetTool.Add(bar);
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var box = new VisualElement();
            box.AddToClassList("gr-boss");
            var top = new VisualElement();
            top.style.flexDirection = FlexDirection.Row;
            top.style.alignItems = Align.Center;
            var left = new VisualElement();
            left.style.flexGrow = 1f;
            left.style.flexShrink = 1f;
            // closeAt is read as Unix milliseconds and compared against the current UTC time.
            var when = new Label(g.open ? "이번 주 보스 · 일요일 22시까지 남은 " + LeftText(g.closeAt - now)
                : "지금은 쉬는 시간 · 월요일 10시에 열림");
            when.AddToClassList("gr-when");
            left.Add(when);
            var nm = new Label(g.boss);
            nm.AddToClassList("gr-name");
            left.Add(nm);
            if (g.inGuild)
            {
                var stage = new Label("[" + g.guildName + "] " + g.stage.ToString() + "단계 · " + Mathf.FloorToInt(g.pct * 100f).ToString() + "%"
                    + (g.myRank > 0 ? " · 서버 " + g.myRank.ToString() + "위" : ""));
                stage.AddToClassList("gr-stage");
                left.Add(stage);
                var sub = new Label("이번 단계 체력 " + Big(g.stageHp) + " · 단계마다 ×" + g.mul.ToString("0.#"));
                sub.AddToClassList("gr-sub");
                left.Add(sub);
            }
            else
            {
                var stage = new Label("길드에 가입해야 참여할 수 있어요");
                stage.AddToClassList("gr-stage");
                left.Add(stage);
            }
            top.Add(left);
            var art = new VisualElement();
            art.AddToClassList("gr-art");
            art.Add(new BossArt(string.IsNullOrEmpty(g.bossId) ? "graid" : g.bossId, 64f));
            top.Add(art);
            box.Add(top);
            if (g.inGuild)
            {
                var segs = new VisualElement();
                segs.AddToClassList("gr-segs");
                // Draws at least seven segments, or two past the current stage. Example: stage 6
                // gives 8 segments, 1 to 5 marked done and segment 6 filled to pct.
                int segN = Mathf.Max(7, g.stage + 2);
                for (int i = 1; i <= segN; i++)
                {
                    var seg = new VisualElement();
                    seg.AddToClassList("gr-seg");
                    if (i < g.stage) seg.AddToClassList("gr-seg-done");
                    else if (i == g.stage)
                    {
                        var fill = new VisualElement();
                        fill.AddToClassList("gr-seg-fill");
                        fill.style.width = Length.Percent(Mathf.Clamp01(g.pct) * 100f);
                        seg.Add(fill);
                    }
                    segs.Add(seg);
                }
                box.Add(segs);
            }
            // Attacking needs an open raid, guild membership, attempts left, and not having
            // already joined from another guild this week.
            bool canGo = g.open && g.inGuild && g.left > 0 && !g.moved;
            var go = new Button(() => Act(() => _chat.GRaidHit(), null));
            // The label picks the first matching case in order: no guild, moved, closed, attempts
            // left, none left.
            go.text = !g.inGuild ? "길드 찾기" : g.moved ? "이번 주엔 다른 길드에서 참여했어요"
                : !g.open ? "월요일 10시에 열림"
                : g.left > 0 ? "도전 · 1분" : "내일 다시";
            go.SetEnabled(canGo);
            // Outside a guild the button is enabled and its Clickable is replaced, so the attack
            // callback set in the constructor no longer runs and the click opens the guild screen.
            if (!g.inGuild) { go.SetEnabled(true); go.clickable = new Clickable(OpenGuild); }
            box.Add(go);
            _sheetBody.Add(box);
            // The reward ladder is drawn only when the packet carries reward data with progress
            // steps.
            if (g.rw != null && g.rw.progress != null) GRaidLadder(g);
            var rsec = new VisualElement();
            rsec.AddToClassList("pet-sec");
            var rt = new Label("서버 길드 순위");
            rt.AddToClassList("inv2-sec-t");
            rsec.Add(rt);
            _sheetBody.Add(rsec);
            if (g.rank == null || g.rank.Length == 0)
            {
                _sheetBody.Add(HintRow("이번 주엔 아직 참여한 길드가 없어요. 첫 기록을 남겨 보세요."));
            }
            else
            {
                foreach (var r in g.rank)
                {
                    var line = new VisualElement();
                    line.AddToClassList("gr-row");
                    if (r.me) line.AddToClassList("gr-row-me");
                    var rk = new Label(r.rank.ToString());
                    rk.AddToClassList("gr-rk");
                    // The top three ranks get an extra per-rank style class.
                    if (r.rank <= 3) rk.AddToClassList("gr-rk-" + r.rank.ToString());
                    line.Add(rk);
                    line.Add(Emblem(r.emblem, r.color, 24f));
                    var rn = new Label(r.name + "  " + r.count.ToString() + "명");
                    rn.AddToClassList("gr-row-n");
                    line.Add(rn);
                    var rv = new Label(r.stage.ToString() + "단계 " + Mathf.FloorToInt(r.pct * 100f).ToString() + "%");
                    rv.AddToClassList("gr-row-v");
                    line.Add(rv);
                    _sheetBody.Add(line);
                }
            }
            if (g.inGuild && g.members != null && g.members.Length > 0)
            {
                var msec = new VisualElement();
                msec.AddToClassList("pet-sec");
                var mt = new Label("우리 길드 기여");
                mt.AddToClassList("inv2-sec-t");
                msec.Add(mt);
                _sheetBody.Add(msec);
                // Each member's share is their damage over the guild total, rounded. Example: 300
                // and 100 show 75% and 25%. With a zero total the percentage is left off.
                long sum = 0;
                foreach (var m in g.members) sum += m.dmg;
                foreach (var m in g.members)
                {
                    var line = new VisualElement();
                    line.AddToClassList("gr-row");
                    var mn = new Label(m.name);
                    mn.AddToClassList("gr-row-n");
                    line.Add(mn);
                    var mv = new Label(Big(m.dmg) + (sum > 0 ? "  (" + Mathf.RoundToInt(100f * m.dmg / sum).ToString() + "%)" : ""));
                    mv.AddToClassList("gr-row-v");
                    line.Add(mv);
                    _sheetBody.Add(line);
                }
            }
            // The fixed text summary of rewards is shown only when the packet has no reward data.
            // Otherwise the ladder covers it.
            if (g.rw == null)
            {
                var note = new Label("일요일 22시 결산 · 이번 주에 한 번이라도 참여한 멤버에게 지급함으로\n깬 단계마다 골드 상자 · 1위 랜덤 장비 상자 2 + 파괴 방지권 · 2~3위 랜덤 장비 상자 · 10위 안 장비 상자 2 · 참여 보물상자 3 · 우리 길드 1등은 파괴 방지권 하나 더 (순위 보상은 1단계 이상 깬 길드만)");
                note.AddToClassList("gr-note");
                _sheetBody.Add(note);
            }
        }

        /// <summary>
        /// Builds the reward ladder. The progress fractions from rw.progress come first, then one
        /// clear step per stage up to stageCap, with at least one. Each step's box count is its
        /// 1-based position in the list.
        /// </summary>
        private void GRaidLadder(GRaidPacket g)
        {
            var rw = g.rw;
            var block = new VisualElement();
            block.AddToClassList("gr-rw");
            var rhead = new VisualElement();
            rhead.AddToClassList("gr-rw-head");
            var rtitle = new Label("보상 사다리");
            rtitle.AddToClassList("gr-rw-t");
            rhead.Add(rtitle);
            string joinTxt = "";
            if (rw.join != null)
                foreach (var it in rw.join)
                    joinTxt += (joinTxt.Length > 0 ? " · " : "") + Items.NameOf(it.id) + " ×" + it.n.ToString();
            if (joinTxt.Length > 0)
            {
                var jn = new Label("참가 보상 " + joinTxt);
                jn.AddToClassList("gr-rw-s");
                rhead.Add(jn);
            }
            block.Add(rhead);
            var steps = new List<(float at, string k, string tag, int cnt)>();
            int nProg = rw.progress.Length;
            for (int i = 0; i < nProg; i++) steps.Add((rw.progress[i], Mathf.RoundToInt(rw.progress[i] * 100f).ToString() + "%", "", i + 1));
            for (int s = 1; s <= Mathf.Max(1, rw.stageCap); s++)
                steps.Add(((float)s, s.ToString() + "단계", "처치", nProg + s));
            // Guild position as a stage-based number: stage 4 at 30% is 3.3. Outside a guild it is
            // -1, so no step counts as reached.
            float here = g.inGuild ? g.stage - 1 + Mathf.Clamp01(g.pct) : -1f;
            // hi is the first step not yet reached. The 0.000001 tolerance keeps float rounding
            // from missing a threshold that has just been hit. If every step is reached, hi equals
            // the step count.
            int hi = steps.FindIndex(x => here < x.at - 0.000001f);
            if (hi < 0) hi = steps.Count;
            // Shows a window of up to six cards starting two before hi, kept inside the list.
            // Example with 10 steps: hi 5 shows steps 3 to 8, and hi 10 (all reached) shows 4 to
            // 9.
            int first = Mathf.Clamp(hi - 2, 0, Mathf.Max(0, steps.Count - 6));
            int last = Mathf.Min(steps.Count, first + 6);
            var cards = new VisualElement();
            cards.AddToClassList("gr-lad");
            for (int i = first; i < last; i++)
            {
                var st = steps[i];
                bool got = g.inGuild && here >= st.at - 0.000001f;
                var card = new VisualElement();
                card.AddToClassList("gr-st");
                if (got) card.AddToClassList("gr-st-got");
                if (i == hi && g.inGuild) card.AddToClassList("gr-st-next");
                var k = new Label(st.k + (st.tag.Length > 0 ? " " + st.tag : ""));
                k.AddToClassList("gr-st-k");
                card.Add(k);
                var art = new ItemArt(rw.perStage, 24f);
                art.pickingMode = PickingMode.Ignore;
                card.Add(art);
                var cn = new Label("×" + st.cnt.ToString());
                cn.AddToClassList("gr-st-n");
                card.Add(cn);
                if (got)
                {
                    var ck = new Label("✓");
                    ck.AddToClassList("gr-st-ck");
                    card.Add(ck);
                }
                if (i == hi && g.inGuild)
                {
                    var nowLab = new Label("▲ 지금 "
                        + (g.stage > 1 ? g.stage.ToString() + "단계 " : "")
                        + Mathf.FloorToInt(g.pct * 100f).ToString() + "%");
                    nowLab.AddToClassList("gr-st-here");
                    card.Add(nowLab);
                }
                // The last card gets no right margin so the row ends flush.
                if (i == last - 1) card.style.marginRight = 0f;
                cards.Add(card);
            }
            block.Add(cards);
            if (g.inGuild)
            {
                string next;
                // The remaining damage to the next step is its cumulative HP from GRaidCum minus
                // the guild's damage, shown as at least 1. Tagged steps use the clear wording and
                // progress steps the reduce-to wording.
                if (hi >= steps.Count) next = "골드 상자는 다 모았어요 — 이제 순위 싸움!";
                else
                {
                    var st = steps[hi];
                    long need = GRaidCum(st.at, g.hp0, g.mul) - g.dmg;
                    next = "다음 보상까지 " + Big(Math.Max(1L, need)) + " — "
                        + (st.tag.Length > 0 ? st.k + "를 깨면" : st.k + "까지 깎으면")
                        + " 골드 상자 +1";
                }
                var nx = new Label(next);
                nx.AddToClassList("gr-rw-next");
                block.Add(nx);
            }
            var sep = new VisualElement();
            sep.AddToClassList("gr-rw-sep");
            block.Add(sep);
            var rt2 = new Label("서버 순위  <color=#8A96A2><size=9>1단계 이상 깬 길드</size></color>");
            rt2.enableRichText = true;
            rt2.AddToClassList("gr-rw-t2");
            block.Add(rt2);
            var pills = new VisualElement();
            pills.AddToClassList("gr-pills");
            pills.Add(GRaidPill("1위", rw.rank1));
            pills.Add(GRaidPill("2~3위", rw.rank23));
            pills.Add(GRaidPill("10위 안", rw.top10));
            block.Add(pills);
            var pills2 = new VisualElement();
            pills2.AddToClassList("gr-pills");
            var mvp = GRaidPill("MVP", rw.mvp);
            mvp.AddToClassList("gr-pill-mvp");
            pills2.Add(mvp);
            var mvn = new Label("길드에서 제일 많이 때린 사람");
            mvn.AddToClassList("gr-rw-s");
            mvn.style.marginLeft = 4f;
            pills2.Add(mvn);
            block.Add(pills2);
            _sheetBody.Add(block);
        }

        /// <summary>
        /// One reward pill holds an icon per item, plus a count when above 1. A tooltip listing
        /// names and counts is attached only when there is at least one item.
        /// </summary>
        private VisualElement GRaidPill(string head, GRaidItem[] items)
        {
            var pill = new VisualElement();
            pill.AddToClassList("gr-pill");
            var h = new Label(head);
            h.AddToClassList("gr-pill-h");
            pill.Add(h);
            string names = "";
            if (items != null)
                foreach (var it in items)
                {
                    var art = new ItemArt(it.id, 16f);
                    art.pickingMode = PickingMode.Ignore;
                    pill.Add(art);
                    if (it.n > 1)
                    {
                        var n = new Label("×" + it.n.ToString());
                        n.AddToClassList("gr-pill-n");
                        pill.Add(n);
                    }
                    names += (names.Length > 0 ? " · " : "") + Items.NameOf(it.id) + " ×" + it.n.ToString();
                }
            if (names.Length > 0) _tip.Attach(pill, head + " — " + names);
            return pill;
        }

        /// <summary>
        /// Total damage needed to reach position at. Whole stages are added one by one, each
        /// stage's HP being the previous one times mul rounded half away from zero, starting from
        /// hp0 with a minimum of 1. The fractional part of the next stage is then rounded up.
        /// Example: at 2.5, hp0 100, mul 2 gives 100 + 200 + ceil(400 × 0.5) = 500.
        /// </summary>
        private static long GRaidCum(float at, long hp0, float mul)
        {
            long sum = 0;
            long hp = Math.Max(1L, hp0);
            float x = at;
            // The threshold just under 1 lets a float like 0.9999999 count as a full stage. The
            // leftover fraction can then fall slightly below zero, which the Max below clamps to
            // zero.
            while (x >= 0.999999f)
            {
                sum += hp;
                x -= 1f;
                hp = (long)Math.Round((double)hp * mul, MidpointRounding.AwayFromZero);
            }
            return sum + (long)Math.Ceiling((double)hp * Mathf.Max(0f, x));
        }
    }
}
