/*
 * Builds the ore market sheet and its trade dialogs, plus an equipment bulk-sell confirmation and
 * bag-ordering helpers. DrawOres appends a header with a live clock, one row per tradable ore and
 * a bulk-sell button to _sheetBody. Rows and their buttons open OreDialog, and the bulk button
 * opens OreBulkDialog. Each dialog previews gold amounts from Quote and the fee in _s, then sends
 * the trade through _chat via Act together with a follow-up view to open. State read from _s
 * (market, bag, gold, fees) is read when a view is built, and the clock timer is kept in _tkClock.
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
        // 광석 시세판 — 광석마다 한 줄에 가격·등락·매매 버튼을 그린다.
        void DrawOres()
        {
            // The market snapshot may be null before the first quote arrives, so every use below
            // checks mv.
            var mv = _s.market;
            var head = new VisualElement();
            head.AddToClassList("inv2-sec");
            head.style.marginTop = 2;
            var sec = new Label("광석 · 현재가"); sec.AddToClassList("inv2-sec-t"); head.Add(sec);
            // The clock label starts empty when a snapshot exists because LiveClock fills it
            // straight away.
            var clock = new Label(mv == null ? "시세를 받는 중…" : "");
            clock.AddToClassList("pr-clock"); clock.style.marginTop = 0; head.Add(clock);
            _sheetBody.Add(head);
            // 다음 시세 갱신까지 남은 시간(서버가 알려 줄 때) + 지금 시각
            void LiveClock()
            {
                // mv.next is compared with Unix milliseconds, so dividing by 1000 gives whole
                // seconds left; -1 means unknown. For example, next − now = 125 400 ms gives 125
                // s.
                long left = mv != null && mv.next > 0 ? (mv.next - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) / 1000 : -1;
                // Seconds become m:ss, so 125 shows as 2:05. When left is zero or negative, only
                // the local time is shown.
                clock.text = DateTime.Now.ToString("HH:mm:ss") + " 기준" + (left > 0 ? " · 다음 시세 " + (left / 60) + ":" + (left % 60).ToString("00") : "");
            }
            if (mv != null)
            {
                LiveClock();
                // The previous schedule is paused before a new one is stored, so redrawing the
                // sheet leaves one ticker running rather than several.
                _tkClock?.Pause();
                _tkClock = clock.schedule.Execute(LiveClock).Every(1000);   // 갱신 시각 글씨를 1초마다 고쳐 그린다
            }
            // This is the total sellable count across all listed ores, and it enables the
            // bulk-sell button below.
            int sellable = 0;
            foreach (var d in Items.All)
            {
                // An ore is listed only if it has a positive base price and drop value.
                // OreBulkDialog uses the same filter, so both views list the same ores.
                if (d.Kind != ItemKind.Ore || d.price <= 0f || d.drop <= 0f) continue;
                var id = d.id;
                int count = _s.CountItem(id);
                int left = _s.SellableOf(id);
                sellable += left;
                var row = mv?.Row(id);
                // Without a market row, both now and prev fall back to the base price, so TkChange
                // shows the flat dash.
                long price = row != null ? row.price : d.price;
                long prev = row != null ? row.prev : d.price;
                var tr = new VisualElement();
                tr.AddToClassList("ore-row");

                var ic = new VisualElement();
                ic.AddToClassList("ore-ib");
                ic.Add(new ItemArt(id, 26f));
                tr.Add(ic);

                var col = new VisualElement();
                col.AddToClassList("ore-col");
                var nm = new Label(d.name); nm.AddToClassList("ore-nm"); NameColor(nm, d.Rarity); col.Add(nm);
                // The sellable part appears only when fewer can be sold than are held. For
                // example, holding 30 with 20 sellable shows both figures, and holding 0 shows the
                // empty text.
                var hd = new Label(count > 0 ? count.ToString("N0") + "개 보유" + (left < count ? " · 팔 수 있는 " + left.ToString("N0") : "") : "없음");
                hd.AddToClassList("ore-hd"); col.Add(hd);
                tr.Add(col);

                var pc = new VisualElement();
                pc.AddToClassList("ore-pc");
                var pr = new Label(price.ToString("N0")); pr.AddToClassList("ore-pr"); pc.Add(pr);
                pc.Add(TkChange(price, prev, "ore-chg"));
                tr.Add(pc);

                var buy = new Button(() => OreDialog(id, false)) { text = "구매" };
                buy.AddToClassList("ore-act");
                tr.Add(buy);
                var sell = new Button(() => OreDialog(id, true)) { text = "판매" };
                sell.AddToClassList("ore-act"); sell.AddToClassList("ore-act-sell");
                // Sell is disabled at zero sellable, but Buy stays enabled here; OreDialog checks
                // gold and shop rules itself.
                sell.SetEnabled(left > 0);
                tr.Add(sell);

                // The mode is fixed when the row is drawn: holding any of the ore makes a plain
                // row click open the sell dialog, otherwise buy.
                bool sellFirst = count > 0;
                tr.RegisterCallback<ClickEvent>(e =>
                {
                    // Clicks on the row's own buttons also reach this row callback, so they are
                    // ignored here to avoid opening a second dialog.
                    if (e.target is Button) return;              // 매매 버튼은 제 일만
                    OreDialog(id, sellFirst);
                });
                _sheetBody.Add(tr);
                // This keys the row element by ore id, and a redraw replaces the earlier entry.
                _tkRows[id] = tr;
            }
            // 한 번에 팔기 — 팔 수 있는 광석을 한 자리에서 판다.
            var bulk = new Button(() => OreBulkDialog());
            bulk.AddToClassList("enh-go"); bulk.AddToClassList("shop-go");
            bulk.SetEnabled(sellable > 0);
            var bt = new Label("광석 일괄 판매"); bt.AddToClassList("enh-go-t"); bulk.Add(bt);
            _sheetBody.Add(bulk);
        }

        // 광석 일괄 판매 — 팔 광석을 토글로 거르고 한 번에 판다.
        void OreBulkDialog()
        {
            var overlay = NewPop();
            overlay.AddToClassList("confirm"); overlay.style.width = 340;
            var t = new Label("광석 일괄 판매"); t.AddToClassList("item-name"); overlay.Add(t);
            // The fee is a fraction; 0.05 displays as 5%.
            var from = new Label("팔지 않을 광석은 끄세요 · 수수료 " + (_s.fee * 100f).ToString("0") + "%");
            from.AddToClassList("item-meta"); overlay.Add(from);
            // These three maps share ore ids as keys: picks holds the on/off state, gets the net
            // gold for the full sellable amount, and counts that amount.
            var picks = new Dictionary<string, bool>();
            var gets = new Dictionary<string, long>();
            var counts = new Dictionary<string, int>();
            var list = new VisualElement();
            list.AddToClassList("ore-bulk");
            overlay.Add(list);
            var sum = new Label(); sum.AddToClassList("confirm-sum"); overlay.Add(sum);
            void Recalc()
            {
                long g = 0; int n = 0;
                // Only switched-on ores count, so turning one off removes both its gold and its
                // count from the total.
                foreach (var kv in gets) if (picks[kv.Key]) { g += kv.Value; n += counts[kv.Key]; }
                sum.text = n == 0 ? "팔 광석이 없어요" : n.ToString("N0") + "개 · 총 " + g.ToString("N0") + " 골드 받아요";
            }
            foreach (var d in Items.All)
            {
                if (d.Kind != ItemKind.Ore || d.price <= 0f || d.drop <= 0f) continue;
                int left = _s.SellableOf(d.id);
                if (left <= 0) continue;
                string oid = d.id;
                picks[oid] = true;
                counts[oid] = left;
                // Net gold is the sell-side quote for the whole sellable amount minus the fee,
                // rounded down. A 1 000 quote at fee 0.05 gives 950.
                gets[oid] = (long)Mathf.Floor(Quote(d, left, -1) * (1f - _s.fee));
                var row = new VisualElement();
                row.AddToClassList("ore-bulk-row");
                row.Add(new ItemArt(oid, 22f));
                var nm = new Label(d.name + " · " + left.ToString("N0") + "개"); nm.AddToClassList("confirm-name"); NameColor(nm, d.Rarity); row.Add(nm);
                var pr = new Label(gets[oid].ToString("N0")); pr.AddToClassList("confirm-price"); row.Add(pr);
                // The switch and the row click below both flip the same picks entry, then
                // recompute the total.
                var sw = Switch(true, () => { picks[oid] = !picks[oid]; Recalc(); });
                sw.style.marginLeft = 8; row.Add(sw);
                row.RegisterCallback<ClickEvent>(e =>
                {
                    // Without this check, a click on the switch would flip the entry once through
                    // the switch and again through the row, undoing itself.
                    if (e.target is Button) return;            // 토글 버튼은 제 일만
                    picks[oid] = !picks[oid]; Recalc();
                });
                list.Add(row);
            }
            // This runs once so the total is shown before any toggle is used.
            Recalc();
            var btns = new VisualElement(); btns.AddToClassList("confirm-btns");
            var ok = PopButton("판매", () =>
            {
                var items = new List<string>();
                // Each picked ore is sent as "id,count", using the full sellable count recorded
                // when the dialog opened.
                foreach (var kv in picks) if (kv.Value) items.Add(kv.Key + "," + counts[kv.Key].ToString());
                // OpenOres is passed as Act's follow-up view for this sale.
                Act(() => _chat.SellBulk(items), OpenOres);
            }); ok.AddToClassList("confirm-ok"); btns.Add(ok);
            var no = PopButton("취소", ClosePop); no.AddToClassList("confirm-no"); btns.Add(no);
            overlay.Add(btns);
            CenterOnRoot(overlay);
        }

        // 광석 구매·판매 창.
        void OreDialog(string id, bool sellMode, Action after = null)
        {
            // With no follow-up given, the dialog returns to the ore sheet.
            after = after ?? OpenOres;
            var d = Items.Get(id);
            if (d == null) return;
            long sell = OrePrice(d);
            int count = _s.CountItem(id);
            int bought = _s.BoughtOf(id);
            // Sellable here is held count minus the bought count.
            int sellable = count - bought;
            int maxBuy = MaxBuyable(d, _s.gold);
            // Buying is allowed only for ores with a drop value that are not marked noShop; other
            // items can still be sold.
            bool canBuy = d.Kind == ItemKind.Ore && d.drop > 0f && !d.noShop;
            // A positive QuoteK on the market row decides whether the hint about volume moving the
            // price is shown.
            bool impacts = d.Kind == ItemKind.Ore && QuoteK(_s.market?.Row(id)) > 0f;
            _s.AvgBuyOf(id);

            var overlay = NewPop();
            overlay.AddToClassList("confirm"); overlay.style.width = 312;
            var head = new VisualElement();
            head.AddToClassList("ore-dlg-head");
            head.Add(new ItemArt(id, 34f));
            var col = new VisualElement(); col.style.marginLeft = 8;
            var t = new Label(d.name + (sellMode ? " 판매" : " 구매")); t.AddToClassList("item-name"); NameColor(t, d.Rarity); col.Add(t);
            var from = new Label((d.Kind == ItemKind.Ore ? "시세 " : "고정값 ") + sell.ToString("N0") + " 골드 · " + count.ToString("N0") + "개 보유");
            from.AddToClassList("item-meta"); col.Add(from);
            head.Add(col);
            overlay.Add(head);

            // Sell mode starts at everything sellable. Buy mode starts at up to 10, limited by
            // affordability. Both start at no less than 1, so with maxBuy 0 the field shows 1 and
            // Refresh disables Buy.
            int qty = sellMode ? Mathf.Max(1, sellable) : Mathf.Max(1, Mathf.Min(10, maxBuy));

            var qtyRow = new VisualElement();
            qtyRow.AddToClassList("qty-row");
            var qtyLabel = new Label("수량"); qtyLabel.AddToClassList("qty-label");
            qtyRow.Add(qtyLabel);
            var minus = new Button { text = "−" }; minus.AddToClassList("qty-btn");
            qtyRow.Add(minus);
            var field = new TextField(); field.AddToClassList("qty-field");
            field.value = qty.ToString();
            qtyRow.Add(field);
            var plus = new Button { text = "+" }; plus.AddToClassList("qty-btn");
            qtyRow.Add(plus);
            var maxSell = new Button { text = "전부" }; maxSell.AddToClassList("qty-btn"); maxSell.AddToClassList("qty-max");
            maxSell.SetEnabled(sellable > 0);
            // Both max buttons are always built, but only the one matching the mode is added.
            if (sellMode) qtyRow.Add(maxSell);
            var maxBuyBtn = new Button { text = "최대" }; maxBuyBtn.AddToClassList("qty-btn"); maxBuyBtn.AddToClassList("qty-max");
            maxBuyBtn.SetEnabled(canBuy && maxBuy > 0);
            if (!sellMode) qtyRow.Add(maxBuyBtn);
            _tip.Attach(maxSell, "팔 수 있는 것 전부");
            _tip.Attach(maxBuyBtn, "골드로 살 수 있는 최대");
            overlay.Add(qtyRow);

            var buyLine = new Label(); buyLine.AddToClassList("ore-dlg-line");
            if (!sellMode) overlay.Add(buyLine);
            var sellLine = new Label(); sellLine.AddToClassList("ore-dlg-line");
            if (sellMode) overlay.Add(sellLine);
            var avgLine = new Label(); avgLine.AddToClassList("opt-hint");
            overlay.Add(avgLine);

            var btns = new VisualElement();
            btns.AddToClassList("confirm-btns");
            var buyBtn = PopButton("구매", null); buyBtn.AddToClassList("confirm-ok");
            var sellBtn = PopButton("판매", null); sellBtn.AddToClassList("confirm-ok");
            var no = PopButton("취소", ClosePop); no.AddToClassList("confirm-no");
            if (sellMode) btns.Add(sellBtn); else btns.Add(buyBtn);
            btns.Add(no);
            overlay.Add(btns);

            // 수량·금액 줄·단추를 지금 qty에 맞춘다(팔기는 팔 수 있는 만큼, 사기는 살 수 있는 만큼).
            void Refresh()
            {
                field.SetValueWithoutNotify(qty.ToString());
                // The sell preview is capped at what can be sold. With qty 50 and sellable 20, the
                // line quotes 20, while the sell button stays disabled because qty exceeds
                // sellable.
                int sq = Mathf.Min(qty, Mathf.Max(0, sellable));
                // This uses the same net formula as the bulk dialog: the sell-side quote minus the
                // fee, rounded down.
                long get = (long)Mathf.Floor(Quote(d, sq, -1) * (1f - _s.fee));
                sellLine.text = sq.ToString("N0") + "개 팔면 " + get.ToString("N0") + " 골드 (수수료 " + (_s.fee * 100f).ToString("0") + "%)";
                // The buy side passes 1 to Quote and shows the gross cost; no fee is applied to
                // it.
                long cost = Quote(d, qty, 1);
                buyLine.text = qty.ToString("N0") + "개 " + cost.ToString("N0") + " 골드 · 지금 " + _s.gold.ToString("N0");
                avgLine.text = impacts ? "많이 사고팔수록 시세가 움직여요" : "";
                // Both buttons need 1 ≤ qty ≤ limit, and Buy also needs canBuy. A zero from the
                // text field therefore disables both.
                sellBtn.SetEnabled(qty > 0 && qty <= sellable);
                buyBtn.SetEnabled(canBuy && qty > 0 && qty <= maxBuy);
            }
            // Stepping never goes below 1, even from a typed 0.
            void Nudge(int by) { qty = Mathf.Max(1, qty + by); Refresh(); }
            HoldRepeat(minus, () => Nudge(-1));
            HoldRepeat(plus, () => Nudge(1));
            maxSell.clicked += () => { qty = Mathf.Max(1, sellable); Refresh(); };
            maxBuyBtn.clicked += () => { qty = Mathf.Max(1, maxBuy); Refresh(); };
            field.RegisterValueChangedCallback(e =>
            {
                // Non-digit characters are removed before parsing, so "1a2" becomes 12. Empty
                // text, or a number too large for int, leaves v at 0.
                int v = 0; int.TryParse(new string(Array.FindAll(e.newValue.ToCharArray(), char.IsDigit)), out v);
                qty = v; Refresh();
            });
            // qty is read when the button is clicked, so the request sends the latest value set by
            // Refresh.
            buyBtn.clicked += () => Act(() => _chat.Buy(id, qty), after);
            sellBtn.clicked += () => Act(() => _chat.Sell(id, qty), after);
            Refresh();
            CenterOnRoot(overlay);
        }

        // 시세표 한 칸 — tk-cell 틀에 글씨를 놓는다.
        static Label TkCell(string text, string cls)
        {
            var lb = new Label(text);
            lb.AddToClassList("tk-cell"); lb.AddToClassList(cls);
            return lb;
        }
        // 시세와 이전 값을 견줘 얼마나 올랐는지/내렸는지.
        static Label TkChange(long now, long from, string cls)
        {
            string txt; string klass;
            // A non-positive previous value would make the percentage meaningless or divide by
            // zero, so it is shown as flat along with an unchanged price.
            if (from <= 0 || now == from) { txt = "—"; klass = "tk-flat"; }
            else { float pct = (now - from) * 100f / from; txt = (pct > 0 ? "▲ +" : "▼ ") + pct.ToString("0.#") + "%"; klass = pct > 0 ? "tk-up" : "tk-down"; }
            var lb = TkCell(txt, cls);
            lb.AddToClassList(klass);
            return lb;
        }

        // 지정한 등급 이하의 장비를 한 번에 파는 창 — 수수료를 뗀 값으로 얼마 받는지 먼저 보여 준다.
        void ConfirmSellBelow(Rarity max)
        {
            var overlay = NewPop();
            overlay.AddToClassList("confirm"); overlay.style.width = 312;
            var t = new Label(Rarities.Name(max) + " 이하 장비 일괄 판매"); t.AddToClassList("item-name"); overlay.Add(t);
            int cnt = 0; long tot = 0;
            var list = new ScrollView(ScrollViewMode.Vertical);
            list.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            list.AddToClassList("confirm-list");
            foreach (var stack in _s.bag)
            {
                var d = Items.Get(stack.id);
                // Only unlocked equipment with a positive price is listed.
                if (d == null || d.Kind != ItemKind.Equip || d.price <= 0 || stack.@lock) continue;
                // The rarity enum's numeric order decides "or below"; equal rarity is included.
                if ((int)d.Rarity > (int)max) continue;
                cnt += stack.count;
                // The payout per item is the price less the shop fee, truncated toward zero, and
                // the total multiplies it by stack size. For example, 999 at 0.1 gives 899 each.
                long got = (long)(d.price * (1f - _s.shopFee));
                tot += got * stack.count;
                var row = new VisualElement(); row.AddToClassList("confirm-row"); row.AddToClassList("confirm-row-link"); // 누르면 상세로
                row.Add(new ItemArt(stack.id, 18f));
                var nm = new Label(Items.NameOf(stack.id) + (stack.plus > 0 ? " +" + stack.plus : "")); nm.AddToClassList("confirm-name"); NameColor(nm, d.Rarity); row.Add(nm);
                var pr = new Label(got.ToString("N0")); pr.AddToClassList("confirm-price"); row.Add(pr);
                var capture = stack;
                // StopPropagation keeps the click on this row so that only the detail view opens.
                row.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); ShowDetailOver(capture); });
                list.Add(row);
            }
            overlay.Add(list);
            var sum = new Label(cnt + "개 · 총 " + tot.ToString("N0") + " 골드"); sum.AddToClassList("confirm-sum"); overlay.Add(sum);
            overlay.Add(HintRow("되돌릴 수 없습니다."));
            var btns = new VisualElement(); btns.AddToClassList("confirm-btns");
            int maxN = (int)max;
            // The listed rows are only a preview; the sale itself sends just the rarity limit as
            // an int, and then OpenItemShop is passed as the follow-up.
            var ok = PopButton("확인", () => Act(() => _chat.SellEquipBelow(maxN), OpenItemShop));
            ok.AddToClassList("confirm-ok"); btns.Add(ok);
            var no = PopButton("취소", ClosePop); no.AddToClassList("confirm-no"); btns.Add(no);
            overlay.Add(btns);
            CenterOnRoot(overlay);
        }
        /// <summary>
        /// Slots without a case here get the generic equipment label.
        /// </summary>
        static string SlotName(EquipSlot slot)
        {
            switch (slot)
            {
                case EquipSlot.Pickaxe: return "곡괭이"; case EquipSlot.Glove: return "장갑";
                case EquipSlot.Helmet: return "헬멧"; case EquipSlot.Belt: return "벨트";
                case EquipSlot.Necklace: return "목걸이"; case EquipSlot.Boots: return "신발";
                case EquipSlot.Pet: return "펫"; case EquipSlot.Costume: return "코스튬";
                default: return "장비";
            }
        }
        /// <summary>
        /// Returns bag indices in display order and leaves _s.bag itself unchanged. With _bagSort
        /// 0, the indices stay in stored order.
        /// </summary>
        List<int> BagOrder()
        {
            var idx = new List<int>();
            for (int i = 0; i < _s.bag.Count; i++) idx.Add(i);
            if (_bagSort == 0) return idx;
            idx.Sort((a, b) =>
            {
                // An item with no definition counts as rarity 0 and slot 99, so it sorts after
                // defined items of the same kind.
                var da = Items.Get(_s.bag[a].id); var db = Items.Get(_s.bag[b].id);
                int ea = BagEquipped(a), eb = BagEquipped(b);
                if (_bagSort == 1)                                      // 등급순 — 높은 쪽이 앞
                {
                    // b's rarity minus a's rarity is positive when b ranks higher, which puts
                    // higher rarity first.
                    int cr = (db != null ? db.rarity : 0) - (da != null ? da.rarity : 0);
                    if (cr != 0) return cr;
                    // The index with the larger BagEquipped value comes first; the same rule is
                    // used for kind order below.
                    if (ea != eb) return eb - ea;                        // 같은 등급이면 낀 것이 앞
                    int cp = _s.bag[b].plus - _s.bag[a].plus; if (cp != 0) return cp;
                }
                else                                                     // 종류순 — 낀 것이 갈래마다 앞서고, 같은 갈래는 등급순
                {
                    if (ea != eb) return eb - ea;
                    int cs = (da != null ? da.slot : 99) - (db != null ? db.slot : 99); if (cs != 0) return cs;
                    int cr = (db != null ? db.rarity : 0) - (da != null ? da.rarity : 0); if (cr != 0) return cr;
                }
                // Ties fall back to bag index, so items that compare equal keep their stored order
                // between redraws.
                return a - b;
            });
            return idx;
        }
    }
}
