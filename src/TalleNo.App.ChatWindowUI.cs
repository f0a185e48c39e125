/*
 * Builds the chat window's pet popups: a pet detail card, a feeding sheet and a release
 * confirmation. It also has helpers for fusion grouping and for handing hatch results to the hatch
 * effect. Each popup starts from a fresh NewPop container and is placed with CenterOnRoot. Its
 * action buttons close the popup and send a request through Act to _chat, passing OpenPetSheet as
 * the follow-up. Pet rows come from _s.pet.list and ore counts from _s.bag. Hatch results and
 * failures go to the callbacks held in _hatchHold and _hatchFail.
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
        private void PetTilePop(PetRow pet, PetView P)
        {
            Color rc = Rarities.Color(PetRar(pet.r));
            var col = NewPop(); col.AddToClassList("confirm"); col.style.width = 280f;
            var head = new VisualElement();
            head.style.flexDirection = FlexDirection.Row; head.style.alignItems = Align.Center;
            head.Add(PetPic(pet.sp, pet.r, 56f));
            var info = new VisualElement(); info.AddToClassList("forge-row-col"); info.style.marginLeft = 8f;
            var nr = new VisualElement(); nr.style.flexDirection = FlexDirection.Row; nr.style.alignItems = Align.Center;
            var nm = new Label(pet.name); nm.AddToClassList("pet-hero-name"); NameColor(nm, PetRar(pet.r)); nr.Add(nm);
            // The rarity is clamped to 0–7 before indexing PetRarNames, so an out-of-range rarity
            // shows the nearest end name instead of throwing.
            var tag = new Label(PetRarNames[Mathf.Clamp(pet.r, 0, 7)]); tag.AddToClassList("forge-tag"); RarityBg(tag, PetRar(pet.r)); tag.style.color = Color.white; nr.Add(tag);
            info.Add(nr);
            // In "own" mode the text shows eff and whether the pet is active, and an inactive pet
            // gets a same-species notice. Any other mode shows value with no on/off state.
            bool own = P.mode == "own";
            var eff = new Label(own ? (pet.active ? ("Lv." + pet.lv + " · " + pet.label + " <b>+" + pet.eff.ToString("0.#") + pet.unit + "</b> 켜짐")
                                                 : ("Lv." + pet.lv + " · " + pet.label + " 꺼짐 — 같은 종에 더 좋은 펫이 있습니다"))
                                    : ("Lv." + pet.lv + " · " + pet.label + " <b>+" + pet.value.ToString("0.#") + pet.unit + "</b>"));
            eff.AddToClassList("forge-row-s"); eff.style.whiteSpace = WhiteSpace.Normal; info.Add(eff);
            // From P.lvMax up, the remaining-ore text is replaced by a fixed label and the feed
            // button further down is not added.
            bool mx = pet.lv >= P.lvMax;
            var xpl = new Label(mx ? "최대 레벨" : ("다음 레벨까지 광석 " + (pet.need - pet.xp).ToString("N0") + " 골드치"));
            xpl.AddToClassList("forge-row-s"); info.Add(xpl);
            head.Add(info); col.Add(head);
            // The id is copied to a local so each button lambda captures the string rather than
            // the row.
            string unq = pet.u;
            // The same button equips in own mode and takes the pet in other modes. Both paths call
            // PetEquip and then reopen the pet sheet.
            var b1 = PopButton(own ? "대표로" : "데려가기", () => { ClosePop(); Act(() => _chat.PetEquip(unq), OpenPetSheet); });
            b1.AddToClassList("confirm-ok"); col.Add(b1);
            if (!mx) col.Add(PopButton("먹이기", () => PetFeedPop(unq)));
            col.Add(PopButton("보내기", () => PetFreeConfirm(pet)));
            var bno = PopButton("닫기", ClosePop); bno.AddToClassList("confirm-no"); col.Add(bno);
            RowifyButtons(col);
            CenterOnRoot(col);
        }

        string FuseUpText(PetView P)
        {
            // A null or empty table renders as a single dash.
            if (P.fuseUp == null || P.fuseUp.Length == 0) return "—";
            var parts = new List<string>();
            // Names are capped at index 4. With six entries, t=4 and t=5 both show the same name
            // on each side of the arrow.
            for (int t = 0; t < P.fuseUp.Length; t++) parts.Add(PetRarNames[Mathf.Min(4, t)] + "→" + PetRarNames[Mathf.Min(4, t + 1)] + " " + Pct(P.fuseUp[t]));
            return string.Join(" · ", parts.ToArray());
        }

        private List<PetGroup> PetFuseGroups()
        {
            var dict = new Dictionary<int, PetGroup>();
            var order = new List<int>();
            if (_s.pet != null && _s.pet.list != null) foreach (var q in _s.pet.list)
            {
                // Null rows, the pet in _s.pet.on, pets of rarity 4 or higher and pets marked away
                // are left out of fusion.
                if (q == null || q.u == _s.pet.on || q.r >= 4 || q.away) continue;
                PetGroup g;
                // The first pet of a rarity creates that rarity's group and records the rarity in
                // order.
                if (!dict.TryGetValue(q.r, out g)) { g = new PetGroup { r = q.r, us = new List<string>(), sps = new List<string>() }; dict[q.r] = g; order.Add(q.r); }
                g.us.Add(q.u); g.sps.Add(q.sp);
            }
            order.Sort();
            var outG = new List<PetGroup>();
            // Groups are returned in ascending rarity, and only those with at least three pets.
            // For example, three rarity-1 pets and two rarity-0 pets yield only the rarity-1
            // group.
            foreach (var k in order) if (dict[k].us.Count >= 3) outG.Add(dict[k]);
            return outG;
        }

        void PetFeedPop(string u)
        {
            PetRow my = null;
            // The pet is matched by unique id, and the last match wins. If nothing matches, no
            // popup opens.
            if (_s.pet != null && _s.pet.list != null) foreach (var q in _s.pet.list) if (q != null && q.u == u) my = q;
            if (my == null) return;
            var col = NewPop(); col.AddToClassList("confirm"); col.style.width = 310f;
            var head = new VisualElement();
            head.style.flexDirection = FlexDirection.Row; head.style.alignItems = Align.Center;
            head.Add(PetPic(my.sp, my.r, 46f));
            var info = new VisualElement(); info.AddToClassList("forge-row-col"); info.style.marginLeft = 8f;
            var nm = new Label(my.name + " Lv." + my.lv); nm.AddToClassList("pet-hero-name"); info.Add(nm);
            var xp = new Label("다음 레벨까지 광석 <b>" + (my.need - my.xp).ToString("N0") + "</b> 골드치"); xp.AddToClassList("forge-row-s"); info.Add(xp);
            head.Add(info); col.Add(head);
            var barW = new VisualElement(); barW.AddToClassList("pet-bar"); barW.style.width = StyleKeyword.Auto; barW.style.marginTop = 8f;
            var barF = new VisualElement(); barF.AddToClassList("pet-bar-fill");
            // The fill is xp/need as a percent, clamped to 0–100. A need of 0 gives an empty bar.
            barF.style.width = new StyleLength(Length.Percent(my.need > 0 ? Mathf.Clamp01((float)my.xp / my.need) * 100f : 0f));
            barW.Add(barF); col.Add(barW);
            int shown = 0;
            foreach (var it in Items.All)
            {
                if (it == null || it.Kind != ItemKind.Ore || it.id == "prism") continue;
                // Ore counts are summed over every bag stack with the same id.
                int have = 0; foreach (var st in _s.bag) if (st.id == it.id) have += st.count;
                if (have <= 0) continue;
                shown++;
                var row = new VisualElement(); row.AddToClassList("forge-row"); row.style.height = 34f;
                row.Add(new ItemArt(it.id, 22f));
                var mid = new VisualElement(); mid.AddToClassList("forge-row-col");
                var mn = new Label(it.name + " ×" + have.ToString("N0")); mn.AddToClassList("forge-row-n"); mid.Add(mn);
                var sub = new Label("하나에 " + it.price.ToString("N0")); sub.AddToClassList("forge-row-s"); mid.Add(sub);
                row.Add(mid);
                string id = it.id; int maxN = have;
                long itP = it.price;
                long need = Mathf.Max(0, (int)(my.need - my.xp));
                // toNext is the ore needed to cover the remaining xp, rounded up and capped at
                // what is owned. For need 250 and price 100 that is ceil(2.5)=3. A price of 0
                // offers all owned ore.
                int toNext = itP > 0 ? Mathf.Min(maxN, Mathf.CeilToInt((float)need / (float)itP)) : maxN;
                var amts = new List<(string, int)> { ("1", 1) }; // 1 / 10 / 다음 레벨
                if (maxN >= 10) amts.Add(("10", 10));
                // The next-level button appears only for more than one piece, and not for exactly
                // 10, so it never duplicates the 1 or 10 button.
                if (toNext > 1 && toNext != 10) amts.Add(("다음 레벨", toNext));
                // Each button copies its amount into its own closure, stores the choice in
                // _feedOre/_feedN, and sends a one-entry JSON array of id and n.
                foreach (var (lab, amt) in amts)
                {
                    { int thisN = amt; var b = PopButton(lab, () => { ClosePop(); _feedOre = id; _feedN = thisN; Act(() => _chat.PetFeed(u, "[{\"id\":\"" + id + "\",\"n\":" + thisN + "}]"), OpenPetSheet); }); b.AddToClassList("forge-row-btn"); b.style.marginLeft = 3f; row.Add(b); }
                }
                col.Add(row);
            }
            // With no ore owned, the popup still opens but shows only a hint and the close button.
            if (shown == 0) col.Add(HintRow("먹일 광석이 없습니다."));
            else col.Add(HintRow("가치는 상점 기본값입니다 (시세와 무관)."));
            var bno = PopButton("닫기", ClosePop); bno.AddToClassList("confirm-no"); bno.style.marginTop = 8f; col.Add(bno);
            CenterOnRoot(col);
        }

        void PetFreeConfirm(PetRow pet)
        {
            var col = NewPop(); col.AddToClassList("confirm"); col.style.width = 280f;
            var title = new Label(pet.name + " (" + PetRarNames[Mathf.Clamp(pet.r, 0, 7)] + ") Lv." + pet.lv + "을(를) 보낼까요?");
            title.AddToClassList("forge-row-n"); title.style.whiteSpace = WhiteSpace.Normal; col.Add(title);
            col.Add(HintRow("돌아오지 않습니다. 아무것도 받지 않습니다."));
            var row = new VisualElement(); row.AddToClassList("confirm-btns");
            string unq = pet.u;
            // Release sends PetFree and then reopens the pet sheet.
            var y = PopButton("보내기", () => { ClosePop(); Act(() => _chat.PetFree(unq), OpenPetSheet); }); y.AddToClassList("confirm-ok"); row.Add(y);
            var n = PopButton("취소", ClosePop); n.AddToClassList("confirm-no"); row.Add(n);
            col.Add(row);
            CenterOnRoot(col);
        }

        /// <summary>
        /// The effect counts as running while _gacha carries the "hatchfx" class.
        /// </summary>
        bool HatchFxRunning { get { return _gacha != null && _gacha.ClassListContains("hatchfx"); } }

        void HatchFxFail()
        {
            // 요청이 실패했다: 걸어 둔 실패 처리를 한 번만 부른다.
            var f = _hatchFail; _hatchFail = null;
            if (f != null) f();
        }

        // 결과가 들어왔다: 연출이 돌고 있으면 연출에 넘기고 true.
        bool HatchTake(TalleNo.Net.HatchResult r)
        {
            // If the effect is not running or no hold callback is set, this returns false so the
            // caller handles the result itself.
            if (!HatchFxRunning || _hatchHold == null) return false;
            _hatchHold(r);
            return true;
        }
    }
}
