/*
 * Builds several pieces of the chat window: a read-only profile sheet for another player, a sheet
 * for picking a report reason, chat message rows, an older item show-off card, and a chip above
 * the input for an attached item. DrawProfile reads cached profile fields (_profileStats,
 * _profileAvatar, _profilePets, _profileOnline and others) into one sheet body. The sheet runs top
 * to bottom as equipment doll and stats, then pets with two switchable views, then records, then
 * block and report buttons, then a hint. Bubble builds one row from avatar, sender line, time,
 * bubble or card, and an optional pet tag. SetAttach and ClearAttach share _attachChip, _attachAt
 * and _attachSlot, and SetAttach clears first so at most one chip exists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TalleNo.Core;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        private void DrawProfile(string name, EquipSlotEntry[] worn)
        {
            OpenSheet("프로필");
            _profileName = name;
            // The closure captures name and worn. Calling it rebuilds the sheet with the same
            // player and equipment but with whatever profile fields are cached at that moment.
            _reopen = () => DrawProfile(name, worn);
            // d may be null. Every use below checks it and falls back to "…" or a loading row, so
            // the sheet can be drawn before stats exist.
            var d = _profileStats;
            // 이름 옆 온라인/오프라인(서버가 알려줄 때만) — 시트 도구줄에 얹는다
            bool on = _profileOnline == 1;
            // The player counts as online if _profileOnline is 1 or the name appears in
            // _onlineNames. The offline tag shows only when _profileOnline is 2. With any other
            // value and the name absent, no tag is added.
            foreach (var on0 in _onlineNames) if (on0 == name) { on = true; break; }
            if (on || _profileOnline == 2)
            {
                var onTag = new Label(on ? "접속 중" : "오프라인");
                onTag.AddToClassList("bag-tab");
                if (on) onTag.AddToClassList("bag-tab-on");
                _sheetTool.Add(onTag);
            }
            var top = new VisualElement();
            top.AddToClassList("inv2-top");
            // 왼편: 곡괭이·목걸이·장갑
            var dolL = new VisualElement();
            dolL.AddToClassList("doll2");
            dolL.Add(DollColumn(worn, EquipSlot.Pickaxe, EquipSlot.Necklace, EquipSlot.Glove));
            // 가운데: 그 사람 모습
            {
                var avatar = new VisualElement();
                avatar.AddToClassList("doll2-hero");
                // The level block is skipped when stats are missing or lv is 0 or less.
                if (d != null && d.lv > 0)
                {
                    var lvs = new VisualElement();
                    lvs.AddToClassList("doll2-lv");
                    var ln = new Label("Lv." + d.lv);
                    ln.AddToClassList("doll2-lv-n");
                    lvs.Add(ln);
                    // need is floored at 1 to avoid dividing by zero. For xp 30 and need 120 the
                    // fill is 0.25, so 25% width. xp above need is clamped to a full bar.
                    var need = d.need > 0 ? d.need : 1;
                    var track = new VisualElement();
                    track.AddToClassList("doll2-lv-bar");
                    var fill = new VisualElement();
                    fill.AddToClassList("doll2-lv-fill");
                    fill.style.width = Length.Percent(Mathf.Clamp01((float)d.xp / need) * 100f);
                    track.Add(fill);
                    lvs.Add(track);
                    avatar.Add(lvs);
                }
                var av = new VisualElement();
                av.AddToClassList("doll2-av");
                // An avatar id of 0 or less falls back to 1, so a portrait is always drawn.
                int ap = _profileAvatar > 0 ? _profileAvatar : 1;
                FillAvatar(av, ap, 44f, _profileSp);
                avatar.Add(av);
                if (!string.IsNullOrEmpty(_profileTitle))
                {
                    var pt = TitleTag(_profileTitle, _profileTier, false, true);
                    pt.style.marginTop = 5;
                    avatar.Add(pt);
                }
                var nm = new Label(name);
                nm.AddToClassList("doll2-name");
                avatar.Add(nm);
                dolL.Add(avatar);
            }
            // 오른편: 투구·벨트·신발
            dolL.Add(DollColumn(worn, EquipSlot.Helmet, EquipSlot.Belt, EquipSlot.Boots));
            top.Add(dolL);
            // 오른쪽: 이 사람의 효과 옵션
            {
                var stats = new VisualElement();
                stats.AddToClassList("inv2-stats");
                // 한 항목 — 이름 · (강화치) · 합쳐진 값. 이름은 왼쪽, 값은 오른쪽으로 묶는다
                void Cell(string label, string val, string extra, bool first)
                {
                    // Each call appends its cell straight to stats through the closure. Only the
                    // cell marked first skips the top margin.
                    var cell = new VisualElement();
                    cell.AddToClassList("inv2-stat");
                    if (!first) cell.style.marginTop = 5;
                    var k = new Label(label);
                    k.AddToClassList("inv2-stat-k");
                    cell.Add(k);
                    var vals = new VisualElement();
                    vals.style.flexDirection = FlexDirection.Row;
                    vals.style.alignItems = Align.FlexEnd;
                    var v = new Label(val);
                    v.AddToClassList("inv2-stat-v");
                    vals.Add(v);
                    if (!string.IsNullOrEmpty(extra)) { var x = new Label(extra); x.AddToClassList("inv2-stat-d"); vals.Add(x); }
                    cell.Add(vals);
                    stats.Add(cell);
                }
                // The pickaxe plus level rides as the small extra label beside the gold value. All
                // three values read "…" until stats arrive.
                Cell("골드 획득량", d != null ? PickOptions.Text(PickOption.Gold, d.gold) : "…", d != null ? "곡괭이 +" + d.plus : null, true);
                Cell("크리티컬 확률", d != null ? PickOptions.Text(PickOption.Crit, d.crit, "%") : "…", null, false);
                Cell("아이템 파밍률", d != null ? PickOptions.Text(PickOption.Farm, d.farm, "%") : "…", null, false);
                top.Add(stats);
            }
            _sheetBody.Add(top);
            // 펫 — 다른 사람 것을 읽기 전용으로
            if (_profilePets != null && _profilePets.Length > 0)
            {
                var pet = new List<(string sp, string name, int r, int lv, string label, string unit, float eff, bool rep, string skin)>();
                // Null pets are skipped, and each pet is copied into a tuple with an empty skin so
                // one list can feed PetGrid, PetStrip and PetTile. The sort below puts rep pets
                // first, then orders by r descending (r 4 before r 2). List.Sort is not stable, so
                // equal entries may appear in any order.
                foreach (var p in _profilePets) if (p != null) pet.Add((p.sp, p.name, p.r, p.lv, p.label, p.unit, p.eff, p.rep, ""));
                // 대표 펫 둘을 맨 위로, 그다음은 희귀한 쪽부터 — 한눈에 가장 좋은 펫이 보이게
                pet.Sort((a, b) => a.rep != b.rep ? (a.rep ? -1 : 1) : b.r - a.r);
                // Only pets with a positive eff are counted here, and the count is shown in the
                // second tab label.
                var total = pet.FindAll(x => x.eff > 0).Count;
                var petSec = new VisualElement();
                petSec.AddToClassList("pet-sec");
                var petT = new Label("펫");
                petT.AddToClassList("inv2-sec-t");
                petSec.Add(petT);
                _sheetBody.Add(petSec);
                // 보기 방식 — 목록 / 보유 효과
                VisualElement tabs = null;
                // The click handler reads tabs, which is assigned below before any tab is added,
                // so it is set by the time a click can happen. Clicking the tab that is already
                // active does nothing.
                void PetTab(int ti, string label)
                {
                    var t = new Label(label);
                    t.AddToClassList("bag-tab");
                    // _profPetTab is a field, so the view chosen last time is highlighted and
                    // shown again when the sheet is rebuilt.
                    if (_profPetTab == ti) t.AddToClassList("bag-tab-on");
                    t.RegisterCallback<ClickEvent>(_ =>
                    {
                        if (_profPetTab == ti) return;
                        _profPetTab = ti;
                        foreach (var b in tabs.Children()) b.RemoveFromClassList("bag-tab-on");
                        t.AddToClassList("bag-tab-on");
                        // The view stands right under the tabs; the record section follows it.
                        int at = _sheetBody.IndexOf(tabs) + 1;
                        // This replaces the child right after tabs, which relies on the pet view
                        // always being added immediately after tabs below. Inserting anything
                        // between them would replace the wrong element.
                        _sheetBody.RemoveAt(at);
                        // After a click, tab 0 is rendered through PetGrid, while the first draw
                        // of tab 0 builds tiles inline below. Both use mode "own" and lvMax 10.
                        _sheetBody.Insert(at, _profPetTab == 0
                            ? PetGrid(pet, new PetView { mode = "own", lvMax = 10 })
                            : PetStrip(pet, null, "보유 효과", false));
                    });
                    tabs.Add(t);
                }
                tabs = new VisualElement();
                tabs.AddToClassList("bag-tabs");
                tabs.AddToClassList("pet-tabs");
                tabs.style.marginTop = 4;
                PetTab(0, "펫 " + pet.Count);
                PetTab(1, "보유 효과 " + total);
                _sheetBody.Add(tabs);
                if (_profPetTab == 1)
                {
                    _sheetBody.Add(PetStrip(pet, null, "보유 효과", false));
                }
                else
                {
                    var listView = new PetView { mode = "own", lvMax = 10 };
                    var list = new VisualElement();
                    list.AddToClassList("pet-grid");
                    foreach (var p in pet)
                    {
                        // u is "rep" for representative pets, and active is set only when eff is
                        // positive. Rep pets get their own PetView with on = "rep", while the
                        // others share listView.
                        var row = new PetRow { u = p.rep ? "rep" : "", sp = p.sp, name = p.name, r = p.r, lv = p.lv, label = p.label, unit = p.unit, eff = p.eff, active = p.eff > 0 };
                        var pv = p.rep ? new PetView { mode = "own", lvMax = 10, on = "rep" } : listView;
                        list.Add(PetTile(row, pv, true));
                    }
                    _sheetBody.Add(list);
                }
            }
            var sec = new VisualElement();
            sec.AddToClassList("inv2-sec");
            var secT = new Label("기록");
            secT.AddToClassList("inv2-sec-t");
            sec.Add(secT);
            _sheetBody.Add(sec);
            // Until stats exist the record section holds a single loading row.
            if (d == null)
            {
                Stat(sec, "불러오는 중…", "", last: true);
            }
            else
            {
                Stat(sec, "총 채굴", Compact(d.mined) + " 골드");
                // Shows the larger of the current and best plus. For example, plus 7 and bestPlus
                // 9 shows "+9".
                Stat(sec, "곡괭이 최고", "+" + Mathf.Max(d.plus, d.bestPlus));
                // Dungeon bests are fractions turned into rounded percents, so 0.456 becomes 46%.
                // Entries with best 0 or below are dropped, and an empty result shows the
                // no-record text.
                var dg = new List<string>();
                if (d.dg != null)
                    foreach (var g in d.dg) if (g.best > 0) dg.Add(g.name + " " + Mathf.RoundToInt(g.best * 100f) + "%");
                Stat(sec, "던전 최고", dg.Count > 0 ? string.Join(" · ", dg) : "기록 없음");
                Stat(sec, "칭호", d.titles > 0 ? d.titles + "개 달성" : "없음");
                // "N0" adds group separators with no decimals, so 12345 becomes 12,345 under the
                // current culture.
                Stat(sec, "받은 축하", d.cheerGot > 0 ? d.cheerGot.ToString("N0") + "번" : "아직 없음", last: true);
            }
            // 차단 · 신고
            {
                // isBlocked is a snapshot taken at draw time. The button toggles from it, updates
                // _chat and the local _blocked set together, then switches to the user list
                // through OpenUsers instead of redrawing this sheet.
                bool isBlocked = _blocked.Contains(name);
                var btns = new VisualElement();
                btns.AddToClassList("confirm-btns");
                btns.style.marginTop = 12;
                var blk = PopButton(isBlocked ? "차단 풀기" : "차단하기", () => {
                    if (isBlocked) { _chat.Unblock(name); _blocked.Remove(name); }
                    else { _chat.Block(name); _blocked.Add(name); }
                    OpenUsers();
                });
                blk.AddToClassList("confirm-ok");
                blk.AddToClassList("item-btn-2");
                blk.AddToClassList("prof-block");
                var rep = PopButton("신고하기", () => OpenReport(name));
                rep.AddToClassList("item-btn-2");
                btns.Add(blk);
                btns.Add(rep);
                _sheetBody.Add(btns);
            }
            {
                // A null worn array marks equipment as still loading.
                var note = new Label(worn == null ? "장비를 불러오는 중…" : "장비 칸을 누르면 그 장비의 옵션을 봅니다");
                note.AddToClassList("hint");
                note.style.unityTextAlign = TextAnchor.MiddleCenter;
                _sheetBody.Add(note);
            }
        }
        private void OpenReport(string name)
        {
            // Each reason row sends _chat.Report with the target name and that reason, then closes
            // the sheet.
            OpenSheet(name + " 신고", "신고");
            var note = new Label("사유를 고르면 그 사람이 한 말 몇 줄과 함께 운영자에게 전달됩니다.");
            note.AddToClassList("sheet-note");
            _sheetBody.Add(note);
            foreach (var reason in new[] { "도배", "욕설·비방", "사기", "광고", "기타" })
            {
                string r = reason;
                _sheetBody.Add(Row(r, null, "신고", () => { _chat.Report(name, r); CloseSheet(); }, true));
            }
        }

        // ── 말풍선 ─────────────────────────────────
        // avatar·lv·pet은 그 사람 것(보낸 사람의 프로필에서 받아 온다)
        private VisualElement Bubble(string sender, string text, bool mine, bool grouped, string profile = null, ItemShow show = null, long at = 0, string title = null, int avatar = 0, int titleTier = -1, int lv = 0, string pet = null, int pr = 0, int sp = 0, string ge = null, int gc = 0)
        {
            var row = new VisualElement();
            row.AddToClassList(mine ? "msg-row-mine" : "msg-row");
            if (grouped) row.AddToClassList("msg-row-grouped");   // 연달아 보낸 메시지 — 간격만 좁힌다

            if (!mine)  // 상대 말풍선 — 맨 위 메시지 왼편에 아바타를 둔다(한 묶음에는 한 번)
            {
                var av = new VisualElement();
                // Grouped messages still get an avatar element, but with the avatar-blank class
                // and no content or click handler.
                av.AddToClassList(grouped ? "avatar-blank" : "avatar");
                if (sender == "SYSTEM" && !grouped) // 서버 공지 — 톱니바퀴 아이콘으로 구분한다
                {
                    av.AddToClassList("avatar-system");
                    var gear = new Icon(IconKind.Gear, 22f) { Tint = new Color(1f, 1f, 1f, 1f) };  // PNG라 틴트가 아니라 흰 배지를 깐 위에서 제 색 그대로 보여 준다
                    gear.pickingMode = PickingMode.Ignore;
                    av.Add(gear);
                }
                if (profile != null && !grouped) { av.AddToClassList("avatar-btn"); av.RegisterCallback<ClickEvent>(_ => OpenProfile(profile)); }
                // The portrait is drawn only on the first message of a group and never for SYSTEM.
                // sp is passed as a flag that is true only when it equals 1.
                if (avatar > 0) // 옷 그대로 잘라 보여 준다(0 = 아직 모른다)
                {
                    if (!grouped && sender != "SYSTEM") FillAvatar(av, avatar, 40f, sp == 1);
                }
                // Inside this block mine is already false, so that check always passes here.
                if (lv > 0 && !grouped && !mine && sender != "SYSTEM")
                {
                    // 아바타 오른쪽 아래 레벨
                    var lt = new Label(lv.ToString());
                    lt.AddToClassList("av-lv");
                    lt.pickingMode = PickingMode.Ignore;
                    av.Add(lt);
                }
                row.Add(av);
            }

            var stack = new VisualElement();
            stack.AddToClassList("stack");
            // The sender line appears only on the first message of a group from someone else.
            if (!mine && !grouped && !string.IsNullOrEmpty(sender))
            {
                var ns = new VisualElement();
                ns.AddToClassList("sender-row");
                // titleTier defaults to -1, which means the tier is taken from TierOfTitle
                // instead.
                if (!string.IsNullOrEmpty(title)) ns.Add(TitleTag(title, titleTier >= 0 ? titleTier : TierOfTitle(title), false, true));  // 색 등급(서버가 준 번호 우선)
                if (!string.IsNullOrEmpty(ge)) { var gem = Emblem(ge, gc, 14f); gem.AddToClassList("sender-emb"); ns.Add(gem); }  // 이름 왼쪽 표식
                var sn = new Label(sender);
                // Rich text is off here and on the bubble, so markup in names or messages is shown
                // literally.
                sn.enableRichText = false;
                sn.AddToClassList("sender");
                ns.Add(sn);
                stack.Add(ns);
            }

            var line = new VisualElement();
            line.AddToClassList("bubble-line");
            var dt = MsgTime(at);
            // "tt h:mm" with ko-KR gives the Korean AM/PM designator before 12-hour time, so 14:05
            // shows as 오후 2:05.
            var time = new Label(dt.ToString("tt h:mm", new CultureInfo("ko-KR")));
            time.AddToClassList("time");
            if (mine) time.AddToClassList("time-mine");

            var bubble = new Label(text);
            bubble.enableRichText = false;
            bubble.AddToClassList("bubble");
            if (mine) bubble.AddToClassList("bubble-mine");
            var tail = new VisualElement();
            tail.pickingMode = PickingMode.Ignore;
            tail.AddToClassList("tail");
            tail.AddToClassList(mine ? "tail-mine" : "tail-them");
            bool hasText = !string.IsNullOrEmpty(text);
            var card = show != null ? ShowCard2(show, mine) : null;
            // A card with no text returns early, so that row gets no pet tag and no tail.
            if (!hasText && card != null)
            {
                // 글 없이 자랑만 — 말풍선 대신 카드를 그 자리에 둔다
                bubble.style.display = DisplayStyle.None;
                // The time is placed first for your own messages and last for others, so it always
                // sits on the inner side.
                if (mine) { line.Add(time); line.Add(card); }
                else { line.Add(card); line.Add(time); }
                stack.Add(line);
                row.Add(stack);
                return row;
            }
            if (mine) { line.Add(time); line.Add(bubble); }
            else { line.Add(bubble); line.Add(time); }

            // 보낸 사람의 펫
            VisualElement petTag = null;
            string pl = pet;  // 메시지가 몸에 지닌 펫
            int pu = pr;
            if (!string.IsNullOrEmpty(pl) && sender != "SYSTEM")
            {
                // The returned tag is appended to the row last, after the stack. When it exists,
                // no tail is drawn.
                petTag = SkinBubble(row, bubble, pl, pu, mine, grouped);
                if (!grouped) { if (mine) row.style.marginTop = 10f; else line.style.marginTop = 5; }
            }

            // 자랑칩 — 있으면 말풍선 위 띠로
            VisualElement postSkin = null;
            // When there is both text and a card, the card goes on its own line above the bubble
            // line. For your own messages both lines are right-aligned.
            if (card != null)
            {
                postSkin = new VisualElement();
                postSkin.AddToClassList("bubble-line");
                postSkin.style.marginBottom = 3;   // 말풍선과 간격
                if (mine) { postSkin.style.justifyContent = Justify.FlexEnd; line.style.justifyContent = Justify.FlexEnd; }
                postSkin.Add(card);
            }

            if (!grouped && petTag == null)
            {
                row.Add(tail);
                // worldBound is only meaningful after layout, so the tail is placed on geometry
                // change and skipped while the bubble has no width. With row x 100 and bubble x
                // 150 on another player's message, left becomes 150 - 100 - 4 = 46.
                row.RegisterCallback<GeometryChangedEvent>(_ =>
                {
                    var r = row.worldBound;
                    var b = bubble.worldBound;
                    if (b.width <= 0) return;
                    tail.style.left = (mine ? b.xMax : b.x) - r.x - 4f;
                    tail.style.top = b.y - r.y + 5;  // 삐죽 나온 삼각형이 말풍선 테두리 바로 바깥에 붙게(위 모서리 둥근 곳에 걸리지 않게)
                });
            }

            if (postSkin != null) { stack.Add(postSkin); }
            stack.Add(line);
            row.Add(stack);
            if (petTag != null) row.Add(petTag);    // 보낸 사람의 펫

            return row;
        }

        // ── 자랑 아이템 ───
        // 자랑 카드(예전 방식) — 누르면 옵션
        private VisualElement ShowCardOld(ItemShow sh, bool mine)
        {
            // The click stops propagation so parents do not also handle it. It then builds an
            // option popup from the item's fields through MakePop, adds a close button, lays out
            // the buttons and centres the popup.
            var card = new VisualElement();
            card.AddToClassList("show-card");
            if (mine) card.AddToClassList("show-card-mine");
            var rarity = Items.RarityOf(sh.id);
            var top = new VisualElement();
            top.AddToClassList("show-top");
            var art = new ItemArt(sh.id, 30f);
            top.Add(art);
            // The aura is added only when AuraOn allows it for this id and plus.
            if (AuraOn(sh.id, sh.plus)) AddAura(card, art, sh.plus);
            var col = new VisualElement();
            col.AddToClassList("show-col");
            var tag = new Label("자랑");
            tag.AddToClassList("show-tag");
            col.Add(tag);
            var name = new Label(Items.NameOf(sh.id) + (sh.plus > 0 ? " +" + sh.plus : ""));
            name.AddToClassList("show-name");
            NameColor(name, rarity);
            col.Add(name);
            top.Add(col);
            card.Add(top);
            card.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); var pop = MakePop(sh.id, sh.plus, sh.opt, sh.graded, sh.roll, null, null, null, sh.bon, null, 0, 0); pop.AddToClassList("confirm"); pop.style.width = 340; var close = PopButton("닫기", ClosePop); close.AddToClassList("confirm-no"); pop.Add(close); RowifyButtons(pop); CenterOnRoot(pop); });
            return card;
        }

        // 보낼 아이템을 칩으로 붙인다(×로 떼고 그냥 보낸다)
        private void SetAttach(string id, int plus, int at, int slot)
        {
            // Clearing first removes any earlier chip and resets both indexes, so at most one chip
            // exists.
            ClearAttach();
            _attachAt = at;
            _attachSlot = slot;
            var band = new VisualElement();
            band.AddToClassList("attach-band");
            var cell = MakeCell(id, null, 0, 24f, plus);
            cell.AddToClassList("attach-cell");
            var c = Rarities.Color(Items.RarityOf(id));
            // All four borders take the rarity colour of the item.
            cell.style.borderTopColor = cell.style.borderBottomColor = cell.style.borderLeftColor = cell.style.borderRightColor = c;
            band.Add(cell);
            var col = new VisualElement();
            col.AddToClassList("attach-col");
            var name = new Label(Items.NameOf(id) + (plus > 0 ? " +" + plus : ""));
            name.AddToClassList("attach-name");
            NameColor(name, Items.RarityOf(id));
            col.Add(name);
            var sub = new Label("자랑할 아이템 · 한마디 적어 보내도 돼요");
            sub.AddToClassList("attach-sub");
            col.Add(sub);
            band.Add(col);
            var x = new UnityEngine.UIElements.Button(ClearAttach) { text = "×" };
            x.AddToClassList("attach-x");
            band.Add(x);
            _attachChip = band;
            // The chip is inserted into the input's grandparent, just before the input's parent.
            // This depends on the input sitting exactly two levels below that container.
            var column = _input.parent; // chatbox
            var rail = column.parent;   // chat-rail
            rail.Insert(rail.IndexOf(column), band);
            _input.Focus();
        }
        private void ClearAttach()
        {
            // This can be called with no chip present and then only resets the fields. -1 marks
            // that nothing is attached. The × button on the chip also calls it.
            if (_attachChip != null) { _attachChip.RemoveFromHierarchy(); _attachChip = null; }
            _attachAt = -1;
            _attachSlot = -1;
        }
    }
}
