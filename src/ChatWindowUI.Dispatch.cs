/*
 * Builds the dispatch sheet of the chat window from the state in _s.dispatch. The sheet has two
 * tabs: tab 0 shows the returned cart and the dispatch slots, and tab 1 hands the body to
 * CartsBody. DrawDispatch rebuilds the whole sheet on every call, and the tab buttons change
 * _dispTab and call it again. CartCard draws either a normal cart card or a card for a cart being
 * robbed, and countdown labels and bars are tied to timers through Cd. The block, collect and
 * cancel buttons pass OpenDispatch to Act as its second argument. Empty slots and ResendDispatch
 * set the _disp* selection fields before calling OpenDispatchSend.
 */
using TalleNo.Core;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    /// <summary>
    /// 파견 시트. 보내는 자리와 돌아오는 광차, 그리고 광차 털기.
    /// 칸을 고르면 장소·시간을 고르고 펫을 얹어 내보냅니다.
    /// </summary>
    public partial class ChatWindowUI
    {
        private void DrawDispatch()
        {
            // CdReset runs before any Cd call below, so it comes before the new labels and bars
            // are registered.
            CdReset();
            OpenSheet("파견", "disp");
            _reopen = OpenDispatch;
            _sheet.style.height = Length.Percent(78);
            _sheetBody.style.flexGrow = 1;
            var d = _s.dispatch;
            // If the dispatch data is missing or has no places, only a loading hint is shown and
            // the method returns before any tab or slot is drawn.
            if (d == null || d.places == null || d.places.Length == 0)
            {
                _sheetBody.Add(HintRow("파견을 불러오는 중…"));
                return;
            }

            // A null jobs array counts as zero running jobs.
            var used = d.jobs != null ? d.jobs.Length : 0;
            var tabs = new VisualElement();
            tabs.AddToClassList("bag-tabs");
            // The counter depends on the tab. On tab 1 with robPerDay 5 and robLeft 3 it reads "오늘
            // 2 / 5". On tab 0 with 2 jobs and 3 slots it reads "칸 2 / 3".
            var slotLabel = _dispTab == 1
                ? "오늘 " + (d.robPerDay - d.robLeft) + " / " + d.robPerDay
                : "칸 " + used + " / " + d.slots;
            var slotTab = new Label(slotLabel);
            slotTab.AddToClassList("bag-tab");
            // The counter is highlighted when a robbery is still left today (tab 1) or a slot is
            // still free (tab 0).
            if (_dispTab == 1 ? d.robLeft > 0 : used < d.slots) slotTab.AddToClassList("bag-tab-on");
            tabs.Add(slotTab);
            _sheetTool.Add(tabs);

            // 두 탭. _dispTab 으로 화면만 갈아 끼웁니다.
            var seg = new VisualElement();
            seg.AddToClassList("shop-seg");
            seg.AddToClassList("disp-seg");
            var tabNames = new[] { "내 파견", "광차 털기" };
            for (var t = 0; t < tabNames.Length; t++)
            {
                // The loop index is copied so each lambda keeps its own tab number. Capturing t
                // directly would leave every button seeing the final value 2.
                var tt = t;
                var bt = new Button(() =>
                    {
                        // Pressing the tab that is already open does nothing. Any other tab
                        // redraws the sheet and then calls CartsAsk(true).
                        if (_dispTab == tt) return;
                        _dispTab = tt;
                        DrawDispatch();
                        CartsAsk(true);
                    }) { text = tabNames[t] };
                bt.AddToClassList("shop-seg-btn");
                if (_dispTab == t) bt.AddToClassList("shop-seg-on");
                seg.Add(bt);
            }
            _sheetBody.Add(seg);

            // Tab 1 returns here, so the cart card, slot rows and hints below belong to tab 0
            // only.
            if (_dispTab == 1) { CartsBody(d); return; }

            if (d.cart != null) _sheetBody.Add(CartCard(d));
            else
            {
                var box = new VisualElement();
                box.AddToClassList("disp-cart");
                box.AddToClassList("disp-cart-empty");
                var l = new Label("광차가 비었습니다");
                l.AddToClassList("disp-cart-t");
                box.Add(l);
                var h = new Label(
                    "파견이 돌아오면 여기 실립니다. 2시간 두면 100%.");
                h.AddToClassList("disp-hint");
                box.Add(h);
                _sheetBody.Add(box);
            }

            var secRow = new VisualElement();
            secRow.AddToClassList("inv2-sec");
            var secT = new Label("파견 칸");
            secT.AddToClassList("inv2-sec-t");
            secRow.Add(secT);
            _sheetBody.Add(secRow);

            var rows = 0;
            // One row is drawn per running job, and empty rows fill the count up to d.slots. If
            // there are more jobs than slots, no empty row is added.
            if (d.jobs != null) foreach (var j in d.jobs) { _sheetBody.Add(JobRow(j)); rows++; }
            while (rows < d.slots) { _sheetBody.Add(EmptySlotRow()); rows++; }

            // 잠겨 있는 다음 칸.
            var lv = _s.level != null ? _s.level.lv : 1;
            // slotLv is indexed by the current slot count, so slotLv[d.slots] is the level that
            // opens the next slot. With 2 slots, slotLv[2] is shown. No locked row appears once
            // the array has no further entry.
            if (d.slotLv != null && d.slots < d.slotLv.Length)
                _sheetBody.Add(LockedSlotRow(d.slotLv[d.slots], lv));

            _sheetBody.Add(HintRow(
                "파견은 재료를 가져옵니다. 골드는 채굴로 법니다. 남의 광차는 [광차 털기] 탭에서."));
        }

        private VisualElement CartCard(DispatchView D)
        {
            var c = D.cart;
            // Both values are read once per card. The block button's timer calls RobLeft() again
            // later to check the live value.
            var rob = CartUnderRob();
            var left = RobLeft();

            var box = new VisualElement();
            box.AddToClassList("disp-cart");
            if (rob) box.AddToClassList("disp-cart-rob");

            // 머리말.
            var head = new VisualElement();
            head.AddToClassList("disp-cart-head");
            var t = new Label(rob ? "누가 광차를 뒤지고 있습니다" : "광차에 " + Total(c.items) + "개");
            t.AddToClassList("disp-cart-t");
            head.Add(t);
            var spacer = new VisualElement();
            spacer.style.flexGrow = 1;
            head.Add(spacer);
            if (!rob)
            {
                // mature is a fraction, so 0.85 is shown as "85%".
                var pct = new Label(Mathf.RoundToInt(c.mature * 100) + "%");
                pct.AddToClassList("disp-pct");
                head.Add(pct);
            }
            box.Add(head);

            if (rob)
            {
                var alive = new Label(Clock(left));
                alive.AddToClassList("disp-count");
                box.Add(alive);
                Cd(alive, left, CdMain, 0f);

                // The grace window in seconds is at least 1, which keeps the division safe. With
                // robGraceMin 5 it is 300 s, and with 120 s left the red bar starts at 0.4.
                var grace = Mathf.Max(1, D.robGraceMin * 60);
                box.Add(Bar(Mathf.Clamp01((float)left / grace), red: true));
                // The fill element Bar just created is found by its class, so Cd can drain it
                // along with the countdown.
                var fill = box.Q<VisualElement>(null, "disp-bar-fill");
                if (fill != null)
                    Cd(fill, left, CdPath.Drain, grace);

                var hint = new Label("막으면 한 톨도 안 뺏기고 숙성도 그대로입니다.");
                hint.AddToClassList("disp-hint");
                hint.style.unityTextAlign = TextAnchor.MiddleCenter;
                box.Add(hint);
            }
            else
            {
                // Progress is measured from matureFrom rather than from zero. With mature 0.7 and
                // matureFrom 0.4 the bar is 0.3 / 0.6 = 0.5. The 0.001 floor guards against
                // matureFrom being 1.
                box.Add(Bar((c.mature - D.matureFrom) / Mathf.Max(0.001f, 1f - D.matureFrom), red: false));
                var sub = new VisualElement();
                sub.AddToClassList("disp-cart-sub");
                var age = new Label("숙성 " + Span(c.agedSec) + " / " + c.matureMin + "분");
                age.AddToClassList("disp-hint");
                sub.Add(age);
                var sp2 = new VisualElement();
                sp2.style.flexGrow = 1;
                sub.Add(sp2);
                // Remaining seconds to full maturity, clamped at zero. With matureMin 120 and
                // agedSec 5400 the result is 7200 − 5400 = 1800 s.
                var rest = Mathf.Max(0, c.matureMin * 60 - c.agedSec);
                var restLabel = new Label(rest > 0 ? Span(rest) + " 더 두면 100%" : "다 익었습니다");
                restLabel.AddToClassList("disp-hint");
                sub.Add(restLabel);
                box.Add(sub);
            }

            var chips = new VisualElement();
            chips.AddToClassList("disp-chips");
            if (c.items != null)
                foreach (var it in c.items)
                    chips.Add(ItemChip(it.id, it.n));
            box.Add(chips);

            if (rob)
            {
                var block = new Button(() => Act(() => _chat.CartBlock(), OpenDispatch)) { text = "막기" };
                block.AddToClassList("disp-block");
                // The block button is disabled when no blocks remain today.
                block.SetEnabled(D.blockLeft > 0);
                box.Add(block);
                // This check runs every 250 ms. When the robbery timer reaches zero it disables
                // the button and relabels it. The enabledSelf test makes the change happen only
                // once.
                block.schedule.Execute(() =>
                {
                    if (RobLeft() <= 0 && block.enabledSelf) { block.SetEnabled(false); block.text = "늦었습니다"; }
                }).Every(250);

                var collect = new Button(() => Act(() => _chat.CartCollect(), OpenDispatch))
                    { text = "그냥 지금 걷기 · " + Mathf.RoundToInt(c.mature * 100) + "%" };
                collect.AddToClassList("disp-collect");
                collect.AddToClassList("disp-collect-2nd");
                box.Add(collect);

                var blockSub = new Label(
                    "오늘 막기 " + D.blockLeft + " / " + D.blockPerDay);
                blockSub.AddToClassList("disp-hint");
                blockSub.style.unityTextAlign = TextAnchor.MiddleCenter;
                box.Add(blockSub);
            }
            else
            {
                // The robbable flag chooses between a warning and a note that says when robbing
                // becomes possible.
                if (c.robbable)
                {
                    var warn = new Label("지금은 털릴 수 있는 상태입니다");
                    warn.AddToClassList("disp-warn");
                    box.Add(warn);
                }
                else
                {
                    var note = new Label("도착 " + D.robAfterMin + "분 뒤부터 털릴 수 있습니다");
                    note.AddToClassList("disp-hint");
                    box.Add(note);
                }
                var collect = new Button(() => Act(() => _chat.CartCollect(), OpenDispatch))
                    { text = "지금 걷기 · " + Mathf.RoundToInt(c.mature * 100) + "%" };
                collect.AddToClassList("disp-collect");
                box.Add(collect);
            }
            return box;
        }

        private static int Total(CartItem[] items)
        {
            var n = 0;
            // A null item list totals 0.
            if (items != null) foreach (var it in items) n += it.n;
            return n;
        }

        /// <summary>광차가 실은 것 하나: 그림 타일 + 이름과 개수.</summary>
        private VisualElement ItemChip(string id, int n)
        {
            var chip = new VisualElement();
            chip.AddToClassList("disp-chip");
            var art = new VisualElement();
            art.AddToClassList("disp-chip-art");
            art.Add(new ItemArt(id, 26f));
            chip.Add(art);
            var t = new Label(Items.NameOf(id) + " " + n);
            t.AddToClassList("disp-chip-t");
            chip.Add(t);
            return chip;
        }

        private VisualElement Bar(float t, bool red)
        {
            var bar = new VisualElement();
            bar.AddToClassList("disp-bar");
            var f = new VisualElement();
            f.AddToClassList("disp-bar-fill");
            if (red) f.AddToClassList("disp-bar-red");
            // t is clamped, so values below 0 draw an empty bar and values above 1 draw a full
            // one.
            f.style.width = new Length(Mathf.Clamp01(t) * 100f, LengthUnit.Percent);
            bar.Add(f);
            return bar;
        }

        private VisualElement JobRow(DispatchJob j)
        {
            var box = new VisualElement();
            box.AddToClassList("disp-slot");
            box.name = "dispjob-" + j.id;
            var top = new VisualElement();
            top.AddToClassList("disp-slot-top");
            var ic = new VisualElement();
            ic.AddToClassList("disp-slot-ico");
            ic.Add(IcoT(IconKind.Cart, 18f, new Color32(22, 131, 255, 255)));
            top.Add(ic);
            var txt = new VisualElement();
            txt.style.flexGrow = 1;
            var name = new Label(j.name + "  " + MinName(j.min));
            name.AddToClassList("disp-slot-t");
            txt.Add(name);
            // The "0.#" format keeps at most one decimal, so 12.5 prints as "12.5" and 10 prints
            // as "10".
            var sub = new Label(string.IsNullOrEmpty(j.pet) ? "혼자 갔습니다" : "펫 동행 · 수확 +" + j.petPct.ToString("0.#") + "%");
            sub.AddToClassList("disp-hint");
            txt.Add(sub);
            top.Add(txt);

            var left = new Label(Clock(j.leftSec));
            left.AddToClassList("disp-left");
            top.Add(left);
            // The time-left label is registered with the CdMain countdown, starting from leftSec.
            Cd(left, j.leftSec, CdMain, 0f);

            var cancel = new Button(() => DispCancelPop(j)) { text = "취소" };
            cancel.AddToClassList("disp-cancel");
            top.Add(cancel);
            box.Add(top);

            // The job's full length in seconds, at least 1. For a 30-minute job with 600 s left,
            // the bar fills 1 − 600/1800 ≈ 0.67 and then grows along CdPath.W.
            var span = Mathf.Max(1f, j.min * 60f);
            var bar = Bar(1f - Mathf.Clamp01((float)j.leftSec / span), red: false);
            box.Add(bar);
            var inner = bar.Q<VisualElement>(null, "disp-bar-fill");
            if (inner != null)
                Cd(inner, j.leftSec, CdPath.W, span);
            return box;
        }

        // 취소 확인 창.
        private void DispCancelPop(DispatchJob j)
        {
            var box = NewPop();
            box.AddToClassList("confirm");
            box.style.width = 300;
            var t = new Label(j.name + " " + MinName(j.min) + " 파견을 취소할까요?");
            t.AddToClassList("item-name");
            t.style.whiteSpace = WhiteSpace.Normal;
            box.Add(t);
            var note = new Label("보낼 때 쓴 골드는 돌려받지 못하고, 이번 파견은 아무것도 가져오지 않아요."
                + (string.IsNullOrEmpty(j.pet) ? "" : " 동행한 펫은 바로 돌아와요."));
            note.AddToClassList("item-meta");
            note.style.whiteSpace = WhiteSpace.Normal;
            box.Add(note);
            var row = new VisualElement();
            row.AddToClassList("confirm-btns");
            // The id is copied into a local, so the confirm lambda does not hold on to the whole
            // job object.
            var jid = j.id;
            var yes = PopButton("파견 취소", () => Act(
                () => { _chat.DispCancel(jid); }, OpenDispatch));
            yes.AddToClassList("confirm-ok");
            // "그대로 두기" only closes the pop and sends nothing.
            var no = PopButton("그대로 두기", ClosePop);
            no.AddToClassList("confirm-no");
            row.Add(yes);
            row.Add(no);
            box.Add(row);
            CenterOnRoot(box);
        }

        /// <summary>비어 있는 칸 하나. 터치하면 곧바로 보내기 흐름으로 들어갑니다.</summary>
        private VisualElement EmptySlotRow()
        {
            // Tapping an empty slot sets _dispPet from BestDispPet first, so the send screen opens
            // with that pet already chosen.
            var row = new Button(() => { _dispPet = BestDispPet(); OpenDispatchSend(); });
            row.AddToClassList("disp-empty");
            var ic = new VisualElement();
            ic.AddToClassList("disp-slot-ico");
            ic.AddToClassList("disp-slot-ico-off");
            ic.Add(IcoT(IconKind.Plus, 16f, new Color32(94, 116, 136, 255)));
            row.Add(ic);
            var txt = new VisualElement();
            txt.style.flexGrow = 1;
            var a = new Label("비어 있는 칸");
            a.AddToClassList("disp-slot-t");
            txt.Add(a);
            var b = new Label("장소와 시간을 골라 내보냅니다");
            b.AddToClassList("disp-hint");
            txt.Add(b);
            row.Add(txt);
            var go = new Label("보내기");
            go.AddToClassList("disp-go");
            row.Add(go);
            return row;
        }

        /// <summary>레벨이 모자라 잠겨 있는 다음 칸입니다.</summary>
        private VisualElement LockedSlotRow(int needLv, int lv)
        {
            var box = new VisualElement();
            box.AddToClassList("disp-slot");
            box.AddToClassList("disp-locked");
            var top = new VisualElement();
            top.AddToClassList("disp-slot-top");
            var ic = new VisualElement();
            ic.AddToClassList("disp-slot-ico");
            ic.AddToClassList("disp-slot-ico-off");
            ic.Add(IcoT(IconKind.Lock, 15f, new Color32(154, 163, 172, 255)));
            top.Add(ic);
            var txt = new VisualElement();
            txt.style.flexGrow = 1;
            var name = new Label("다음 칸");
            name.AddToClassList("disp-slot-t");
            name.AddToClassList("disp-off");
            txt.Add(name);
            var hint = new Label("Lv." + needLv + " 에 열립니다 (지금 Lv." + lv + ")");
            hint.AddToClassList("disp-hint");
            txt.Add(hint);
            top.Add(txt);
            box.Add(top);
            return box;
        }

        private static string MinName(int min)
        {
            // Whole hours use integer division, so 45 gives "45분", 120 gives "2시간", and 90 gives
            // "1시간".
            return min < 60 ? min + "분" : (min / 60) + "시간";
        }

        // 끝난 파견을 같은 설정으로 다시 보냅니다.
        private void ResendDispatch(DispatchDone d)
        {
            // With no finished dispatch to copy, the plain dispatch sheet opens instead.
            if (d == null) { OpenDispatch(); return; }
            // The tab goes back to "내 파견" so the sheet returns to the slot view after sending.
            _dispTab = 0;
            // An empty place or a non-positive length leaves the earlier choice in place. The pet
            // is always overwritten, and null becomes "".
            if (!string.IsNullOrEmpty(d.place)) _dispPlace = d.place;
            if (d.min > 0) _dispMin = d.min;
            _dispPet = d.pet ?? "";
            OpenDispatchSend();
        }
    }
}
