/*
 * Builds the exchange and market popups for the chat window: posting a bag item with quantity and
 * price fields, the offline reward summary, the bulk-sell tier picker, the ore price table with
 * its chart, and client-side price quotes. PostDialog holds quantity and price in captured locals
 * that field callbacks keep updated, and it checks the bag slot again before the post request goes
 * through Act. OnMarket replaces the shared snapshot in _s.market and rebuilds whichever sheet
 * shows prices; OrePrice, QuoteMult, Quote and MaxBuyable all read that snapshot. Both popups are
 * placed by CenterOnRoot once layout has resolved.
 */
using System;
using TalleNo.Core;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>
        /// Opens a confirm popup for bag slot at. It returns without a message for an out-of-range
        /// index or an item with no definition. Equipment is posted one piece at a time; every
        /// other kind is handled as a stack with a quantity row.
        /// </summary>
        private void PostDialog(int at)
        {
            if (at < 0 || at >= _s.bag.Count) return;
            ItemStack st = _s.bag[at];
            ItemDef d = Items.Get(st.id);
            if (d == null) return;
            bool stack = d.Kind != ItemKind.Equip;
            // For ores only the count from SellableOf may be posted, so canPost can be below
            // st.count; other stacks may post the whole count. A stack with nothing postable stops
            // here with a system message.
            int lots = d.Kind == ItemKind.Ore ? _s.SellableOf(st.id) : st.count;
            if (stack && lots <= 0) { Sys("상점에서 산 광석은 거래소에 올릴 수 없습니다."); return; }
            int canPost = lots;
            int qty = stack ? lots : 1;
            // The default price is the unit price times qty, cast to int and floored at 1. For
            // example, ore quoted at 120 with 5 postable gives 600.
            long price = Mathf.Max(1, (int)(OrePriceOrBase(d) * qty));
            // The fee falls back to 0.05 when no exchange data is loaded in _mk; it only feeds the
            // proceeds line drawn by Recv.
            float fee = _mk != null ? _mk.fee : 0.05f;
            var c = NewPop();
            c.AddToClassList("confirm");
            c.style.width = 312;
            var head = new VisualElement();
            head.AddToClassList("ore-dlg-head");
            head.Add(new ItemArt(st.id, 34));
            var body = new VisualElement();
            body.style.marginLeft = 8;
            var dn = new Label(d.name + (st.plus > 0 ? " +" + st.plus : ""));
            dn.AddToClassList("item-name");
            NameColor(dn, d.Rarity);
            body.Add(dn);
            // Cash items show the held count, equipment shows rarity and shop price, and stacks
            // show the held count, the postable count when it is lower, and the current unit
            // price.
            var dm = new Label(d.Kind == ItemKind.Cash
                ? st.count.ToString("N0") + "개 보유 · 비매품"
                : !stack
                    ? Rarities.Name(d.Rarity) + " · 상점값 " + d.price.ToString("N0")
                    : st.count.ToString("N0") + "개 보유"
                        + (canPost < st.count ? " · 올릴 수 있는 " + canPost.ToString("N0") + "개" : "")
                        + " · 상점 시세 " + OrePriceOrBase(d).ToString("N0"));
            dm.AddToClassList("item-meta");
            body.Add(dm);
            MkLast last = null;
            // The first entry in _mk.last with the same item id is used as the last trade.
            if (_mk != null && _mk.last != null)
                foreach (MkLast l in _mk.last)
                    if (l.id == st.id) { last = l; break; }
            // For stacks the last price is marked as per unit; for equipment the traded
            // enhancement level is shown when above zero.
            var lastLine = new Label(last != null
                ? "최근 거래가 " + last.price.ToString("N0") + (stack ? " (개당)" : last.plus > 0 ? " (+" + last.plus + ")" : "")
                  + " · " + Ago(last.at)
                : "최근 거래 없음");
            lastLine.AddToClassList("item-meta");
            if (last != null) lastLine.style.color = new Color(0.16f, 0.5f, 0.85f);
            body.Add(lastLine);
            head.Add(body);
            c.Add(head);
            TextField qf = null;
            if (stack)
            {
                var qrow = new VisualElement();
                qrow.AddToClassList("qty-row");
                var ql = new Label("개수");
                ql.AddToClassList("qty-label");
                qrow.Add(ql);
                var mn = new Button { text = "−" };
                mn.AddToClassList("qty-btn");
                qrow.Add(mn);
                qf = new TextField();
                qf.AddToClassList("qty-field");
                qf.value = qty.ToString();
                qrow.Add(qf);
                var mx = new Button { text = "+" };
                mx.AddToClassList("qty-btn");
                qrow.Add(mx);
                var mxAll = new Button { text = "전부" };
                mxAll.AddToClassList("qty-btn");
                mxAll.AddToClassList("qty-max");
                qrow.Add(mxAll);
                c.Add(qrow);
                // Holding minus steps down to no less than 1 and plus steps up to no more than
                // canPost; if the field text does not parse, both do nothing.
                HoldRepeat(mn, () => { int n; if (Int32.TryParse(qf.value, out n)) qf.value = Mathf.Max(1, n - 1).ToString(); });
                HoldRepeat(mx, () => { int n; if (Int32.TryParse(qf.value, out n)) qf.value = Mathf.Min(canPost, n + 1).ToString(); });
                mxAll.clicked += () => qf.value = canPost.ToString();
                // Text that does not parse or is below 1 is ignored, so qty and price keep their
                // old values. Values above canPost are written back as canPost without raising
                // another change. A valid edit resets price to unit price times n, dropping any
                // typed price; with a unit price of 120, typing 3 gives 360.
                qf.RegisterValueChangedCallback(e =>
                {
                    int n;
                    if (!Int32.TryParse(e.newValue, out n) || n < 1) return;
                    if (n > canPost) { qf.SetValueWithoutNotify(canPost.ToString()); n = canPost; }
                    qty = n; price = Mathf.Max(1, (int)(OrePriceOrBase(d) * n));
                });
            }
            var prow = new VisualElement();
            prow.AddToClassList("qty-row");
            var pl = new Label(stack ? "묶음 값" : "값");
            pl.AddToClassList("qty-label");
            prow.Add(pl);
            var pf = new TextField();
            pf.AddToClassList("qty-field");
            pf.AddToClassList("qty-wide");
            pf.value = price.ToString();
            prow.Add(pf);
            var pu = new Label("골드");
            pu.AddToClassList("qty-label");
            prow.Add(pu);
            c.Add(prow);
            Label recv = new Label();
            recv.AddToClassList("ore-dlg-line");
            c.Add(recv);
            // Only a parseable positive value replaces price; otherwise the old price stays, but
            // the proceeds line is still redrawn.
            pf.RegisterValueChangedCallback(e =>
            {
                long p;
                if (Int64.TryParse(e.newValue, out p) && p > 0) price = p;
                Recv();
            });
            // net is floor(price × (1 − fee)) worked out in decimal. With price 600 and fee 0.05
            // it is 570, and for 5 items the per-item figure is 570 / 5 = 114 by integer division.
            void Recv()
            {
                long net = Convert.ToInt64(Math.Floor(price * (1m - (decimal)fee)));
                recv.text = !stack
                    ? "팔리면 " + net.ToString("N0") + "골드"
                    : qty.ToString("N0") + "개 팔리면 " + net.ToString("N0") + "골드"
                      + (qty > 1 ? " · 개당 " + (net / qty).ToString("N0") : "");
            }
            Recv();
            // Registered after the callback at 85, this copies the quantity-derived price into the
            // price field; that field's own callback then redraws the proceeds as well. For
            // equipment qf is null and nothing is registered.
            qf?.RegisterValueChangedCallback(e => { pf.value = price.ToString(); Recv(); });
            var pbtns = new VisualElement();
            pbtns.AddToClassList("confirm-btns");
            var ok = PopButton("올리기", () =>
            {
                // The bag can change while the dialog is open, so the slot must still hold the
                // same item id before it is posted.
                if (at >= _s.bag.Count || _s.bag[at].id != st.id) { ClosePop(); Sys("가진 것이 바뀌었습니다."); return; }
                long p;
                // Price text that does not parse or is not positive falls back to the default unit
                // price times qty.
                if (!Int64.TryParse(pf.value, out p) || p <= 0) p = Mathf.Max(1, (int)(OrePriceOrBase(d) * qty));
                if (stack)
                {
                    int n = 1;
                    // If parsing fails, TryParse sets n to 0, and the clamp below turns it into 1.
                    if (qf != null) Int32.TryParse(qf.value, out n);
                    n = Mathf.Clamp(n, 1, ItemLimits.Max);
                    // canPost was captured when the dialog opened, so a larger quantity here
                    // closes the popup with the same message as a changed bag.
                    if (n > canPost) { ClosePop(); Sys("가진 것이 바뀌었습니다."); return; }
                    // A stack whose slot has eLocked above zero is refused here.
                    if (_s.bag[at].eLocked > 0) { ClosePop(); Sys("강화 보호가 걸린 제련석은 팔 수 없습니다."); return; }
                    // The post request for slot at, with quantity n and price p, is handed to Act,
                    // which also receives OpenExchange.
                    Act(() => _chat.MkPost(at, n, p), OpenExchange);
                }
                else
                {
                    int n = 1;
                    // For equipment qf is null, so n stays 1 and is then clamped to the slot's
                    // count.
                    if (qf != null) Int32.TryParse(qf.value, out n);
                    n = Mathf.Clamp(n, 1, _s.bag[at].count);
                    Act(() => _chat.MkPost(at, n, p), OpenExchange);
                }
                // The popup closes and the status refreshes right after Act is called, whatever
                // the request's result.
                ClosePop();
                RefreshStatus();
            });
            ok.AddToClassList("confirm-ok");
            pbtns.Add(ok);
            var pno = PopButton("취소", ClosePop);
            pno.AddToClassList("confirm-no");
            pbtns.Add(pno);
            c.Add(pbtns);
            CenterOnRoot(c);
        }

        /// <summary>
        /// Ores use the live market price through OrePrice, and every other kind uses the item's
        /// fixed price.
        /// </summary>
        private long OrePriceOrBase(ItemDef d)
        {
            return d.Kind == ItemKind.Ore ? OrePrice(d) : d.price;
        }

        /// <summary>
        /// Shows what was earned while away: the elapsed time, the offline efficiency as a rounded
        /// percentage (0.75 shows as 75), the gold, a crit count only when above zero, and one cell
        /// per drop. Drops that are null or have no id are skipped.
        /// </summary>
        private void OfflinePop(int seconds, long gold, int crits, Drop[] drops)
        {
            var c = NewPop();
            c.AddToClassList("confirm");
            c.AddToClassList("offline-pop");
            c.style.width = 312;
            var t = new Label("오프라인 보상");
            t.AddToClassList("item-name");
            c.Add(t);
            var m = new Label("자리를 비운 " + Hours(TimeSpan.FromSeconds(seconds)) + " 동안 캔 것 (효율 "
                              + Mathf.RoundToInt(_s.effOff * 100) + "%)");
            m.AddToClassList("item-meta");
            m.style.whiteSpace = WhiteSpace.Normal;
            c.Add(m);
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.FlexEnd;
            row.style.marginTop = 8;
            var g = new Label("+" + gold.ToString("N0") + " 골드");
            g.AddToClassList("offline-gold");
            g.style.marginTop = 0;
            row.Add(g);
            if (crits > 0)
            {
                var crit = new Label("크리티컬 " + crits + "번");
                crit.AddToClassList("offline-crit");
                row.Add(crit);
            }
            c.Add(row);
            if (drops != null && drops.Length > 0)
            {
                var drow = new VisualElement();
                drow.AddToClassList("offline-drops");
                foreach (Drop d in drops)
                {
                    if (d == null || string.IsNullOrEmpty(d.id)) continue;
                    VisualElement cell = MakeCell(d.id, null, d.count, 28, 0, false, 0);
                    cell.AddToClassList("offline-drop");
                    _tip.Attach(cell, Items.NameOf(d.id) + " ×" + d.count, null);
                    drow.Add(cell);
                }
                c.Add(drow);
            }
            var btns = new VisualElement();
            btns.AddToClassList("confirm-btns");
            var ok = PopButton("확인", ClosePop);
            ok.AddToClassList("confirm-ok");
            btns.Add(ok);
            c.Add(btns);
            CenterOnRoot(c);
        }

        /// <summary>
        /// Adds the popup to the root and blocks input behind it through AddBlock. On every
        /// geometry change it centers the popup using its resolved size and makes it visible. For a
        /// root 800 wide and a popup 312 wide, left becomes 244.
        /// </summary>
        private void CenterOnRoot(VisualElement pop)
        {
            _root.Add(pop);
            AddBlock(_root, pop);
            pop.RegisterCallback<GeometryChangedEvent>(e =>
            {
                pop.style.left = ((_root.layout.width - pop.resolvedStyle.width) / 2f).ToPx();
                pop.style.top = ((_root.layout.height - pop.resolvedStyle.height) / 2f).ToPx();
                pop.style.visibility = Visibility.Visible;
            });
        }

        /// <summary>
        /// Draws one button per Rarity in enum value order. Each button is disabled when its count
        /// is zero, and _reopen is set so the sheet can rebuild itself.
        /// </summary>
        private void OpenSellEquip()
        {
            OpenSheet("일괄 판매  ·  등급 고르기");
            _reopen = () => OpenSellEquip();
            var grid = new VisualElement();
            grid.AddToClassList("mk-tiers");
            foreach (Rarity rTmp in Enum.GetValues(typeof(Rarity)))
            {
                Rarity r = rTmp;
                int cnt = 0;
                foreach (ItemStack s in _s.bag)
                {
                    ItemDef d = Items.Get(s.id);
                    // Counts are cumulative. Each tier includes every sellable equipment item of
                    // its rarity or lower in enum order. Items with price 0 and locked ones are left out.
                    if (d != null && d.Kind == ItemKind.Equip && d.price > 0 && !s.@lock && d.Rarity <= r) cnt += s.count;
                }
                Button b = new Button(() => ConfirmSellBelow(r)) { text = Rarities.Name(r) + " 이하" + (cnt > 0 ? "  " + cnt : "") };
                b.AddToClassList("mk-tier");
                b.style.borderLeftColor = b.style.borderRightColor = b.style.borderBottomColor = b.style.borderTopColor = Rarities.Color(r);
                NameColor(b, r);
                b.SetEnabled(cnt > 0);
                grid.Add(b);
            }
            _sheetBody.Add(grid);
            var hint = new Label("끼고 있는 장비는 팔리지 않습니다. 숫자는 팔릴 개수이고, 누르면 무엇이 팔릴지 먼저 보여줍니다.");
            hint.AddToClassList("hint");
            _sheetBody.Add(hint);
        }

        /// <summary>
        /// Bad JSON, a null result or an empty row list are dropped, and the previous snapshot
        /// stays in place. Otherwise the snapshot is swapped. An open price sheet is rebuilt; if
        /// instead the shop is open on tab 1, the ore list is rebuilt.
        /// </summary>
        private void OnMarket(string raw)
        {
            MarketView m;
            try { m = JsonUtility.FromJson<MarketView>(raw); } catch { return; }
            if (m == null || m.rows == null || m.rows.Length == 0) return;
            MarketView old = _s.market;
            _s.market = m;
            if (_sheetTitleText != null && _sheetTitleText.StartsWith("광석 시세"))
            {
                OpenPrices();
                return;
            }
            if (_sheetTitleText != null && _sheetTitleText.StartsWith("상점") && _shopTab == 1)
            {
                OpenOres();
                // Only rows that existed in the previous snapshot with a different price flash;
                // there is no flashing on the first snapshot.
                if (old != null)
                    foreach (MarketRow r in m.rows)
                    {
                        MarketRow o = old.Row(r.id);
                        if (o != null && o.price != r.price) FlashRow(r.id);
                    }
            }
        }

        /// <summary>
        /// Adds tk-flash to the row for 900 ms. Ids with no row in _tkRows are ignored.
        /// </summary>
        private void FlashRow(string id)
        {
            VisualElement row;
            if (!_tkRows.TryGetValue(id, out row)) return;
            row.AddToClassList("tk-flash");
            row.schedule.Execute(() => row.RemoveFromClassList("tk-flash")).ExecuteLater(900);
        }

        /// <summary>
        /// Rebuilds the price sheet and clears _tkRows so PriceTable can refill it. Until a
        /// snapshot arrives, a waiting label is shown. The two tabs set _priceSpan to 0 or 1 and
        /// rebuild, and an open chart raises the sheet's max height to 90 percent.
        /// </summary>
        private void OpenPrices()
        {
            OpenSheet("광석 시세");
            _reopen = () => OpenPrices();
            _tkRows.Clear();
            MarketView m = _s.market;
            if (m == null || m.rows == null)
            {
                var wait = new Label("시세를 받는 중…");
                wait.AddToClassList("hint");
                _sheetBody.Add(wait);
                return;
            }
            var tabs = new VisualElement();
            tabs.AddToClassList("bag-tabs");
            var h1 = new Button(() => { _priceSpan = 0; OpenPrices(); }) { text = "1시간" };
            h1.AddToClassList("bag-tab");
            if (_priceSpan == 0) h1.AddToClassList("bag-tab-on");
            tabs.Add(h1);
            var h12 = new Button(() => { _priceSpan = 1; OpenPrices(); }) { text = "12시간" };
            h12.AddToClassList("bag-tab");
            if (_priceSpan == 1) h12.AddToClassList("bag-tab-on");
            h12.style.marginLeft = 4;
            tabs.Add(h12);
            _sheetTool.Add(tabs);
            if (_mkChart) _sheet.style.maxHeight = Length.Percent(90);
            _sheetBody.Add(PriceTable(m));
            var go = new Button(() => OpenOres()) { text = "광석 거래로" };
            go.AddToClassList("enh-go");
            go.AddToClassList("shop-go");
            _sheetBody.Add(go);
        }

        /// <summary>
        /// Adds one row for each ore with a positive price and drop value. When the snapshot has no
        /// row for it, the current, previous and base prices all fall back to the definition price,
        /// so both change columns show no movement. A click goes to PriceRow.OnClick. A chart card
        /// is added under the row only when the chart is open for that ore and a market row exists.
        /// </summary>
        private VisualElement PriceTable(MarketView mv)
        {
            var t = new VisualElement();
            t.AddToClassList("pr-table");
            var head = new VisualElement();
            head.AddToClassList("pr-head");
            head.Add(TkCell("광석", "pr-name"));
            head.Add(TkCell("현재가", "pr-price"));
            head.Add(TkCell("등락", "pr-chg"));
            head.Add(TkCell("기준 대비", "pr-base"));
            t.Add(head);
            foreach (ItemDef d in Items.All)
            {
                if (d.Kind != ItemKind.Ore || d.price <= 0 || d.drop <= 0) continue;
                MarketRow row = mv.Row(d.id);
                long now = row != null ? row.price : d.price;
                long prev = row != null ? row.prev : d.price;
                long baseP = row != null ? row.basePrice : d.price;
                bool open = _mkChart && _chartOre == d.id;
                var line = new VisualElement();
                line.AddToClassList("pr-row");
                if (open) line.AddToClassList("pr-row-on");
                var ib = new VisualElement();
                ib.AddToClassList("pr-ib");
                ib.Add(new ItemArt(d.id, 22));
                line.Add(ib);
                var nm = TkCell(d.name, "pr-name");
                NameColor(nm, d.Rarity);
                line.Add(nm);
                line.Add(TkCell(now.ToString("N0"), "pr-price"));
                line.Add(TkChange(now, prev, "pr-chg"));
                line.Add(TkChange(now, baseP, "pr-base"));
                string id = d.id;
                line.RegisterCallback<ClickEvent>(new PriceRow { id = id, board = new PriceBoard { owner = this, mv = mv } }.OnClick);
                t.Add(line);
                _tkRows[d.id] = line;
                if (open && row != null)
                    t.Add(ChartCard(row, d));
            }
            var clock = new Label();
            clock.AddToClassList("pr-clock");
            t.Add(clock);
            Action tick = () => clock.text = DateTime.Now.ToString("HH:mm:ss") + " 기준";
            tick();
            // The previous table's clock is paused before a new one is scheduled, so only the
            // newest clock updates each second.
            _tkClock?.Pause();
            _tkClock = clock.schedule.Execute(() => tick()).Every(1000);
            return t;
        }

        /// <summary>
        /// History needs at least two points; otherwise a flat two-point line at the current price
        /// is drawn. The window keeps the last 12 points for one hour or 144 for twelve hours. With
        /// 200 points in the twelve-hour view, indices 56 to 199 are kept. High and low come from
        /// that window.
        /// </summary>
        private VisualElement ChartCard(MarketRow row, ItemDef def)
        {
            var card = new VisualElement();
            card.AddToClassList("pr-chart");
            long[] h = row.hist != null && row.hist.Length >= 2 ? row.hist : new[] { row.price, row.price };
            int want = _priceSpan == 0 ? 12 : 144;
            if (h.Length > want)
            {
                long[] tail = new long[want];
                Array.Copy(h, h.Length - want, tail, 0, want);
                h = tail;
            }
            long hi = long.MinValue, lo = long.MaxValue;
            foreach (long x in h) { if (x < lo) lo = x; if (x > hi) hi = x; }
            var chead = new VisualElement();
            chead.AddToClassList("pr-chart-head");
            var title = new Label(def.name + " · " + (_priceSpan == 0 ? "1시간" : "12시간"));
            title.AddToClassList("pr-chart-t");
            NameColor(title, def.Rarity);
            chead.Add(title);
            var range = new Label("고가 " + hi.ToString("N0") + " · 저가 " + lo.ToString("N0"));
            range.AddToClassList("pr-chart-r");
            chead.Add(range);
            card.Add(chead);
            card.Add(new PriceChart(row, h, Rarities.Color(def.Rarity)));
            return card;
        }

        private long OrePrice(ItemDef d)
        {
            MarketView m = _s.market;
            MarketRow r = m != null ? m.Row(d.id) : null;
            return r != null ? r.price : d.price;
        }

        /// <summary>
        /// impact divided by depth. It is 0 without a snapshot, without a row or without positive
        /// depth, which makes QuoteMult's exponential factor equal 1.
        /// </summary>
        private float QuoteK(MarketRow row)
        {
            if (_s.market == null || row == null || row.depth <= 0) return 0;
            return _s.market.impact / row.depth;
        }

        /// <summary>
        /// The base multiplier is eff when positive, else mult when positive, else market price
        /// over definition price (the latter floored at 1); it is 1 when there is no row. It is
        /// scaled by exp(side × k × count) and clamped to minMult..maxMult, or to 0.01..100 when
        /// those are not positive. With eq 1.2, k 0.01, count 10 and side 1, it is about 1.326.
        /// </summary>
        private float QuoteMult(ItemDef d, int count, int side)
        {
            MarketView m = _s.market;
            MarketRow r = m != null ? m.Row(d.id) : null;
            float eq = r != null ? (r.eff > 0f ? r.eff : r.mult > 0f ? r.mult : r.price / Mathf.Max(1f, (float)d.price)) : 1;
            float lo = m != null && m.minMult > 0 ? m.minMult : 0.01f;
            float hi = m != null && m.maxMult > 0 ? m.maxMult : 100f;
            return Mathf.Clamp(eq * Mathf.Exp(side * QuoteK(r) * count), lo, hi);
        }

        /// <summary>
        /// Non-ores, or any item with no snapshot, cost the fixed price times count. Otherwise the
        /// k-th unit is priced with the multiplier after k units, rounded half up, at least 1, and
        /// scaled by buyMul on the buy side (side &gt; 0). With price 100 and multipliers 1.0 and
        /// 1.01, two units cost 100 + 101 = 201.
        /// </summary>
        private long Quote(ItemDef d, int count, int side)
        {
            if (d.Kind != ItemKind.Ore || _s.market == null) return d.price * count;
            float fee = side > 0 && _s.market.buyMul > 0 ? _s.market.buyMul : 1f;
            long sum = 0;
            for (int k = 0; k < count; k++)
                sum += Math.Max(1L, (long)Mathf.Floor(d.price * QuoteMult(d, k, side) * fee + 0.5f));
            return sum;
        }

        /// <summary>
        /// For non-ores, or with no snapshot, this is gold divided by price, capped at 100000, and
        /// 0 for a price of zero or less. For ores it adds unit buy prices the same way as Quote
        /// with side 1 until the next one would go over gold. With 250 gold and units costing 100,
        /// 101 and 102, the result is 2.
        /// </summary>
        private int MaxBuyable(ItemDef d, long gold)
        {
            if (d.Kind != ItemKind.Ore || _s.market == null)
                return d.price <= 0 ? 0 : (int)Mathf.Min(100000, gold / d.price);
            float fee = _s.market.buyMul > 0 ? _s.market.buyMul : 1f;
            long sum = 0;
            int n = 0;
            while (n < 100000)
            {
                long p = Math.Max(1L, (long)Mathf.Floor(d.price * QuoteMult(d, n, 1) * fee + 0.5f));
                if (sum + p > gold) break;
                sum += p;
                n++;
            }
            return n;
        }
    }
}
