/*
 * Builds the quest and attendance sheet and several popups for the chat window: the furnace, the
 * nickname dialog, a peeked equipment card and the market history. Content is read from the shared
 * state `_s` (quest, attend, fuel, gold, titles, rename cost). Player actions go through `Act`
 * with a `_chat` call plus a follow-up that rebuilds the view, and `_reopen` records which sheet
 * builder to run again. Popups come from `NewPop` or `MakePop`, are placed with `CenterOnRoot` and
 * are dismissed through `ClosePop`. The peek reply handler only reacts to keys that were
 * registered in `_peekWait` beforehand.
 */
using System;
using System.Collections.Generic;
using TalleNo.Core;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    /// <summary>ReactBit 채팅창 + 실좌표 패널 + 리치 툴팁.</summary>
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>
        /// Rebuilds the quest sheet with a tab strip and either the daily quest cards or the
        /// attendance calendar. Tab clicks and the attend button rebuild through OpenQuests2.
        /// </summary>
        void OpenQuestsOld()
        {
            OpenSheet("퀘스트");
            // `_reopen` now points at this builder. FuelAct saves and restores this field around
            // its own action.
            _reopen = OpenQuestsOld;
            _sheetTool.Clear();
            var tabs = new VisualElement(); tabs.AddToClassList("bag-tabs");
            var names = new[] { "일일 퀘스트", "출석" };
            // Each flag decides whether that tab gets a tab-wrap with a small dot overlay. The
            // flags are read once per rebuild.
            var dots = new[] { QuestReady(), AttendReady() };
            // With only two tabs, any stored index above 1 falls back to the daily quest tab.
            if (_questTab > 1) _questTab = 0;
            for (int i = 0; i < names.Length; i++)
            {
                // Copies the loop index so each button's closure keeps its own tab number. The
                // shared `i` would be 2 by the time any click ran.
                int idx = i;
                var tb = new Button(() => { _questTab = idx; OpenQuests2(); }) { text = names[i] };
                tb.AddToClassList("bag-tab");
                if (_questTab == idx) tb.AddToClassList("bag-tab-on");
                if (dots[i])
                {
                    var wrap = new VisualElement(); wrap.AddToClassList("tab-wrap");
                    wrap.Add(tb);
                    var dot = new VisualElement(); dot.AddToClassList("tab-dot");
                    // The dot ignores picking so clicks on it still reach the tab button
                    // underneath.
                    dot.pickingMode = PickingMode.Ignore;
                    wrap.Add(dot);
                    tabs.Add(wrap);
                }
                else tabs.Add(tb);
            }
            _sheetTool.Add(tabs);

            if (_questTab == 0) // 일일 퀘스트
            {
                var q = _s.quest;
                // A missing or empty list shows a loading hint. The tab strip has already been
                // added by this point.
                if (q == null || q.list == null || q.list.Length == 0)
                {
                    _sheetBody.Add(HintRow("퀘스트를 불러오는 중…"));
                    return;
                }
                foreach (var it in q.list)
                    _sheetBody.Add(QuestCard(it.art, it.name, it.cur, it.goal,
                        it.claimed, it.reward, it.rewardCount, it.id, it.unit));
                // Counts claimed quests for the summary card, e.g. 3 of 5 claimed shows progress
                // 3/5 under id "all".
                int allCur = 0;
                foreach (var it in q.list) if (it.claimed) allCur++;
                _sheetBody.Add(QuestCard("chest_equip", "오늘 퀘스트 전부 받기",
                    allCur, q.list.Length, q.allClaimed, q.allReward, q.allRewardCount, "all", "count"));
                return;
            }
            // ── 출석 (이달 칸을 채우는 달력, 완성하면 다음 달 1일에 초기화) ──
            var m = _s.attend;
            // No cells or no reward table means attendance data has not arrived yet, so only a
            // loading hint is shown.
            if (m == null || m.cells <= 0 || m.table == null)
            {
                _sheetBody.Add(HintRow("출석을 불러오는 중…"));
                return;
            }
            var month = new VisualElement(); month.AddToClassList("quest-card");
            var hdr = new Label(m.month + "월 출석  " + Tinted(m.count + " / " + m.cells, new Color(0.42f, 0.48f, 0.53f)));
            hdr.AddToClassList("quest-title"); month.Add(hdr);
            var st = new Label("한 달에 " + m.cells + "칸. 빠진 날은 건너뛰고 다음 칸부터 이어집니다.");
            st.AddToClassList("quest-sub");
            st.style.whiteSpace = WhiteSpace.Normal; month.Add(st);
            // Counts the days still usable this month, including today if it has not been attended
            // yet. For example, day 28 of 30 gives 3 when not attended and 2 when already
            // attended.
            int monthLeft = m.daysInMonth - m.dayOfMonth + (m.today ? 0 : 1);
            // Counts the cells still to fill. If that exceeds the usable days, the text shows the
            // most reachable this month, e.g. cells 28, count 20, monthLeft 3 gives "23칸까지".
            int needLeft = m.cells - m.count;
            string stx;
            if (needLeft <= 0) stx = "이달 칸을 다 채웠어요 · 다음 달 1일에 새로 시작";
            else
                stx = "남은 " + needLeft + "칸 · 이달 남은 " + monthLeft + "일"
                    + (needLeft > monthLeft ? " — 이달은 " + (m.count + monthLeft) + "칸까지" : "");
            var st2 = new Label(stx);
            st2.AddToClassList("quest-sub"); st2.style.marginTop = 4;
            month.Add(st2);

            var row = new VisualElement(); row.AddToClassList("attend-row");
            for (int d = 1; d <= m.cells; d++)
            {
                // The table is indexed from zero per cell, so it must hold at least `cells`
                // entries.
                var r = m.table[d - 1];
                var cell = new VisualElement(); cell.AddToClassList("attend-cell");
                // Cells 1..count are filled. The next cell is highlighted only while today is
                // still unattended.
                bool done = d <= m.count;
                bool isNext = !m.today && d == m.count + 1;
                if (done) cell.AddToClassList("attend-on");
                if (isNext) cell.AddToClassList("attend-next");
                // The last cell is drawn large, and every 7th cell before it is marked special.
                if (d == m.cells) cell.AddToClassList("attend-big");
                else if (d % 7 == 0) cell.AddToClassList("attend-special");
                var dl = new Label(d.ToString()); dl.AddToClassList("attend-dl");
                dl.pickingMode = PickingMode.Ignore; cell.Add(dl);
                if (r.id == "gold") cell.Add(GoldCoin(20));
                else { var art = new ItemArt(r.id, 20); art.pickingMode = PickingMode.Ignore; cell.Add(art); }
                if (r.n > 1)
                {
                    // Gold is shown in thousands by integer division, so 2500 shows "2k". Items
                    // show "×n". Counts of 1 get no label at all.
                    string cnt = r.id == "gold" ? (r.n / 1000) + "k" : "×" + r.n;
                    var cl = new Label(cnt); cl.AddToClassList("attend-n");
                    cl.pickingMode = PickingMode.Ignore; cell.Add(cl);
                }
                _tip.Attach(cell, d + "칸째: " + RewardName(r));
                // 받은 날은 빨간 도장 — 내용을 가리지 않는다
                if (done)
                {
                    // The stamp is added after the day number and art so it draws on top of them.
                    var stamp = new Icon(IconKind.Check, 26) { Tint = new Color32(0xE0, 0x39, 0x39, 0xFF) };
                    stamp.AddToClassList("attend-stamp");
                    stamp.pickingMode = PickingMode.Ignore;
                    cell.Add(stamp);
                }
                row.Add(cell);
            }
            month.Add(row);

            // 보너스 — 왼쪽은 연속, 오른쪽은 개근 (문장을 늘어놓으면 읽히지 않는다)
            var bonus = new VisualElement(); bonus.AddToClassList("attend-bonus");
            // Days until the next streak multiple. For example, with every 7 and streak 5 this
            // gives 2. At an exact multiple it gives the full 7, and `gotRow` covers that case. It
            // is 0 when no streak period is set.
            int need = m.streakEvery > 0 ? m.streakEvery - m.streak % m.streakEvery : 0;
            bool gotRow = m.streakEvery > 0 && m.streak > 0 && m.streak % m.streakEvery == 0;
            bonus.Add(AttendBonusBox("연속 " + m.streakEvery + "일", m.streakBonus,
                m.streak > 0
                    ? "지금 연속 " + m.streak + "일째" + (gotRow ? " — 받았어요!" : need == 1 ? " — 내일이면!" : " · " + need + "일 남음")
                    : "오늘 출석하면 1일째",
                m.streak > 0 && (gotRow || need <= 2)));
            bonus.Add(AttendBonusBox("개근 " + m.cells + "일", m.perfectBonus,
                m.perfectOk
                    ? (m.count >= m.cells ? "이달 개근 달성!" : "아직 하루도 안 빠졌어요")
                    : "이달은 빠진 날이 있어요",
                m.perfectOk));
            month.Add(bonus);

            // Names the reward of the next cell, `table[count]`. It stays empty once every cell is
            // filled.
            string answer = m.count < m.cells ? RewardName(m.table[m.count]) : "";
            var go = new Button(() => Act(() => _chat.Attend(), OpenQuests2))
            {
                // Three labels: done for today, a full month where only the streak bonus remains,
                // or the next cell number with its reward.
                text = m.today ? "오늘 출석 완료"
                     : m.count >= m.cells ? "출석하기 (연속 보너스만)"
                     : "출석하기 — " + (m.count + 1) + "칸째: " + answer
            };
            // Disabled after today's attendance so the server call can only be made once per day
            // from here.
            go.AddToClassList("quest-btn"); go.SetEnabled(!m.today);
            if (!m.today) go.AddToClassList("quest-btn-on");
            month.Add(go);
            _sheetBody.Add(month);
        }

        /// <summary>
        /// Gold amounts use grouped digits ("N0"). Items use their display name plus " ×n" when n
        /// is above 1.
        /// </summary>
        static string RewardName(RewardItem r) { return RewardName(r.id, r.n); }
        static string RewardName(string id, int n)
        {
            if (id == "gold") return n.ToString("N0") + " 골드";
            return Items.NameOf(id) + (n > 1 ? " ×" + n : "");
        }

        /// <summary>
        /// Makes a non-interactive coin icon of the given size. It loads the "ui/gold_coin"
        /// resource on each call.
        /// </summary>
        static VisualElement GoldCoin(float size)
        {
            var coin = new VisualElement();
            coin.pickingMode = PickingMode.Ignore;
            coin.style.width = size; coin.style.height = size;
            coin.style.flexShrink = 0;
            var tex = Resources.Load<Texture2D>("ui/gold_coin");
            if (tex != null)
            {
                coin.style.backgroundImage = new StyleBackground(tex);
                coin.style.backgroundSize = new BackgroundSize(BackgroundSizeType.Contain);
                return coin;
            }
            // Without the texture, a radius of half the size turns the square into a drawn circle
            // with a border and a "G".
            coin.style.borderTopLeftRadius = coin.style.borderTopRightRadius =
                coin.style.borderBottomLeftRadius = coin.style.borderBottomRightRadius = size / 2f;
            coin.style.backgroundColor = new Color(0.93f, 0.68f, 0.05f);
            coin.style.borderTopWidth = coin.style.borderBottomWidth =
                coin.style.borderLeftWidth = coin.style.borderRightWidth = 1.5f;
            var edge = new Color(0.55f, 0.36f, 0f);
            coin.style.borderTopColor = edge;
            coin.style.borderBottomColor = edge;
            coin.style.borderLeftColor = edge;
            coin.style.borderRightColor = edge;
            coin.style.alignItems = Align.Center;
            coin.style.justifyContent = Justify.Center;
            var g = new Label("G");
            g.pickingMode = PickingMode.Ignore;
            g.style.fontSize = size * 0.5f;
            g.style.unityFontDefinition = BoldFont;
            g.style.color = new Color(0.42f, 0.27f, 0f);
            // Zeroing margins and padding keeps the "G" centered inside the small circle.
            g.style.marginLeft = g.style.marginRight = g.style.marginTop = g.style.marginBottom = 0;
            g.style.paddingLeft = g.style.paddingRight = g.style.paddingTop = g.style.paddingBottom = 0;
            g.style.unityTextAlign = TextAnchor.MiddleCenter;
            coin.Add(g);
            return coin;
        }

        /// <summary>
        /// Builds one bonus panel. `ok` adds the highlight class. A null reward leaves only the
        /// title and status.
        /// </summary>
        VisualElement AttendBonusBox(string title, RewardItem rw, string status, bool ok)
        {
            var b = new VisualElement(); b.AddToClassList("attend-bb");
            if (ok) b.AddToClassList("attend-bb-ok");
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row; row.style.alignItems = Align.Center;
            var t = new Label(title + "  ");
            t.AddToClassList("attend-bb-t"); row.Add(t);
            if (rw != null)
            {
                if (rw.id == "gold") row.Add(GoldCoin(14));
                else { var art = new ItemArt(rw.id, 14); art.pickingMode = PickingMode.Ignore; row.Add(art); }
                var nm = new Label(" " + RewardName(rw));
                nm.AddToClassList("attend-bb-t"); row.Add(nm);
            }
            b.Add(row);
            var s = new Label(status);
            s.AddToClassList("attend-bb-s");
            s.style.whiteSpace = WhiteSpace.Normal; b.Add(s);
            return b;
        }

        void ShowCardPop(ItemShow c, bool toExchange, string note)
        {
            // Builds the item popup from the card's fields, then adds an optional note, an
            // optional exchange link and a close button.
            var box = MakePop(c.id, c.plus, c.opt, c.graded, c.roll, null, null, null, c.bon);
            box.AddToClassList("confirm");
            box.style.width = 340;
            if (!string.IsNullOrEmpty(note)) box.Add(HintRow(note));
            if (toExchange)
                box.Add(PopButton("거래소 →", () => { ClosePop(); OpenExchange(); }));
            var c2 = PopButton("닫기", ClosePop); c2.AddToClassList("confirm-no"); box.Add(c2);
            RowifyButtons(box);
            CenterOnRoot(box);
        }

        // ── 상대 방망이 보기 ──
        void OnPeek(string raw)
        {
            PeekMsg m;
            // Malformed JSON is ignored without a message.
            try { m = JsonUtility.FromJson<PeekMsg>(raw); } catch { return; }
            // Only keys still waiting in `_peekWait` are handled. Removing the entry means a
            // second reply for the same key is dropped.
            if (m == null || string.IsNullOrEmpty(m.key) || !_peekWait.TryGetValue(m.key, out var w)) return;
            _peekWait.Remove(m.key);
            // 갈아입어도 보여 주는 칸이므로 그 시점의 값을 쓰고, 못 찾았을 때도 내가 누른 행을 기준으로 보여 준다
            ItemShow card = m.found && m.card != null && !string.IsNullOrEmpty(m.card.id) ? m.card : w.Item1;
            if (card == null) return;
            ClosePop();
            // `Item2` from the waiting entry decides whether the exchange button appears. The note
            // is shown only when the server did not find the item.
            ShowCardPop(card, w.Item2, m.found ? null : "지금은 그 사람에게 없는 장비예요 — 그때 값입니다");
        }

        void OnMkHist(string raw)
        {
            MkHistMsg m;
            // A reply that fails to parse is dropped.
            try { m = JsonUtility.FromJson<MkHistMsg>(raw); } catch { return; }
            if (m == null) return;
            var box = NewPop();
            box.AddToClassList("confirm");
            box.style.width = 340;
            var t = new Label("거래 기록");
            t.AddToClassList("item-name"); box.Add(t);
            var sv = new ScrollView();
            sv.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            sv.style.maxHeight = 360;
            // Both sections write into the same ScrollView, so the player's own trades appear
            // above the global list. The boolean flag marks the player's own section.
            new MarketHistory { sv = sv, owner = this }.AddSection("내 거래", m.mine, true);
            new MarketHistory { sv = sv, owner = this }.AddSection("최근 거래 (전체)", m.all, false);
            box.Add(sv);
            var close = PopButton("닫기", ClosePop);
            close.AddToClassList("confirm-no");
            var row = new VisualElement(); row.AddToClassList("confirm-btns");
            row.Add(close); box.Add(row);
            CenterOnRoot(box);
        }

        // ── 화로 ──
        long FuelLeftSec()
        {
            if (_s.fuel == null) return 0;
            // `until` is in Unix milliseconds. The difference is truncated to whole seconds and
            // clamped at 0, so 90,500 ms left gives 90.
            return System.Math.Max(0, (_s.fuel.until - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) / 1000);
        }

        /// <summary>
        /// Burns one unit of the chosen fuel, then reopens the furnace popup.
        /// </summary>
        void FuelAct(string id)
        {
            // Saves the current `_reopen` before the action so it can be put back afterwards.
            var back = _reopen;
            // Declared first so the lambda can compare `_reopen` against itself.
            Action re = null;
            re = () =>
            {
                // Restores the saved builder only while `_reopen` still holds this delegate,
                // leaving any other assignment untouched.
                if (_reopen == re) _reopen = back;
                // While a toast is showing, the popup is deferred through `_afterToast` instead of
                // opening on top of it.
                if (_toast != null) { _afterToast = FuelPop; return; }
                FuelPop();
            };
            Act(() => _chat.Fuel(id, 1), re);
        }

        void FuelPop()
        {
            // Opens nothing until state is loaded and a fuel table exists.
            if (!_s.loaded || _s.fuel == null || _s.fuel.table == null) return;
            var f = _s.fuel;
            var box = NewPop();
            box.AddToClassList("confirm");
            box.style.width = 300;
            var t = new Label("화로");
            t.AddToClassList("item-name"); box.Add(t);
            // The multiplier uses "0.#", so 1.5 shows "1.5" and 2 shows "2".
            box.Add(HintRow("광석을 태우는 동안 채집 효율 ×" + f.mul.ToString("0.#")
                + " (접속·미접속·핫타임과 곱). 태울수록 시간이 더해지고 " + f.capH + "시간까지."));
            long left = FuelLeftSec();
            var st = new Label(left > 0 ? "타는 중 · " + Hours(TimeSpan.FromSeconds(left)) + " 남음" : "꺼져 있음");
            st.AddToClassList("fuel-left");
            if (left <= 0) st.AddToClassList("fuel-off");
            box.Add(st);
            foreach (var it in f.table)
            {
                var row = new VisualElement(); row.AddToClassList("fuel-row");
                row.Add(new ItemArt(it.id, 22));
                var info = new VisualElement();
                info.style.flexGrow = 1; info.style.flexShrink = 1; info.style.marginLeft = 6;
                var nm = new Label(Items.NameOf(it.id) + " " + it.n.ToString("N0") + "개 = "
                    + (it.hours % 1f == 0f ? ((int)it.hours).ToString() : it.hours.ToString("0.#")) + "시간");
                nm.AddToClassList("fuel-name"); nm.style.marginLeft = 0; info.Add(nm);
                var have = new Label("보유 " + it.have.ToString("N0") + "개");
                have.AddToClassList("fuel-sub");
                // The owned count turns red when it is below the amount one burn needs.
                if (it.have < it.n) have.style.color = new Color(0.85f, 0.30f, 0.30f);
                info.Add(have);
                row.Add(info);
                // A burn must not push the remaining time past the cap, with one second of slack.
                // For example, with a cap of 8 h and 7 h left, a 1 h fuel gives 28800 ≤ 28801 and
                // is allowed, while 2 h is not.
                bool canGo = it.have >= it.n && (left + it.hours * 3600) <= f.capH * 3600 + 1;
                string fid = it.id;
                var go = PopButton("태우기", () => FuelAct(fid));
                go.SetEnabled(canGo);
                row.Add(go);
                box.Add(row);
            }
            var close = PopButton("닫기", ClosePop); close.AddToClassList("item-btn-2");
            close.style.marginTop = 10; box.Add(close);
            CenterOnRoot(box);
        }

        // ── 닉네임 ──
        void NicknameDialog(bool first)
        {
            var box = NewPop();
            box.AddToClassList("confirm");
            box.style.width = 312;
            var t = new Label(first ? "닉네임을 정해 주세요" : "닉네임 변경");
            t.AddToClassList("item-name"); box.Add(t);
            // The first nickname is free and starts with an empty field. A rename charges
            // `renameCost` and is prefilled with the current name.
            long cost = first ? 0 : _s.renameCost;
            box.Add(HintRow(first ? "다른 사람에게 보이는 이름이에요. 2~12자." :
                "2~12자 · " + cost.ToString("N0") + " 골드 (지금 " + _s.gold.ToString("N0") + ")"));
            // `maxLength` enforces the 12-character upper bound. The 2-character minimum is not
            // checked in this dialog.
            var tf = new TextField { maxLength = 12, value = first ? "" : (_chat.MyName ?? "") };
            tf.AddToClassList("nick-field");
            box.Add(tf);
            // Shared by the button and the Enter key. Each call hands the field, cost and mode to
            // a new RenameDialog.
            void Submit() => new RenameDialog { tf = tf, owner = this, first = first, cost = cost }.Submit();
            var row = new VisualElement(); row.AddToClassList("confirm-btns");
            var go = PopButton(first ? "정하기" : "변경 (" + cost.ToString("N0") + " 골드)", Submit);
            row.Add(go);
            var no = PopButton(first ? "나중에" : "취소", ClosePop);
            no.AddToClassList("confirm-no"); row.Add(no);
            box.Add(row);
            // Registered in the trickle-down phase so Enter is caught before the field handles it.
            // StopPropagation then ends the event there.
            tf.RegisterCallback<KeyDownEvent>(e => { if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) { Submit(); e.StopPropagation(); } }, TrickleDown.TrickleDown);
            CenterOnRoot(box);
            // Focus is scheduled 60 ms later, so it runs after this method and CenterOnRoot have
            // returned.
            tf.schedule.Execute(() => tf.Focus()).ExecuteLater(60);
        }

        void RefreshAll()
        {
            SetView(_showTalk);
            RefreshStatus();
        }

        /// <summary>
        /// Estimates gold between server updates by adding gold from the gathering ticks that have
        /// passed since the last snapshot.
        /// </summary>
        long ShownGold()
        {
            if (!_s.loaded) return 0;
            // Uses the server's tick length when positive, otherwise the TickWatchingSeconds
            // value.
            float tick = _s.tickSeconds > 0f ? _s.tickSeconds : TickWatchingSeconds;
            float carry = _s.carry + _sinceProg;
            // Counts whole ticks passed. For example, with tick 60, carry 10 and `_sinceProg` 125,
            // this gives 135/60 = 2.
            int fired = carry > 0 ? (int)(carry / tick) : 0;
            float perMin = _s.PickTotal(PickOption.Gold) * _s.eff;
            // The fractional remainder is added before flooring. With perMin 3.4 and goldFrac 0.5
            // this gives 0.5 + 6.8 = 7.3, so 7 gold is added.
            return _s.gold + (long)Mathf.Floor(_s.goldFrac + fired * perMin);
        }

        static Color TierColor(int tier)
        {
            // Tiers below 5 map to rarity colors, with negatives clamped to 0. Tier 5 and above
            // use the near-black legendary color.
            if (tier < 5) return Rarities.Color((Rarity)Mathf.Clamp(tier, 0, 4));
            return new Color(0.06f, 0.06f, 0.08f); // 전설
        }

        int TierOfTitle(string name)
        {
            // Returns the tier of the first title whose name matches. Missing data, an empty name
            // or no match gives 0.
            if (_s.titles != null && _s.titles.list != null && !string.IsNullOrEmpty(name))
                foreach (var t in _s.titles.list) if (t.name == name) return t.tier;
            return 0;
        }
    }
}
