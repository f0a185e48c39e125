/*
 * Builds the inventory sheet and the equipment fusion panel for the chat window. OpenBag rebuilds
 * the whole sheet from scratch on every call. Filter tabs, the sort button and other controls
 * change a field and then call OpenBag again, so lasting state lives in fields such as _bagFilter
 * and _bagSort. BuildFusePanel works the same way around the shared _fuseSel list of bag indices:
 * each click edits that list and then calls OpenFusePop to redraw. The fuse button copies and
 * clears _fuseSel before handing the indices to the chat server call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Core;
using TalleNo.Net;

namespace TalleNo.App {
public partial class ChatWindowUI : MonoBehaviour {
    void OpenBag() {
        OpenSheet("인벤토리");
        // _reopen holds this method so a later refresh can rebuild the same sheet instead of
        // another one.
        _reopen = OpenBag;

        // 가방 필터 + 정렬
        var tabs = new VisualElement();
        tabs.AddToClassList("bag-tabs");
        string[] bagFilters = { "전체", "장비", "소모품" };
        for (int fi = 0; fi < bagFilters.Length; fi++) {
            // The loop variable is copied into f so each lambda captures its own index. A C#
            // for-loop variable is shared, so without the copy every tab would set _bagFilter to
            // 3.
            int f = fi;
            var t = new Button(() => { _bagFilter = f; OpenBag(); }) { text = bagFilters[f] };
            t.AddToClassList("bag-tab");
            if (_bagFilter == f) t.AddToClassList("bag-tab-on");
            tabs.Add(t);
        }
        // The sort index cycles 0→1→2→0 through modulo 3, and BagSortNames is indexed with that
        // value. Any value other than 0 lights the button as active.
        var sortBtn = new Button(() => { _bagSort = (_bagSort + 1) % 3; OpenBag(); }) { text = "정렬: " + BagSortNames[_bagSort] };
        sortBtn.AddToClassList("bag-tab");
        if (_bagSort != 0) sortBtn.AddToClassList("bag-tab-on");
        sortBtn.style.marginLeft = 4f;
        tabs.Add(sortBtn);
        _sheetTool.Add(tabs);

        // 회색(감정 전) 장비 수 — 일괄 감정 버튼
        int ungraded = 0; string firstUn = null;
        // Counts graded-less equipment that can still be appraised and keeps the first such id.
        // The ?? keeps the earliest match. Both values are handed to the bulk-appraise button
        // further down.
        foreach (var sk in _s.bag)
            if (sk != null && !sk.graded && Items.CanAppraise(sk.id)) { ungraded++; firstUn = firstUn ?? sk.id; }

        // ── 2열: 왼쪽 = 착용 장비 + 옵션 요약, 오른쪽 = 가방 격자 ──
        var inv = new VisualElement();
        inv.AddToClassList("inv2");

        // ── 상단 캐릭터 조각: 좌 장비 — 스탯 가운데 ──
        var invTop = new VisualElement();
        invTop.AddToClassList("inv2-top");

        // 좌 장비 (3행): 곡괭이 · 목걸이 · 장갑
        var invLeft = new VisualElement();
        invLeft.AddToClassList("doll2");
        invLeft.Add(Doll(new[] { EquipSlot.Pickaxe, EquipSlot.Necklace, EquipSlot.Glove }));

        // 주인공 슬롯: 레벨(위) · PFP 원형 · 칭호 · 이름(아래)
        var invHero = new VisualElement();
        invHero.AddToClassList("doll2-hero");

        // The level box is drawn only when level data exists and the level is above 0.
        if (_s.level != null && _s.level.lv > 0) {
            var lvBox = new VisualElement();
            lvBox.AddToClassList("doll2-lv");
            lvBox.AddToClassList("doll2-lv-btn");   // 누르면 작동
            var lvNum = new Label("Lv." + _s.level.lv) { pickingMode = PickingMode.Ignore };
            lvNum.AddToClassList("doll2-lv-n");
            lvBox.Add(lvNum);
            // lvMax guards the division: a need of 0 becomes 1. For example, xp 250 with need 1000
            // fills 25%, and Clamp01 caps any xp above need at 100%.
            long lvMax = _s.level.need > 0 ? _s.level.need : 1;
            var lvBar = new VisualElement { pickingMode = PickingMode.Ignore };
            lvBar.AddToClassList("doll2-lv-bar");
            var lvFill = new VisualElement();
            lvFill.AddToClassList("doll2-lv-fill");
            lvFill.style.width = Length.Percent(Mathf.Clamp01((float)_s.level.xp / lvMax) * 100f);
            lvBar.Add(lvFill);
            lvBox.Add(lvBar);
            lvBox.RegisterCallback<ClickEvent>(_ => OpenLevelSheet());
            // need − xp can go negative when xp overshoots, and Max clamps the remaining amount
            // shown in the tooltip to 0.
            _tip.Attach(lvBox, "광부 레벨 — 다음 레벨까지 " + Mathf.Max(0f, _s.level.need - _s.level.xp).ToString("N0") + " 경험치");
            invHero.Add(lvBox);
        }

        var invAv = new VisualElement();
        invAv.AddToClassList("doll2-av");
        invAv.AddToClassList("doll2-av-btn");
        // Avatar ids of 0 or below fall back to avatar 1.
        FillAvatar(invAv, _s.avatar > 0 ? _s.avatar : 1, 44f, SponsorNow);   // 인벤토리 — 44px
        // Each handler comes from a fresh BagView whose owner is this window. Its instance method
        // serves as the callback.
        invAv.RegisterCallback<ClickEvent>(new BagView { owner = this }.OpenAvatar);
        _tip.Attach(invAv, "프로필 사진 바꾸기");
        invHero.Add(invAv);

        // 칭호 — 캐릭터 바로 아래(닉네임 위)
        string shownTitle = null; int shownTier = 0;
        // Finds the equipped title's name and tier by matching its id in the list. If titles, the
        // list or the equipped id is missing, the grey placeholder below is used.
        if (_s.titles?.list != null && !string.IsNullOrEmpty(_s.titles.title))
            foreach (var tt in _s.titles.list)
                if (tt.id == _s.titles.title) { shownTitle = tt.name; shownTier = tt.tier; break; }
        VisualElement invTitle;
        if (!string.IsNullOrEmpty(shownTitle)) {
            invTitle = TitleTag(shownTitle, shownTier);
        } else {
            invTitle = new VisualElement();
            invTitle.AddToClassList("title-tag");
            invTitle.style.backgroundColor = new Color32(0xB3, 0xBD, 0xC7, 0xFF); // 없음 — 회색
            var invTitleT = new Label("칭호") { pickingMode = PickingMode.Ignore };
            invTitleT.AddToClassList("title-tag-txt");
            invTitleT.style.color = Color.white;
            invTitle.Add(invTitleT);
        }
        // This 5px margin is overridden by the 0 a few lines below, once the chip moves into
        // titleWrap, which carries the spacing itself.
        invTitle.style.marginTop = 5f;
        invTitle.pickingMode = PickingMode.Position;
        invTitle.AddToClassList("title-tag-btn");
        invTitle.RegisterCallback<ClickEvent>(new BagView { owner = this }.OpenTitles);
        // 칭호 칩 준비 표시 — 칩 옆에 한 점
        var titleWrap = new VisualElement();
        titleWrap.AddToClassList("tab-wrap");
        titleWrap.style.marginTop = 5f;
        invTitle.style.marginTop = 0f;
        titleWrap.Add(invTitle);
        // The small dot beside the chip appears only when TitleReady returns true. It ignores
        // picking so clicks still reach the chip.
        if (TitleReady()) { var mTd = new VisualElement(); mTd.AddToClassList("tab-dot"); mTd.pickingMode = PickingMode.Ignore; titleWrap.Add(mTd); }
        invHero.Add(titleWrap);

        var invName = new Label(_chat.MyName ?? "");
        invName.AddToClassList("doll2-name");
        invName.AddToClassList("doll2-name-btn");
        invHero.Add(invName);
        invName.RegisterCallback<ClickEvent>(new BagView { owner = this }.Rename);
        // The tooltip shows the current rename cost formatted with thousands separators.
        _tip.Attach(invName, "누르면 닉네임 변경 (" + _s.renameCost.ToString("N0") + " 골드)");

        invLeft.Add(invHero);

        invLeft.Add(Doll(new[] { EquipSlot.Helmet, EquipSlot.Belt, EquipSlot.Boots }));
        invTop.Add(invLeft);

        // 가운데 스탯
        var invMid = new VisualElement();
        invMid.AddToClassList("inv2-stats");
        // osi counts rows so that only the second and later rows get a top margin.
        int osi = 0;
        foreach (var op in Core.PickOptions.All) {
            var oi = _s.Opt(op);
            var row = new VisualElement();
            row.AddToClassList("inv2-stat");
            if (osi++ > 0) row.style.marginTop = 5f;
            var rk = new Label(oi.name); rk.AddToClassList("inv2-stat-k");
            row.Add(rk);
            // 한 줄: 합계 + 성장 구성 요약(장비 +.. / 강화 +..)
            var right = new VisualElement(); right.style.flexDirection = FlexDirection.Row; right.style.alignItems = Align.Center;
            var vl = new Label(Core.PickOptions.Text(op, oi.total, oi.unit)); vl.AddToClassList("inv2-stat-v");
            right.Add(vl);
            // The side note prefers the gear contribution and uses the enhance amount only when
            // gear is 0. If both are 0 the note stays null and no label is added. For Crit above
            // 100, the following check replaces the note; for example, total 130 with critMul 1.5
            // gives "초과 30%p → 배수 ×1.5".
            string why = oi.gear > 0 ? "장비 +" + Core.PickOptions.Text(op, oi.gear, oi.unit) : oi.added > 0 ? "강화 +" + Core.PickOptions.Text(op, oi.added, oi.unit) : null;
            // 크리 상한 초과분 안내 — 넘친 %p가 초과 배수로 간다
            if (op == Core.PickOption.Crit && oi.total > 100f && _s.critMul > 0)
                why = "초과 " + (oi.total - 100f).ToString("0.#") + "%p → 배수 ×" + _s.critMul.ToString("0.#");
            if (why != null) {
                var rd = new Label(why); rd.AddToClassList("inv2-stat-d");
                right.Add(rd);
            }
            row.Add(right);
            invMid.Add(row);
        }
        invTop.Add(invMid);
        inv.Add(invTop);

        // 오른쪽: 가방 격자
        var invRight = new VisualElement();
        // _bagPane keeps a reference to the right-hand pane after the build.
        _bagPane = invRight;
        var bagGrid = new ScrollView(ScrollViewMode.Vertical);
        bagGrid.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        bagGrid.AddToClassList("bag-grid-scroll2");
        bagGrid.verticalScrollerVisibility = ScrollerVisibility.Auto;
        bagGrid.contentContainer.AddToClassList("bag-grid");
        int visN = 0;            // 필터·정렬을 거친 실제 표시 수 — 빈 칸은 그 뒤를 채움
        int nItems = 0;
        // BagOrder yields indices into _s.bag in display order. Cells therefore keep their real
        // slot number even when sorted.
        foreach (var ii in BagOrder()) {
            var sk = _s.bag[ii];
            // nItems counts every non-empty slot before filtering, so the header count ignores the
            // active filter.
            if (sk != null) nItems++;
            if (_bagFilter != 0 && sk != null) {          // 필터: 전체 / 장비 / 소모품 (빈 칸은 필터와 무관하게 그리드에)
                bool equipCell = Items.Get(sk.id)?.Kind == ItemKind.Equip;
                // Filter 1 skips non-equipment and filter 2 skips equipment. An id with no item
                // definition counts as non-equipment.
                if (_bagFilter == 1 ? !equipCell : equipCell) continue;
            }
            visN++;
            bool gray = sk != null && !sk.graded && Items.CanAppraise(sk.id);
            // Empty slots map to an empty cell with no id and count, plus and star all 0.
            var cell = MakeCell(sk?.id, null, sk?.count ?? 0, 32f, sk?.plus ?? 0, gray, sk?.star ?? 0);
            cell.AddToClassList("bag-cell2");
            if (sk != null && sk.@lock) cell.Add(LockBadge());   // 잠긴 칸 표시
            int at = ii;
            var bagCell = new BagCell { anchor = cell, at = at, bag = new BagView { owner = this } };
            cell.RegisterCallback<ClickEvent>(bagCell.OnClick);   // 탭: 팝업 (시트의 팝 닫기까지 올라가지 않게)
            cell.RegisterCallback<PointerDownEvent>(bagCell.OnPointerDown);   // 오른쪽 버튼: 퀵 액션
            // 길게 누르면 별표
            cell.RegisterCallback<PointerDownEvent>(_ => LongHoldStart(cell, () =>
                LongHoldPick(at, IsStarCell(at) ? "극한" : "즐겨찾기", StarCell)));
            bagGrid.Add(cell);
        }
        FillEmptyCells(bagGrid, visN, 28);               // 빈 칸으로 28칸을 채운다 — 격자가 형태를 지킨다

        var invSec = new VisualElement();
        invSec.AddToClassList("inv2-sec");
        var invCount = new Label("아이템 " + nItems + "개"); invCount.AddToClassList("inv2-sec-t");
        invSec.Add(invCount);
        // The bulk-appraise button takes its count and first id at build time. It is lit and
        // enabled only when at least one item is ungraded, with a label such as "일괄 감정 3".
        var bulk = new Button(new BagView { owner = this, ungraded = ungraded, firstUn = firstUn }.Appraise) { text = "일괄 감정" + (ungraded > 0 ? " " + ungraded : "") };
        bulk.AddToClassList("bag-tab");
        if (ungraded > 0) bulk.AddToClassList("bag-tab-on");
        bulk.SetEnabled(ungraded > 0);
        invSec.Add(bulk);
        var recombBtn = new Button(OpenForgeHub) { text = "조합" };
        recombBtn.AddToClassList("bag-tab");
        recombBtn.style.marginLeft = 4f;
        invSec.Add(recombBtn);
        invRight.Add(invSec);

        invRight.Add(bagGrid);
        inv.Add(invRight);
        _sheetBody.Add(inv);
    }

    // 합성 패널은 공용 팝 창으로
    void OpenFusePop() => OpenForgeAt(_combRecomb ? 1 : 0);

    /// <summary>
    /// Fusion mode needs 3 items of rarity index up to 3; recombine mode needs 2 of rarity index up
    /// to 6. The finished panel is appended to _sheetBody.
    /// </summary>
    void BuildFusePanel() {
        bool recomb = _combRecomb;
        int need = recomb ? 2 : 3;
        int maxR = recomb ? 6 : 3;

        var panel = new VisualElement();
        panel.AddToClassList("forge-panel");

        panel.Add(ForgeSec(recomb ? "같은 등급 2개 → 같은 등급 하나 (부위 바꾸기)" : "같은 등급 3개 → 한 등급 위 하나",
                              recomb ? "기본 곡괭이 제외" : "전설 이하 · 기본 곡괭이 제외"));
        // 선정된 등급이 있으면 같은 등급 칸만 고를 수 있다(회색 번짐)
        int selR = _fuseSel.Count > 0 && _fuseSel[0] < _s.bag.Count && _s.bag[_fuseSel[0]] != null
            ? (int)Items.RarityOf(_s.bag[_fuseSel[0]].id) : -1;
        // selR is the rarity of the first picked slot. It is −1 when nothing is picked, or when
        // that index is out of range or points at an empty slot.
        var fuseGrid = new ScrollView(ScrollViewMode.Vertical);
        fuseGrid.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        fuseGrid.AddToClassList("fuse-grid-scroll");
        fuseGrid.contentContainer.AddToClassList("bag-grid");
        int nCand = 0;
        foreach (var ii in BagOrder()) {
            var sk = _s.bag[ii];
            var d = sk != null ? Items.Get(sk.id) : null;
            // Candidates must be defined equipment within maxR and not the basic pickaxe.
            // Everything else is left out of the grid.
            if (d == null || d.Kind != ItemKind.Equip || sk.id == "eq_pick_basic" || (int)d.Rarity > maxR) continue;
            nCand++;
            // Locked items can never be picked. Once a rarity is chosen, only matching rarities
            // can be added; for example, with selR 2 a rarity-3 cell is dimmed.
            bool canPick = !sk.@lock && (selR < 0 || (int)d.Rarity == selR);
            bool picked = _fuseSel.Contains(ii);
            var cell = MakeCell(sk.id, null, 0, 28f, sk.plus, !sk.graded && Items.CanAppraise(sk.id));
            cell.AddToClassList("bag-cell");
            if (sk.@lock) cell.Add(LockBadge());
            if (picked) {
                cell.AddToClassList("cell-sel");
                var check = new VisualElement();
                check.AddToClassList("cell-check");
                check.pickingMode = PickingMode.Ignore;
                var mark = new Icon(IconKind.Check, 11f) { Tint = new Color32(0xFF, 0xFF, 0xFF, 0xFF) };
                mark.pickingMode = PickingMode.Ignore;
                check.Add(mark);
                cell.Add(check);
            } else if (!canPick) cell.AddToClassList("cell-dim");
            int at = ii;
            // A click always removes an already picked index. It adds one only when canPick holds
            // and fewer than need are chosen, then redraws. StopPropagation keeps the click from
            // reaching parent handlers.
            cell.RegisterCallback<ClickEvent>(e => {
                e.StopPropagation();
                if (_fuseSel.Contains(at)) _fuseSel.Remove(at);
                else if (canPick && _fuseSel.Count < need) _fuseSel.Add(at);
                OpenFusePop();
            });
            _tip.Attach(cell, Items.NameOf(sk.id) + (sk.plus > 0 ? " +" + sk.plus : "")
                + " · " + Rarities.Name(d.Rarity) + (sk.@lock ? " · 잠금" : ""));
            fuseGrid.Add(cell);
        }
        // With no candidates, a hint replaces the grid. In fusion mode the hint cites
        // _s.legendNeed.
        if (nCand == 0) {
            var noCand = new Label(recomb
                ? "재조합할 장비가 없습니다 (기본 곡괭이 제외)."
                : "합성할 장비가 없습니다 (에픽 이하 · 기본 곡괭이 제외). 전설은 승급 탭에서 " + _s.legendNeed + "개 → 신화.");
            noCand.AddToClassList("hint");
            panel.Add(noCand);
        } else panel.Add(fuseGrid);

        // 선정 칸 + 안내
        var selBar = new VisualElement();
        selBar.AddToClassList("fuse-picks");
        // Draws need pick slots filled in _fuseSel order. Clicking a filled slot unpicks that bag
        // index and redraws.
        for (int i = 0; i < need; i++) {
            var sk = i < _fuseSel.Count ? _s.bag[_fuseSel[i]] : null;
            var c = MakeCell(sk?.id, null, 0, 22f, sk?.plus ?? 0, sk != null && !sk.graded && Items.CanAppraise(sk.id));
            c.AddToClassList("fuse-pick");
            if (sk == null) c.AddToClassList("fuse-pick-empty");
            else { int at = _fuseSel[i]; c.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); _fuseSel.Remove(at); OpenFusePop(); }); }
            selBar.Add(c);
        }
        // Reads like a rarity name plus "2/3" once a rarity is set, otherwise "같은 등급 0/3".
        var selTxt = new Label((selR >= 0 ? Rarities.Name((Rarity)selR) + " " : "같은 등급 ") + _fuseSel.Count + "/" + need);
        selTxt.AddToClassList("fuse-txt");
        if (selR >= 0) NameColor(selTxt, (Rarity)selR);   // 이름 색을 그대로
        selBar.Add(selTxt);
        panel.Add(selBar);

        // A selR of 4 uses the mythic upgrade rate. At selR 0, fuseEquipDown is added to the
        // upgrade rate, and the warning below shows a down chance only when selR is above 0.
        float up = (selR == 4 ? _s.fuseEquipUpMythic : _s.fuseEquipUp) + (selR == 0 ? _s.fuseEquipDown : 0f);
        // In fusion mode, odds appear only once exactly 3 items are picked. Recombine mode always
        // shows its fixed text.
        var warn = new Label(recomb
            ? "같은 등급의 아무 부위가 나옵니다 (같은 것이 나올 수도) · 실패 없음 · 강화·감정값은 사라집니다"
            : (_fuseSel.Count == 3 ? "위 " + Pct(up) + (selR > 0 ? " · 아래 " + Pct(_s.fuseEquipDown) : "") + " · 터짐 " + Pct(_s.fuseEquipBurst) + " · " : "")
              + "강화·감정값은 사라집니다");
        warn.AddToClassList("fuse-warn");
        panel.Add(warn);
        var btns = new VisualElement(); btns.AddToClassList("confirm-btns");
        var autoBtn = PopButton("자동", () => {
            // 같은 등급이 모인 가장 낮은 등급을 스스로 고른다
            int r = selR;
            // With no rarity chosen yet, scans from 0 up to maxR and takes the first rarity that
            // has at least need candidates. For example, in fusion mode, if rarity 0 has 2 and
            // rarity 1 has 4, r becomes 1.
            if (r < 0) for (int t = 0; t <= maxR && r < 0; t++) if (FuseCandidates(t).Count >= need) r = t;
            if (r < 0) { Sys("같은 등급이 " + need + "개 이상인 장비가 없습니다."); return; }
            // Fills only the remaining slots, skipping indices already chosen, and stops at need.
            foreach (var idx in FuseCandidates(r)) {
                if (_fuseSel.Count >= need) break;
                if (!_fuseSel.Contains(idx)) _fuseSel.Add(idx);
            }
            OpenFusePop();
        });
        // Auto is disabled once every slot is filled.
        autoBtn.SetEnabled(_fuseSel.Count < need);
        autoBtn.style.marginRight = 8f;
        btns.Add(autoBtn);
        var fuseBtn = PopButton(recomb ? "재조합" : "합성", () => {
            if (_fuseSel.Count != need) return;
            // The selection is copied, then cleared before the pop closes, so the redraw after the
            // action starts empty.
            int[] idxs = _fuseSel.ToArray();
            _fuseSel.Clear();
            ClosePop();
            // Item ids are read from the bag before the server call, so ForgeFx has them for its
            // effect.
            var ids = Array.ConvertAll(idxs, a => _s.bag[a].id);
            // ForgeFx receives the ids and a recombine flag. Its callback passes the chat call to
            // Act, with OpenFusePop as the follow-up.
            if (recomb) ForgeFx(ids, true, () => Act(() => _chat.Recomb(idxs), OpenFusePop));
            else ForgeFx(ids, false, () => Act(() => _chat.FuseEquip(idxs), OpenFusePop));
        });
        fuseBtn.AddToClassList("confirm-ok");
        fuseBtn.SetEnabled(_fuseSel.Count == need);
        btns.Add(fuseBtn);
        panel.Add(btns);

        // "일괄 합성" — 묶음째 합성한다
        if (!recomb) {
            // The lots are computed when the panel is built. A click confirms exactly that list,
            // and the button is disabled when it is empty.
            var lots = FuseLots();
            var bulkBtn = PopButton("일괄 합성" + (lots.Count > 0 ? " (" + lots.Count + "묶음)" : ""),
                () => { if (lots.Count > 0) ConfirmFuseAll(lots); });
            bulkBtn.AddToClassList("confirm-no");
            bulkBtn.SetEnabled(lots.Count > 0);
            var bulkRow = new VisualElement(); bulkRow.AddToClassList("confirm-btns");
            bulkRow.style.marginTop = 6f;
            bulkRow.Add(bulkBtn);
            panel.Add(bulkRow);
        }

        _sheetBody.Add(panel);
    }
}
}
