/*
 * Builds the pet screens of the chat window: a picker for fusing three pets of one rarity, the
 * odds text for the odd egg, egg rows with a hatch button, the featured pet panel and the grid
 * tiles. Data is read from _s.pet and its PetRow entries. The fusion picker keeps no selection
 * field of its own. Every click changes the selection list passed in and calls PetFusePick again
 * to rebuild the window. Every action button hands a _chat request and OpenPetSheet to Act, so the
 * sheet is rebuilt from fresh data afterwards.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Core;
using TalleNo.Net;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        // ===== 펫 =====
        // 같은 등급 펫 셋을 골라 합성하는 창. 고를 때마다 창을 다시 그리므로
        // 선택 목록은 화면 인스턴스의 필드가 아니라 인자로 넘깁니다.
        void PetFusePick(int r, List<string> sel)
        {
            // 대표·파견 중인 펫은 후보에서 뺀다.
            var all = new List<PetRow>();
            // If _s.pet or its list is null, the candidate list stays empty and the window falls
            // through to the toast below. Null rows, rows of another rarity, the pet that matches
            // _s.pet.on and pets that are away are skipped.
            if (_s.pet?.list != null) foreach (var p in _s.pet.list)
                if (p != null && p.r == r && p.u != _s.pet.on && !p.away) all.Add(p);
            // 꺼진 펫·낮은 레벨·적은 경험치 순 — 자동 고르기는 앞에서부터 고른다.
            all.Sort((a, b) => a.active != b.active ? (a.active ? 1 : -1) : a.lv != b.lv ? a.lv.CompareTo(b.lv) : a.xp.CompareTo(b.xp));
            // 후보에서 빠진 펫은 선택에서도 지운다.
            sel.RemoveAll(u => !all.Exists(x => x.u == u));
            // With fewer than three candidates, the popup closes and a toast reports how many pets
            // there are. The rarity is clamped to 0–7 before the name lookup, so r = 9 shows the
            // name at index 7.
            if (all.Count < 3)
            { ClosePop(); Toast("합성할 펫이 셋 모이지 않았어요", PetRarNames[Mathf.Clamp(r, 0, 7)] + " 펫이 " + all.Count + "마리뿐이에요 (대표·파견 중인 펫 빼고)", false); return; }

            var wf = NewPop(); wf.AddToClassList("confirm"); wf.style.width = 340;
            var wt = new Label(PetRarNames[Mathf.Clamp(r, 0, 7)] + " 펫 셋 고르기"); wt.AddToClassList("item-name"); NameColor(wt, PetRar(r)); wf.Add(wt);
            // wp is the success chance for this rarity. It falls back to 0 when fuseUp is null or
            // shorter than r + 1.
            var P = _s.pet; float wp = P?.fuseUp != null && r < P.fuseUp.Length ? P.fuseUp[r] : 0f;
            // The next tier name uses Min(7, r + 1), so at r = 7 the upgrade and fallback names
            // are the same.
            var wm = new Label("고른 셋은 사라지고 새 펫 하나가 나와요 · " + PetRarNames[Mathf.Min(7, r + 1)] + " " + Pct(wp)
                               + ", 실패해도 " + PetRarNames[Mathf.Clamp(r, 0, 7)] + " 하나");
            wm.AddToClassList("item-meta"); wm.style.whiteSpace = WhiteSpace.Normal; wf.Add(wm);

            // 후보는 스크롤 격자에 두고, 고른 수·버튼은 그 밖에 둔다.
            var wsv = new ScrollView(ScrollViewMode.Vertical);
            wsv.AddToClassList("pet-pick-sv"); wsv.style.maxHeight = 300;
            var wg = new VisualElement(); wg.AddToClassList("pet-pick-grid");
            foreach (var p in all)
            {
                // idx is the pet's position in the selection and later becomes its number badge.
                // The first pet picked shows 1.
                string u = p.u; int idx = sel.IndexOf(u); bool on = idx >= 0;
                // 셋을 다 골랐으면 빼기만 된다.
                var card = new Button(() => { if (sel.Contains(u)) sel.Remove(u); else if (sel.Count < 3) sel.Add(u); PetFusePick(r, sel); });
                // A picked card gets pet-pick-on. Once three are picked, the others get
                // pet-pick-full. Their click handler then does nothing but rebuild the window,
                // because it adds only while fewer than three are chosen.
                card.AddToClassList("pet-pick"); if (on) card.AddToClassList("pet-pick-on"); else if (sel.Count >= 3) card.AddToClassList("pet-pick-full");
                card.Add(PetPic(p.sp, p.r, 40f, true));
                // The labels ignore picking, so a click on any label still reaches the card
                // button.
                var n = new Label(p.name); n.AddToClassList("pet-pick-n"); n.pickingMode = PickingMode.Ignore; card.Add(n);
                var lv = new Label("Lv." + p.lv); lv.AddToClassList("pet-pick-lv"); lv.pickingMode = PickingMode.Ignore; card.Add(lv);
                var st = new Label(p.active ? "효과 켜짐" : "꺼짐 · 재료"); st.AddToClassList(p.active ? "pet-pick-act" : "pet-pick-off");
                st.pickingMode = PickingMode.Ignore; card.Add(st);
                if (on) { var ck = new Label("" + (idx + 1)); ck.AddToClassList("pet-pick-ck"); ck.pickingMode = PickingMode.Ignore; card.Add(ck); }
                wg.Add(card);
            }
            wsv.Add(wg); wf.Add(wsv);
            var wb = new VisualElement(); wb.style.flexDirection = FlexDirection.Row; wb.style.alignItems = Align.Center; wb.style.marginTop = 8;
            // The counter gets the ok style only at exactly three.
            var wc = new Label(sel.Count + " / 3 고름");
            wc.AddToClassList("pet-pick-cnt"); if (sel.Count == 3) wc.AddToClassList("pet-pick-cnt-ok");
            wb.Add(wc);
            var wsp = new VisualElement(); wsp.style.flexGrow = 1; wb.Add(wsp);
            // Auto-pick replaces the selection with the first three pets in sorted order: inactive
            // before active, then lower level, then lower xp. For example, an inactive Lv1, an
            // active Lv1 and an inactive Lv3 become inactive Lv1, inactive Lv3, active Lv1.
            var wauto = new Button(() => { sel.Clear(); for (int a = 0; a < 3 && a < all.Count; a++) sel.Add(all[a].u); PetFusePick(r, sel); }) { text = "꺼진 펫부터 고르기" };
            wauto.AddToClassList("bag-tab"); wb.Add(wauto);
            // The clear button appears only while at least one pet is picked.
            if (sel.Count > 0) { var wclr = new Button(() => { sel.Clear(); PetFusePick(r, sel); }) { text = "모두 풀기" }; wclr.AddToClassList("bag-tab"); wclr.style.marginLeft = 4; wb.Add(wclr); }
            wf.Add(wb);
            // 효과가 켜졌거나 레벨을 올린 펫이 섞여 있으면 경고한다.
            bool wha = false;
            // The selection was pruned against all above, so a lookup here only misses if
            // something changed later. Any picked pet that is active or above level 1 shows the
            // irreversible warning.
            foreach (var su in sel) { var sp = all.Find(q => q.u == su); if (sp != null && (sp.active || sp.lv > 1)) wha = true; }
            if (wha) { var wlw = new Label("효과가 켜진 펫이나 레벨을 올린 펫이 들어 있어요. 합치면 되돌릴 수 없어요."); wlw.AddToClassList("pet-pick-warn"); wlw.style.whiteSpace = WhiteSpace.Normal; wf.Add(wlw); }
            var wboth = new VisualElement(); wboth.AddToClassList("confirm-btns");
            var wok = PopButton("합성", () =>
            {
                // This repeats the check from the disabled state so the closure never sends a
                // fusion request with fewer or more than three pets.
                if (sel.Count != 3) return;
                // ToArray takes a snapshot, so clearing or editing sel afterwards cannot change
                // the ids sent.
                var us = sel.ToArray();
                // 연출에 쓸 고른 셋의 종.
                var spr = new string[3]; for (int i = 0; i < 3; i++) { var p = all.Find(q => q.u == us[i]); spr[i] = p != null ? p.sp : ""; }
                ClosePop();
                // The fusion effect plays first with the three species. Its callback then sends
                // PetFuse through Act and reopens the pet sheet.
                PetFuseFx(spr, r, () => Act(() => _chat.PetFuse(us), OpenPetSheet));
            });
            // The confirm button stays disabled until exactly three pets are picked.
            wok.AddToClassList("confirm-ok"); wok.SetEnabled(sel.Count == 3);
            var wno = PopButton("취소", ClosePop); wno.AddToClassList("confirm-no");
            wboth.Add(wok); wboth.Add(wno); wf.Add(wboth);
            CenterOnRoot(wf);
        }

        /// <summary>특이한 알에서 신화 이상 희귀도가 나올 확률 문구.</summary>
        string OddOddsText(PetView P)
        {
            // A null weight table, or one with fewer than eight entries, gets a fixed fallback
            // sentence instead of percentages.
            if (P.oddW == null || P.oddW.Length < 8) return "신화 이상이 나오는 유일한 알";
            // A total of zero or less returns an empty string, which also avoids dividing by zero
            // below.
            float tw = 0; foreach (float w in P.oddW) tw += w; if (tw <= 0f) return "";
            var o = new List<string>();
            // Only indices 5–7 are listed, each as its weight over the total. With weights summing
            // to 200 and oddW[6] = 5, that entry reads 2.5%.
            for (int i = 5; i <= 7; i++) if (P.oddW[i] > 0) o.Add(PetRarNames[i] + " " + (P.oddW[i] / tw * 100f).ToString("0.#") + "%");
            return o.Count > 0 ? string.Join(" · ", o) : "";
        }
        /// <summary>
        /// Builds one egg row. The full flag turns the subtitle red and disables the hatch button.
        /// </summary>
        VisualElement EggRow(string eggId, string name, int count, string sub, bool full, PetView P)
        {
            var row = new VisualElement(); row.AddToClassList("pet-egg-row");
            if (eggId == "pet_egg_odd") row.AddToClassList("pet-egg-odd");

            var art = new VisualElement(); art.AddToClassList("pet-egg-art"); art.pickingMode = PickingMode.Ignore;
            // 펫 알 전용 텍스처(pets/)가 없으면 아이템 아이콘(items/)을 쓴다.
            var eggTex = Resources.Load<Texture2D>("pets/" + eggId) ?? Resources.Load<Texture2D>("items/" + eggId);
            // Contain scales the texture to fit the art box without cropping.
            if (eggTex != null) { art.style.backgroundImage = new StyleBackground(eggTex); art.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Contain)); }
            row.Add(art);

            var col = new VisualElement(); col.AddToClassList("forge-row-col");
            var lab = new Label(name + " <b>" + count + "</b>개"); lab.AddToClassList("pet-egg-n"); col.Add(lab);
            var slab = new Label(sub); slab.AddToClassList("forge-row-s"); slab.style.whiteSpace = WhiteSpace.Normal;
            if (full) slab.style.color = new Color(0.85f, 0.29f, 0.29f);
            col.Add(slab);
            row.Add(col);

            // Locals captured by the click handler below.
            string eid = eggId; string nm = name;
            // oddFloor is read now for the empty-egg hint.
            int fl = P.oddFloor;
            var btn = new Button(() =>
            {
                // The button is already disabled at zero count, so this branch is a fallback. Its
                // hint text differs for the odd egg.
                if (count <= 0)
                { Toast(nm + "이(가) 없습니다", eid == "pet_egg_odd" ? fl + "층 아래에서 드물게 나옵니다" : "채굴·던전·제작에서 나옵니다"); return; }
                // The hatch effect plays before Hatch is sent. OpenPetSheet then redraws the
                // sheet.
                HatchFx(() => Act(() => _chat.Hatch(eid), OpenPetSheet), eid);
            }) { text = "부화하기" };
            btn.AddToClassList("pet-hatch-btn"); btn.SetEnabled(count > 0 && !full);
            row.Add(btn);
            return row;
        }

        VisualElement PetHero(PetRow pet, PetView P)
        {
            var prc = Rarities.Color(PetRar(pet.r));

            var box = new VisualElement(); box.AddToClassList("pet-hero");
            // All four borders use the rarity color at 55% alpha.
            box.style.borderLeftColor = box.style.borderRightColor = box.style.borderBottomColor = box.style.borderTopColor = new Color(prc.r, prc.g, prc.b, 0.55f);
            var bar = new VisualElement(); bar.AddToClassList("pet-hero-bar"); bar.style.backgroundColor = prc; bar.pickingMode = PickingMode.Ignore; box.Add(bar);
            var row = new VisualElement(); row.AddToClassList("pet-hero-row");
            var art = new VisualElement(); art.AddToClassList("pet-hero-art"); art.pickingMode = PickingMode.Ignore;
            // 희귀도 빛깔의 은은한 원을 그림 뒤에 깐다.
            var glow = new VisualElement(); glow.AddToClassList("pet-hero-glow");
            glow.style.backgroundColor = new Color(prc.r, prc.g, prc.b, 0.18f); art.Add(glow);
            // 펫 그림은 원 위에 왼쪽 위 모서리에 맞춰 겹쳐 놓는다.
            var heroPic = PetPic(pet.sp, pet.r, 76f, false); heroPic.style.position = Position.Absolute; heroPic.style.left = 0; heroPic.style.top = 0;
            art.Add(heroPic);
            row.Add(art);
            var info = new VisualElement(); info.AddToClassList("forge-row-col"); info.style.marginLeft = 12;
            var nr = new VisualElement(); nr.style.flexDirection = FlexDirection.Row; nr.style.alignItems = Align.Center;
            var nm = new Label(pet.name); nm.AddToClassList("pet-hero-name"); NameColor(nm, PetRar(pet.r)); nr.Add(nm);
            var tag = new Label(PetRarNames[Mathf.Clamp(pet.r, 0, 7)]); tag.AddToClassList("forge-tag"); RarityBg(tag, PetRar(pet.r)); tag.style.color = Color.white; nr.Add(tag);
            var lv = new Label("Lv." + pet.lv); lv.AddToClassList("lv-chip"); nr.Add(lv);
            info.Add(nr);
            bool own = P.mode == "own";
            // In own mode the current effect and its cap are shown. Otherwise the plain value and
            // max are shown.
            float heroV = own ? pet.eff : pet.value, heroMax = own ? pet.effMax : pet.max;
            // An inactive pet in own mode shows a grey "off" line instead of its bonus.
            var val = new Label(own && !pet.active ? pet.label + " <b>꺼짐</b> — 같은 종에 더 좋은 펫이 있습니다" : "<b>" + pet.label + " +" + heroV.ToString("0.#") + pet.unit + "</b>");
            val.AddToClassList("pet-hero-val"); val.style.color = (own && !pet.active) ? new Color(0.55f, 0.6f, 0.65f) : new Color(0.13f, 0.64f, 0.36f);
            info.Add(val);
            // At or above lvMax, the xp bar and feed button are left out.
            bool maxed = pet.lv >= P.lvMax;
            // The remaining amount is need − xp. With need 1200 and xp 450, it shows 750.
            var exp = new Label(maxed ? "최대 레벨 · 특기가 더 오르지 않습니다" : "다음 레벨까지 광석 " + (pet.need - pet.xp).ToString("N0") + " 골드치 (최대 +" + heroMax.ToString("0.#") + pet.unit + ")");
            exp.AddToClassList("pet-hero-sub"); info.Add(exp);
            if (!maxed)
            {
                var bar2 = new VisualElement(); bar2.AddToClassList("pet-bar"); bar2.style.width = StyleKeyword.Auto;
                var fill = new VisualElement(); fill.AddToClassList("pet-bar-fill");
                // The fill is xp/need clamped to 0–100%. With xp 450 and need 1200, it is 37.5%. A
                // need of 0 or less gives 0%.
                fill.style.width = Length.Percent(pet.need > 0 ? Mathf.Clamp01((float)pet.xp / pet.need) * 100f : 0);
                bar2.Add(fill); info.Add(bar2);
            }
            row.Add(info);
            box.Add(row);

            var btns = new VisualElement(); btns.AddToClassList("pet-hero-btns");
            string u = pet.u;
            if (!maxed)
            { var feed = new Button(() => PetFeedPop(u)) { text = "먹이기" }; feed.AddToClassList("pet-btn"); feed.AddToClassList("pet-btn-main"); btns.Add(feed); }
            // Both modes call PetEquip with an empty string. Only the label changes.
            var rep = new Button(() => Act(() => _chat.PetEquip(""), OpenPetSheet)) { text = own ? "대표 해제" : "두고 가기" };
            rep.AddToClassList("pet-btn"); btns.Add(rep);
            box.Add(btns);
            return box;
        }

        // readOnly = 남의 펫 칸 — 누를 수 없고 툴팁만 보여준다.
        VisualElement PetTile(PetRow pet, PetView P, bool readOnly = false)
        {
            var prc = Rarities.Color(PetRar(pet.r));
            var t = new VisualElement(); t.AddToClassList("pet-tile");
            // 자기 펫 칸은 이름으로 다시 찾을 수 있게 펫 id를 붙인다.
            if (!readOnly) t.name = "pettile-" + pet.u;
            // Tiles use a stronger 70% alpha border than the hero panel.
            t.style.borderLeftColor = t.style.borderRightColor = t.style.borderBottomColor = t.style.borderTopColor = new Color(prc.r, prc.g, prc.b, 0.7f);
            t.style.backgroundColor = Rarities.Tint(PetRar(pet.r));
            var lv = new Label("Lv." + pet.lv); lv.AddToClassList("pet-tile-lv"); lv.pickingMode = PickingMode.Ignore; t.Add(lv);
            var pic = PetPic(pet.sp, pet.r, 38f, false); pic.style.marginTop = 7; pic.name = "pettile-pic"; t.Add(pic);
            var n = new Label(pet.name); n.AddToClassList("pet-tile-n"); NameColor(n, PetRar(pet.r)); n.pickingMode = PickingMode.Ignore; t.Add(n);
            bool own = P.mode == "own";
            // In own mode an inactive pet shows "off" instead of its effect. Other modes show
            // value.
            var bd = new Label(own ? (pet.active ? "+" + pet.eff.ToString("0.#") + pet.unit : "꺼짐") : "+" + pet.value.ToString("0.#") + pet.unit);
            bd.AddToClassList("pet-tile-s"); bd.pickingMode = PickingMode.Ignore; t.Add(bd);
            // Inactive own pets are faded to half opacity.
            if (own && !pet.active) t.style.opacity = 0.5f;
            // The representative badge appears only in own mode, on the pet whose id equals P.on.
            if (own && pet.u == P.on)
            {
                var rep = new Label("대표"); rep.AddToClassList("pet-tile-rep"); rep.pickingMode = PickingMode.Ignore; t.Add(rep);
            }
            // The click stops propagating before it opens the pet popup. Read-only tiles get a
            // tooltip instead, which adds the effect only when eff is above 0.
            if (!readOnly) t.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); PetTilePop(pet, P); });
            else _tip.Attach(t, pet.name + (pet.eff > 0 ? " — " + pet.label + " +" + pet.eff.ToString("0.#") + pet.unit : ""));
            return t;
        }
    }
}
