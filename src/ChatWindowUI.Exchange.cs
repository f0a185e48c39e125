/*
 * Builds the exchange page of the shop sheet, along with a quantity dialog for buying or swapping
 * shop items. Server snapshots arrive as JSON in OnMk, are stored in _mk, and the page is rebuilt
 * from _mk and the local state _s on every draw instead of being patched in place. DrawExchange
 * draws the tabs and then hands off to the buy view (other players' listings, filtered by kind) or
 * the sell view (own listings plus a grid of postable bag items). Clicking a row opens a detail
 * popup, and buying goes through a confirmation dialog. Every state-changing button passes its
 * request and OpenExchange or OpenShop to Act. _mkSellTab and _mkFilter keep the chosen tab and
 * filter across redraws.
 */
using System;
using System.Collections.Generic;
using TalleNo.Core;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;
using Text = UnityEngine.UIElements.TextElement;

namespace TalleNo.App {
    public partial class ChatWindowUI : MonoBehaviour {
        // 거래소에 올라온 물건이나 시세가 도착할 때가 있다. 열려 있는 자리를 갈아 두지 않으면
        // 산다를 누른다 → 새로고침 → 가격이 오른다 처럼 된다.
        private bool ExchangeOpen => _sheetTitleText != null && _sheetTitleText.StartsWith("상점") && _shopTab == 2;

        /// <summary>
        /// A malformed or null packet is dropped and the previous _mk is kept. A good one replaces
        /// _mk whole, and the page is redrawn only while the exchange tab is showing.
        /// </summary>
        private void OnMk(string raw) {
            MkPacket p; try { p = JsonUtility.FromJson<MkPacket>(raw); } catch { return; }
            if (p == null) return;
            _mk = p;
            if (ExchangeOpen) OpenExchange();
        }

        /// 거래소 — MK판.
        ///
        /// 화면은 서버에서 받은 목록을 그릴 뿐이다.
        private void DrawExchange(bool first) {
            // Asks the server for a snapshot on the first draw, or whenever none has arrived yet.
            // When not logged in nothing is asked, so the page keeps showing the waiting hint.
            if (first || _mk == null) if (_loggedIn) _chat.MkView();

            VisualElement tabs = new VisualElement(); tabs.AddToClassList("inv2-sec"); tabs.style.marginTop = 0;
            // Tab buttons only flip _mkSellTab and redraw; the highlight is chosen from the same
            // flag.
            Button tl = new Button(() => { _mkSellTab = false; OpenExchange(); }) { text = "구매" };
            tl.AddToClassList("bag-tab"); if (!_mkSellTab) tl.AddToClassList("bag-tab-on");
            Button tw = new Button(() => { _mkSellTab = true; OpenExchange(); });
            // With three own listings the label gets " 3" appended; with none, or no snapshot yet,
            // no count is shown.
            tw.text = "내 등록" + (_mk != null && _mk.mine.Length > 0 ? " " + _mk.mine.Length : "");
            tw.AddToClassList("bag-tab"); if (_mkSellTab) tw.AddToClassList("bag-tab-on");
            tw.style.marginLeft = 4;
            tabs.Add(tl); tabs.Add(tw);
            Button rec = new Button(() => { if (_loggedIn) _chat.MkHist(); }) { text = "기록" };
            rec.AddToClassList("bag-tab"); rec.style.marginLeft = 4;
            tabs.Add(rec);
            if (_mk != null) {
                // On the sell tab this shows used and allowed slots, for example "2 / 5". On the
                // buy tab it shows the total number of listings, counted before any kind filter.
                Label slots = new Label(_mkSellTab ? _mk.mine.Length + " / " + _mk.maxListings : _mk.listings.Length + "건");
                slots.AddToClassList("inv2-sec-t"); slots.style.unityTextAlign = TextAnchor.MiddleRight;
                tabs.Add(slots);
            }
            _sheetBody.Add(tabs);

            // The tabs are added before this check, so they work even while the body shows only
            // the waiting hint.
            if (_mk == null) { Label w = new Label("거래소 목록을 받는 중…"); w.AddToClassList("hint"); _sheetBody.Add(w); return; }

            if (_mkSellTab) { DrawExchangeSell(); return; }
            DrawExchangeBuy();
        }

        private void DrawExchangeBuy() {
            // 갈래.
            VisualElement ff = new VisualElement();
            ff.AddToClassList("inv2-sec"); ff.style.marginTop = 2;
            // An empty key means every kind. Each button's closure captures kk, so a click stores
            // its own key.
            foreach ((string k, string lb) in new[] { ("", "전체"), ("equip", "장비"), ("ore", "광석"), ("scroll", "재료") }) { string kk = k;
                Button fb = new Button(() => { _mkFilter = kk; OpenExchange(); }) { text = lb };
                fb.AddToClassList("bag-tab"); fb.style.marginRight = 4;
                if (_mkFilter == kk) fb.AddToClassList("bag-tab-on");
                ff.Add(fb);
            }
            _sheetBody.Add(ff);

            int shown = 0;
            foreach (Listing l in _mk.listings) {
                // Listings whose item id is unknown locally are skipped and not counted in shown.
                ItemDef d = Items.Get(l.lot.id); if (d == null) continue;
                // The filter compares the raw kind string of the ItemDef with the key.
                if (_mkFilter != "" && d.kind != _mkFilter) continue;
                shown++;
                _sheetBody.Add(ListingRow(l, d));
            }
            // One message covers an empty server list and another covers a list that the filter
            // hides entirely.
            if (shown == 0) { Label none = new Label(_mk.listings.Length == 0 ? "아직 올라온 물건이 없습니다. 첫 번째로 올려 보세요." : "이 갈래에는 올라온 물건이 없습니다."); none.AddToClassList("hint"); _sheetBody.Add(none); }

            // A shortcut to the sell tab, where items are posted.
            Button go = new Button(() => { _mkSellTab = true; OpenExchange(); }) { text = "+ 내 아이템 등록" };
            go.AddToClassList("enh-go"); go.AddToClassList("shop-go"); _sheetBody.Add(go);
        }

        private VisualElement ListingRow(Listing l, ItemDef d) {
            VisualElement row = new VisualElement(); row.AddToClassList("lst-row");
            if (l.mine) row.AddToClassList("lst-row-mine");

            // The icon is marked unappraised only for ungraded equipment that Items says can be
            // appraised; the same test adds the suffix to the name below. The icon ignores
            // picking, so clicks reach the row.
            VisualElement icon = MakeCell(l.lot.id, null, 0, 28, 0,
                d.Kind == ItemKind.Equip && !l.lot.graded && Items.CanAppraise(l.lot.id));
            icon.AddToClassList("lst-ib"); icon.pickingMode = PickingMode.Ignore; row.Add(icon);

            VisualElement col = new VisualElement(); col.AddToClassList("mk-col");
            // For example, plus 3 and count 1 gives "name +3", while plus 0 and count 5 gives
            // "name ×5".
            string label = d.name + (l.lot.plus > 0 ? $" +{l.lot.plus}" : "") + (l.lot.count > 1 ? $" ×{l.lot.count}" : "");
            if (d.Kind == ItemKind.Equip && !l.lot.graded && Items.CanAppraise(l.lot.id)) label += "  (미감정)";
            Label nm = new Label(label); nm.AddToClassList("mk-name"); NameColor(nm, d.Rarity); col.Add(nm);
            Label sub = new Label((l.mine ? "내 등록" : l.sellerName) + " · " + Remain(l.until)); sub.AddToClassList("mk-sub"); col.Add(sub);
            row.Add(col);

            Label price = new Label(l.price.ToString("N0")); price.AddToClassList("mk-price"); row.Add(price);

            if (l.mine) {
                // Own listings get a take-down button that sends MkCancel by listing id. Other
                // listings get a buy button that opens ConfirmMkBuy and is disabled while _s.gold
                // is below the price.
                Button x = new Button(() => Act(
                    () => _chat.MkCancel(l.id),
                    OpenExchange)) { text = "내리기" };
                x.AddToClassList("ore-btn"); x.AddToClassList("ore-btn-sell"); row.Add(x);
            } else {
                Button buy = new Button(() => ConfirmMkBuy(l)) { text = "구매" };
                buy.AddToClassList("ore-btn"); buy.SetEnabled(_s.gold >= l.price); row.Add(buy);
            }

            // 행을 누르면 그 물건의 자세한 창이 뜬다. 단추를 누른 것은 넘긴다.
            VisualElement anchor = row;
            row.RegisterCallback<ClickEvent>(e => {
                if (e.target is Button) return;
                // Stopping propagation keeps ancestors from handling the same click that opens the
                // popup.
                e.StopPropagation();
                ShowListingPop(anchor, l);
            });
            return row;
        }

        private static string Remain(long until) {
            // Time left is measured from the Unix-millisecond expiry. 150 minutes gives m = 150,
            // shown as 2 hours with the remainder dropped. 30 seconds gives m = 0, raised to 1
            // minute. At or past expiry a fixed text is shown.
            long ms = until - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (ms <= 0) return "곧 내려감";
            long m = ms / 60000; return m >= 60 ? $"{m / 60}시간 남음" : Mathf.Max(1, (int)m) + "분 남음";
        }

        /// 거래소 물건 하나의 자세한 창. 남의 것은 살 수 있고 내 것은 내릴 수 있다.
        private void ShowListingPop(VisualElement anchor, Listing l) {
            ItemDef d = Items.Get(l.lot.id); if (d == null) return;
            // For equipment, the item in the same slot is looked up; an entry with an empty item
            // id counts as nothing equipped.
            EquipSlotEntry cur = d.Kind == ItemKind.Equip ? _s.EquippedEntry(d.Slot) : null;
            if (cur != null && string.IsNullOrEmpty(cur.itemId)) cur = null;
            // The equipped item's rolled and added values for Gold, Crit and Farm, in that order,
            // are handed to MakePop; both arrays are null when there is nothing to compare.
            float[] rollC = cur == null ? null : new[] { cur.Rolled(PickOption.Gold), cur.Rolled(PickOption.Crit), cur.Rolled(PickOption.Farm) };
            float[] addC = cur == null ? null : new[] { cur.Added(PickOption.Gold), cur.Added(PickOption.Crit), cur.Added(PickOption.Farm) };
            VisualElement pop = MakePop(l.lot.id, l.lot.plus, l.lot.opt, l.lot.graded, l.lot.roll, rollC, addC, null, l.lot.bon);
            pop.Add(HintRow((l.mine ? "내 등록" : l.sellerName + " 님") + " · " + l.price.ToString("N0") + " 골드 · " + Remain(l.until)));
            // Own listings offer take-down and others offer buy, using the same calls and gold
            // check as the row buttons.
            if (l.mine) pop.Add(PopButton("내리기", () => Act(() => _chat.MkCancel(l.id), OpenExchange)));
            else { Button buy = PopButton("구매", () => ConfirmMkBuy(l)); buy.SetEnabled(_s.gold >= l.price); pop.Add(buy); }
            // 지금 몸에 있는 것과의 비교. 보여 주기만 한다.
            if (cur != null) pop.Add(CompareCard(cur));
            // Place positions the popup against the clicked row.
            Place(pop, anchor);
        }

        /// <summary>
        /// Pure red gives "&lt;color=#FF0000&gt;text&lt;/color&gt;"; alpha is dropped.
        /// </summary>
        private static string Tinted(string text, Color c) => "<color=#" + ColorUtility.ToHtmlStringRGB(c) + ">" + text + "</color>";

        /// 끼고 있는 장비를 등급 색으로 적은 비교 줄.
        private VisualElement CompareCard(EquipSlotEntry cur) {
            List<string> o = new List<string>();
            foreach (PickOption p in PickOptions.All) {
                float ov = cur.Rolled(p) + cur.Added(p); if (ov == 0) continue;
                o.Add(ShortOpt(p) + " +" + PickOptions.Text(p, ov, _s.Opt(p).unit));
            }
            // The equipped item's name, with +plus when above zero, is tinted with its rarity
            // color.
            VisualElement pc = new Label("▲▼ 는 끼고 있는 " + Tinted(Items.NameOf(cur.itemId) + (cur.plus > 0 ? $" +{cur.plus}" : ""), Rarities.Color(Items.RarityOf(cur.itemId))) + "와 비교");
            pc.AddToClassList("pop-cmp-line");
            return pc;
        }

        private void ConfirmMkBuy(Listing l) {
            ItemDef d = Items.Get(l.lot.id); if (d == null) return;
            // The gold shown and the enabled state of the buy button are read once, when the
            // dialog opens.
            VisualElement pop = NewPop(); pop.AddToClassList("confirm"); pop.style.width = 312;
            VisualElement head = new VisualElement(); head.AddToClassList("ore-dlg-head");
            head.Add(new ItemArt(l.lot.id, 34));
            VisualElement meta = new VisualElement(); meta.style.marginLeft = 8;
            Label nm = new Label(d.name + (l.lot.plus > 0 ? $" +{l.lot.plus}" : "") + (l.lot.count > 1 ? $" ×{l.lot.count}" : ""));
            nm.AddToClassList("item-name"); NameColor(nm, d.Rarity); meta.Add(nm);
            Label m = new Label(l.sellerName + " 님 · " + Remain(l.until)); m.AddToClassList("item-meta"); meta.Add(m);
            head.Add(meta); pop.Add(head);
            Label sum = new Label(l.price.ToString("N0") + " 골드"); sum.AddToClassList("confirm-sum"); pop.Add(sum);
            pop.Add(HintRow("사면 바로 가방에 들어오고 골드는 " + l.sellerName + " 님에게 갑니다. 되돌릴 수 없습니다.\n지금 골드 " + _s.gold.ToString("N0")));
            VisualElement btns = new VisualElement(); btns.AddToClassList("confirm-btns");
            // Confirming sends MkBuy with the listing id and then rebuilds the exchange page.
            Button ok = PopButton("구매", () => Act(() => _chat.MkBuy(l.id), OpenExchange)); ok.AddToClassList("confirm-ok"); ok.SetEnabled(_s.gold >= l.price);
            btns.Add(ok);
            Button no = PopButton("취소", ClosePop); no.AddToClassList("confirm-no"); btns.Add(no);
            pop.Add(btns); CenterOnRoot(pop);
        }

        private void DrawExchangeSell() {
            // Own listings reuse ListingRow, so each one gets its take-down button here too.
            if (_mk.mine.Length == 0) { Label none = new Label("올린 물건이 없습니다."); none.AddToClassList("hint"); _sheetBody.Add(none); }
            foreach (Listing l in _mk.mine) { ItemDef d = Items.Get(l.lot.id); if (d != null) _sheetBody.Add(ListingRow(l, d)); }

            Label b = new Label("가방에서 올리기  ·  누르면 값을 정합니다"); b.AddToClassList("mk-title"); _sheetBody.Add(b);
            ScrollView g = new ScrollView(ScrollViewMode.Vertical); g.horizontalScrollerVisibility = ScrollerVisibility.Hidden; g.verticalScrollerVisibility = ScrollerVisibility.Auto;
            g.AddToClassList("bag-grid-scroll2"); g.AddToClassList("shop-grid-scroll"); g.contentContainer.AddToClassList("bag-grid");
            int cells = 0;
            // Only bag items with a known ItemDef are offered.
            for (int i = 0; i < _s.bag.Count; i++) {
                ItemStack st = _s.bag[i];
                ItemDef d = Items.Get(st.id); if (d == null) continue;
                // This id is never offered for posting.
                if (st.id == "eq_pick_basic") continue;
                // Equipment, ore, scrolls, tickets and chests can be posted, and so can the id
                // tk_hot whatever its kind.
                bool any = d.Kind == ItemKind.Equip || d.Kind == ItemKind.Ore || d.Kind == ItemKind.Scroll || d.Kind == ItemKind.Ticket || d.Kind == ItemKind.Chest || st.id == "tk_hot";
                // 드롭이 없는 재료와 프리즘은 올리지 않는다.
                if (!any || d.Kind == ItemKind.Ore && d.drop <= 0 && !d.deep || st.id == "prism") continue;
                // at copies i so each cell opens PostDialog for its own bag index, taken from
                // _s.bag as it was at draw time.
                cells++; int at = i;
                bool unap = d.Kind == ItemKind.Equip && !st.graded && Items.CanAppraise(st.id);
                VisualElement cell = MakeCell(st.id, null, st.count, 32, st.plus, unap);
                cell.AddToClassList("bag-cell2");
                cell.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); PostDialog(at); });
                g.Add(cell);
            }
            // FillEmptyCells gets the count of real cells and 21.
            FillEmptyCells(g, cells, 21);
            _sheetBody.Add(g);

            // A fee of 0.05 is shown as "5%"; the hours come straight from the snapshot.
            Label note = new Label("올리면 물건은 가방에서 나가고, " + _mk.hours + "시간 안에 안 팔리면 우편으로 돌아옵니다. 판 돈은 수수료 " + (_mk.fee * 100).ToString("0") + "% 를 뗀 만큼 받습니다.");
            note.AddToClassList("hint"); _sheetBody.Add(note);
        }

        /// 상점 물건 하나를 골드로 사거나 광석으로 바꾸는 수량 창.
        private void ChestDialog(string id) {
            // Items with neither a gold price nor a swap cost open nothing; when both are set, the
            // swap wins.
            ItemDef d = Items.Get(id); if (d == null || d.shop <= 0 && d.swapN <= 0) return;
            bool swap = d.swapN > 0;
            long each = swap ? d.swapN : d.shop;   // 1개에 드는 광석 수 / 1개 값
            int has = _s.CountItem(id);
            int haveOre = swap ? _s.CountItem(d.swapId) : 0;
            // The cap is 1000 or what can be afforded, whichever is lower. For example, 2,500 gold
            // at 300 each gives 8, and 47 ore at 10 per item gives 4.
            int maxBuy = (int)Mathf.Min(1000, swap ? haveOre / Mathf.Max(1, d.swapN) : _s.gold / each);
            // 주간 한도가 있으면 이번 주에 남은 만큼만.
            int wkLeft = swap && d.swapWeek > 0 ? Mathf.Max(0, d.swapWeek - _s.SwapWkUsed(id)) : int.MaxValue;
            // With a weekly limit of 5 and 3 used, wkLeft is 2 and maxBuy drops to 2; without a
            // limit, int.MaxValue never lowers it.
            if (wkLeft < maxBuy) maxBuy = wkLeft;

            VisualElement pop = NewPop(); pop.AddToClassList("confirm"); pop.style.width = 312;
            VisualElement head = new VisualElement(); head.AddToClassList("ore-dlg-head");
            head.Add(new ItemArt(id, 34));
            VisualElement meta = new VisualElement(); meta.style.marginLeft = 8;
            Label nm = new Label(d.name); nm.AddToClassList("item-name"); NameColor(nm, d.Rarity);
            meta.Add(nm);
            Label sub = new Label((swap ? Items.NameOf(d.swapId) + " " + d.swapN + "개 ↔ 1개" : each.ToString("N0") + " 골드") + " · 보유 " + has.ToString("N0"));
            sub.AddToClassList("item-meta"); meta.Add(sub);
            meta.style.flexGrow = 1; meta.style.flexShrink = 1;
            head.Add(meta);
            // 보따리는 머리줄에서 구성품을 볼 수 있다.
            Button contentBtn = new Button(() => ChestContentsPop(id)) { text = "구성품" };
            contentBtn.AddToClassList("bag-tab");
            contentBtn.style.alignSelf = Align.FlexStart; contentBtn.style.flexShrink = 0; contentBtn.style.marginLeft = 6;
            // The contents button is built every time but attached only for chests.
            if (d.Kind == ItemKind.Chest) head.Add(contentBtn);
            pop.Add(head);

            // Starts at 1 if at least one can be afforded, otherwise 0.
            int qty = Mathf.Max(0, Mathf.Min(1, maxBuy));
            VisualElement qr = new VisualElement(); qr.AddToClassList("qty-row");
            Label ql = new Label("수량"); ql.AddToClassList("qty-label"); qr.Add(ql);
            Button minus = new Button() { text = "−" }; minus.AddToClassList("qty-btn"); qr.Add(minus);
            TextField field = new TextField(); field.AddToClassList("qty-field");
            field.value = qty.ToString();
            qr.Add(field);
            Button plus = new Button() { text = "+" }; plus.AddToClassList("qty-btn"); qr.Add(plus);
            Button max = new Button() { text = "최대" }; max.AddToClassList("qty-btn"); max.AddToClassList("qty-max");
            qr.Add(max);
            pop.Add(qr);

            Label line = new Label(); line.AddToClassList("ore-dlg-line");
            pop.Add(line);
            Label left = new Label();
            left.AddToClassList("opt-hint");
            pop.Add(left);

            VisualElement btns = new VisualElement(); btns.AddToClassList("confirm-btns");
            Button buy = PopButton(swap ? "교환" : "구매", null);
            buy.AddToClassList("confirm-ok"); btns.Add(buy);
            Button no = PopButton("취소", ClosePop); no.AddToClassList("confirm-no"); btns.Add(no);
            pop.Add(btns);

            // Refresh rewrites the field, the cost line, the hints and every button state from
            // qty. It runs after each change and once before the dialog is shown.
            void Refresh() {
                long total = (long)qty * each;
                field.value = qty.ToString();
                line.text = qty + " 개 ≒ " + (swap ? Items.NameOf(d.swapId) + " " + (qty * d.swapN) + "개" : total.ToString("N0") + " 골드");
                // Minus stops at 1. Plus needs room under maxBuy and enough gold or ore for one
                // more, so at 7 of 8 with 2,400 gold at 300 each, plus stays enabled.
                minus.SetEnabled(qty > 1);
                plus.SetEnabled(qty < maxBuy && (swap ? haveOre >= (qty + 1) * d.swapN : _s.gold >= (qty + 1) * each));
                // The weekly line appears only when a limit exists; the zero-quantity text
                // replaces the current-funds text.
                left.text = (wkLeft < int.MaxValue ? "이번 주 " + d.swapWeek + "칸 중 " + _s.SwapWkUsed(id) + "칸 ·  " : "") +
                            (qty == 0 ? (swap ? "나눌 수 있을 만큼의 돈이 없습니다." : "살 수 있을 만큼의 돈이 없습니다.") :
                                        "지금 " + (swap ? Items.NameOf(d.swapId) + " " + haveOre.ToString("N0") + "개" : "골드 " + _s.gold.ToString("N0")));
                buy.text = swap ? "교환" : "구매";
                buy.SetEnabled(qty > 0);
            }
            // Minus and plus move qty by one within 1..maxBuy, and max jumps straight to maxBuy.
            HoldRepeat(minus, () => { if (qty > 1) { qty--; Refresh(); } });
            HoldRepeat(plus, () => { if (qty < maxBuy) { qty++; Refresh(); } });
            max.clicked += () => { qty = maxBuy; Refresh(); };
            // Typed numbers are clamped to 0..maxBuy. Text that isn't a number leaves qty as it
            // was, and Refresh writes the last valid value back into the field.
            field.RegisterValueChangedCallback(e => {
                int n; if (int.TryParse(e.newValue, out n)) qty = Mathf.Clamp(n, 0, maxBuy); Refresh();
            });
            buy.clicked += () => Act(() => {
                // When logged in, Swap or Buy is sent with qty. Swap's flag is true only for
                // chests or tickets opened from shop tab 0. When offline, the item count is set
                // directly to the count at dialog open plus qty.
                if (_loggedIn) { if (swap) _chat.Swap(id, qty, (d.Kind == ItemKind.Chest || d.Kind == ItemKind.Ticket) && _shopTab == 0); else _chat.Buy(id, qty); }
                else _s.SetItem(id, has + qty);
                // Buying the Lens item resets _bagFilter to 0.
                if (id == ItemDefs.Lens) _bagFilter = 0;
            }, OpenShop); Refresh(); CenterOnRoot(pop);
        }
    }
}
