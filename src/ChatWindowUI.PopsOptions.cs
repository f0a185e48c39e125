/*
 * Builds the item popups for the chat window: a reset-enhancement confirm card, an item card with
 * a header, base options, refine bonus and enhancement options, and helpers that grade rolled
 * values. Open popups live in the shared fields _itemPop, _cmpPop, _detailPop and _popBlock.
 * NewPop clears whatever is open before making a new card. Place puts a card on _sheet with a
 * backdrop inserted just beneath it, and ClosePop tears down the detail card, backdrop, compare
 * card and item card in that order. Option rows are later found by class name ("opt-vals",
 * "opt-k", "opt-v") so that delta labels and meters can be appended to them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Core;
using TalleNo.Net;

namespace TalleNo.App {
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>
        /// Builds a centred confirm card for spending a reset ticket on the item in bag position
        /// at/slot. Confirming closes the card first and then runs _chat.ResetEnhance through Act,
        /// with OpenBag as the follow-up. Cancelling only closes the card.
        /// </summary>
        private void ConfirmReset(string id, int plus, int at, int slot)
        {
            ClosePop();
            var p = NewPop();
            p.AddToClassList("confirm"); p.style.width = 312;
            var title = new Label("강화 초기화 — " + Items.NameOf(id) + " +" + plus);
            title.AddToClassList("item-name"); NameColor(title, Items.RarityOf(id));
            p.Add(title);
            p.Add(HintRow("강화 초기화권 1장을 쓰고 +" + plus + " 을 +0 으로 되돌립니다.\n강화 옵션과 10강 보너스가 모두 사라집니다. 감정값은 남습니다."));
            var row = new VisualElement(); row.AddToClassList("confirm-btns");
            // The card is removed before Act runs, so it is gone whatever the reset call does.
            var ok = PopButton("초기화", () => { ClosePop(); Act(() => _chat.ResetEnhance(at, slot), OpenBag); });
            ok.AddToClassList("confirm-ok"); row.Add(ok);
            var no = PopButton("취소", ClosePop);
            no.AddToClassList("confirm-no"); row.Add(no);
            p.Add(row);
            CenterOnRoot(p);
        }

        /// <summary>
        /// Builds an item card, or fills the caller's element when into is given. Every item gets
        /// the header. Equipment also gets base options, the refine section and enhancement or
        /// bonus rows. Every per-option array is indexed by (int)PickOption, and a null or
        /// too-short array counts as 0 for the missing options.
        /// </summary>
        private VisualElement MakePop(string id, int plus = 0, float[] added = null, bool graded = true,
            float[] roll = null, float[] compareTo = null, float[] compareAdd = null,
            VisualElement into = null, float[] bon = null, int[] cnt = null, long spent = 0, int star = 0)
        {
            // With into, nothing is closed and _itemPop is left alone. Otherwise NewPop closes any
            // open card and stores the new one in _itemPop.
            var pop = into ?? NewPop();
            var rarity = Items.RarityOf(id);
            var def = Items.Get(id);
            // A missing definition gives an empty kind line. The "prism" id is tested before the
            // Ore branch, so it wins over its own kind.
            var kind = def == null ? "" : def.Kind == ItemKind.Equip ? SlotName(def.Slot)
                : id == "prism" ? "광석 · 재료"
                : def.Kind == ItemKind.Ore ? "광석"
                : def.Kind == ItemKind.Chest ? "상자" : def.Kind == ItemKind.Scroll ? "재료"
                : def.Kind == ItemKind.Ticket ? "이용권" : def.Kind == ItemKind.Egg ? "펫 알" : def.Kind == ItemKind.Pet ? "펫"
                : def.Kind == ItemKind.Costume ? "코스튬" : def.Kind == ItemKind.Lotto ? "복권 · 거래 불가"
                : def.Kind == ItemKind.Cash ? "비매품" : def.kind;

            var head = new VisualElement(); head.AddToClassList("pop-head");
            var big = new VisualElement(); big.AddToClassList("pop-big"); RarityBox(big, rarity);
            var art = new ItemArt(id, 40); big.Add(art);
            if (AuraOn(id, plus)) AddAura(big, art, plus);
            head.Add(big);
            var txt = new VisualElement(); txt.AddToClassList("pop-head-txt");
            var nameRow = new VisualElement(); nameRow.style.flexDirection = FlexDirection.Row; nameRow.style.alignItems = Align.Center; nameRow.style.flexWrap = Wrap.Wrap;
            var name = new Label(Items.NameOf(id)); name.AddToClassList("item-name"); NameColor(name, rarity); nameRow.Add(name);
            if (plus > 0)
            {
                var pl = new Label("+" + plus); pl.AddToClassList("pop-plus"); nameRow.Add(pl);
            }
            txt.Add(nameRow);
            var metaRow = new VisualElement(); metaRow.style.flexDirection = FlexDirection.Row; metaRow.style.alignItems = Align.Center; metaRow.style.marginTop = 3;
            var rtag = new Label(Rarities.Name(rarity)); rtag.AddToClassList("pop-rtag");
            RarityBg(rtag, rarity); metaRow.Add(rtag);
            var meta = new Label(kind); meta.AddToClassList("item-meta"); meta.style.marginTop = 0; metaRow.Add(meta);
            // noSell takes precedence, so a no-sell item never shows a price even if it has one.
            if (def != null && def.noSell)
            {
                var sp0 = new VisualElement(); sp0.style.flexGrow = 1; metaRow.Add(sp0);
                var ns = new Label("팔 수 없음"); ns.AddToClassList("item-meta"); metaRow.Add(ns);
            }
            else if (def != null && def.price > 0)
            {
                // Example: spent 10000 and sellEnhanceRefund 0.3 give a refund of 3000. With price
                // 5000 and shopFee 0.1, the gain is floor(8000 × 0.9) = 7200.
                long refund = (long)UnityEngine.Mathf.Floor(spent * _s.sellEnhanceRefund);
                long gain = (long)UnityEngine.Mathf.Floor((def.price + refund) * (1 - _s.shopFee));
                var sp = new VisualElement(); sp.style.flexGrow = 1; metaRow.Add(sp);
                var pr = new Label(gain.ToString("N0") + " 골드"); pr.AddToClassList("pop-price-top"); metaRow.Add(pr);
                // The tooltip mentions the enhancement refund and its percentage only when refund
                // is positive.
                _tip.Attach(pr, "상점 판매가" + (refund <= 0 ? "" : " · 강화 골드 " + (_s.sellEnhanceRefund * 100f).ToString("0") + "% (" + refund.ToString("N0") + ") 포함"));
            }
            txt.Add(metaRow);
            head.Add(txt);
            pop.Add(head);

            // Only equipment goes on past the header.
            if (def == null || def.Kind != ItemKind.Equip) return pop;
            // Ranges are shown only when the item is not graded and can be appraised. A non-graded
            // item that cannot be appraised falls through to rolled or base values.
            bool ungraded = !graded && Items.CanAppraise(id);
            pop.Add(Section(ungraded ? "기본 옵션 (미감정)" : "기본 옵션"));
            bool any = false;
            foreach (var o in PickOptions.All)
            {
                // cmp is the compared item's value for this option, or 0 when there is no
                // comparison or the array is too short.
                float cmp = compareTo != null && (int)o < compareTo.Length ? compareTo[(int)o] : 0f;
                if (ungraded)
                {
                    Items.Range(id, o, out float lo, out float hi);
                    // An option is dropped only when its range and its compared value are both
                    // zero. This lets an option the compared item has still show up.
                    if (lo == 0f && hi == 0f && cmp == 0f) continue;
                    var rw = RangeRow(o, lo, hi);
                    if (compareTo != null)
                        rw.Q(null, "opt-vals").Add(DeltaLabel(o, (lo + hi) / 2f - cmp, true));
                    pop.Add(rw); any = true;
                }
                else
                {
                    // Rolled values win over the item's base option whenever a roll array is
                    // passed.
                    float v = roll != null ? RolledOf(roll, o) : Items.BaseOption(id, o);
                    if (v == 0f && cmp == 0f) continue;
                    var row = OptionRow(o, v);
                    if (compareTo != null)
                        row.Q(null, "opt-vals").Add(DeltaLabel(o, v - cmp, false));
                    // A meter is added only when the option has a real range (hi > lo).
                    if (RollPos(id, o, v, out float t))
                        row.Q(null, "opt-vals").Add(Meter(t));
                    pop.Add(row); any = true;
                }
            }
            if (!any) pop.Add(HintRow("옵션 없음"));
            // The refine section needs a positive star count, graded display and an actual roll
            // array.
            if (star > 0 && !ungraded && roll != null)
            {
                var sh = Section("재련 ★" + star + " · 감정값 +" + UnityEngine.Mathf.RoundToInt(star * _s.refineMul * 100f) + "%");
                sh.AddToClassList("pop-sec-star"); pop.Add(sh);
                foreach (var o in PickOptions.All)
                {
                    // Rounded to two decimals. For example, roll 4, star 2 and refineMul 0.05 give
                    // round(40) / 100 = 0.4. Zero or negative results are skipped.
                    float bv = UnityEngine.Mathf.Round(RolledOf(roll, o) * star * _s.refineMul * 100f) / 100f;
                    if (bv <= 0f) continue;
                    var row = OptionRow(o, bv); row.AddToClassList("opt-row-star"); pop.Add(row);
                }
            }
            if (ungraded) pop.Add(HintRow("감정하면 이 안에서 정해집니다"));
            // Enhancement and bonus rows are collected first, so the section title is added only
            // if at least one row exists.
            var enh = new List<VisualElement>();
            float gMul = EnhanceGainMulOf(id);
            foreach (var o in PickOptions.All)
            {
                float av = added != null && (int)o < added.Length ? added[(int)o] : 0f;
                float label = compareAdd != null && (int)o < compareAdd.Length ? compareAdd[(int)o] : 0f;
                // Rows are skipped only when both the added value and the compared added value are
                // zero.
                if (av == 0f && label == 0f) continue;
                var row = OptionRow(o, av);
                int cc = cnt != null && (int)o < cnt.Length ? cnt[(int)o] : 0;
                // gainMin and gainMax hold the per-enhancement gain range for each option, scaled
                // by the item's rarity and slot multiplier.
                float e1v = _s.gainMin != null && (int)o < _s.gainMin.Length ? _s.gainMin[(int)o] * gMul : 0f;
                float e2v = _s.gainMax != null && (int)o < _s.gainMax.Length ? _s.gainMax[(int)o] * gMul : 0f;
                if (compareAdd != null) row.Q(null, "opt-vals").Add(DeltaLabel(o, av - label, false));
                // The meter places the average gain per enhancement inside that range. For
                // example, av 12, cc 4, e1v 2 and e2v 4 give (3 − 2) / 2 = 0.5, which is the
                // middle grade.
                if (cc > 0 && e2v > e1v && av > 0f)
                    row.Q(null, "opt-vals").Add(Meter(UnityEngine.Mathf.Clamp01((av / cc - e1v) / (e2v - e1v))));
                enh.Add(row);
            }
            // Bonus rows reuse OptionRow, then relabel the key with the short option name and
            // recolour the value. They join the same enhancement section.
            if (bon != null)
            foreach (var o in PickOptions.All)
            {
                float bv = (int)o < bon.Length ? bon[(int)o] : 0f;
                if (bv == 0f) continue;
                var row = OptionRow(o, bv);
                var k = row.Q<Label>(null, "opt-k");
                if (k != null) k.text = "보너스 · " + ShortOpt(o);
                var v = row.Q<Label>(null, "opt-v");
                if (v != null) v.style.color = BonusColor;
                enh.Add(row);
            }
            if (enh.Count > 0)
            {
                pop.Add(Section("강화 옵션" + (plus > 0 ? "  +" + plus : "")));
                foreach (var row in enh) pop.Add(row);
            }
            return pop;
        }

        /// <summary>
        /// Takes a rarity-indexed factor from a fixed seven-entry table, clamping the rarity into
        /// range, and divides it by rarityGainMul when that is positive. Items whose Slot is not
        /// enum value 0 are then scaled by gearEnhanceMul, or by 0.4 when that setting is not
        /// positive. Example: rarity 3 gives 1.50, divided by 1.5 is 1.0, and with gearEnhanceMul
        /// at 0 the result is 0.4.
        /// </summary>
        private float EnhanceGainMulOf(string id)
        {
            var def = Items.Get(id);
            float[] fallback = { 1.00f, 1.15f, 1.30f, 1.50f, 1.75f, 2.00f, 2.40f };
            int tier = UnityEngine.Mathf.Clamp((int)Items.RarityOf(id), 0, fallback.Length - 1);
            float div = _s.rarityGainMul > 0 ? _s.rarityGainMul : 1.0f;
            float m = fallback[tier] / div;
            if (def != null && (int)def.Slot != 0) m *= _s.gearEnhanceMul > 0 ? _s.gearEnhanceMul : 0.4f;
            return m;
        }

        /// <summary>
        /// Blends from InkColor toward MaxRollColor by the value's position in the option range.
        /// Returns null when the range is empty or inverted.
        /// </summary>
        private static Color? RollTint(string id, PickOption o, float v)
        {
            Items.Range(id, o, out float lo, out float hi);
            if (hi <= lo) return null;
            float t = UnityEngine.Mathf.Clamp01((v - lo) / (hi - lo));
            return Color.Lerp(InkColor, MaxRollColor, t);
        }

        // 감정 등급 5단계: 나쁨(0~20%) · 낮음(20~40%) · 보통(40~60%) · 좋음(60~80%) · 최상(80~100%)
        private static int GradeOf(float t)
        {
            // Boundaries belong to the upper grade, so t = 0.2 gives 1. Any t of 0.8 or more,
            // including values above 1, gives 4.
            if (t < 0.20f) return 0;
            if (t < 0.40f) return 1;
            if (t < 0.60f) return 2;
            if (t < 0.80f) return 3;
            return 4;
        }

        /// <summary>
        /// Gives the value's clamped 0..1 position within the option range, or false when hi &lt;=
        /// lo.
        /// </summary>
        private static bool RollPos(string id, PickOption o, float v, out float t)
        {
            // t is set before the early return, as the out parameter requires, so callers read 0
            // when the result is false.
            t = 0f;
            Items.Range(id, o, out float lo, out float hi);
            if (hi <= lo) return false;
            t = UnityEngine.Mathf.Clamp01((v - lo) / (hi - lo));
            return true;
        }

        /// <summary>
        /// Draws five pips filled according to t, coloured by grade, with an optional grade name
        /// after them.
        /// </summary>
        private static VisualElement Meter(float t, bool tag = true)
        {
            int g = GradeOf(t);
            // The small subtraction keeps exact fifths from rounding up. For example, t = 0.4
            // gives ceil(1.999) = 2 pips, and t = 0 is clamped up to 1 pip, so a meter never looks
            // empty.
            int filled = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.CeilToInt(t * 5f - 0.001f), 1, 5);
            // Ignoring picking lets taps fall through to the row beneath.
            var wrap = new VisualElement(); wrap.AddToClassList("meter"); wrap.pickingMode = PickingMode.Ignore;
            for (int i = 0; i < 5; i++)
            {
                var pip = new VisualElement(); pip.AddToClassList("meter-pip");
                if (i < filled) pip.style.backgroundColor = GradeColors[g];
                wrap.Add(pip);
            }
            if (tag)
            {
                var gr = new Label(GradeNames[g]); gr.AddToClassList("meter-tag"); gr.style.color = GradeColors[g];
                wrap.Add(gr);
            }
            return wrap;
        }

        /// <summary>
        /// Gives an empty string when the option has no range.
        /// </summary>
        private static string GradeWord(string id, PickOption o, float v)
        {
            return RollPos(id, o, v, out float t) ? GradeNames[GradeOf(t)] : "";
        }

        /// <summary>
        /// Falls back to plain ink when the option has no range.
        /// </summary>
        private static Color GradeColor(string id, PickOption o, float v)
        {
            return RollPos(id, o, v, out float t) ? GradeColors[GradeOf(t)] : InkColor;
        }

        // 옵션 범위 — 최소는 나쁨색, 최대는 최상색이라 범위가 곧 막대 양끝이다
        private static VisualElement RangeLabel(PickOption o, float lo, float hi, string unit, string cls)
        {
            // All three parts have zeroed side margins so they read as one value. Only the low end
            // gets the "+" prefix and only the high end carries the unit.
            var row = new VisualElement { style = { flexDirection = FlexDirection.Row, alignItems = Align.Center, flexShrink = 0 } };
            var a = new Label("+" + PickOptions.Text(o, lo, ""));
            a.AddToClassList(cls); a.style.color = GradeColors[0]; a.style.marginLeft = 0; a.style.marginRight = 0;
            row.Add(a);
            var dash = new Label("~");
            dash.AddToClassList(cls); dash.style.color = InkColor; dash.style.marginLeft = 0; dash.style.marginRight = 0;
            row.Add(dash);
            var b = new Label(PickOptions.Text(o, hi, unit));
            b.AddToClassList(cls); b.style.color = GradeColors[4]; b.style.marginLeft = 0;
            row.Add(b);
            return row;
        }

        /// <summary>
        /// Differences under 0.0005 count as equal and show "=". Otherwise an up or down arrow is
        /// followed by the absolute difference, and a class is set for colouring.
        /// </summary>
        private Label DeltaLabel(PickOption o, float d, bool approx)
        {
            var opt = _s.Opt(o);
            bool same = Math.Abs(d) < 0.0005f;
            var l = new Label(same ? "=" : (approx ? "≈" : "") + (d > 0 ? "▲" : "▼") + PickOptions.Text(o, Math.Abs(d), opt.unit));
            l.AddToClassList("opt-delta");
            l.AddToClassList(same ? "opt-same" : d > 0 ? "opt-up" : "opt-down");
            return l;
        }

        private VisualElement Section(string title) { var l = new Label(title); l.AddToClassList("opt-title"); return l; }

        /// <summary>
        /// The value label is wrapped in an "opt-vals" box, and MakePop later looks that box up by
        /// class to add deltas and meters after the value.
        /// </summary>
        private VisualElement OptionRow(PickOption opt, float value)
        {
            var row = new VisualElement(); row.AddToClassList("opt-row");
            var info = _s.Opt(opt);
            var k = new Label(info.name); k.AddToClassList("opt-k"); row.Add(k);
            var v = new Label("+" + PickOptions.Text(opt, value, info.unit)); v.AddToClassList("opt-v");
            row.Add(Vals(v));
            return row;
        }

        private static VisualElement Vals(VisualElement first)
        {
            var box = new VisualElement(); box.AddToClassList("opt-vals");
            box.Add(first);
            return box;
        }

        /// <summary>
        /// An index past the array, or a null array, reads as 0.
        /// </summary>
        private static float RolledOf(float[] roll, PickOption o)
        {
            int i = (int)o;
            return roll == null || i >= roll.Length ? 0f : roll[i];
        }

        private VisualElement RangeRow(PickOption opt, float lo, float hi)
        {
            var row = new VisualElement(); row.AddToClassList("opt-row");
            var info = _s.Opt(opt);
            var k = new Label(info.name); k.AddToClassList("opt-k"); row.Add(k);
            var v = RangeLabel(opt, lo, hi, info.unit, "opt-v"); v.AddToClassList("opt-range");
            row.Add(Vals(v));
            return row;
        }

        private VisualElement HintRow(string text)
        {
            var l = new Label(text); l.AddToClassList("opt-hint");
            return l;
        }

        /// <summary>
        /// Any open card is closed first, so only one item card exists through _itemPop at a time.
        /// </summary>
        private VisualElement NewPop()
        {
            ClosePop();
            _itemPop = new ItemPop();
            _itemPop.AddToClassList("item-pop");
            // 팝업 빈 곳을 눌러도 밑의 검은 막(닫기)까지 번지지 않게 여기서 끊는다
            _itemPop.RegisterCallback<ClickEvent>(e => e.StopPropagation());
            return _itemPop;
        }

        /// <summary>
        /// The detail card and backdrop go first. The compare and item cards are cleared even when
        /// _itemPop is already null.
        /// </summary>
        private void ClosePop()
        {
            CloseDetail();
            RemoveBlock();
            if (_cmpPop != null) { _cmpPop.RemoveFromHierarchy(); _cmpPop = null; }
            if (_itemPop == null) return;
            _itemPop.RemoveFromHierarchy();
            _itemPop = null;
        }

        /// <summary>
        /// The backdrop is inserted just before pop in the same parent, so it sits under the card
        /// but over earlier siblings. If pop is not in parent, the backdrop is appended instead.
        /// </summary>
        private void AddBlock(VisualElement parent, VisualElement pop)
        {
            RemoveBlock();
            var b = new VisualElement();
            b.AddToClassList("pop-block");
            b.RegisterCallback<PointerDownEvent>(e =>
            {
                e.StopPropagation();
                // The first press on the backdrop closes only an open detail card, and a later
                // press closes everything.
                if (_detailPop != null) { CloseDetail(); return; }
                ClosePop();
            });
            // Clicks are also swallowed so they do not reach elements behind the backdrop.
            b.RegisterCallback<ClickEvent>(e => e.StopPropagation());
            int i = parent.IndexOf(pop);
            if (i < 0) parent.Add(b); else parent.Insert(i, b);
            _popBlock = b;
        }

        private void RemoveBlock()
        {
            if (_popBlock == null) return;
            _popBlock.RemoveFromHierarchy();
            _popBlock = null;
        }

        /// <summary>
        /// Moves the card's direct children that are "item-btn" buttons into one row at the end,
        /// marking every button after the first. The "pop-price" element is then moved to the very
        /// end, also when there are no buttons.
        /// </summary>
        private static void RowifyButtons(VisualElement pop)
        {
            var btns = new List<VisualElement>();
            foreach (var c in pop.Children())
                if (c is Button && c.ClassListContains("item-btn")) btns.Add(c);
            if (btns.Count == 0)
            {
                var pr = pop.Q(null, "pop-price");
                if (pr != null) { pr.RemoveFromHierarchy(); pop.Add(pr); }
                return;
            }
            var row = new VisualElement(); row.AddToClassList("pop-btn-row");
            for (int i = 0; i < btns.Count; i++)
            {
                var b = btns[i]; b.RemoveFromHierarchy();
                if (i > 0) b.AddToClassList("item-btn-2");
                row.Add(b);
            }
            pop.Add(row);
            var price = pop.Q(null, "pop-price");
            if (price != null) { price.RemoveFromHierarchy(); pop.Add(price); }
        }

        /// <summary>
        /// Adds the card and its backdrop to _sheet, then works out the card's position on every
        /// geometry change. The result is only handed to onPlaced; this method never sets left or
        /// top itself.
        /// </summary>
        private void Place(VisualElement pop, VisualElement anchor, Action<Rect> onPlaced = null)
        {
            RowifyButtons(pop);
            _sheet.Add(pop);
            AddBlock(_sheet, pop);
            pop.RegisterCallback<GeometryChangedEvent>(e =>
            {
                var root = pop.panel == null ? null : pop.panel.visualTree;
                if (root == null || anchor.panel == null) return;
                var r = root.layout;
                if (r.width <= 0 || r.height <= 0) return;
                var pr = anchor.worldBound;
                // 위젯이 내려가는 방향으로 같이 내려가되, 모자라면 위로 뒤집는다
                float fullW = pop.layout.width;
                // An anchor nearer than 48 to the left edge adds the narrow class, and nothing
                // here removes it again.
                bool narrow = pr.x < 48f;
                if (narrow) pop.AddToClassList("item-pop-narrow");
                float w = pop.layout.width > 0 ? pop.layout.width : fullW;
                // Keeps a 48 margin on both sides. For example, root width 800, card width 300 and
                // anchor x 600 give min(600, 452) = 452.
                float x = UnityEngine.Mathf.Max(48f, UnityEngine.Mathf.Min(pr.x, r.width - w - 48f));
                float y = pr.yMax;
                if (y + pop.layout.height > r.height)
                    y = y - pop.layout.height - pr.height - 12f;
                // The rectangle is reported relative to the root's own origin.
                onPlaced?.Invoke(new Rect(x - r.x, y - r.y, w, pop.layout.height));
            });
        }

        // 한 번에 하나만 — 옆 칸을 누르면 이전 상세창은 닫힌다
        private void ShowDetailOver(ItemStack st)
        {
            // Builds a separate card on _root through MakePop's into path, so _itemPop and the
            // backdrop are untouched.
            CloseDetail();
            var dp = new ItemPop();
            dp.AddToClassList("item-pop");
            dp.RegisterCallback<ClickEvent>(e => e.StopPropagation());
            MakePop(st.id, st.plus, st.opt, st.graded, st.roll, into: dp, bon: st.bon, spent: st.spent);
            _detailPop = dp;
            _root.Add(dp);
            dp.RegisterCallback<GeometryChangedEvent>(e =>
            {
                var root = dp.panel == null ? null : dp.panel.visualTree;
                if (root == null) return;
                var r = root.layout;
                if (r.width <= 0 || r.height <= 0) return;
                float w = dp.layout.width, h = dp.layout.height;
                // 손가락이 누른 칸: 아래로 펼치되, 넘치면 위로 뒤집는다
                float x = UnityEngine.Mathf.Max(0, UnityEngine.Mathf.Min(r.width - w, _downPos.x - w / 2f));
                float y = _downPos.y + 16f;
                // If the card does not fit below, it flips above the press point and is clamped at
                // the top edge.
                if (y + h > r.height) y = UnityEngine.Mathf.Max(0, _downPos.y - h - 16f);
                dp.style.left = x; dp.style.top = y;
            });
        }

        private static string ShortOpt(PickOption o)
        {
            // Any option other than Crit or Gold gets the third label.
            switch (o) { case PickOption.Crit: return "크리"; case PickOption.Gold: return "골드"; default: return "파밍"; }
        }

        private void CloseDetail()
        {
            if (_detailPop == null) return;
            _detailPop.RemoveFromHierarchy();
            _detailPop = null;
        }

        /// <summary>
        /// Makes the cell's first ItemArt pulse with a gold aura when mul is above 1. Stronger
        /// multipliers raise the alpha band: mul 2 gives 0.18..0.55, 3 or 4 gives 0.3..0.8, and 5
        /// or more gives 0.45..1.0.
        /// </summary>
        private void CountAura(VisualElement cell, int mul)
        {
            if (mul <= 1 || cell == null) return;
            var art = cell.Q<ItemArt>(null, null);
            if (art == null) return;
            float lo = mul >= 5 ? 0.45f : mul >= 3 ? 0.3f : 0.18f;
            float hi = mul >= 5 ? 1.0f : mul >= 3 ? 0.8f : 0.55f;
            IVisualElementScheduledItem job = null;
            job = cell.schedule.Execute(() =>
            {
                // The job variable is captured so the callback can pause itself once the cell
                // leaves the panel.
                if (cell.panel == null) { job.Pause(); return; }
                // k swings between 0 and 1 with a period of 2π/3, about 2.1 seconds, and the job
                // updates every 33 ms.
                float k = 0.5f + 0.5f * UnityEngine.Mathf.Sin(UnityEngine.Time.realtimeSinceStartup * 3f);
                var c = new Color(1f, 0.86f, 0.42f); c.a = lo + (hi - lo) * k;
                art.Aura = c;
            }).Every(33);
        }

        // 멈춤선 위치(릴 경계 기준)
        private float ReelMarkOffset()
        {
            // Measured as the line's centre x minus the strip's x in layout space. The constant is
            // used only when either element is missing or the line has no width yet.
            if (_reelLine == null || _reelStrip == null || _reelLine.layout.width <= 0)
                return ReelMarkOff;               // 잴 수 없을 때만 원래 수치
            return _reelLine.layout.center.x - _reelStrip.layout.x;
        }
    }
}
