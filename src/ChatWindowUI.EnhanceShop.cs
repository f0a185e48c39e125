/*
 * Builds the enhancement and shop parts of a chat window's bottom sheet: mode cards that show the
 * gain of each option, the scroll and repeat-count steppers, and the tabbed shop with its
 * item-swap tab. Controls never patch the view in place; each one changes a field such as
 * _enhMode, _armScrolls, _enhTimes or _shopTab and then calls OpenPickaxe or OpenShop, which
 * rebuilds the whole sheet from that state. Step buttons carry a string key so that a
 * press-and-hold repeat timer keeps running across these rebuilds. Repeat counts are clamped
 * against gold with the batch estimate from BatchMax.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Core;
using TalleNo.Net;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>
        /// Returns a clickable card for one enhancement mode, where clicking stores mode and
        /// redraws. With g non-null it shows the one option and gain already rolled; with g null it
        /// lists every option that has gain data. Mode "plain" uses fixed gains, and any other mode
        /// uses a min to max range.
        /// </summary>
        private VisualElement EnhModeCard(string mode, string title, long cost, GearEnh g)
        {
            var card = new Button(() => { _enhMode = mode; OpenPickaxe(); });
            card.AddToClassList("enh-mode");
            if (_enhMode == mode) card.AddToClassList("enh-mode-on");
            var head = new VisualElement();
            head.AddToClassList("enh-mode-head");
            var t = new Label(title); t.AddToClassList("enh-title"); head.Add(t);
            var cost2 = new Label(cost.ToString("N0")); cost2.AddToClassList("enh-cost"); head.Add(cost2);
            card.Add(head);
            var kind = new Label(mode == "plain" ? "고정 폭" : "무작위 폭 · 크게 오를 수도"); kind.AddToClassList("enh-kind"); card.Add(kind);

            if (g != null)  // 이미 시도한 것 — 어떤 폭이었는지를 보여 준다
            {
                // The stored option number is cast back to PickOption, and its settings from
                // _s.Opt supply the unit used to format the gain.
                var opt = (PickOption)g.opt; var o = _s.Opt(opt);
                var row = new VisualElement(); row.AddToClassList("enh-line");
                var on = new Label(ShortOpt(opt)); on.AddToClassList("enh-opt"); row.Add(on);
                if (mode == "plain") { var gn = new Label("+" + PickOptions.Text(opt, g.gainFixed, o.unit)); gn.AddToClassList("enh-gain"); row.Add(gn); }
                else row.Add(RangeLabel(opt, g.gainMin, g.gainMax, o.unit, "enh-gain"));
                card.Add(row);
            }
            else  // 아직 — 기회 값 옆에 그 폭
            {
                // Plain mode has no upper bound, so gainHi stays null and each row shows a single
                // "+value".
                var gain = mode == "plain" ? _s.gainFixed : _s.gainMin;
                var gainHi = mode == "plain" ? null : _s.gainMax;
                foreach (var opt in PickOptions.All)
                {
                    int i = (int)opt;
                    // Options with no gain entry are skipped, so the list can be shorter than
                    // PickOptions.All.
                    if (gain == null || i >= gain.Length) continue;
                    var o = _s.Opt(opt);
                    var row = new VisualElement(); row.AddToClassList("enh-line");
                    // A missing or zero weight hides the chance, and 0.3 is shown as "30%".
                    float w = _s.weights != null && i < _s.weights.Length ? _s.weights[i] : 0f;
                    var on = new Label(ShortOpt(opt) + (w > 0 ? " " + (w * 100f).ToString("0") + "%" : "")); on.AddToClassList("enh-opt"); row.Add(on);
                    // A range is drawn only when an upper bound exists and differs; equal min and
                    // max fall back to the single "+value" label.
                    if (gainHi != null && i < gainHi.Length && gainHi[i] != gain[i])
                        row.Add(RangeLabel(opt, gain[i], gainHi[i], o.unit, "enh-gain"));
                    else { var gn = new Label("+" + PickOptions.Text(opt, gain[i], o.unit)); gn.AddToClassList("enh-gain"); row.Add(gn); }
                    card.Add(row);
                }
            }
            return card;
        }

        private void OpenGearEnhance()
        {
            var g = CurGear;
            if (g == null || string.IsNullOrEmpty(g.item)) { var e = new Label(SlotName(_enhSlot) + " 칸에 낀 장비가 없습니다. 인벤토리에서 끼우세요."); e.AddToClassList("hint"); _sheetBody.Add(e); return; }
            // Takes the cheaper of the two mode costs, with 1 as the floor; for example cost 300
            // and costPlain 120 give c = 120.
            long c = (long)Mathf.Max(1f, Mathf.Min((float)g.cost, (float)g.costPlain));
            while (_enhTimes > 1 && _s.gold < BatchMax(c, _enhTimes)) _enhTimes--;
            EnhanceBody(g, g.item);
        }
        /// <summary>
        /// Sums n attempt costs, each rounded and each one costGrowth times the last, with 1.25
        /// used when costGrowth is not above 1. For cost 100 and n 3 this gives 100 + 125 + 156 =
        /// 381.
        /// </summary>
        private long BatchMax(long cost, int n) { double f = _s.costGrowth > 1f ? _s.costGrowth : 1.25f; double s = 0; double c = cost; for (int i = 0; i < n; i++) { s += System.Math.Round(c); c *= f; } return (long)s; }
        /// <summary>
        /// Builds two steppers: scrolls from 0 to max, and repeat count from 1 to 10, where the
        /// upper limit also depends on gold.
        /// </summary>
        private VisualElement ScrollStepper(int max)
        {
            var row = new VisualElement(); row.AddToClassList("step-row");
            var name = new Label("스크롤"); name.AddToClassList("step-name"); row.Add(name);
            var sub = new Label(_s.scrolls.ToString() + "장 보유"); sub.AddToClassList("step-sub"); row.Add(sub);
            var box = new VisualElement(); box.AddToClassList("step-box");
            var down = StepButton(IconKind.ChevronDown, () => { if (_armScrolls > 0) { _armScrolls--; OpenPickaxe(); } }, _armScrolls > 0, "scroll-");
            box.Add(down);
            var num = new Label(_armScrolls.ToString()); num.AddToClassList("step-num"); box.Add(num);
            var up = StepButton(IconKind.ChevronUp, () => { if (_armScrolls < max) { _armScrolls++; OpenPickaxe(); } }, _armScrolls < max, "scroll+");
            box.Add(up);
            row.Add(box);
            var tn = new Label("연속"); tn.AddToClassList("step-name"); tn.style.marginLeft = 14; row.Add(tn);
            var tb = new VisualElement(); tb.AddToClassList("step-box"); tb.style.marginLeft = 6;
            tb.Add(StepButton(IconKind.ChevronDown, () => { if (_enhTimes > 1) { _enhTimes--; OpenPickaxe(); } }, _enhTimes > 1, "times-"));
            var tnum = new Label(_enhTimes.ToString()); tnum.AddToClassList("step-num"); tb.Add(tnum);
            // A cheaper cost that is not positive becomes 0, so BatchMax is 0 and only the limit
            // of 10 blocks the up button.
            long cs2 = Mathf.Min(CurCost, CurCostPlain) > 0f ? (long)Mathf.Min(CurCost, CurCostPlain) : 0;
            // canMore is fixed when the row is built; this holds because every change to gold or
            // count redraws the row.
            bool canMore = _enhTimes < 10 && !(_s.gold < BatchMax(cs2, _enhTimes + 1));
            tb.Add(StepButton(IconKind.ChevronUp, () => { if (canMore) { _enhTimes++; OpenPickaxe(); } }, canMore, "times+"));
            row.Add(tb);
            var td = new Label("번"); td.AddToClassList("step-sub"); td.style.flexGrow = 0; row.Add(td);
            return row;
        }

        /// <summary>
        /// Replaces the button's click handler with one that repeats act every 70 ms after a 400 ms
        /// hold.
        /// </summary>
        private void HoldRepeat(Button b, Action act) { b.clickable = new Clickable(act, 400, 70); }
        /// <summary>
        /// Clears the timer and every piece of hold state together, so a later press starts clean.
        /// </summary>
        private void StopHold() { _hold?.Pause(); _hold = null; _holdKey = null; _holdAct = null; }
        /// <summary>
        /// Creates an arrow button. When key is given, holding the button repeats onClick through
        /// one shared scheduled timer.
        /// </summary>
        private Button StepButton(IconKind kind, Action onClick, bool on, string key = null)
        {
            var b = new Button(() => onClick?.Invoke()); b.AddToClassList("step-btn");
            b.SetEnabled(on);
            if (key != null)
            {
                // A button rebuilt during a hold with the same key takes over the running timer
                // with its new callback and enabled state. A disabled button stops it, for example
                // times+ once the count reaches 10.
                if (_holdKey == key) { _holdAct = onClick; _holdOn = on; if (!on) StopHold(); }
                b.RegisterCallback<PointerDownEvent>(e => {
                    // Only the primary pointer button starts a hold.
                    if (e.button != 0) return;
                    StopHold(); _holdKey = key; _holdAct = onClick; _holdOn = on;
                    // 400ms 뒤부터 타이머 하나가 70ms 주기로 버튼을 놓을 때까지 돈다.
                    _hold = _root.schedule.Execute(() => {
                        // Polling the mouse state ends the repeat even when no PointerUpEvent
                        // reaches this button, such as after the sheet was rebuilt under the
                        // pointer.
                        if (!Input.GetMouseButton(0)) { StopHold(); return; }
                        if (_holdOn && _holdAct != null) _holdAct(); else StopHold();
                    }).Every(70).StartingIn(400);
                }, TrickleDown.TrickleDown);
                b.RegisterCallback<PointerUpEvent>(_ => StopHold(), TrickleDown.TrickleDown);
            }
            // A dark tint marks an enabled button, and a light grey tint marks a disabled one.
            var ic = new Icon(kind, 13f) { Tint = on ? new Color32(0x33, 0x41, 0x4D, 0xFF) : new Color32(0xB4, 0xBE, 0xC7, 0xFF) };
            // The icon ignores picking so that pointer events land on the button and its hold
            // callbacks.
            ic.pickingMode = PickingMode.Ignore;
            b.Add(ic);
            return b;
        }

        /// <summary>
        /// Formats a fraction as a whole percent, so 0.3 becomes "30%".
        /// </summary>
        private static string Pct(float v) => (v * 100f).ToString("0") + "%";

        private void OpenMarket() { OpenShop(); }
        /// <summary>
        /// Tab numbers: 0 is the item shop, 1 ores, 2 the exchange, 3 the swap shop and 4 the
        /// lottery.
        /// </summary>
        private void OpenItemShop() { _shopTab = 0; OpenShop(); }
        private void OpenOres() { _shopTab = 1; OpenShop(); }
        private void OpenExchange() { _shopTab = 2; OpenShop(); }
        private void OpenShop()
        {
            // Read before redrawing, so DrawExchange can tell whether the exchange account was
            // closed before this draw.
            bool hadAccount = ExchangeOpen;
            // Tabs 3 and 4 charge no fee. Tab 2 uses the market fee when _mk exists, tab 1 uses
            // _s.fee, and every other case falls back to _s.shopFee.
            float fee = _shopTab == 3 || _shopTab == 4 ? 0f : (_shopTab == 2 && _mk != null ? _mk.fee : (_shopTab == 1 ? _s.fee : _s.shopFee));
            OpenSheet("상점  ·  " + (fee > 0 ? "수수료 " + (fee * 100f).ToString("0") + "%" : "수수료 없음") + "  ·  " + _s.gold.ToString("N0") + " 골드", "상점");
            // Registers this method as the redraw for the open sheet.
            _reopen = OpenShop;
            _tkRows.Clear();
            var seg = new VisualElement(); seg.AddToClassList("shop-seg");
            var names = new[] { "아이템 상점", "광석 거래", "거래소", "교환소", "복권" };
            // The lottery tab is drawn first; h indexes both the names array and the tab number,
            // and t gives each click handler its own copy.
            foreach (int h in new[] { 4, 0, 1, 2, 3 })
            { int t = h; var sb = new Button(() => { _shopTab = t; OpenShop(); }) { text = names[h] }; sb.AddToClassList("shop-seg-btn"); if (_shopTab == h) sb.AddToClassList("shop-seg-on"); seg.Add(sb); }
            _sheetBody.Add(seg);
            // Fixes the sheet at 78% height so the body can grow to fill it.
            _sheet.style.height = UnityEngine.UIElements.Length.Percent(78f);
            _sheetBody.style.flexGrow = 1;
            // Any tab value other than 0, 1, 3 or 4 draws the exchange.
            if (_shopTab == 0) DrawItemShop();
            else if (_shopTab == 1) DrawOres();
            else if (_shopTab == 3) DrawSwapShop();
            else if (_shopTab == 4) DrawLotto();
            else DrawExchange(!hadAccount);
        }

        /// <summary>
        /// Gives hint text on where two swap currencies come from; any other id gets an empty
        /// string, and its header then shows no hint line.
        /// </summary>
        private static string SwapSource(string id)
        {
            if (id == "shard_enh") return "강화가 터지면 나옵니다";
            if (id == "ore_diamond") return "채굴 · 심연 가장자리 파견 · 상자에서 나옵니다";
            return "";
        }

        /// <summary>
        /// Groups swap offers by the currency they cost. For each currency it draws a header with
        /// the amount held, then weekly-limited cards that open ChestDialog, then daily-limited
        /// cards that open Swap2Dialog.
        /// </summary>
        private void DrawSwapShop()
        {
            var from = new List<string>();
            // Contains keeps each currency once, in order of first appearance: first the swapId
            // currencies, then the swap2Id ones.
            foreach (var d in Items.All) if (d.swapN > 0 && !string.IsNullOrEmpty(d.swapId) && !from.Contains(d.swapId)) from.Add(d.swapId);
            foreach (var d in Items.All) if (d.swap2N > 0 && !string.IsNullOrEmpty(d.swap2Id) && !from.Contains(d.swap2Id)) from.Add(d.swap2Id);
            if (from.Count == 0) { _sheetBody.Add(HintRow("아직 교환할 수 있는 것이 없습니다.")); return; }
            foreach (var fid in from)
            {
                var line = new VisualElement(); line.AddToClassList("swap-head");
                line.Add(new ItemArt(fid, 22f));
                var hd = new VisualElement(); hd.style.marginLeft = 8; hd.style.flexGrow = 1;
                var nm = new Label(Items.NameOf(fid)); nm.AddToClassList("swap-head-n"); hd.Add(nm);
                string src = SwapSource(fid);
                if (!string.IsNullOrEmpty(src)) { var s = new Label(src); s.AddToClassList("swap-head-s"); hd.Add(s); }
                line.Add(hd);
                var have = new Label(_s.CountItem(fid).ToString("N0") + "개 보유"); have.AddToClassList("swap-head-have"); line.Add(have);
                _sheetBody.Add(line);
                var cards = new VisualElement(); cards.AddToClassList("shop-cards");
                foreach (var d in Items.All)
                {
                    if (d.swapN <= 0 || d.swapId != fid) continue;
                    var id = d.id;
                    var kb = new Button(() => ChestDialog(id));
                    kb.AddToClassList("shop-card");
                    var sb = new VisualElement(); sb.AddToClassList("pop-big"); sb.AddToClassList("shop-card-big");
                    RarityBox(sb, d.Rarity); sb.Add(new ItemArt(id, 40f)); kb.Add(sb);
                    var k = new Label(d.name); k.AddToClassList("shop-card-n"); kb.Add(k);
                    // The weekly count is only looked up for items that have a weekly limit.
                    int wkUsed = d.swapWeek > 0 ? _s.SwapWkUsed(id) : 0;
                    var kd = new Label(d.swapWeek > 0 ? "이번 주 " + wkUsed + "/" + d.swapWeek : _s.CountItem(id) + "개 보유"); kd.AddToClassList("shop-card-d"); kb.Add(kd);
                    var price = new VisualElement(); price.AddToClassList("shop-card-p");
                    var pt = new Label("교환"); pt.AddToClassList("shop-card-pt"); price.Add(pt);
                    { var pin = new ItemArt(d.swapId, 14f); pin.style.marginLeft = 5; price.Add(pin); }
                    var pc = new Label(d.swapN + "개"); pc.AddToClassList("shop-card-pc"); pc.style.marginLeft = 2; price.Add(pc);
                    kb.Add(price);
                    // Short of currency or at the weekly limit, the card is only styled as short;
                    // it stays clickable and still opens the dialog.
                    if (_s.CountItem(fid) < d.swapN || (d.swapWeek > 0 && wkUsed >= d.swapWeek)) kb.AddToClassList("shop-card-short");
                    cards.Add(kb);
                }
                foreach (var d in Items.All)
                {
                    if (d.swap2N <= 0 || d.swap2Id != fid) continue;
                    var id = d.id;
                    int s2used = _s.Swap2Used(id);
                    var qb = new Button(() => Swap2Dialog(id));
                    qb.AddToClassList("shop-card");
                    var sb = new VisualElement(); sb.AddToClassList("pop-big"); sb.AddToClassList("shop-card-big");
                    RarityBox(sb, d.Rarity); sb.Add(new ItemArt(id, 40f)); qb.Add(sb);
                    var k = new Label(d.name); k.AddToClassList("shop-card-n"); qb.Add(k);
                    var qd = new Label(d.swap2Day > 0 ? "오늘 " + s2used + "/" + d.swap2Day : _s.CountItem(id) + "개 보유"); qd.AddToClassList("shop-card-d"); qb.Add(qd);
                    var price = new VisualElement(); price.AddToClassList("shop-card-p");
                    var pt = new Label("교환"); pt.AddToClassList("shop-card-pt"); price.Add(pt);
                    { var pin = new ItemArt(d.swap2Id, 14f); pin.style.marginLeft = 5; price.Add(pin); }
                    var pc = new Label(d.swap2N + "개"); pc.AddToClassList("shop-card-pc"); pc.style.marginLeft = 2; price.Add(pc);
                    qb.Add(price);
                    // The same check as above, with the daily limit in place of the weekly one.
                    if (_s.CountItem(fid) < d.swap2N || (d.swap2Day > 0 && s2used >= d.swap2Day)) qb.AddToClassList("shop-card-short");
                    cards.Add(qb);
                }
                _sheetBody.Add(cards);
            }
        }
    }
}
