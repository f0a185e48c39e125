/*
 * Builds the item-shop sheet and its popups inside the chat window's UI Toolkit tree. DrawItemShop
 * appends three blocks to _sheetBody in a fixed order: a shelf of purchasable chest cards, a
 * filtered grid of sellable bag items, and a buyback grid. Clicking a cell opens ShowSellPop or
 * ShowBuybackPop anchored to that cell, and chest cards open ChestDialog. ChestContentsPop lists
 * what a chest can yield, with per-candidate odds computed from _s.chestInfo, or plain candidate
 * lists when that is null. Swap2Dialog confirms an exchange paid in another item, and every action
 * goes through Act with a _chat call plus OpenItemShop or OpenMarket.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Core;
using TalleNo.Net;

namespace TalleNo.App {
    public partial class ChatWindowUI : MonoBehaviour {
        /// <summary>
        /// Elements are added to _sheetBody in visual order: chest header, chest cards, sell header
        /// with tabs, sell grid, buyback header, buyback grid.
        /// </summary>
        void DrawItemShop()
        {
            var chestSec = new VisualElement(); chestSec.AddToClassList("inv2-sec");
            var ct = new Label("구매"); ct.AddToClassList("inv2-sec-t"); chestSec.Add(ct);
            // The shelf header and the cards container share this flag, so neither appears unless
            // at least one chest has a positive shop price.
            bool showChestShelf = false;
            foreach (var it in Items.All) if (it.Kind == ItemKind.Chest && it.shop > 0) { showChestShelf = true; break; }
            if (showChestShelf) _sheetBody.Add(chestSec);
            var cards = new VisualElement(); cards.AddToClassList("shop-cards");
            foreach (var it in Items.All)
            {
                if (it.Kind != ItemKind.Chest || it.shop <= 0) continue;
                // The id is copied to a local so each card's click lambda keeps its own chest.
                var cid = it.id;
                var card = new Button(() => ChestDialog(cid)); card.AddToClassList("shop-card");
                var art = new VisualElement(); art.AddToClassList("pop-big"); art.AddToClassList("shop-card-big");
                RarityBox(art, it.Rarity);
                art.Add(new ItemArt(cid, 40));
                card.Add(art);
                var cn = new Label(it.name); cn.AddToClassList("shop-card-n"); card.Add(cn);
                // The owned count is read once at draw time and only changes when the sheet is
                // rebuilt.
                int chestOwn = _s.CountItem(cid);
                var own = new Label($"{chestOwn}개 보유"); own.AddToClassList("shop-card-d"); card.Add(own);
                var pin = new VisualElement(); pin.AddToClassList("shop-card-p");
                // A positive swapN means the chest is paid in swapN units of swapId, with that
                // item's icon and a count label. Otherwise the gold price is shown with N0
                // grouping, e.g. 12500 as "12,500".
                var unitLb = new Label(it.swapN > 0 ? "교환" : "구매"); unitLb.AddToClassList("shop-card-pt");
                pin.Add(unitLb);
                if (it.swapN > 0)
                {
                    var swA = new ItemArt(it.swapId, 14); swA.style.marginLeft = 5;
                    pin.Add(swA);
                }
                var price = new Label(it.swapN > 0 ? $"{it.swapN}개" : it.shop.ToString("N0"));
                price.AddToClassList("shop-card-pc");
                if (it.swapN > 0) price.style.marginLeft = 2;
                pin.Add(price);
                card.Add(pin);
                cards.Add(card);
            }
            if (showChestShelf) _sheetBody.Add(cards);

            var itemSec = new VisualElement(); itemSec.AddToClassList("inv2-sec");
            var st = new Label("판매"); st.AddToClassList("inv2-sec-t"); itemSec.Add(st);
            var treeNames = new[] { "전체", "장비", "소모품" };
            // The three tabs map to _shopFilter values 0 (all), 1 (equipment only) and 2
            // (everything but equipment).
            for (int i = 0; i < 3; i++)
            {
                // fi copies i because a for-loop variable is shared by all lambdas, so without the
                // copy every tab would set the filter to 3.
                int fi = i;
                // A click stores the filter and calls OpenShop, which redraws the sheet so the new
                // tab gets the highlight class.
                var tab = new Button(() => { _shopFilter = fi; OpenShop(); }) { text = treeNames[i] };
                tab.AddToClassList("bag-tab");
                if (_shopFilter == i) tab.AddToClassList("bag-tab-on");
                tab.style.marginLeft = 4;
                itemSec.Add(tab);
            }
            var sellEq = new Button(OpenSellEquip) { text = "일괄 판매" };
            sellEq.AddToClassList("bag-tab"); sellEq.AddToClassList("bag-tab-warm");
            sellEq.style.marginLeft = 4;
            itemSec.Add(sellEq);
            _sheetBody.Add(itemSec);
            var grid = new ScrollView(ScrollViewMode.Vertical);
            grid.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            grid.verticalScrollerVisibility = ScrollerVisibility.Auto;
            grid.AddToClassList("bag-grid-scroll2");
            grid.AddToClassList("shop-grid-scroll");
            grid.contentContainer.AddToClassList("bag-grid");
            int sold = 0;
            // BagOrder yields indices into _s.bag. The index, not the grid position, is what
            // ShowSellPop and Sell receive.
            foreach (int sellI in BagOrder())
            {
                var slot = _s.bag[sellI];
                var sd = Items.Get(slot.id);
                // Items are skipped if they have no definition or no sell price, are ores not
                // flagged deep, or are chests. The filter tab is applied after that.
                if (sd == null || sd.price <= 0) continue;
                if (sd.Kind == ItemKind.Ore && !sd.deep) continue;
                if (sd.Kind == ItemKind.Chest) continue;
                bool sEq = sd.Kind == ItemKind.Equip;
                if (_shopFilter == 1 && !sEq) continue;
                if (_shopFilter == 2 && sEq) continue;
                // sold counts only the cells actually added, so FillEmptyCells pads from that
                // count toward 21.
                sold++;
                // The appraisal mark shows only on ungraded items that Items.CanAppraise accepts.
                bool canAp = !slot.graded && Items.CanAppraise(slot.id);
                var ic = MakeCell(slot.id, null, slot.count, 32, slot.plus, canAp);
                ic.AddToClassList("bag-cell2");
                // Locked items stay in the grid with a badge. ShowSellPop is what withholds the
                // sell button for them.
                if (slot.@lock) ic.Add(LockBadge());
                int at = sellI;
                var anchor = ic;
                // StopPropagation keeps the click from reaching ancestor elements once the popup
                // opens.
                ic.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); ShowSellPop(anchor, at); });
                grid.Add(ic);
            }
            FillEmptyCells(grid, sold, 21);
            _sheetBody.Add(grid);

            var bbHead = new VisualElement(); bbHead.AddToClassList("inv2-sec");
            bbHead.style.marginTop = 10;
            var bbT = new Label("재구매"); bbT.AddToClassList("inv2-sec-t"); bbHead.Add(bbT);
            var bbHint = new Label("판 장비 · 판 값 그대로 · 24시간");
            bbHint.AddToClassList("shop-bb-d");
            bbHead.Add(bbHint);
            _sheetBody.Add(bbHead);
            var bbGrid = new VisualElement(); bbGrid.AddToClassList("bag-grid"); bbGrid.AddToClassList("shop-bb-grid");
            int bbN = 0;
            // A null buyback list leaves bbN at 0, so the grid is filled with 14 empty cells.
            if (_s.buyback != null) foreach (var row in _s.buyback)
            {
                // Every buyback row is drawn with a count of 1.
                var bc = MakeCell(row.id, null, 1, 32, row.plus, !row.graded && Items.CanAppraise(row.id));
                bc.AddToClassList("bag-cell2");
                var anchor = bc;
                bc.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); ShowBuybackPop(anchor, row); });
                bbGrid.Add(bc);
                bbN++;
            }
            FillEmptyCells(bbGrid, bbN, 14);
            _sheetBody.Add(bbGrid);
        }
        /// <summary>
        /// Shows a read-only item popup for a sold-back row, how long ago it was sold, and a
        /// buyback button priced at the original sale value.
        /// </summary>
        void ShowBuybackPop(VisualElement anchor, BuybackRow row)
        {
            var pop = MakePop(row.id, row.plus, row.opt, row.graded, row.roll, null, null, null, row.bon, null, 0, 0);
            // Elapsed time is wall-clock UTC milliseconds minus row.at. Under 3,600,000 ms it is
            // shown as whole minutes with a floor of 1, so 40 seconds reads as 1 minute. Longer
            // spans are truncated to hours, so 7,500,000 ms reads as 2 hours.
            long agoMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - row.at;
            pop.Add(HintRow((agoMs < 3600000L ? Mathf.Max(1, (int)(agoMs / 60000)) + "분 전" : (int)(agoMs / 3600000L) + "시간 전")
                + "에 판 장비 · 판 값 그대로 " + row.price.ToString("N0") + " 골드"));
            // Only the row key is captured, and BuyBack is called with it.
            var rk = row.k;
            var buyBtn = PopButton($"재구매 {row.price.ToString("N0")} 골드", () => Act(() => _chat.BuyBack(rk), OpenItemShop));
            // The button is disabled when gold is below the price. This check uses the gold value
            // held at the time the popup opens.
            buyBtn.SetEnabled(_s.gold >= row.price);
            pop.Add(buyBtn);
            Place(pop, anchor);
        }
        void ShowSellPop(VisualElement anchor, int at)
        {
            // The index comes from the grid drawn earlier, and it is checked again in case the bag
            // shrank since then.
            if (at < 0 || at >= _s.bag.Count) return;
            var slot = _s.bag[at];
            var def = Items.Get(slot.id);
            if (def == null) return;
            // Non-equipment is sold through OreDialog in sell mode, with OpenItemShop passed to
            // it.
            if (def.Kind != ItemKind.Equip) { OreDialog(slot.id, /*sell*/true, OpenItemShop); return; }
            var pop = MakePop(slot.id, slot.plus, slot.opt, slot.graded, slot.roll, null, null, null, slot.bon, slot.cnt, slot.spent);
            // A locked item gets an explanation and no sell button.
            if (slot.@lock) pop.Add(HintRow("잠근 장비라 팔 수 없습니다. 인벤토리에서 잠금을 풀어 주세요."));
            else
            {
                var id = slot.id;
                int at2 = at; // 팔 그 칸
                // Sells exactly one unit from slot at2.
                pop.Add(PopButton("판매", () => Act(() => _chat.Sell(id, 1, at2), OpenItemShop)));
            }
            Place(pop, anchor);
        }

        /// <summary>
        /// Builds a centered, read-only popup listing a chest's possible results. Odds come from
        /// _s.chestInfo, chosen by chestId, and the popup closes only through its close button.
        /// </summary>
        void ChestContentsPop(string chestId)
        {
            var pop = NewPop();
            pop.AddToClassList("confirm");
            pop.style.width = 340;
            var titleLb = new Label($"{Items.NameOf(chestId)} 구성품");
            titleLb.AddToClassList("item-name");
            pop.Add(titleLb);
            var subLb = new Label("열면 아래 중 하나가 나옵니다");
            subLb.AddToClassList("item-meta");
            pop.Add(subLb);
            var ci = _s.chestInfo;
            var allRarIds = new List<string>();
            // One unknown-item placeholder per rarity value 0 through 6 stands in for equipment of
            // that rarity.
            for (int r = 0; r <= 6; r++) allRarIds.Add(Items.Unknown((Rarity)r));
            var eqIds = new List<string>();
            // Ore candidates are every ore with a positive drop rate except the prism id.
            foreach (var it in Items.All)
                if (it.Kind == ItemKind.Ore && it.drop > 0f && it.id != "prism") eqIds.Add(it.id);
            // 후보 하나하나의 확률 = (그 등급 비중) ÷ (같은 등급 후보 수) × 나오는 비율
            List<float> ByRarity(List<string> ids, float[] w, float scale, int maxR)
            {
                // Returns null when w is null, so Sec then gets no odds. tot sums weights for
                // rarities 0..maxR only. Each id gets w[rarity]/tot*scale, split evenly among the
                // ids of the same rarity, and rarities above maxR or past w get 0. For example,
                // with w={60,30,10}, maxR 2, scale 0.5 and two ids of rarity 1, each gets
                // 30/100*0.5/2 = 0.075.
                var pcts = new List<float>();
                if (w == null) return null;
                float tot = 0;
                for (int i = 0; i <= maxR && i < w.Length; i++) tot += w[i];
                foreach (var id in ids)
                {
                    int ri = (int)Items.RarityOf(id);
                    int n = 0;
                    foreach (var x in ids) if ((int)Items.RarityOf(x) == ri) n++;
                    pcts.Add(ri < w.Length && ri <= maxR && tot > 0 ? w[ri] / tot * scale / Mathf.Max(1, n) : 0);
                }
                return pcts;
            }
            // Without chestInfo, each section shows candidates with null odds. Any chestId not
            // named falls through to the mixed-chest layout.
            if (ci == null)
            {
                if (chestId == "chest_equip") Sec("장비 (등급별)", allRarIds, null, 0, pop);
                else if (chestId == "chest_ore") Sec("광석", eqIds, null, 0, pop);
                else if (chestId == "chest_scroll") Sec("강화 스크롤", new[] { "scroll" }, null, 0, pop);
                else if (chestId == "chest_reopt") Sec("이용권", new[] { "tk_reroll", "tk_pick", "tk_reset" }, null, 0, pop);
                else
                {
                    Sec("강화 스크롤", new[] { "scroll" }, null, 0, pop);
                    Sec("장비 (등급별 · 모든 부위)", allRarIds, null, 0, pop);
                    Sec("광석", eqIds, null, 0, pop);
                    Sec("전용 상자 · 이용권", new[] { "chest_equip", "chest_ore", "chest_scroll", "chest_reopt", "tk_dungeon" }, null, 0, pop);
                }
            }
            else if (chestId == "chest_equip") Sec("장비 (등급별)", allRarIds, ByRarity(allRarIds, ci.equipRarity, 1f, 6), 0, pop);
            else if (chestId == "chest_special")
            {
                // The special chest shows one special-rarity placeholder with no odds.
                var note = new Label("후보 셋이 전부 스페셜 장비. 뒤집어 하나를 고릅니다. 게임 안에서는 나오지 않는 상자입니다.");
                note.AddToClassList("hint");
                note.style.whiteSpace = WhiteSpace.Normal;
                pop.Add(note);
                Sec("후보 장비", new[] { Items.Unknown(Rarity.스페셜) }, null, 0, pop);
            }
            else if (chestId == "chest_pick")
            {
                // pickRarity falls back to equipRarity. Rarity odds are scaled by 1 - pickSpecial,
                // and pickSpecial itself is passed to Sec separately.
                var note = new Label("장비 셋이 뒤집혀 나오고 그중 하나를 고릅니다. 후보 하나하나가 아래 표 (부위 무작위) — 장비 상자보다 전설 위가 세 배.");
                note.AddToClassList("hint");
                note.style.whiteSpace = WhiteSpace.Normal;
                pop.Add(note);
                Sec("후보 장비 (등급별)", allRarIds, ByRarity(allRarIds, ci.pickRarity ?? ci.equipRarity, 1f - ci.pickSpecial, 6), ci.pickSpecial, pop);
            }
            else if (chestId == "chest_gold")
            {
                // A null goldChest uses fixed default text and a double cap of 2.
                var gc = ci.goldChest;
                // maxMinutes under 60 prints as minutes. Otherwise it prints hours plus any
                // leftover minutes, so 90 gives one hour thirty minutes and 120 gives just two
                // hours.
                var cm = new Label("열면 " + (gc == null ? "5분 ~ 1시간 30분" : $"{gc.minMinutes}분 ~ {(gc.maxMinutes < 60 ? $"{gc.maxMinutes}분" : $"{gc.maxMinutes / 60}시간 {(gc.maxMinutes % 60 > 0 ? $"{gc.maxMinutes % 60}분" : "")}")}") + "치 채굴 골드가 나오고, 배수 사다리가 돕니다. 그 뒤 더블(50:50 · 지면 절반, " + (gc != null ? gc.doubleMax : 2) + "번까지).");
                cm.AddToClassList("hint");
                cm.style.whiteSpace = WhiteSpace.Normal;
                pop.Add(cm);
                // The multiplier row is drawn only when both muls and weights exist. Cells follow
                // muls, and a missing weight shows 0.
                if (gc != null && gc.muls != null && gc.weights != null)
                {
                    var ml = new Label("배수");
                    ml.AddToClassList("opt-title");
                    pop.Add(ml);
                    var row = new VisualElement();
                    row.AddToClassList("gc-row");
                    row.style.justifyContent = Justify.FlexStart;
                    float gcTot = 0;
                    // Each multiplier's share is its weight over the total of all weights, so
                    // weights {6,3,1} show 60%, 30% and 10%. Multipliers of 50 or more get the
                    // jackpot class.
                    foreach (var w in gc.weights) gcTot += w;
                    for (int i = 0; i < gc.muls.Length; i++)
                    {
                        var cell = new VisualElement();
                        cell.style.alignItems = Align.Center;
                        cell.style.marginRight = 6;
                        // The "0.#" format prints 1.5 as "1.5" and 2 as "2".
                        var dc = new Label("×" + gc.muls[i].ToString("0.#"));
                        dc.AddToClassList("gc-cell"); dc.AddToClassList("gc-cell-s");
                        if (gc.muls[i] >= 50f) dc.AddToClassList("gc-jack");
                        cell.Add(dc);
                        var dp = new Label(Pct(i < gc.weights.Length && gcTot > 0 ? gc.weights[i] / gcTot : 0));
                        dp.AddToClassList("chest-pct");
                        cell.Add(dp);
                        row.Add(cell);
                    }
                    pop.Add(row);
                }
            }
            else if (chestId == "chest_ore" && ci.oreIds != null && ci.oreW != null && ci.oreIds.Length > 0)
            {
                // With a server ore table, each ore's share is oreW[i] over the sum of oreW. lo
                // defaults to 1 and hi defaults to lo. Only ores with hi above 1 are named in the
                // hint, e.g. lo 2 and hi 5 as "2~5", or lo and hi both 3 as "3".
                float ot = 0;
                foreach (var w in ci.oreW) ot += w;
                var pcts = new List<float>();
                var mb = new StringBuilder();
                for (int i = 0; i < ci.oreIds.Length; i++)
                {
                    pcts.Add(i < ci.oreW.Length && ot > 0 ? ci.oreW[i] / ot : 0);
                    int lo = ci.oreLo != null && i < ci.oreLo.Length ? ci.oreLo[i] : 1, hi = ci.oreHi != null && i < ci.oreHi.Length ? ci.oreHi[i] : lo;
                    if (hi > 1) mb.Append((mb.Length > 0 ? " · " : "") + Items.NameOf(ci.oreIds[i]) + " " + (lo == hi ? lo + "개" : lo + "~" + hi + "개"));
                }
                var orel = new Label(mb.ToString() + " · 나머지는 1개. 잭팟이 터지면 몇 배로 나옵니다.");
                orel.AddToClassList("hint");
                orel.style.whiteSpace = WhiteSpace.Normal;
                pop.Add(orel);
                Sec("광석", ci.oreIds, pcts, 0, pop);
            }
            else if (chestId == "chest_ore") Sec("광석", eqIds, ByRarity(eqIds, ci.rarity, 1f, 4), 0, pop);
            else if (chestId == "chest_scroll") Sec("강화 스크롤", new[] { "scroll" }, new[] { 1f }, 0, pop);
            else if (chestId == "chest_reopt") Sec("이용권", new[] { "tk_reroll", "tk_pick", "tk_reset" }, new[] { ci.reoptTicket, ci.reoptPick, 1f - ci.reoptTicket - ci.reoptPick }, 0, pop);
            else
            {
                // Whatever probability the listed shares leave, clamped at 0, is split equally
                // across the three dedicated chests. If scroll .3, equip .2, ore .2 and the other
                // four .05 each, the rest is .1, or about .0333 per chest.
                float restSum = Mathf.Max(0f, 1f - ci.scroll - ci.equip - ci.ore - ci.reopt - ci.ticket - ci.pick - ci.gold);
                Sec("강화 스크롤", new[] { "scroll" }, new[] { ci.scroll }, 0, pop);
                // Equipment and ore both weight by ci.rarity scaled by their own share, but
                // equipment counts rarities up to 6 and ore up to 4.
                Sec("장비 (등급별 · 모든 부위)", allRarIds, ByRarity(allRarIds, ci.rarity, ci.equip, 6), 0, pop);
                Sec("광석", eqIds, ByRarity(eqIds, ci.rarity, ci.ore, 4), 0, pop);
                Sec("전용 상자 · 이용권", new[] { "chest_equip", "chest_ore", "chest_scroll", "chest_reopt", "chest_pick", "chest_gold", "tk_dungeon" }, new[] { restSum / 3, restSum / 3, restSum / 3, ci.reopt, ci.pick, ci.gold, ci.ticket }, 0, pop);
            }
            var foot = new VisualElement();
            foot.AddToClassList("confirm-btns");
            var noBtn = PopButton("닫기", ClosePop);
            noBtn.AddToClassList("confirm-no");
            foot.Add(noBtn);
            pop.Add(foot);
            CenterOnRoot(pop);
        }

        /// <summary>
        /// Opens an exchange confirmation for items with a positive swap2N. It returns silently for
        /// unknown ids.
        /// </summary>
        void Swap2Dialog(string id)
        {
            var def = Items.Get(id);
            if (def == null || def.swap2N <= 0) return;
            int have = _s.CountItem(def.swap2Id);
            int used = _s.Swap2Used(id);
            // The daily cap applies only when swap2Day is positive.
            bool dayCapped = def.swap2Day > 0 && used >= def.swap2Day;
            bool deny = have < def.swap2N;
            var pop = NewPop();
            pop.AddToClassList("confirm");
            pop.style.width = 312;
            var head = new VisualElement();
            head.AddToClassList("ore-dlg-head");
            head.Add(new ItemArt(id, 34));
            var txt = new VisualElement();
            txt.style.marginLeft = 8;
            txt.style.flexGrow = 1;
            var nm = new Label(def.name);
            nm.AddToClassList("item-name");
            NameColor(nm, def.Rarity);
            txt.Add(nm);
            var meta = new Label($"{Items.NameOf(def.swap2Id)} {def.swap2N}개 ↔ 1개 · 보유 {_s.CountItem(id).ToString("N0")}");
            meta.AddToClassList("item-meta");
            txt.Add(meta);
            head.Add(txt);
            pop.Add(head);
            var give = new Label($"내는 것   {Items.NameOf(def.swap2Id)} {def.swap2N}개   (보유 {have.ToString("N0")}개)");
            give.AddToClassList("ore-dlg-line");
            pop.Add(give);
            // The note shows the first case that holds: daily cap reached, then the shortfall
            // (needing 10 with 7 held shows 3 short), then today's usage against the cap, else
            // empty text. Red marks a blocking case and green the others.
            var noteLb = new Label(dayCapped ? "오늘은 이미 바꿨습니다. 내일 다시 바꿀 수 있어요."
                : deny ? $"{Items.NameOf(def.swap2Id)}이 {def.swap2N - have}개 모자랍니다"
                : def.swap2Day > 0 ? $"하루 {def.swap2Day}장까지 · 오늘 {used}/{def.swap2Day}"
                : "");
            noteLb.AddToClassList("opt-hint");
            noteLb.style.color = (dayCapped || deny) ? new Color(0.84f, 0.22f, 0.23f) : new Color(0.11f, 0.60f, 0.29f);
            pop.Add(noteLb);
            var foot = new VisualElement();
            foot.AddToClassList("confirm-btns");
            // The exchange passes mode 2 to BuyVia and hands OpenMarket to Act. The button is
            // disabled when capped or short.
            var okBtn = PopButton("교환", () => Act(() => _chat.BuyVia(id, 1, 2), OpenMarket));
            okBtn.AddToClassList("confirm-ok");
            okBtn.SetEnabled(!dayCapped && !deny);
            var noBtn = PopButton("취소", ClosePop);
            noBtn.AddToClassList("confirm-no");
            foot.Add(okBtn);
            foot.Add(noBtn);
            pop.Add(foot);
            CenterOnRoot(pop);
        }
    }
}
