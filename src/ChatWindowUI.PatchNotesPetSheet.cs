/*
 * Builds the contents of a shared sheet panel for two features: a patch-notes list with a detail
 * view for each note, and a pet sheet with egg hatching, pet grids, an owned-effects strip and
 * fusion cards. Each draw method calls OpenSheet, stores itself in _reopen and then appends
 * elements to _sheetBody. Loaded data comes from _notes, _notesTop and _s.pet. Tab buttons, the
 * fusion shortcut and the hatch follow-up all redraw by calling OpenPetSheet again, and _petTab
 * decides which tab it builds. The static helpers format a pet's effect value and fall back to
 * value/max when pv/pvMax is not positive.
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
        // ---------- 패치 노트 — 최신이 맨앞, 목록을 열면 최신 노트를 읽은 것으로 기록 ----------
        private void DrawPatchNotes()
        {
            OpenSheet("패치 노트", "notes");
            // Records this view as the redraw target, so the same list can be rebuilt later.
            _reopen = DrawPatchNotes;
            // A null array means the notes have not arrived yet, and an empty array means they
            // loaded with nothing in them, so each case gets its own hint.
            if (_notes == null)
            {
                _sheetBody.Add(HintRow("불러오는 중…"));
                return;
            }
            if (_notes.Length == 0)
            {
                _sheetBody.Add(HintRow("아직 패치 노트가 없습니다."));
                return;
            }
            // The newest note is marked as seen only when the list actually has entries. Opening
            // the list is enough, and no single note has to be opened; Save writes the pref to
            // disk at once.
            if (!string.IsNullOrEmpty(_notesTop))
            {
                PlayerPrefs.SetString(PrefNotesSeen, _notesTop);
                PlayerPrefs.Save();
            }

            // Index 0 counts as the newest note and gets the pn-row-new class and the badge. Null
            // entries are skipped but still use up their index, so a null at index 0 leaves no row
            // marked as newest.
            for (var i = 0; i < _notes.Length; i++)
            {
                var no = _notes[i];
                if (no == null) continue;
                var row = new VisualElement();
                row.AddToClassList("pn-row");
                if (i == 0) row.AddToClassList("pn-row-new");
                var col = new VisualElement();
                col.AddToClassList("pn-row-col");
                var head = new VisualElement();
                head.AddToClassList("pn-head");
                var ti = new Label(no.title);
                ti.AddToClassList("pn-title");
                head.Add(ti);
                if (i == 0)
                {
                    var badge = new Label("최신");
                    badge.AddToClassList("pn-tag");
                    head.Add(badge);
                }
                col.Add(head);
                // The subtitle is the date followed by the line count. With date D and three lines
                // it reads "D · 3가지". With no date it reads "3가지", and null lines count as 0.
                var sub = new Label((string.IsNullOrEmpty(no.date) ? "" : no.date + " · ") + (no.lines != null ? no.lines.Length : 0) + "가지");
                sub.AddToClassList("pn-sub");
                col.Add(sub);
                row.Add(col);
                var chev = new Label("›");
                chev.AddToClassList("pn-chev");
                row.Add(chev);
                // The id is copied into a local so each row's click handler opens its own note.
                // StopPropagation keeps the click from also reaching parent elements.
                var nid = no.id;
                row.RegisterCallback<ClickEvent>(ev =>
                {
                    ev.StopPropagation();
                    OpenPatchNote(nid);
                });
                _sheetBody.Add(row);
            }
        }
        private void OpenPatchNote(string id)
        {
            NoteRow no = null;
            // A linear scan with no break, so if ids repeat, the last match wins.
            if (_notes != null) foreach (var x in _notes) if (x != null && x.id == id) no = x;
            // If the id is no longer in _notes (for example after a reload), the list is drawn
            // instead of an empty card.
            if (no == null) { DrawPatchNotes(); return; }
            // The sheet key includes the id, so each note is a separate view from the list and
            // from other notes.
            OpenSheet("패치 노트", "note:" + id);
            _reopen = () => OpenPatchNote(id);

            var card = new VisualElement();
            card.AddToClassList("pn-card");
            var head = new VisualElement();
            head.AddToClassList("pn-head");
            var ti = new Label(no.title);
            ti.AddToClassList("pn-title");
            head.Add(ti);
            card.Add(head);
            if (!string.IsNullOrEmpty(no.date))
            {
                var d = new Label(no.date);
                d.AddToClassList("pn-sub");
                card.Add(d);
            }
            // Each line becomes a row with a dot element and a label. If lines is null, the card
            // shows only the title and the optional date.
            if (no.lines != null) foreach (var line in no.lines)
            {
                var p = new VisualElement();
                p.AddToClassList("pn-line");
                var bu = new VisualElement();
                bu.AddToClassList("pn-dot");
                p.Add(bu);
                var txt = new Label(line);
                txt.AddToClassList("pn-text");
                p.Add(txt);
                card.Add(p);
            }
            _sheetBody.Add(card);
        }

        /// <summary>특기 본 값(pv, 해금 레벨 반영) — 서버가 안 주면 value.</summary>
        private static float PetPv(PetRow x) => x.pv > 0f ? x.pv : x.value;

        /// <summary>
        /// Same fallback as PetPv, applied to the maximum: pvMax is used only when it is positive.
        /// </summary>
        private static float PetPvMax(PetRow x) => x.pvMax > 0f ? x.pvMax : x.max;

        /// <summary>
        /// A whole value uses format "0" and anything else uses "0.#", so 5 becomes "+5" and 2.46
        /// becomes "+2.5". An owned pet that is not active gets the off suffix.
        /// </summary>
        private static string PetEffText(PetRow x) => (x.own ? "보유 효과 " : "") + x.label
            + " +" + PetPv(x).ToString(PetPv(x) % 1f == 0 ? "0" : "0.#") + x.unit
            + (x.own && !x.active ? " (꺼짐 — 같은 종에 더 좋은 펫)" : "");

        /// <summary>
        /// The rich-text variant bolds the signed value and drops the off suffix. PetOffNote
        /// supplies that notice separately as its own line.
        /// </summary>
        private static string PetEffRich(PetRow x) => (x.own ? "보유 효과 · " : "") + x.label
            + " <b>+" + PetPv(x).ToString(PetPv(x) % 1f == 0 ? "0" : "0.#") + x.unit + "</b>";

        private static string PetOffNote(PetRow x) => (x.own && !x.active) ? "\n같은 종에 더 좋은 펫이 있어 지금은 꺼져 있어요" : "";

        // ---------- 펫 시트 (사육장 탭 / 보유 효과 탭 / 합성 탭) ----------
        private void OpenPetSheet()
        {
            // A pet view without species is treated as still loading, the same as no pet view at
            // all.
            OpenSheet("펫", "pet");
            _reopen = OpenPetSheet;
            var P = _s.pet;
            if (P == null || P.species == null)
            {
                _sheetBody.Add(HintRow("펫을 불러오는 중…"));
                return;
            }

            var n = P.list != null ? P.list.Length : 0;
            var rep = MyPet();
            var mine = P.mode == "own";
            // The pen counts as full once the count reaches P.max. That disables both hatch
            // buttons and turns their subtitles red.
            var full = n >= P.max;

            // 알 보유량 줄 + 채굴에서 못 구하는 이상한 알.
            var eggs = new VisualElement();
            eggs.AddToClassList("pet-eggbar");
            // The odd-egg tip adds the floor, the daily cap and today's count only when oddFloor
            // is positive. OddOddsText is always appended.
            eggs.Add(EggChip("pet_egg", "펫 알", P.eggs, full ? "사육장이 가득" : "일반~전설",
                full, "채굴 · 던전 · 상자 제작 · 레벨 보상에서 나옵니다"));
            eggs.Add(EggChip("pet_egg_odd", "이상한 알", P.eggsOdd, full ? "사육장이 가득" : "희귀~스페셜",
                full, (P.oddFloor > 0 ? P.oddFloor + "층부터 드물게 · 하루 " + P.oddCap
                    + "개(오늘 " + P.oddToday + ") · " : "") + OddOddsText(P)));
            _sheetBody.Add(eggs);

            // When the mode is not "own", a single layout without tabs is built. The pet whose u
            // equals P.on is shown as the hero and is left out of the grid, and the fusion cards
            // follow directly.
            if (!mine)
            {
                if (rep != null) _sheetBody.Add(PetHero(rep, P));
                _sheetBody.Add(ForgeSec("사육장", n + " / " + P.max));
                var grid = new VisualElement();
                grid.AddToClassList("pet-grid");
                if (P.list != null)
                    foreach (var x in P.list)
                        if (x != null && x.u != P.on) grid.Add(PetTile(x, P, false));
                _sheetBody.Add(grid);
                _sheetBody.Add(ForgeSec("합성", "같은 등급 셋 → 한 등급 위 (종 무관)"));
                PetFuseCards(PetFuseGroups(), P);
                _sheetBody.Add(HintRow("데리고 다니는 펫만 특기가 적용되고, 채팅 말풍선 옆에 따라다닙니다. 먹이는 광석(상점 기본값 기준)이고, 레벨마다 특기가 +10% 씩 세집니다."));
                return;
            }

            // 합성 후보와 켜진 펫 수 — 탭 라벨에 씁니다.
            var groups = PetFuseGroups();
            // Counts only active pets. The representative pet is not counted unless it is active
            // too.
            var owned = 0;
            if (P.list != null) foreach (var o in P.list) if (o != null && o.active) owned++;

            // ── 보유 펫 탭: 사육장 / 보유 효과 / 합성
            var tabs = new VisualElement();
            tabs.AddToClassList("bag-tabs"); tabs.AddToClassList("pet-tabs");
            // A local helper that builds one tab. k is copied for the click closure, which sets
            // _petTab and rebuilds the whole sheet. A tab with a dot is wrapped with a tier-dot
            // that ignores picking, so clicks still reach the button, and the extra right padding
            // leaves room for the dot.
            void Tab(int at, string text, bool dot)
            {
                var k = at;
                var b = new Button(() => { _petTab = k; OpenPetSheet(); }) { text = text };
                b.AddToClassList("bag-tab");
                if (_petTab == at) b.AddToClassList("bag-tab-on");
                if (!dot) { tabs.Add(b); return; }
                // 합성 셋이 모인 후보가 있으면 점.
                b.style.paddingRight = 15;
                var wrap = new VisualElement();
                wrap.style.flexShrink = 0; wrap.Add(b);
                var d = new VisualElement();
                d.AddToClassList("tier-dot"); d.pickingMode = PickingMode.Ignore;
                wrap.Add(d); tabs.Add(wrap);
            }
            Tab(0, "사육장 " + n + "/" + P.max, false);
            Tab(1, "보유 효과 " + owned, false);
            // Only the fusion tab can show the dot, and only when at least one fusion group
            // exists.
            Tab(2, "합성 " + groups.Count, groups.Count > 0);
            _sheetBody.Add(tabs);

            if (_petTab == 1)
            {
                // 보유 효과 — 대표 펫과 켜진 펫, 대표 펫이 맨 앞, 그다음 등급 높은 순.
                var rows = new List<(string sp, string name, int r, int lv, string label, string unit, float eff, bool rep, string u)>();
                if (P.list != null)
                    foreach (var x in P.list)
                        if (x != null && (x.active || x.u == P.on))
                            rows.Add((x.sp, x.name, x.r, x.lv, x.label, x.unit, x.eff, x.u == P.on, x.u));
                // The representative pet sorts first, then pets sort by descending r: for r values
                // 5 and 2, b.r - a.r is negative when a is 5, so 5 comes first.
                rows.Sort((a, b) => a.rep != b.rep ? (b.rep ? 1 : -1) : b.r - a.r);
                if (rows.Count > 0)
                {
                    var PV = P;
                    // The strip's click callback finds the pet by its u in the current view and
                    // opens its tile popup, stopping at the first match.
                    _sheetBody.Add(PetStrip(rows, u =>
                    {
                        if (PV.list != null) foreach (var x in PV.list) if (x != null && x.u == u) { PetTilePop(x, PV); break; }
                    }, "보유 효과", true));
                }
                else
                    _sheetBody.Add(HintRow(n > 0 ? "보유 효과가 켜진 펫이 없습니다." : "알을 부화하면 그 종의 특기가 켜집니다."));
                _sheetBody.Add(HintRow("종마다 가장 좋은 펫 한 마리의 특기가 늘 켜집니다. 종이 다르면 효과가 겹치고, 같은 종을 여러 마리 가져도 늘지 않습니다. 대표 펫은 채팅 말풍선과 프로필에 보입니다."));
            }
            else if (_petTab == 2)
            {
                // With no groups, a hint is shown instead of cards, and FuseUpText is appended to
                // it.
                if (groups.Count == 0)
                    _sheetBody.Add(HintRow("같은 등급이 셋 모이면 종에 상관없이 합칩니다 (대표 펫은 빼고). 결과 종은 무작위. " + FuseUpText(P)));
                else
                    PetFuseCards(groups, P);
                _sheetBody.Add(HintRow("사육장에서 흐리게 보이는 펫은 같은 종에 더 좋은 펫이 있어 효과가 꺼진 것 — 합성 재료로 쓰면 됩니다."));
            }
            else
            {
                // With no pets the method returns early, so neither the fusion note nor the
                // representative-pet hint is added.
                if (n == 0) { _sheetBody.Add(HintRow("아직 펫이 없습니다. 알을 부화해 보세요.")); return; }
                {
                    var gridB = new VisualElement();
                    gridB.AddToClassList("pet-grid");
                    var all = new List<PetRow>();
                    if (P.list != null)
                        foreach (var x in P.list) if (x != null) all.Add(x);
                    // 대표 펫을 맨 앞에, 그다음 등급 높은 순
                    var repU = P.on;
                    // Same ordering as the effects tab. Here the representative pet is kept in the
                    // grid and placed first, unlike the non-own layout.
                    all.Sort((a, b) =>
                    {
                        var ar = a.u == repU; var br = b.u == repU;
                        if (ar != br) return br ? 1 : -1;
                        return b.r - a.r;
                    });
                    foreach (var x in all) gridB.Add(PetTile(x, P, false));
                    _sheetBody.Add(gridB);
                    if (groups.Count > 0)
                    {
                        var note = new VisualElement();
                        note.AddToClassList("pet-fuse-note");
                        var noteT = new Label("같은 등급 셋이 모였습니다 — 합성 " + groups.Count + "묶음");
                        noteT.AddToClassList("pet-fuse-note-t");
                        note.Add(noteT);
                        // Switches to the fusion tab by setting _petTab and redrawing.
                        var noteGo = new Button(() => { _petTab = 2; OpenPetSheet(); }) { text = "합성하러" };
                        noteGo.AddToClassList("pet-fuse-note-go");
                        note.Add(noteGo);
                        _sheetBody.Add(note);
                    }
                    // 대표 펫이 없으면 안내
                    if (string.IsNullOrEmpty(P.on))
                        _sheetBody.Add(HintRow("펫을 눌러 대표로 정하면 채팅 말풍선과 프로필에 보입니다."));
                }
            }
        }

        /// <summary>알 보유량 칩 — 그림 + 이름/수 + 부화 버튼.</summary>
        /// <param name="eggId">pet_egg / pet_egg_odd.</param>
        /// <param name="name">표시 이름.</param>
        /// <param name="count">보유 개수.</param>
        /// <param name="sub">한 줄 설명(등급대 · 사육장 가득).</param>
        /// <param name="full">사육장 가득 — 빨간 안내, 부화 멈춤.</param>
        /// <param name="tip">칩에 붙일 설명 문구.</param>
        private VisualElement EggChip(string eggId, string name, int count, string sub, bool full, string tip)
        {
            // The button closure captures count as it was at build time. The chip is rebuilt after
            // each hatch through OpenPetSheet, which refreshes it.
            var c = new VisualElement();
            c.AddToClassList("pet-eggchip");
            // 이상한 알은 따로 꾸밉니다
            if (eggId == "pet_egg_odd") c.AddToClassList("pet-eggchip-odd");
            var art = new VisualElement();
            art.AddToClassList("pet-eggchip-art");
            art.pickingMode = PickingMode.Ignore;
            // Looks under pets/ first and then items/. If neither texture exists, the art element
            // keeps no background.
            var tex = Resources.Load<Texture2D>("pets/" + eggId) ?? Resources.Load<Texture2D>("items/" + eggId);
            if (tex != null)
            {
                art.style.backgroundImage = new StyleBackground(tex);
                art.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Contain));
            }
            c.Add(art);
            var col = new VisualElement();
            col.style.flexGrow = 1;
            col.style.flexShrink = 1;
            col.style.marginLeft = 4;
            var nm = new Label(name + " <b>" + count + "</b>");
            nm.AddToClassList("pet-eggchip-n");
            col.Add(nm);
            var sublab = new Label(sub);
            sublab.AddToClassList("pet-eggchip-s");
            if (full) sublab.style.color = new Color(0.85f, 0.29f, 0.29f);
            col.Add(sublab);
            c.Add(col);
            var eid = eggId;
            var nm2 = name;
            // HatchFx receives the hatch request as a callback, with eid passed along. Act is
            // given the Hatch call and OpenPetSheet as its follow-up.
            var go = new Button(() =>
            {
                if (count <= 0) { Toast(nm2 + "이(가) 없습니다", eid == "pet_egg_odd" ? "아래 층에서 드물게 나옵니다" : "채굴·던전·제작에서 나옵니다"); return; }
                // 부화 연출을 먼저 보여 준 뒤 부화를 요청합니다.
                HatchFx(() => Act(() => _chat.Hatch(eid), OpenPetSheet), eid);
            }) { text = "부화" };
            go.AddToClassList("pet-eggchip-go");
            // Hatching is enabled only when at least one egg is held and the pen is not full.
            go.SetEnabled(count > 0 && !full);
            c.Add(go);
            // The tooltip is attached only when the tip text is non-empty.
            if (!string.IsNullOrEmpty(tip)) _tip.Attach(c, tip);
            return c;
        }
        /// <summary>합성 카드 — 아무 종이나 셋 → 한 등급 위.</summary>
        private void PetFuseCards(List<PetGroup> groups, PetView P)
        {
            // One card per group. The stack reads g.sps at indexes 0 to 2, so each group must
            // carry at least three species entries.
            foreach (var g in groups)
            {
                var card = new VisualElement();
                card.AddToClassList("pet-fuse");
                // 합성 재료 그림 3장을 비스듬히 겹쳐 놓음
                var stack = new VisualElement();
                stack.AddToClassList("pet-fuse-stack");
                stack.pickingMode = PickingMode.Ignore;
                for (var i = 0; i < 3; i++)
                {
                    var sp = PetPic(g.sps[i], g.r, 34, true);
                    sp.style.position = Position.Absolute;
                    // Offsets of 0, 15 and 30 pixels fan the three pictures so they overlap.
                    sp.style.left = i * 15;
                    sp.style.top = 0;
                    stack.Add(sp);
                }
                card.Add(stack);
                // 등급 이름 + 개수 칩, 아래에 확률 줄
                var info = new VisualElement();
                info.AddToClassList("forge-row-col");
                info.style.marginLeft = 12;
                var heads = new VisualElement();
                heads.style.flexDirection = FlexDirection.Row;
                heads.style.alignItems = Align.Center;
                // The rarity is clamped to 0 to 7 before indexing PetRarNames, so out-of-range
                // rarities reuse the end names.
                var t = new Label(PetRarNames[Mathf.Clamp(g.r, 0, 7)] + " 펫");
                t.AddToClassList("forge-row-n");
                NameColor(t, PetRar(g.r));
                heads.Add(t);
                var kind = new Label("×" + g.us.Count);
                kind.AddToClassList("forge-tag");
                RarityBg(kind, PetRar(g.r));
                kind.style.color = Color.white;
                heads.Add(kind);
                info.Add(heads);
                // The success chance is taken from fuseUp at the group's rarity, and is 0 when the
                // array is missing or too short.
                var up = P.fuseUp != null && g.r < P.fuseUp.Length ? P.fuseUp[g.r] : 0f;
                // The target name is capped at index 7. For r = 2 the line names rarity 3 with
                // Pct(fuseUp[2]) and says a failure still gives one pet of rarity 2.
                var sub = new Label("아무 종 셋 → <b>" + PetRarNames[Mathf.Min(7, g.r + 1)] + " 무작위</b> " + Pct(up) + " · 실패해도 " + PetRarNames[Mathf.Clamp(g.r, 0, 7)] + " 하나 (Lv.1)");
                sub.AddToClassList("forge-row-s");
                info.Add(sub);
                card.Add(info);
                // r is copied so the button's closure keeps this card's rarity. Picking starts
                // with an empty selection list.
                var r = g.r;
                var fbtn = PopButton("고르기", () => PetFusePick(r, new List<string>()));
                fbtn.AddToClassList("forge-row-btn");
                card.Add(fbtn);
                _sheetBody.Add(card);
            }
        }
    }
}
