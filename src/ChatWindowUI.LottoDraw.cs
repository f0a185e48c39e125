/*
 * Builds the ore-lottery shop tab and its popups from the state held in _lotto, and applies
 * incoming lottery and race messages. OnLotto parses a server message into _lotto, keeps the
 * earlier ticket list across same-round draw or result notices, redraws the shop when tab 4 is
 * open, and may raise the draw announcement. DrawLotto renders the jackpot, the countdown, the
 * prize tiers, this week's tickets and the buy button, and then passes the last result to
 * DrawLottoLast. LottoPickPop collects five of ten ores and sends the purchase as a chat command.
 * LottoTicketHint shows one bag ticket's picks and outcome.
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
        private void DrawLotto() { // 복권 탭: 누적 상금 표시판 + 사기 + 내 복권
            if (!_lottoRedraw) { _chat.Lotto(); } // 갱신 중 다시 그릴 때는 또 부르지 않는다(왕복 두 번 방지)
            // With no state yet, only a loading hint is shown. The request was already made above
            // unless this is a redraw.
            var v = _lotto; if (v == null) { _sheetBody.Add(HintRow("광석 복권을 불러오는 중…")); return; }
            // 누적 상금 표시판
            var pan = LottoCardBox(new Color(0.29f, 0.20f, 0.08f));
            pan.style.borderTopWidth = pan.style.borderBottomWidth = pan.style.borderLeftWidth = pan.style.borderRightWidth = 1.5f;
            pan.style.borderTopColor = pan.style.borderBottomColor = pan.style.borderLeftColor = pan.style.borderRightColor = new Color(1f, 0.83f, 0.36f, 0.6f);
            var prow = new VisualElement(); prow.style.flexDirection = FlexDirection.Row; prow.style.alignItems = Align.Center;
            var pcol = new VisualElement(); pcol.style.flexGrow = 1;
            // The ticket count is appended only when n is positive, formatted with group
            // separators, e.g. 1234 becomes "1,234장" under a culture that uses commas.
            pcol.Add(LottoLabel(v.label + " 누적 상금" + (v.n > 0 ? " · " + v.n.ToString("N0") + "장" : ""), 11, new Color(1f, 0.9f, 0.66f), true));
            var potNum = LottoLabel(v.pot.ToString("N0") + " 골드", 24, LottoGold, true);
            potNum.style.marginTop = 2; pcol.Add(potNum);
            var left = LottoLabel("", 11, new Color(1f, 0.9f, 0.66f), false);
            left.style.marginTop = 3; pcol.Add(left);
            // v.at is compared in seconds. If at minus now is 125.7, the int cast truncates it to
            // 125, which shows "2분 5초". A past draw time is clamped to 0 instead of going
            // negative.
            void UpdateLeft() { var r = (int)(v.at - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0); if (r < 0) r = 0; left.text = "다음 추첨까지 " + (r / 60) + "분 " + (r % 60) + "초"; }
            UpdateLeft();
            // The label's scheduler re-runs UpdateLeft every second, so the countdown ticks
            // without rebuilding the sheet.
            left.schedule.Execute(UpdateLeft).Every(1000);
            prow.Add(pcol);
            var ticketBox = new VisualElement(); ticketBox.style.width = 50; ticketBox.style.height = 50;
            ticketBox.style.backgroundImage = new StyleBackground(Resources.Load<Texture2D>("items/lotto_ticket"));
            prow.Add(ticketBox);
            pan.Add(prow); _sheetBody.Add(pan);
            var prize = new VisualElement(); prize.style.flexDirection = FlexDirection.Row;
            prize.style.marginBottom = 4;
            {
                void Tier(string name, string cond, long amount, string sub)
                {
                    var t = LottoCardBox(Color.white); t.style.flexGrow = 1; t.style.marginRight = 4;
                    t.Add(LottoLabel(name, 10, new Color(0.69f, 0.47f, 0f), true));
                    t.Add(LottoLabel(cond, 10, new Color(0.42f, 0.48f, 0.53f), false));
                    var an = LottoLabel(amount.ToString("N0"), 13, new Color(0.15f, 0.2f, 0.24f), true); an.style.marginTop = 2; t.Add(an);
                    t.Add(LottoLabel("골드", 9, new Color(0.6f, 0.65f, 0.7f), false));
                    var ss = LottoLabel(sub, 9, new Color(0.42f, 0.48f, 0.53f), false); ss.style.marginTop = 2; t.Add(ss);
                    prize.Add(t);
                }
                // First prize gets whatever the other two shares leave. With share2 0.15 and
                // share3 0.1, that is (1 - 0.25) * 100 = 75%.
                Tier("1등", "5개 모두", v.p1, "누적 상금 " + Mathf.RoundToInt((1 - v.share2 - v.share3) * 100) + "%");
                Tier("2등", "4개 + 보너스", v.p2, "누적 상금 " + Mathf.RoundToInt(v.share2 * 100) + "%");
                Tier("3등", "4개", v.p3, "누적 상금 " + Mathf.RoundToInt(v.share3 * 100) + "%");
                // prize[2] is the third tier card. Removing its right margin keeps the row flush
                // with the panel edge.
                prize[2].style.marginRight = 0;
            }
            _sheetBody.Add(prize);
            var rule = HintRow("광석 10종 중 5개 · 순서는 안 맞춰도 돼요 · 같은 등수는 나눠 갖고, 당첨자가 없으면 다음 주로 이월");
            rule.style.marginBottom = 6; _sheetBody.Add(rule);
            // 내 복권
            var mine = LottoCardBox(Color.white);
            var mineHead = new VisualElement(); mineHead.style.flexDirection = FlexDirection.Row; mineHead.style.marginBottom = 4;
            var mineTitle = LottoLabel("이번 주 내 복권", 13, new Color(0.15f, 0.2f, 0.24f), true); mineTitle.style.flexGrow = 1;
            mineHead.Add(mineTitle);
            // A null ticket list counts as zero bought.
            int bought = v.mine != null ? v.mine.Length : 0;
            mineHead.Add(LottoLabel(bought + " / " + v.perWeek + "장", 11, new Color(0.69f, 0.47f, 0.0f), true));
            mine.Add(mineHead);
            if (bought == 0) mine.Add(LottoLabel("아직 산 복권이 없어요", 11, new Color(0.6f, 0.65f, 0.7f), false));
            for (int i = 0; i < bought; i++)
            {
                var row = LottoRow(LottoParse(v.mine[i]), 24f, null); row.style.marginBottom = 3;
                mine.Add(row);
            }
            _sheetBody.Add(mine);
            var buy = PopButton(bought >= v.perWeek ? "이번 주는 다 샀어요" : "복권 사기 · " + v.price.ToString("N0") + " 골드", () => LottoPickPop());
            // The button is enabled only below the weekly limit and when gold covers the price. At
            // the limit its text also changes to say the week is used up.
            buy.AddToClassList("confirm-ok"); buy.SetEnabled(bought < v.perWeek && !(_s.gold < v.price));
            buy.style.marginBottom = 8; buy.style.alignSelf = Align.Stretch; buy.style.height = 38;
            _sheetBody.Add(buy);
            // 내가 산 복권의 추첨 결과
            if (v.last != null && v.last.r > 0) DrawLottoLast(v.last);
        }
        private void DrawLottoLast(LottoLast l)
        {
            var box = LottoCardBox(Color.white);
            var hr = new VisualElement(); hr.style.flexDirection = FlexDirection.Row; hr.style.alignItems = Align.Center; hr.style.marginBottom = 4;
            var ht = LottoLabel(l.label + " 추첨 결과", 13, new Color(0.15f, 0.2f, 0.24f), true); ht.style.flexGrow = 1; hr.Add(ht);
            // Either way the server is asked for the race: live while pending, otherwise the
            // stored recording.
            var play = new Button(new LottoLastCtx { owner = this, l = l }.Race) { text = l.pending ? "보러 가기" : "경주 다시 보기" };
            // The button text depends on pending: "보러 가기" during a live draw, "경주 다시 보기"
            // afterwards.
            play.AddToClassList("item-btn"); play.style.height = 24; play.style.fontSize = 11; hr.Add(play);
            box.Add(hr);
            // A pending draw stops here, so win, bonus, per and win2 are not read until the draw
            // has finished.
            if (l.pending) { box.Add(LottoLabel("지금 추첨 중이에요!", 11, new Color(0.69f, 0.47f, 0f), false)); _sheetBody.Add(box); return; }
            var winRow = new VisualElement(); winRow.style.flexDirection = FlexDirection.Row; winRow.style.alignItems = Align.Center; winRow.style.marginBottom = 4;
            foreach (var w in l.win) { var b = LottoBall(w, 26, true, false); b.style.marginRight = 3; winRow.Add(b); }
            var plus = LottoLabel("+", 14, new Color(0.42f, 0.48f, 0.53f), true); plus.style.marginLeft = 2; plus.style.marginRight = 4; winRow.Add(plus);
            winRow.Add(LottoBall(l.bonus, 26, true, true));
            box.Add(winRow);
            // Ranks are indexed 1 to 3, so per and win2 need at least four entries. A positive
            // payout shows the amount and, if known, the winner count; otherwise it shows "당첨자
            // 없음".
            for (int i = 1; i <= 3; i++) box.Add(LottoLabel(i + "등  " + (l.per[i] > 0 ? l.per[i].ToString("N0") + " 골드" + (l.win2[i] > 0 ? "  (" + l.win2[i] + "명)" : "") : "당첨자 없음"), 11, new Color(0.3f, 0.36f, 0.42f), false));
            if (l.carryNext > 0) box.Add(LottoLabel("이월 " + l.carryNext.ToString("N0") + " 골드", 11, new Color(0.75f, 0.22f, 0.17f), true));
            var plays = new List<int[]>();
            // The server's own ticket list for that round is preferred. Only when it is empty or
            // null does the next line fall back to bag tickets stamped with the same round and
            // holding picks.
            if (l.mine != null && l.mine.Length > 0) foreach (var s in l.mine) plays.Add(LottoParse(s));
            else foreach (var st in _s.bag) if (st != null && st.id == "lotto_ticket" && st.lr == l.r && st.lt != null) plays.Add(st.lt);
            foreach (var pk in plays)
            {
                // A rank of 0 or less means no prize and is shown as "꽝".
                int rk = LottoRank(pk, l.win, l.bonus);
                var row = new VisualElement(); row.style.flexDirection = FlexDirection.Row; row.style.alignItems = Align.Center; row.style.marginTop = 4;
                // This list passes the winning set, whereas the current-week list in DrawLotto
                // passes null.
                row.Add(LottoRow(pk, 20f, l.win));
                row.Add(LottoLabel(rk > 0 ? (rk + "등!") : "꽝", 12, rk > 0 ? new Color(0.75f, 0.22f, 0.17f) : new Color(0.6f, 0.65f, 0.7f), true));
                box.Add(row);
            }
            _sheetBody.Add(box);
        }
        /// <summary>
        /// Without lottery state there is no price or round label to show, so no popup opens.
        /// </summary>
        private void LottoPickPop() { if (_lotto == null) return;
            var p = NewPop(); p.AddToClassList("confirm"); p.style.width = 340;
            var ttl = new Label("광석 복권 고르기"); ttl.AddToClassList("item-name"); p.Add(ttl);
            p.Add(HintRow("광석 10종 중 5개 · 순서는 상관없어요 · " + _lotto.label));
            var grid = new VisualElement();
            grid.style.flexDirection = FlexDirection.Row; grid.style.flexWrap = Wrap.Wrap; grid.style.marginTop = 6; grid.style.width = 290; grid.style.alignSelf = Align.Center;
            var chosen = new VisualElement();
            chosen.style.flexDirection = FlexDirection.Row; chosen.style.justifyContent = Justify.Center; chosen.style.marginTop = 6; chosen.style.marginBottom = 8; chosen.style.height = 34;
            var sel = new List<int>();
            var cells = new List<VisualElement>();
            Button buy = null;
            // Each cell's badge shows its 1-based position in sel and gets a gold border when
            // picked. For example, sel [7, 2] puts "1" on cell 7 and "2" on cell 2, and every
            // other cell is cleared.
            void Refresh() { foreach (var c in cells) { var k = cells.IndexOf(c); var pos = sel.IndexOf(k); c.Q<Label>("lp-n").text = pos >= 0 ? (pos + 1).ToString() : ""; c.style.borderBottomColor = c.style.borderTopColor = c.style.borderLeftColor = c.style.borderRightColor = pos >= 0 ? new Color(1f, 0.83f, 0.36f, 0.6f) : new Color(0.867f, 0.9f, 0.933f); } };
            for (int k = 0; k < 10; k++)
            {
                // The copy gives each click closure its own index instead of the shared loop
                // variable.
                var i = k;
                var cell = new VisualElement();
                // The fifth cell of each row drops its right margin: 5 × 54 + 4 × 5 = 290, which
                // equals the grid width, so ten cells wrap into two rows of five.
                cell.style.width = 54; cell.style.height = 58; cell.style.marginRight = i % 5 == 4 ? 0 : 5; cell.style.marginBottom = 6;
                cell.style.alignItems = Align.Center; cell.style.justifyContent = Justify.Center;
                cell.style.borderTopLeftRadius = cell.style.borderTopRightRadius = cell.style.borderBottomLeftRadius = cell.style.borderBottomRightRadius = 10f;
                cell.style.borderTopWidth = cell.style.borderBottomWidth = cell.style.borderLeftWidth = cell.style.borderRightWidth = 1.5f;
                // PickingMode.Ignore lets clicks on the ore art fall through to the cell's
                // handler.
                cell.Add(new ItemArt(LottoOres[i], 30f) { pickingMode = PickingMode.Ignore });
                var nm = LottoLabel(Items.NameOf(LottoOres[i]), 9, new Color(0.42f, 0.48f, 0.53f), false); nm.style.marginTop = 1; cell.Add(nm);
                var num = LottoLabel("", 10, Color.white, true); num.name = "lp-n";
                num.style.position = Position.Absolute; num.style.top = -5; num.style.right = -4; num.style.width = 16; num.style.height = 16;
                num.style.unityTextAlign = TextAnchor.MiddleCenter; num.style.backgroundColor = new Color(0.91f, 0.66f, 0.16f);
                num.style.borderTopLeftRadius = num.style.borderTopRightRadius = num.style.borderBottomLeftRadius = num.style.borderBottomRightRadius = 8;
                cell.Add(num);
                // Toggle returns the list that becomes sel. Refresh reads the captured variable,
                // so it sees the reassigned list.
                cell.RegisterCallback<ClickEvent>(_ => { sel = TalleNo.Net.LottoPick.Toggle(sel, i); Refresh(); });
                cells.Add(cell); grid.Add(cell);
            }
            p.Add(grid);
            p.Add(chosen);
            var row2 = new VisualElement(); row2.AddToClassList("confirm-btns");
            // The auto button replaces the selection with LottoPick.Random's choice of 5 from the
            // ore count, using a new System.Random each time.
            var auto = PopButton("자동", () => { sel = TalleNo.Net.LottoPick.Random(LottoOres.Length, 5, new System.Random()); Refresh(); });
            auto.AddToClassList("confirm-no"); row2.Add(auto);
            var clear = PopButton("다시", () => { sel.Clear(); Refresh(); });
            clear.AddToClassList("confirm-no"); row2.Add(clear);
            buy = PopButton("구매 · " + _lotto.price.ToString("N0"), () =>
            {
                // Clicks are ignored unless exactly five ores are chosen. The popup closes before
                // the purchase command is sent through chat.
                if (sel.Count != 5) return; ClosePop();
                _chat.Send("!로또 구매 " + TalleNo.Net.LottoPick.Join(sel));
            });
            buy.AddToClassList("confirm-ok"); row2.Add(buy);
            p.Add(row2);
            Refresh(); CenterOnRoot(p);
        }
        private void LottoTicketHint(VisualElement pop, ItemStack st)
        { // 가방 안내창 — 고른 광석과 추첨 결과
            // A ticket without stored picks falls back to a plain label.
            if (st == null || st.lt == null || st.lt.Length == 0) { pop.Add(HintRow("광석 복권")); return; }
            var box = new VisualElement(); box.style.backgroundColor = new Color(0.96f, 0.97f, 0.98f);
            box.style.borderBottomLeftRadius = box.style.borderBottomRightRadius = box.style.borderTopLeftRadius = box.style.borderTopRightRadius = 10f;
            box.style.paddingLeft = box.style.paddingRight = box.style.paddingTop = box.style.paddingBottom = 8; box.style.marginTop = 6;
            box.Add(LottoLabel("내가 고른 광석", 11, new Color(0.15f, 0.2f, 0.24f), true));
            var last = _lotto != null ? _lotto.last : null;
            // Results are shown only when the latest draw is for this ticket's round, is finished,
            // and has all five winning ores. Otherwise the ticket is treated as waiting.
            bool drawn = last != null && last.r == st.lr && !last.pending && last.win != null && last.win.Length == 5;
            var row = LottoRow(st.lt, 28f, drawn ? last.win : null); row.style.marginTop = 5; row.style.marginBottom = 5; box.Add(row);
            // 이 표의 몇 주차 추첨인지
            var when = LottoLabelOf(st.lr);
            if (drawn)
            {
                int rk = LottoRank(st.lt, last.win, last.bonus);
                // rk indexes per directly, so per needs entries up to 3.
                box.Add(LottoLabel(when + " · " + (rk > 0 ? rk + "등 당첨! " + last.per[rk].ToString("N0") + " 골드 (지급함)" : "아쉽게 꽝"), 11, rk > 0 ? new Color(0.75f, 0.22f, 0.17f) : new Color(0.42f, 0.48f, 0.53f), true));
            }
            else box.Add(LottoLabel(when + " · " + LottoWhen() + " 추첨", 11, new Color(0.42f, 0.48f, 0.53f), false));
            box.Add(LottoLabel("5개 모두 1등 · 4개 + 보너스 2등 · 4개 3등", 10, new Color(0.55f, 0.6f, 0.65f), false));
            pop.Add(box);
            // When no state is loaded yet, a fetch is requested. This hint has already been built
            // in the undrawn form.
            if (_lotto == null) _chat.Lotto();
        }
        /// 몇 주차 추첨인지 읽기 좋은 말.
        private static string LottoLabelOf(int r)
        {
            // Zero or negative rounds have no readable week.
            if (r <= 0) return "광석 복권";
            // r keeps the month in the hundreds digits and a day-like number in the last two. For
            // r = 321 this gives mo 3 and w 21, and CeilToInt(21 / 7f) = 3, so the text is "3월
            // 3주차". A w of 8 gives week 2.
            int mo = r / 100 % 100, w = r % 100;
            return mo + "월 " + Mathf.CeilToInt(w / 7f) + "주차";
        }
        private void OnLotto(string raw)
        {
            // JsonUtility throws on malformed text, and such a message is dropped silently.
            LottoMsg m; try { m = JsonUtility.FromJson<LottoMsg>(raw); } catch { return; }
            // A message without a state payload leaves _lotto unchanged.
            if (m == null || m.v == null) return;
            // 같은 회차의 draw/result 알림이 mine 없이 오면 있던 mine을 지우지 않는다
            if ((m.v.mine == null || m.v.mine.Length == 0) && _lotto != null && _lotto.r == m.v.r && (m.ev == "draw" || m.ev == "result")) m.v.mine = _lotto.mine;
            // The incoming state replaces the old one entirely, apart from the ticket list carried
            // over above.
            _lotto = m.v;
            // The shop is rebuilt only while the sheet is open on tab 4. The flag stops that
            // redraw from fetching again, and finally clears it even if OpenShop throws.
            if (_sheet.ClassListContains("open") && _sheetTitleText != null && _sheetTitleText.StartsWith("상점") && _shopTab == 4) { _lottoRedraw = true; try { OpenShop(); } finally { _lottoRedraw = false; } }
            // Only "draw" events raise the announcement popup, which reads the just-stored _lotto.
            if (m.ev == "draw") LottoAnnounce();
            // A result triggers one refetch, skipped while logged out or frozen.
            if (m.ev == "result" && _loggedIn && !_frozen) _chat.Lotto(); // 추첨 결과를 다시 받아 화면에 반영
        }
        /// 추첨을 알리고 경주를 볼지 묻는다.
        private void LottoAnnounce()
        {
            // The player's opt-out preference, or missing last-draw data, suppresses the popup.
            if (PlayerPrefs.GetInt(PrefLottoNoPop, 0) == 1 || _lotto == null || _lotto.last == null) return;
            // Counts bag tickets stamped with the announced round, for the optional "내 복권 N장"
            // prefix.
            int mine = 0; foreach (var st in _s.bag) if (st != null && st.id == "lotto_ticket" && st.lr == _lotto.last.r) mine++;
            var p = NewPop(); p.AddToClassList("confirm"); p.style.width = 300;
            var t = new Label("광석 복권 · " + _lotto.last.label); t.AddToClassList("item-name"); p.Add(t);
            p.Add(LottoLabel("지금 추첨을 시작해요!", 16, new Color(0.69f, 0.47f, 0f), true));
            p.Add(HintRow((mine > 0 ? "내 복권 " + mine + "장 · " : "") + "광석 공 경주로 당첨 광석 다섯을 뽑아요.\n보지 않아도 결과는 채팅방과 지급함으로 와요."));
            var row = new VisualElement(); row.AddToClassList("confirm-btns");
            var no = PopButton("안 볼래요", () => ClosePop()); no.AddToClassList("confirm-no"); row.Add(no);
            // Closing first, then requesting the race, keeps the announcement from staying over
            // the race view.
            var ok = PopButton("보기", () => { ClosePop(); _chat.LottoRace(); }); ok.AddToClassList("confirm-ok"); row.Add(ok);
            p.Add(row);
            var nag = new Toggle("다음부터 추첨 팝업 띄우지 않기") { value = false };
            nag.style.marginTop = 6; nag.style.fontSize = 11;
            // The choice is saved at once, so it persists even if the popup is dismissed another
            // way.
            nag.RegisterValueChangedCallback(e => { PlayerPrefs.SetInt(PrefLottoNoPop, e.newValue ? 1 : 0); PlayerPrefs.Save(); });
            p.Add(nag); CenterOnRoot(p);
        }
        private void OnLottoRace(string raw)
        {
            LottoRaceMsg m; try { m = JsonUtility.FromJson<LottoRaceMsg>(raw); } catch { return; }
            // A race is played only when the race, the stage and a non-empty recording are all
            // present.
            if (m == null || m.race == null || m.stage == null || string.IsNullOrEmpty(m.race.rec)) return;
            LottoRaceFx(m);
        }
    }
}
