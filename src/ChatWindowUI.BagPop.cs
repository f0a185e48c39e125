/*
 * Builds the popups and quick actions for tapping a bag cell or an equipped slot, and the
 * confirmation dialogs for tickets, promotions and hot-time use. ShowBagPop and ShowEquippedPop
 * pick buttons by item kind and id. Each button routes its request through Act with a callback
 * that reopens the affected screen, usually OpenBag. QuickBag and QuickSlot run the default action
 * without a popup, and QuickBag falls back to ShowBagPop for other kinds. Every path reads shared
 * state from _s (bag list, equipped entries, tuning values) and sends requests through _chat. New
 * popups are opened only after ClosePop has cleared the previous one.
 */
using System;
using System.Collections.Generic;
using TalleNo.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    // 가방에서 눌렀을 때의 취급법 — 뭘 해볼 수 있는지를 하나씩 늘어놓는다.
    public partial class ChatWindowUI
    {
        /// <summary>
        /// Keeps a cell's aura pulsing by scheduling a job every 33 ms on the cell's own scheduler,
        /// and writes a new color with an animated alpha into art.Aura on each tick.
        /// </summary>
        private void AddAura(VisualElement cell, ItemArt art, int plus)
        {
            // Phase offset from the item id's hash, kept in 0–0.99 s so cells with different ids
            // pulse out of step; a null id falls back to the empty string. Example: an absolute
            // hash of 12345 gives 45 × 0.01 = 0.45 s.
            float offset = Mathf.Abs((art.ItemId ?? "").GetHashCode()) % 100 * 0.01f;
            // Declared before the assignment so the lambda can refer to its own scheduled item and
            // pause it.
            IVisualElementScheduledItem job = null;
            job = cell.schedule.Execute(() =>
            {
                // Once the cell has left the panel the job pauses and returns without touching
                // art; nothing here resumes it.
                if (cell.panel == null) { job.Pause(); return; }
                float t = Time.realtimeSinceStartup + offset;
                // The tier is recomputed on every tick from the id and plus, so the color follows
                // AuraTier rather than a value fixed when the job was scheduled.
                int tier = AuraTier(art.ItemId, plus);
                Color c = AuraColor(tier, t);
                // Pulse runs from 0 to 1 with an angular speed of 3.2 rad/s, so one full cycle
                // takes about 1.96 s.
                float pulse = 0.5f + 0.5f * Mathf.Sin(t * 3.2f);
                float from = tier == 0 ? 0.25f : 0.45f;
                float to = tier == 0 ? 0.65f : 1.0f;
                // Alpha is mapped into 0.25–0.65 for tier 0 and into 0.45–1.0 for higher tiers.
                // Example: tier 2 with pulse 0.5 gives 0.45 + 0.55 × 0.5 = 0.725.
                c.a = from + (to - from) * pulse;
                art.Aura = c;
            }).Every(33);
        }

        /// <summary>
        /// Builds the popup for bag index at and places it by the anchor; an out-of-range index
        /// returns without showing anything.
        /// </summary>
        private void ShowBagPop(VisualElement anchor, int at)
        {
            if (at < 0 || at >= _s.bag.Count) return;
            var it = _s.bag[at];
            string id = it.id;
            ItemDef def = Items.Get(id);
            EquipSlotEntry cur = null;
            // Only equipment looks up what is worn in its slot.
            if (def != null && def.Kind == ItemKind.Equip) cur = _s.EquippedEntry(def.Slot);
            // A slot entry with an empty item id counts as nothing worn, so no comparison values
            // or card are built.
            if (cur != null && string.IsNullOrEmpty(cur.itemId)) cur = null;
            // 같은 부위(곡괭이는 같은 칸)에 끼운 것이 있으면 옵션을 나란히 보여 준다.
            float[] cOpt = cur == null ? null : new[] { cur.Rolled(PickOption.Gold), cur.Rolled(PickOption.Crit), cur.Rolled(PickOption.Farm) };
            // Option values of the worn piece, in Gold, Crit, Farm order, are passed to MakePop
            // next to the bag item's own values; both arrays stay null when nothing is worn.
            float[] kOpt = cur == null ? null : new[] { cur.Added(PickOption.Gold), cur.Added(PickOption.Crit), cur.Added(PickOption.Farm) };
            var pop = MakePop(id, it.plus, it.opt, it.graded, it.roll, cOpt, kOpt, null, it.bon, it.cnt, it.spent, it.star);

            // Branch order matters: the kind checks for chest, egg and equipment run before the
            // id-specific ticket branches, and those id branches run before the generic Ticket
            // branch, so tk_dungeon and tk_hot get their own buttons.
            if (def != null && def.Kind == ItemKind.Chest && id == "chest_gold")
            {
                // The gold chest plays GoldChestFx first and sends the open request only from that
                // effect's completion callback.
                pop.Add(PopButton("열기", () => GoldChestFx(() => Act(() => _chat.OpenChest(1, id), OpenBag))));
                pop.Add(PopButton("구성품", () => ChestContentsPop(id)));
            }
            else if (def != null && def.Kind == ItemKind.Chest && (id == "chest_pick" || id == "chest_special"))
            {
                // Pick and special chests close the popup and send the request with no effect.
                pop.Add(PopButton("열기", () => { ClosePop(); Act(() => _chat.OpenChest(1, id), OpenBag); }));
                pop.Add(PopButton("구성품", () => ChestContentsPop(id)));
            }
            else if (def != null && def.Kind == ItemKind.Chest)
            {
                // Other chests start the reel animation before the open request is sent.
                pop.Add(PopButton("열기", () =>
                {
                    ClosePop();
                    ChestReelStart(id);
                    Act(() => _chat.OpenChest(1, id), OpenBag);
                }));
                pop.Add(PopButton("구성품", () => ChestContentsPop(id)));
                // An open-all button appears only when more than one is stacked; all is captured
                // now, so it uses the stack size at the moment the popup was built.
                if (it.count > 1)
                {
                    int all = it.count;
                    pop.Add(PopButton("전부 열기 (" + all + ")", () =>
                    {
                        ClosePop();
                        ChestReelStart(id);
                        Act(() => _chat.OpenChest(all, id), OpenBag);
                    }));
                }
            }
            else if (def != null && def.Kind == ItemKind.Egg)
            {
                // Hatching plays HatchFx, then sends the request and reopens the pet sheet instead
                // of the bag.
                pop.Add(PopButton("부화", () => { ClosePop(); HatchFx(() => Act(() => _chat.Hatch(id), OpenPetSheet), id); }));
                pop.Add(PopButton("펫 보기", OpenPetSheet));
            }
            else if (def != null && def.Kind == ItemKind.Equip)
            {
                // An appraisable item that is not yet graded offers appraisal instead of
                // equipping; both act on bag index at.
                if (!it.graded && Items.CanAppraise(id))
                    pop.Add(PopButton("감정", () => AppraiseFx(id, 1, () => Act(() => _chat.Appraise(at), OpenBag))));
                else
                {
                    // A pickaxe only gets a different label; both labels call the same Equip
                    // request.
                    bool isPick = def.Slot == EquipSlot.Pickaxe;
                    pop.Add(PopButton(isPick ? "교체" : "장착", () => Act(() => _chat.Equip(at), OpenBag)));
                }
                // Slot −1 tells the ticket buttons the target is a bag entry, not a worn slot.
                TicketButtons(pop, id, it.plus, it.opt, it.cnt, at, -1);
                if (it.graded && Refinable(id))
                {
                    int refAt = at;
                    pop.Add(PopButton("재련 ★" + it.star, () => { ClosePop(); OpenRefineAt(-1, refAt); }));
                }
                // The promotion button only links to forge tab 3; it shows whenever the rarity
                // matches and ascendNeed is positive, whatever the bag holds.
                if (Items.RarityOf(id) == Rarity.신화 && _s.ascendNeed > 0)
                    pop.Add(PopButton("승급 — 조합 메뉴", () => OpenForgeAt(3)));
                // Show-off is offered for graded items and for items that cannot be appraised, so
                // an item waiting for appraisal never gets it.
                if (it.graded || !Items.CanAppraise(id))
                {
                    int atRef = at;
                    int plusRef = it.plus;
                    pop.Add(PopButton("자랑", () =>
                    {
                        ClosePop();
                        CloseSheet();
                        // Switches to the talk view first, so the attachment lands in a visible
                        // chat.
                        if (!_showTalk) SetView(true);
                        SetAttach(id, plusRef, atRef, -1);
                    }));
                }
                {
                    int atRef1 = at;
                    // The lock state is read when the popup is built, so the button always sends
                    // the opposite of that state.
                    bool on = it.@lock;
                    var lockBtn = PopButton(on ? "해제" : "잠금", () => Act(() => _chat.Lock(atRef1, !on), OpenBag));
                    lockBtn.AddToClassList("item-btn-lock");
                    pop.Add(lockBtn);
                }
            }
            else if (id == "tk_dungeon")
            {
                // Dungeon tickets only explain their use and link to the dungeon list and the
                // market; the bag cannot spend them.
                pop.Add(HintRow("오늘 던전 횟수를 다 썼을 때 한 장으로 한 번 더 들어갑니다."));
                pop.Add(PopButton("던전", () => { CloseSheet(); OpenDungeons(); }));
                pop.Add(PopButton("거래소", () => { CloseSheet(); OpenMarket(); }));
            }
            else if (id == "prism")
            {
                // The required count is clamped to at least 1. Example: have 3, need 5 shows the
                // label "(3/5)"; once have ≥ need the label changes, but both open forge tab 3.
                int need = Math.Max(1, _s.prismNeed), have = it.count;
                pop.Add(HintRow(need + "개를 모아 합성하면 아티팩트 장비 하나 (부위 무작위 · 미감정).\n잊힌 55% · 고대 35% · 완전한 10%"));
                pop.Add(PopButton(have >= need ? "합성 — 조합 메뉴" : "조합 메뉴 (" + have + "/" + need + ")", () => OpenForgeAt(3)));
                pop.Add(PopButton("거래소", () => { CloseSheet(); OpenMarket(); }));
            }
            else if (id == "lotto_ticket")
            {
                LottoTicketHint(pop, it);
            }
            else if (id == "shiba_coin")
            {
                pop.Add(HintRow("비매품입니다.\n코인 1개로 핫타임 이용권 1장을 바꿀 수 있습니다."));
                // Sets the shop tab field to 3 before OpenShop is called.
                pop.Add(PopButton("교환소", () => { ClosePop(); CloseSheet(); _shopTab = 3; OpenShop(); }));
            }
            else if (id == "tk_hot")
            {
                pop.Add(HintRow(HotTicketHint()));
                // Hot-time tickets are not used from here; both buttons open ConfirmHot.
                pop.Add(PopButton("혼자 사용", () => ConfirmHot("solo")));
                pop.Add(PopButton("다같이 사용", () => ConfirmHot("all")));
            }
            else if (def != null && def.Kind == ItemKind.Ticket)
            {
                // Hint text for the other tickets is chosen by id: tk_reroll, tk_pick, and any
                // other id gets the reset text.
                pop.Add(HintRow(id == "tk_reroll"
                    ? "장비를 눌러 [옵션 재설정] — 기본 옵션을 다시 굴립니다.\n폭이 조금 위로 밀려 기댓값이 그 장비보다 높습니다."
                    : id == "tk_pick"
                    ? "곡괭이를 눌러 [선택 초기화] — 고른 옵션의 강화만 되돌리고, 그 옵션에 들어간 횟수만큼 +N 이 내려갑니다. 보너스·감정값은 남습니다."
                    : "곡괭이를 눌러 [강화 초기화] — +N · 강화 옵션 · 10강 보너스가 0 으로 돌아갑니다. 감정값은 남습니다."));
                pop.Add(PopButton("거래소", () => { CloseSheet(); OpenMarket(); }));
            }
            else if (def != null && def.Kind == ItemKind.Ore && it.count >= _s.fuseCount)
            {
                // Bundles are whole groups of fuseCount. Example: 23 ore with fuseCount 10 gives
                // 2; if fuseCount is 0, the branch runs for any count and shows 0.
                int groups = _s.fuseCount > 0 ? it.count / _s.fuseCount : 0;
                pop.Add(PopButton("조합 (" + groups + "묶음) — 조합 메뉴", () => OpenForgeAt(2)));
            }
            else if (def != null && def.price > 0)
            {
                // Catch-all for anything with a price; items matching no branch get only the
                // MakePop content.
                pop.Add(PopButton("거래소", () => { CloseSheet(); OpenMarket(); }));
            }

            // The comparison card goes below all the buttons, and only when something is worn in
            // the same slot.
            if (cur != null) pop.Add(CompareCard(cur));
            Place(pop, anchor);
        }

        // 가방 칸의 퀵 액션 — 장비·상자는 기본 동작을 바로 실행하고, 그 밖의 아이템은 칸 아래에 팝업을 펼친다.
        private void QuickBag(int at, VisualElement anchor)
        {
            // Unlike ShowBagPop, this also rejects a null bag entry and returns when the id has no
            // definition.
            if (at < 0 || at >= _s.bag.Count || _s.bag[at] == null) return;
            var it = _s.bag[at];
            ItemDef def = Items.Get(it.id);
            if (def == null) return;
            ClosePop();
            if (def.Kind == ItemKind.Equip)
            {
                // Same appraise-or-equip choice as the bag popup, sent at once without
                // confirmation.
                if (!it.graded && Items.CanAppraise(it.id))
                    AppraiseFx(it.id, 1, () => Act(() => _chat.Appraise(at), OpenBag));
                else
                    Act(() => _chat.Equip(at), OpenBag);
            }
            else if (def.Kind == ItemKind.Chest)
            {
                // Chest quick actions mirror the single-open buttons; there is no open-all path
                // here.
                if (it.id == "chest_gold") GoldChestFx(() => Act(() => _chat.OpenChest(1, it.id), OpenBag));
                else if (it.id == "chest_pick" || it.id == "chest_special") Act(() => _chat.OpenChest(1, it.id), OpenBag);
                else { ChestReelStart(it.id); Act(() => _chat.OpenChest(1, it.id), OpenBag); }
            }
            else ShowBagPop(anchor, at);
        }

        // 장비 칸(몸에 낀 슬롯)의 퀵 액션 — 끼운 장비를 바로 해제한다.
        private void QuickSlot(EquipSlot slot)
        {
            // An empty slot is ignored, so no unequip request is sent for it.
            if (string.IsNullOrEmpty(_s.GetEquipped(slot))) return;
            ClosePop();
            // The slot enum is sent as its integer value.
            Act(() => _chat.Unequip((int)slot), OpenBag);
        }

        private void ShowEquippedPop(VisualElement anchor, EquipSlot slot)
        {
            string id = _s.GetEquipped(slot);
            // An empty slot gets an information popup only; Josa.Eul chooses the object particle
            // that fits the slot name.
            if (string.IsNullOrEmpty(id))
            {
                string sname = SlotName(slot);
                var empty = NewPop();
                var h = new Label(sname + " 칸이 비었습니다"); h.AddToClassList("item-name"); empty.Add(h);
                var m2 = new Label("가방에서 " + sname + Josa.Eul(sname) + " 눌러 장착하세요."); m2.AddToClassList("item-meta"); empty.Add(m2);
                Place(empty, anchor);
                return;
            }
            var eq = _s.EquippedEntry(slot);
            // If an id is worn but no entry is found, the popup treats it as graded with plus 0
            // and no options.
            var pop = eq == null
                ? MakePop(id, 0, null, true, null, null, null, null, null, null, 0, 0)
                : MakePop(id, eq.plus, eq.opt, eq.graded, eq.roll, null, null, null, eq.bon, eq.cnt, eq.spent, eq.star);
            pop.Add(PopButton("해제", () => Act(() => _chat.Unequip((int)slot), OpenBag)));
            // Bag index −1 and the slot number tell the ticket buttons the target is worn; with no
            // entry, plus is 0, so both reset buttons stay hidden.
            TicketButtons(pop, id, eq == null ? 0 : eq.plus, eq == null ? null : eq.opt, eq == null ? null : eq.cnt, -1, (int)slot);
            if (eq != null && eq.graded && Refinable(id))
            {
                int sRef1 = (int)slot;
                pop.Add(PopButton("재련 ★" + eq.star, () => { ClosePop(); OpenRefineAt(sRef1, -1); }));
            }
            {
                int sRef2 = (int)slot;
                // Show-off is always offered for worn items; it attaches with bag index −1 and the
                // slot number.
                int plusRef = eq == null ? 0 : eq.plus;
                pop.Add(PopButton("자랑", () =>
                {
                    ClosePop();
                    CloseSheet();
                    if (!_showTalk) SetView(true);
                    SetAttach(id, plusRef, -1, sRef2);
                }));
            }
            Place(pop, anchor);
        }

        // 보유 중인 재설정/강화 초기화권/선택 초기화권 버튼을 장비 팝업에 붙인다.
        // 초기화권은 +N 이 붙은 장비만 — 가방 장비와 장착 장비 모두에서 누를 수 있다.
        private void TicketButtons(VisualElement pop, string id, int plus, float[] opt, int[] cnt, int at, int slot)
        {
            // Non-equipment and unknown ids get no ticket buttons.
            ItemDef d = Items.Get(id);
            if (d == null || d.Kind != ItemKind.Equip) return;
            int have = _s.CountItem("tk_reroll");
            // Reroll needs a ticket and an appraisable item; the two reset tickets need plus above
            // 0. Each label shows how many tickets are held.
            if (have > 0 && Items.CanAppraise(id))
                pop.Add(PopButton("재설정 " + have, () => ConfirmReroll(id, at, slot)));
            int haveR = _s.CountItem("tk_reset");
            if (haveR > 0 && plus > 0)
                pop.Add(PopButton("강화 초기화 " + haveR, () => ConfirmReset(id, plus, at, slot)));
            int havePk = _s.CountItem("tk_pick");
            if (havePk > 0 && plus > 0)
                pop.Add(PopButton("선택 초기화 " + havePk, () => ConfirmPickReset(id, plus, opt, cnt, at, slot)));
        }

        // 선택 초기화권으로 어느 옵션의 강화를 되돌릴지 고른다.
        // opt: 그 장비 칸에 붙은 옵션값(0 이면 안 붙은 옵션) · cnt: 옵션별 선택 횟수 — 여기서는 되돌림량(+N)을 미리 보여 주는 데만 쓴다.
        // at/slot: 가방(at≥0)·장착(slot≥0) 중 하나를 고른다.
        private void ConfirmPickReset(string id, int plus, float[] opt, int[] cnt, int at, int slot)
        {
            // Lists one clickable row per option that has a value or a count; clicking a row sends
            // ResetOption for that option.
            ClosePop();
            var pop = NewPop();
            pop.AddToClassList("confirm");
            pop.style.width = 312;

            var title = new Label("선택 초기화 — " + Items.NameOf(id) + " +" + plus);
            title.AddToClassList("item-name"); NameColor(title, Items.RarityOf(id)); pop.Add(title);
            pop.Add(HintRow("선택 초기화권 1장을 쓰고 고른 옵션의 강화만 되돌립니다.\n그 옵션에 들어간 횟수만큼 +N 이 내려갑니다. 보너스·감정값은 남습니다."));

            bool any = false;
            foreach (var p in PickOptions.All)
            {
                int k = (int)p;
                // Missing arrays or short arrays read as 0 for that option.
                float r = opt != null && k < opt.Length ? opt[k] : 0f;
                int n = cnt != null && k < cnt.Length ? cnt[k] : 0;
                // Skips options with neither a value nor a count.
                if (r <= 0 && n <= 0) continue;
                any = true;
                var oi = _s.Opt(p);
                var row = new VisualElement();
                row.AddToClassList("confirm-row"); row.AddToClassList("confirm-row-link");
                var nm = new Label(oi.name + " +" + PickOptions.Text(p, r, oi.unit) + " (" + n + "번)");
                nm.AddToClassList("confirm-name"); row.Add(nm);
                // Preview of the level after reset, clamped at 0. Example: +7 with 3 counts
                // becomes +4; +2 with 5 counts becomes +0.
                var to = new Label("+" + plus + " → +" + Mathf.Max(0, plus - n));
                to.AddToClassList("confirm-price");
                to.style.color = BonusColor;
                row.Add(to);
                var pick = p;
                // StopPropagation keeps the click from also reaching the popup's parent; at and
                // slot pass through unchanged, so exactly one of them names the target.
                row.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); ClosePop(); Act(() => _chat.ResetOption(at, slot, (int)pick), OpenBag); });
                pop.Add(row);
            }
            if (!any) pop.Add(HintRow("되돌릴 강화가 없습니다."));

            var row2 = new VisualElement(); row2.AddToClassList("confirm-btns");
            var no = PopButton("취소", ClosePop); no.AddToClassList("confirm-no"); row2.Add(no);
            pop.Add(row2);
            CenterOnRoot(pop);
        }

        // 재설정 전에 지금 값과 새로 나올 폭을 먼저 보여 준다.
        private void ConfirmReroll(string id, int at, int slot)
        {
            // Shows each option's current range and its shifted range before the reroll is
            // confirmed.
            ClosePop();
            var pop = NewPop();
            pop.AddToClassList("confirm");
            pop.style.width = 312;

            var title = new Label("옵션 재설정 — " + Items.NameOf(id));
            title.AddToClassList("item-name"); NameColor(title, Items.RarityOf(id)); pop.Add(title);
            pop.Add(HintRow("옵션 재설정권 1장을 쓰고 기본 옵션을 다시 굴립니다. 지금 값은 사라집니다."));

            foreach (var p in PickOptions.All)
            {
                int i = (int)p;
                float lo, hi;
                Items.Range(id, p, out lo, out hi);
                // Options with an empty or inverted range are left out.
                if (hi <= lo) continue;
                // The shift is added to both ends. Example: a range 1.0~3.0 with a shift of 0.5
                // shows as 1.5~3.5; a missing entry means no shift.
                float wMul = _s.rerollShift != null && i < _s.rerollShift.Length ? _s.rerollShift[i] : 0f;
                var oi = _s.Opt(p);
                var row = new VisualElement(); row.AddToClassList("confirm-row");
                var nm = new Label(ShortOpt(p));
                nm.AddToClassList("confirm-name"); row.Add(nm);
                var vs = new Label(PickOptions.Text(p, lo, oi.unit) + "~" + PickOptions.Text(p, hi, oi.unit)
                    + "  →  " + PickOptions.Text(p, lo + wMul, oi.unit) + "~" + PickOptions.Text(p, hi + wMul, oi.unit));
                vs.AddToClassList("confirm-price"); vs.style.color = BonusColor; row.Add(vs);
                pop.Add(row);
            }

            var row2 = new VisualElement(); row2.AddToClassList("confirm-btns");
            // The reroll request is sent only from AppraiseFx's completion callback; the extra
            // arguments pass reroll mode and the target.
            var yes = PopButton("재설정", () => { ClosePop(); AppraiseFx(id, 1, () => Act(() => _chat.Reroll(at, slot), OpenBag), true, at, slot); });
            yes.AddToClassList("confirm-ok"); row2.Add(yes);
            var no = PopButton("취소", ClosePop); no.AddToClassList("confirm-no"); row2.Add(no);
            pop.Add(row2);
            CenterOnRoot(pop);
        }

        // 전설 승급 — 누른 전설과 잠그지 않은 다른 전설 장비를 재료로 묶는다 (기본 곡괭이는 빼고).
        private void ConfirmLegendUp(int at)
        {
            // Collects the tapped item first, then scans the bag in index order for other unlocked
            // legendary equipment (the basic pickaxe excluded) until legendNeed is reached.
            // Example: with legendNeed 3, the tapped item plus the first two matches.
            ClosePop();
            if (at < 0 || at >= _s.bag.Count) return;
            var norm = new List<int>();
            norm.Add(at);
            for (int i = 0; i < _s.bag.Count && norm.Count < _s.legendNeed; i++)
            {
                if (i == at) continue;
                var m = _s.bag[i]; var d = Items.Get(m.id);
                if (d == null || d.Kind != ItemKind.Equip || m.id == "eq_pick_basic") continue;
                if (Items.RarityOf(m.id) != Rarity.전설 || m.@lock) continue;
                norm.Add(i);
            }
            if (norm.Count < _s.legendNeed)
            { OnlyMe("잠그지 않은 전설 장비가 " + _s.legendNeed + "개 필요합니다. (지금 " + norm.Count + "개 · 낀 것은 세지 않습니다)"); return; }
            var ids = new string[norm.Count];
            // The ids only feed the animation; the request itself carries just the tapped index.
            for (int k = 0; k < norm.Count; k++) ids[k] = _s.bag[norm[k]].id;
            // The last flag is true here and false in ConfirmAscend, which is the only difference
            // between the two AscendFx calls.
            AscendFx(ids, false, () => Act(() => _chat.LegendUp(at), OpenForge), false, true);
        }

        // 신화 승급 — 누른 신화와 잠그지 않은 다른 신화 장비를 재료로 묶는다.
        private void ConfirmAscend(int at)
        {
            ClosePop();
            if (at < 0 || at >= _s.bag.Count) return;
            var norm = new List<int>();
            norm.Add(at);
            // Same collection as ConfirmLegendUp, but for the mythic rarity and without excluding
            // the basic pickaxe.
            for (int i = 0; i < _s.bag.Count && norm.Count < _s.ascendNeed; i++)
            {
                if (i == at) continue;
                var m = _s.bag[i]; var d = Items.Get(m.id);
                if (d == null || d.Kind != ItemKind.Equip || Items.RarityOf(m.id) != Rarity.신화 || m.@lock) continue;
                norm.Add(i);
            }
            if (norm.Count < _s.ascendNeed)
            { OnlyMe("잠그지 않은 신화 장비가 " + _s.ascendNeed + "개 필요합니다. (지금 " + norm.Count + "개 · 낀 것은 세지 않습니다)"); return; }
            var ids = new string[norm.Count];
            for (int k = 0; k < norm.Count; k++) ids[k] = _s.bag[norm[k]].id;
            AscendFx(ids, false, () => Act(() => _chat.Ascend(at), OpenForge), false, false);
        }

        // 아티팩트 장비와 월장석을 재료로 묶는다.
        private void ConfirmTaecho(int at)
        {
            ClosePop();
            if (at < 0 || at >= _s.bag.Count) return;
            var norm = new List<int>();
            norm.Add(at);
            for (int i = 0; i < _s.bag.Count && norm.Count < _s.taechoNeed; i++)
            {
                if (i == at) continue;
                var m = _s.bag[i]; var d = Items.Get(m.id);
                // Collects unlocked artifact equipment in bag order, up to taechoNeed.
                if (d == null || d.Kind != ItemKind.Equip || Items.RarityOf(m.id) != Rarity.아티팩트 || m.@lock) continue;
                norm.Add(i);
            }
            if (norm.Count < _s.taechoNeed)
            { OnlyMe("잠그지 않은 아티팩트 장비가 " + _s.taechoNeed + "개 필요합니다. (지금 " + norm.Count + "개 · 낀 것은 세지 않습니다)"); return; }
            // Moonstones are checked only after the equipment count passes, so a shortage of
            // equipment is reported first.
            int moon = BagCount("ore_moon");
            if (moon < _s.taechoOre) { OnlyMe("월장석 " + _s.taechoOre + "개가 필요합니다. (지금 " + moon + "개)"); return; }
            var ids = new string[norm.Count];
            for (int k = 0; k < norm.Count; k++) ids[k] = _s.bag[norm[k]].id;
            // The request runs only after TaechoFx finishes, then the forge is reopened.
            TaechoFx(ids, () => Act(() => _chat.Taecho(at), OpenForge));
        }

        // 핫타임 이용권의 표시 문구.
        private string HotTicketHint()
        {
            // Multipliers use the "0.#" format, so 2 shows as "2" and 1.5 as "1.5"; the duration
            // is clamped to at least 1 minute.
            return "혼자: 나만 채굴 골드 ×" + _s.hotSolo.ToString("0.#")
                 + "\n다같이: 서버 모두 채굴 골드 ×" + _s.hotAll.ToString("0.#")
                 + "\n" + Mathf.Max(1, _s.hotTicketMins) + "분 · 접속 중에만. 같은 핫타임이 돌고 있으면 쓸 수 없습니다.";
        }

        // 핫타임 이용권은 **가방 팝업에서 바로 쓰지 않는다** — 확인을 한 번 더 건다.
        private void ConfirmHot(string mode)
        {
            ClosePop();
            // Only the exact string "all" selects the server-wide boost; any other mode is treated
            // as solo.
            bool all = mode == "all";
            float boost = all ? _s.hotAll : _s.hotSolo;
            var pop = NewPop();
            pop.AddToClassList("confirm");
            pop.style.width = 312;

            var title = new Label((all ? "다같이 핫타임" : "혼자 핫타임") + " ×" + boost.ToString("0.#"));
            title.AddToClassList("item-name"); NameColor(title, Items.RarityOf("tk_hot")); pop.Add(title);
            pop.Add(HintRow("핫타임 이용권 1장을 씁니다. " + Mathf.Max(1, _s.hotTicketMins) + "분 동안 "
                + (all ? "모든 채널의 접속 중인 사람" : "나") + "의 채굴 골드가 ×" + boost.ToString("0.#") + " 입니다."
                + (all ? "\n모든 채널에 내 이름으로 알림 카드가 뜹니다." : "\n지금 채널에 알림 카드가 뜹니다.")));

            var row = new VisualElement(); row.AddToClassList("confirm-btns");
            // The mode string is passed to HotUse unchanged, so the request matches the text shown
            // in the title.
            var yes = PopButton("사용", () => { ClosePop(); Act(() => _chat.HotUse(mode), OpenBag); });
            yes.AddToClassList("confirm-ok"); row.Add(yes);
            var no = PopButton("취소", ClosePop); no.AddToClassList("confirm-no"); row.Add(no);
            pop.Add(row);
            CenterOnRoot(pop);
        }
    }
}
