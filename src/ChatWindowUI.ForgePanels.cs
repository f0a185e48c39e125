/*
 * Builds the forge sheet's panels (chest crafting, ascension tabs and ore fusion) by appending UI
 * Toolkit rows to _sheetBody, using the values held in the state object _s. Row buttons either act
 * at once or open a quantity dialog (CraftDialog, FuseDialog). Each dialog keeps one local count,
 * clamped between 1 and a maximum, and redraws its cost and warning labels every time that count
 * changes. Confirming plays an effect (ForgeFx, FuseFx or AscendFx). The effect's callback sends
 * the request through _chat inside Act, with OpenForge as the follow-up. Tab clicks also call
 * OpenForge, so panels are rebuilt from state rather than patched in place.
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
        /// 상자 제작 — 상자마다 재료 광석·성공 확률·하루 한도를 한 줄에.
        void BuildCraftPanel()
        {
            _sheetBody.Add(ForgeSec("광석을 넣어 상자를 만든다", "실패하면 광석만 사라짐 · 한도는 하루 기준"));
            // A null or empty craft table shows only the loading hint and returns early, so the
            // shop hint at the bottom is skipped as well.
            if (_s.chestCraft == null || _s.chestCraft.Length == 0)
            { _sheetBody.Add(HintRow("제작 표를 불러오는 중…")); return; }
            foreach (var c in _s.chestCraft)
            {
                var row = new VisualElement { }; row.AddToClassList("forge-row");
                // 얻는 것을 맨 앞에 둔다(화살표 없음) — 한눈에 "이걸 만든다"가 읽힌다.
                var got = new ItemArt(c.id, 26f);
                // The product icon is itself a button that opens ChestContentsPop for that chest
                // id.
                var gart = new Button(() => ChestContentsPop(c.id)) { };
                gart.AddToClassList("forge-row-art"); gart.Add(got); row.Add(gart);
                var col = new VisualElement(); col.AddToClassList("forge-row-col"); row.Add(col);
                var head = new VisualElement { }; head.style.flexDirection = FlexDirection.Row; head.style.alignItems = Align.Center; col.Add(head);
                var nm = new Label(Items.NameOf(c.id)); nm.AddToClassList("forge-row-n"); head.Add(nm);
                var odds = new Label("성공 " + Pct(c.p)); odds.AddToClassList("forge-tag");
                // Odds colour bands: p of .6 or more is green, .4 up to .6 is amber, and anything
                // lower is red. For example, p = .5 is shown in amber.
                odds.style.color = c.p >= .6f ? new Color(.13f, .64f, .36f) : c.p >= .4f ? new Color(0.85f, .55f, .10f) : new Color(.85f, .29f, .29f);
                odds.style.backgroundColor = new Color(.95f, .96f, .97f);
                head.Add(odds);
                // A cap of 0 means no daily limit. With cap 5 and today 5 the row counts as
                // capped, even if enough ore is held.
                bool capped = c.cap > 0 && c.today >= c.cap; // 광석이 있어도 한도가 차면 못 만든다
                bool oreOk = c.have >= c.oreN;               // 1상자 분량이 모였는지
                // The daily segment appears only when cap > 0, and the maximum segment only when
                // max > 1.
                var sub = new Label(Items.NameOf(c.oreId) + " " + c.oreN + "개 · 보유 " + c.have.ToString("N0")
                    + (c.cap > 0 ? " · 오늘 " + c.today + "/" + c.cap : "")
                    + (c.max > 1 ? " · 최대 " + c.max + "개" : "")); // 한 번에 만드는 한도
                sub.AddToClassList("forge-row-s");
                // Either shortfall turns the whole subtitle red; the same two flags also disable
                // the button below.
                if (!oreOk || capped) sub.style.color = new Color(.85f, .29f, .29f);
                col.Add(sub);
                // Copies this row's id and max into locals so the button's lambda captures this
                // row's values.
                var id = c.id; int cmax = c.max;
                // 1상자면 바로 만들고, 여러 상자면 수량부터 고른다.
                var b = PopButton("제작", () => { if (cmax > 1) CraftDialog(id); else CraftGo(id, 1); });
                // Both the single craft and the quantity dialog depend on this enabled state, so
                // neither can start while ore is short or the cap is reached.
                b.AddToClassList("forge-row-btn"); b.SetEnabled(oreOk && !capped); row.Add(b);
                _sheetBody.Add(row);
            }
            _sheetBody.Add(HintRow("모자란 광석은 상점의 광석 거래에서 살 수 있습니다."));
        }

        /// 만들기 — 재료 광석 아이콘으로 연출한 뒤 서버에 상자 제작을 요청한다.
        void CraftGo(string id, int n)
        {
            string oreId = ""; // 연출에 쓸 광석 아이콘
            // Finds the ore icon for the chest by a linear scan. If no row matches, oreId keeps
            // its initial value.
            if (_s.chestCraft != null) foreach (var c in _s.chestCraft) if (c.id == id) oreId = c.oreId;
            // Four copies of the same ore icon feed the effect. The request itself is sent only in
            // the effect's callback, with OpenForge passed to Act.
            ForgeFx(new[] { oreId, oreId, oreId, oreId }, false,
                () => Act(() => _chat.ChestCraft(id, n), OpenForge), "상자 제작 중…", true);
        }

        /// 상자를 몇 개 만들지 고르는 창.
        void CraftDialog(string id)
        {
            CraftRow row = null;
            // Reads the row again from the current table by id and quietly returns if that chest
            // is no longer listed.
            if (_s.chestCraft != null) foreach (var c in _s.chestCraft) if (c.id == id) row = c;
            if (row == null) return;
            // The maximum is forced to at least 1, so the clamp range 1..maxN stays valid even
            // when row.max is 0.
            int maxN = Mathf.Max(1, row.max);
            var pop = NewPop(); pop.AddToClassList("confirm"); pop.style.width = 312;
            var head = new VisualElement(); head.AddToClassList("ore-dlg-head"); pop.Add(head);
            head.Add(new ItemArt(id, 34f));
            var htxt = new VisualElement(); htxt.style.flexGrow = 1; htxt.style.marginLeft = 9; head.Add(htxt);
            var nm = new Label(Items.NameOf(id)); nm.AddToClassList("ore-dlg-name"); htxt.Add(nm);
            var rate = new Label("성공 " + Pct(row.p) + (row.cap > 0 ? " · 오늘 " + row.today + "/" + row.cap : ""));
            rate.AddToClassList("opt-hint"); htxt.Add(rate);
            // The dialog opens at the largest allowed count.
            int qty = maxN;
            var qr = new VisualElement(); qr.AddToClassList("qty-row");
            var ql = new Label("수량"); ql.AddToClassList("qty-label"); qr.Add(ql);
            var minus = new Button { text = "−" }; minus.AddToClassList("qty-btn"); qr.Add(minus);
            var field = new TextField(); field.AddToClassList("qty-field");
            field.value = qty.ToString(); qr.Add(field);
            var plus = new Button { text = "+" }; plus.AddToClassList("qty-btn"); qr.Add(plus);
            var max = new Button { text = "최대" }; max.AddToClassList("qty-btn"); max.AddToClassList("qty-max"); qr.Add(max);
            pop.Add(qr);
            var cost = new Label(); cost.AddToClassList("ore-dlg-line"); pop.Add(cost);
            var left = new Label(); left.AddToClassList("opt-hint"); pop.Add(left);
            void refreshQty()
            {
                // Ore needed is qty × oreN. For example, qty 3 with oreN 10 needs 30, and the line
                // turns red if only 25 are held.
                int want = qty * row.oreN;
                cost.text = "광석 " + Items.NameOf(row.oreId) + " " + want + "개 (가짐 " + row.have.ToString("N0") + "개)";
                cost.style.color = want > row.have ? new Color(.85f, .29f, .29f) : new Color(.19f, .22f, .27f);
                string l = "";
                if (row.cap > 0)
                {
                    // Remaining room is clamped at 0. With cap 10 and today 7, room is 3, so
                    // asking for 5 adds the note that only 3 will be made.
                    int room = Mathf.Max(0, row.cap - row.today);
                    l = "오늘 한도 " + row.cap + "개 중 " + row.today + "개 씀 · " + room + "개 남음";
                    if (room > 0 && qty > room) l += " → 남은 만큼(" + room + "개)만 만들어짐";
                }
                if (qty > 1)
                {
                    if (l.Length > 0) l += "\n";
                    // Wait time is CraftCooldownSec for every item after the first. For example,
                    // qty 4 gives 2 × 3 = 6 seconds.
                    l += qty + "개는 " + (Skills.CraftCooldownSec * (qty - 1)) + "초가 흔들림 확률로 걸림";
                }
                // The warning label is hidden completely when there is nothing to say.
                left.text = l; left.style.display = l.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            }
            Action<int> setQty = n =>
            {
                // Every change goes through here. The count is clamped, the field is written
                // without notifying (so the value-changed callback does not fire again), and the
                // labels are redrawn.
                qty = Mathf.Clamp(n, 1, maxN);
                field.SetValueWithoutNotify(qty.ToString());
                refreshQty();
            };
            minus.clicked += () => setQty(qty - 1);
            plus.clicked += () => setQty(qty + 1);
            max.clicked += () => setQty(maxN);
            field.RegisterValueChangedCallback(e =>
            {
                // Keeps only ASCII digits, so "1a2" becomes 12. Empty input, or digits too long to
                // parse as int, fall back to 1, and the clamp then pulls the result into range.
                string d = ""; foreach (char ch in e.newValue) if (ch >= '0' && ch <= '9') d += ch;
                setQty(int.TryParse(d, out int x) ? x : 1);
            });
            var btns = new VisualElement(); btns.AddToClassList("confirm-btns");
            // The OK button is created with no action; its handler is attached below so that it
            // reads qty at click time.
            var ok = PopButton("제작", null); ok.AddToClassList("confirm-ok");
            var no = PopButton("취소", ClosePop); no.AddToClassList("confirm-no");
            btns.Add(ok); btns.Add(no); pop.Add(btns);
            ok.clicked += () => CraftGo(id, qty);
            // The initial refresh fills the cost and warning labels before the dialog is centred.
            refreshQty();
            CenterOnRoot(pop);
        }

        /// 화로의 세부 탭마다 패널 하나 — 승급 종류별로 칸을 나눠, 수량이 눈에 바로 들어오게.
        void BuildAscendPanel()
        {
            // Required counts are clamped to at least 1, but the moonstone count only to 0, so a
            // zero ore requirement is allowed.
            int need = Mathf.Max(1, _s.legendNeed), ascN = Mathf.Max(1, _s.ascendNeed);
            int taechoN = Mathf.Max(1, _s.taechoNeed), oreN = Mathf.Max(0, _s.taechoOre), prismN = Mathf.Max(1, _s.prismNeed);
            var legCands = LegendCandidates(); var mythCands = MythicCandidates(); var artCands = ArtifactCandidates();
            int moon = BagCount("ore_moon"), prism = BagCount("prism");
            // The ready flags use the same index order as the four tabs and card branches below.
            bool[] ready = { legCands.Count >= need, mythCands.Count >= ascN, artCands.Count >= taechoN && moon >= oreN, prism >= prismN };
            // 재료가 채워진 첫 탭을 첫 화면으로.
            if (_ascTab < 0 || _ascTab > 3)
            { _ascTab = 0; for (int i = 0; i < 4; i++) if (ready[i]) { _ascTab = i; break; } }
            // If _ascTab is outside 0..3, the block above picks the first ready tab, falling back
            // to 0 when none is ready.
            var strip = new VisualElement(); strip.AddToClassList("asc2-tabs");
            string[] names = { "신화", "아티팩트", "태초", "원석 합성" };
            Rarity[] tints = { Rarity.신화, Rarity.아티팩트, Rarity.태초, Rarity.아티팩트 };
            for (int i = 0; i < 4; i++)
            {
                int idx = i;
                // A tab click stores its index and calls OpenForge, which redraws the panel with
                // that tab selected.
                var tab = new Button(() => { _ascTab = idx; OpenForge(); });
                tab.AddToClassList("asc2-tab"); if (idx == _ascTab) tab.AddToClassList("asc2-tab-on");
                var dot = new VisualElement(); dot.AddToClassList("asc2-tab-dot");
                dot.style.backgroundColor = Rarities.Color(tints[idx]); tab.Add(dot);
                var tl = new Label(names[idx]); tl.AddToClassList("asc2-tab-l"); tab.Add(tl);
                // A ready tab gets an extra marker dot.
                if (ready[i]) { var dotRd = new VisualElement(); dotRd.AddToClassList("tab-dot"); dotRd.AddToClassList("asc2-ready"); tab.Add(dotRd); }
                strip.Add(tab);
            }
            _sheetBody.Add(strip);
            // Only the selected tab's card is built. When not ready, the button text shows the
            // shortfall, such as need − candidate count.
            if (_ascTab == 0) AscCard("신화 승급", Rarity.신화, "전설 " + need + "개 → 신화 (부위 무작위 · 미감정)",
                Rarity.전설, legCands, need, null, 0, 0,
                _s.legendChance, _s.legendFail, true, "전설", "재료 소멸",
                "잠그지 않은 전설을 가방 순서대로 씁니다",
                ready[0] ? "승급" : "전설 " + (need - legCands.Count) + "개 더 필요",
                ready[0], () => ConfirmLegendUp(legCands[0]));
            else if (_ascTab == 1) AscCard("아티팩트 승급", Rarity.아티팩트, "신화 " + ascN + "개 → 아티팩트 (미감정)",
                Rarity.신화, mythCands, ascN, null, 0, 0,
                _s.ascendChance, _s.ascendFail, true, "신화", "원석 1개",
                "잠그지 않은 신화를 가방 순서대로 씁니다",
                ready[1] ? "승급" : "신화 " + (ascN - mythCands.Count) + "개 더 필요",
                ready[1], () => ConfirmAscend(mythCands[0]));
            else if (_ascTab == 2) AscCard("태초 승급", Rarity.태초, "아티팩트 " + taechoN + "개 + 월장석 " + oreN + "개 → 태초",
                Rarity.아티팩트, artCands, taechoN, "ore_moon", moon, oreN,
                _s.taechoChance, _s.taechoFail, true, "아티팩트", "월장석 절반",
                "월장석은 광산 " + Mathf.Max(1, _s.moonFloor) + "층부터 · 잠그지 않은 아티팩트를 가방 순서대로",
                ready[2] ? "승급" : (artCands.Count >= taechoN ? "월장석 " + (oreN - moon) + "개 더 필요" : "아티팩트 " + (taechoN - artCands.Count) + "개 더 필요"),
                ready[2], () => ConfirmTaecho(artCands[0]));
            else
            { // 원석 합성 — 프리즘 원석을 모아 실패 없이 아티팩트로.
                // Synthesis uses no equipment, so it passes an empty candidate list and a required
                // count of 0. Prisms are the only material, with chance 1 and fail value 0.
                var artEmpty = new List<int>();
                AscCard("원석 합성", Rarity.아티팩트, "프리즘 원석 " + prismN + "개 → 아티팩트 (확정)",
                    Rarity.아티팩트, artEmpty, 0, "prism", prism, prismN,
                    1f, 0, false, "프리즘 원석", "실패 없음",
                    "승급 실패와 출석 30일 보상으로 모입니다 · 잊힌 55% · 고대 35% · 완전한 10%",
                    ready[3] ? "합성" : "원석 " + (prismN - prism) + "개 더 필요",
                    ready[3], () => AscendFx(new[] { "prism", "prism", "prism" }, true, () => Act(() => _chat.Craft(), OpenForge), false, false));
            }
        }

        /// 화로 패널의 구역 제목 — 왼쪽에 제목, 오른쪽에 설명.
        VisualElement ForgeSec(string left, string right)
        {
            // Section header: left label for the title and right label for the note.
            var row = new VisualElement(); row.AddToClassList("forge-sec");
            var a = new Label(left); a.AddToClassList("forge-sec-l"); row.Add(a);
            var b = new Label(right); b.AddToClassList("forge-sec-r"); row.Add(b);
            return row;
        }

        /// 조합 — 광석 여러 개를 한 번에 장비 하나로.
        void BuildOrePanel()
        {
            // The header quotes fuseCount as it stands; rows below use it clamped to at least 1.
            _sheetBody.Add(ForgeSec("광석 " + _s.fuseCount + "개 → 그 광석의 장비 하나", "부위 무작위 · 미감정 · 묶음 수를 골라서"));
            foreach (var o in OreFuseRows())
            {
                var oe = o;
                var row = new VisualElement { }; row.AddToClassList("forge-row");
                var art = new ItemArt(oe.id, 26f); row.Add(art);
                var col = new VisualElement(); col.AddToClassList("forge-row-col"); row.Add(col);
                var head = new VisualElement { }; head.style.flexDirection = FlexDirection.Row; head.style.alignItems = Align.Center; col.Add(head);
                var nm = new Label(Items.NameOf(oe.id)); nm.AddToClassList("forge-row-n"); head.Add(nm);
                var ro = new Label(Rarities.Name(oe.rarity)); ro.AddToClassList("forge-tag");
                ro.style.color = Rarities.Color(oe.rarity); ro.style.backgroundColor = Rarities.Tint(oe.rarity);
                head.Add(ro);
                // The clamp keeps the modulo below from dividing by zero. With need 5 and have 3,
                // a row with no lots shows "2 more".
                int need = Mathf.Max(1, _s.fuseCount);
                var sub = new Label("보유 " + oe.have.ToString("N0") + "개 · " + (oe.lots > 0 ? oe.lots + "묶음" : (need - oe.have % need) + "개 더"));
                sub.AddToClassList("forge-row-s");
                if (oe.lots == 0) sub.style.color = new Color(.85f, .29f, .29f);
                col.Add(sub);
                // Captures the ore id and lot count for this row's button lambdas.
                var one = oe.id; int lots = oe.lots;
                var combine = PopButton("1묶음", () =>
                    FuseFx(one, 1, () => Act(() => _chat.Fuse(one, 1), OpenForge)));
                combine.AddToClassList("forge-row-btn");
                // The extra class marks the row that will also get a second button.
                if (lots > 1) combine.AddToClassList("item-btn-2");
                combine.SetEnabled(lots > 0); row.Add(combine);
                // 여러 묶음이 모여 있으면 수량을 골라 한 번에.
                if (lots > 1)
                {
                    // The dialog is limited to this row's lot count.
                    var many = PopButton("여러 묶음", () => FuseDialog(one, lots));
                    many.AddToClassList("forge-row-btn");
                    row.Add(many);
                }
                _sheetBody.Add(row);
            }
            _sheetBody.Add(HintRow("누르면 광석이 모여 장비가 됩니다. 화로에 태울 광석은 헤더의 불꽃에서."));
        }

        /// 화로의 묶음 수 창 — 여러 묶음을 한 번에 조합한다.
        void FuseDialog(string id, int lots)
        {
            // The held amount is re-read from the bag, and the lot count is clamped to at least 1
            // to serve as the dialog's maximum.
            int need = Mathf.Max(1, _s.fuseCount), have = BagCount(id), maxN = Mathf.Max(1, lots);
            var pop = NewPop(); pop.AddToClassList("confirm"); pop.style.width = 312;
            var head = new VisualElement(); head.AddToClassList("ore-dlg-head"); pop.Add(head);
            head.Add(new ItemArt(id, 34f));
            var htxt = new VisualElement(); htxt.style.flexGrow = 1; htxt.style.marginLeft = 9; head.Add(htxt);
            var nm = new Label(Items.NameOf(id) + " 조합"); nm.AddToClassList("ore-dlg-name"); htxt.Add(nm);
            var rate = new Label("광석 " + need + "개 → 장비 하나 · 가진 것 " + have.ToString("N0") + "개");
            rate.AddToClassList("opt-hint"); htxt.Add(rate);
            int qty = maxN;
            var qr = new VisualElement(); qr.AddToClassList("qty-row");
            var ql = new Label("묶음"); ql.AddToClassList("qty-label"); qr.Add(ql);
            var minus = new Button { text = "−" }; minus.AddToClassList("qty-btn"); qr.Add(minus);
            var field = new TextField(); field.AddToClassList("qty-field");
            field.value = qty.ToString(); qr.Add(field);
            var plus = new Button { text = "+" }; plus.AddToClassList("qty-btn"); qr.Add(plus);
            var max = new Button { text = "최대" }; max.AddToClassList("qty-btn"); max.AddToClassList("qty-max"); qr.Add(max);
            pop.Add(qr);
            var cost = new Label(); cost.AddToClassList("ore-dlg-line"); pop.Add(cost);
            var left = new Label(); left.AddToClassList("opt-hint"); pop.Add(left);
            void refresh()
            {
                // Ore needed is qty × need. For example, 4 lots of 5 ore need 20.
                int want = qty * need;
                cost.text = "광석 " + want + "개 (가짐 " + have.ToString("N0") + "개)";
                cost.style.color = want > have ? new Color(.85f, .29f, .29f) : new Color(.19f, .22f, .27f);
                string l = "";
                if (qty > 1)
                {
                    l = qty + "개는 " + (Skills.CraftCooldownSec * (qty - 1)) + "초가 흔들림 확률로 걸림 · 오늘 " + _s.craftToday + "회 씀";
                    // The extra warning appears once today's count plus qty goes past 20. For
                    // example, 18 + 4 = 22 shows it.
                    if (_s.craftToday + qty > 20) l += "\n(넘은 만큼 흔들림 확률 +1%p)";
                }
                left.text = l; left.style.display = l.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            }
            Action<int> set = n =>
            {
                // Same clamp-then-silent-write path as the craft dialog.
                qty = Mathf.Clamp(n, 1, maxN);
                field.SetValueWithoutNotify(qty.ToString()); refresh();
            };
            minus.clicked += () => set(qty - 1);
            plus.clicked += () => set(qty + 1);
            max.clicked += () => set(maxN);
            field.RegisterValueChangedCallback(e =>
            {
                string d = ""; foreach (char c in e.newValue) if (c >= '0' && c <= '9') d += c;
                set(int.TryParse(d, out int v) ? v : 1);
            });
            var btns = new VisualElement(); btns.AddToClassList("confirm-btns");
            var ok = PopButton("조합", null); ok.AddToClassList("confirm-ok");
            var no = PopButton("취소", ClosePop); no.AddToClassList("confirm-no");
            btns.Add(ok); btns.Add(no); pop.Add(btns);
            // Fuses the currently chosen lot count after the effect plays, passing OpenForge to
            // Act.
            ok.clicked += () => FuseFx(id, qty, () => Act(() => _chat.Fuse(id, qty), OpenForge));
            refresh();
            CenterOnRoot(pop);
        }

        // 제작·조합 대기 — 여러 개를 한 번에 만들면 첫 개 뒤로 개당 이만큼(초) 기다린다.
        static class Skills
        {
            /// <summary>
            /// Seconds per extra item, shared by the wait-time text in both quantity dialogs.
            /// </summary>
            public const int CraftCooldownSec = 2;
        }
    }
}
