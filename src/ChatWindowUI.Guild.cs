/*
 * Builds the guild sheet and its popups for the chat window. OpenGuild picks what the sheet shows
 * from the shared `_loggedIn`, `_guild` and `_gme` state: a login hint, the guild finder
 * (GuildFinder) when there is no guild, or the guild card with applicants, members and action
 * buttons. Every change (join, accept, create, settings, leave) is only sent through a `_chat`
 * request method; the sheet and popups do not change `_guild` themselves. The create and settings
 * popups share the Emblem and EmblemPicker helpers and a local SetMode toggle.
 */
using System.Collections.Generic;
using TalleNo.Core;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        // === 길드 (UIGuild) ===
        // ── 길드 ───────────────────────────────────────────

        // 길드 엠블렘 — 이미지가 있으면 이미지, 없으면 색 칩에 글자를 둔다.
        VisualElement Emblem(string ch, int color, float size)
        {
            // The emblem id is first looked up as a texture; only when that lookup returns null
            // does the method fall back to a coloured letter chip.
            var tex = EmblemTex(ch);
            if (tex != null)
            {
                var img = new VisualElement();
                img.AddToClassList("guild-emb-img");
                img.style.width = size; img.style.height = size;
                img.style.flexShrink = 0;
                img.style.backgroundImage = new StyleBackground(tex);
                // Contain scales the texture to fit inside the square without cropping or
                // stretching.
                img.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Contain));
                // Ignoring pointer events lets a click pass through to the picker button or row
                // that contains the emblem.
                img.pickingMode = PickingMode.Ignore;
                return img;
            }
            // A null or empty id still produces a visible chip showing "?".
            var e = new Label(string.IsNullOrEmpty(ch) ? "?" : ch);
            e.AddToClassList("guild-emb");
            e.style.width = size; e.style.height = size;
            // Font size is 42% of the chip, so the 46-pixel card emblem gets round(19.32) = 19.
            e.style.fontSize = Mathf.Round(size * 0.42f);
            // Abs before the modulo keeps the index in range for negative colours; with eight
            // colours, -3 would pick entry 3.
            e.style.backgroundColor = (Color)GuildColors[Mathf.Abs(color) % GuildColors.Length];
            // Corner radius is 30% of the size: 46 gives round(13.8) = 14.
            var r = Mathf.Round(size * 0.3f);
            e.style.borderTopLeftRadius = e.style.borderTopRightRadius = e.style.borderBottomLeftRadius = e.style.borderBottomRightRadius = r;
            e.pickingMode = PickingMode.Ignore;
            return e;
        }
        // 엠블렘 고르기(그리드) — 고른 칸은 강조. 16칸.
        VisualElement EmblemPicker(string cur, System.Action<string> onPick)
        {
            var wrap = new VisualElement();
            wrap.AddToClassList("emb-grid");
            // One list shared by every cell's click handler, so a click can clear the highlight on
            // all other cells and set it on its own.
            var cells = new List<Button>();
            for (int i = 0; i < EmblemCount; i++)
            {
                string id = EmblemId(i);
                // b is declared before the Button is built so the click lambda can capture it and
                // recognise its own cell in the comparison with c0.
                Button b = null;
                b = new Button(() =>
                {
                    foreach (var c0 in cells) c0.EnableInClassList("emb-cell-on", c0 == b);
                    onPick(id);
                });
                b.AddToClassList("emb-cell");
                // The starting highlight needs an exact match with cur; if nothing matches, no
                // cell starts highlighted.
                if (id == cur) b.AddToClassList("emb-cell-on");
                // Colour 0 is passed for every cell, so any cell without a texture uses the first
                // GuildColors entry.
                b.Add(Emblem(id, 0, 23));
                cells.Add(b);
                wrap.Add(b);
            }
            return wrap;
        }
        /// <summary>
        /// Any role other than "leader" or "sub" gives an empty string, which OpenGuild uses to
        /// skip the role label.
        /// </summary>
        static string RoleName(string r) => r == "leader" ? "길드장" : r == "sub" ? "부길드장" : "";
        void OpenGuild()
        {
            OpenSheet("길드");
            // Stored so the current sheet can be rebuilt later by calling OpenGuild again. It is
            // set before the early returns, so that also covers the login and finder views.
            _reopen = OpenGuild;
            if (!_loggedIn)
            {
                _sheetBody.Add(HintRow("로그인하면 길드를 볼 수 있습니다."));
                return;
            }
            if (_guild == null) { GuildFinder(); return; }

            var g = _guild;
            // Both leader and sub count as leads; this one flag gates the notice hint, the
            // applicant list and the settings button.
            bool lead = _gme != null && (_gme.role == "leader" || _gme.role == "sub");

            // 카드 — 깃발 + 이름 + 인원 + 공지.
            var card = new VisualElement();
            card.AddToClassList("guild-card");
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row; row.style.alignItems = Align.Center;
            row.Add(Emblem(g.emblem, g.color, 46));
            var info = new VisualElement();
            info.style.marginLeft = 10; info.style.flexGrow = 1;
            // Rich text is off so player-typed names and notices show literally instead of being
            // parsed as markup tags.
            var nm = new Label(g.name); nm.enableRichText = false; nm.AddToClassList("guild-card-n"); info.Add(nm);
            // For example "멤버 12/20 · 접속 3 · 누구나 가입"; any mode other than "apply" is shown as open
            // joining.
            var sub = new Label("멤버 " + g.count + "/" + g.max + " · 접속 " + g.online + " · " + (g.mode == "apply" ? "가입 신청 받음" : "누구나 가입")); sub.AddToClassList("guild-card-s"); info.Add(sub);
            row.Add(info); card.Add(row);
            var ntc = new Label(string.IsNullOrEmpty(g.notice) ? (lead ? "공지가 없습니다 · 아래 [길드 설정] 에서 적을 수 있습니다" : "공지가 없습니다") : "공지 · " + g.notice);
            ntc.enableRichText = false; ntc.AddToClassList("guild-card-notice");
            card.Add(ntc);
            _sheetBody.Add(card);

            // 가입 신청 — 길드장·부길드장만
            if (lead && g.applies != null && g.applies.Length > 0)
            {
                var s2 = new VisualElement(); s2.AddToClassList("pet-sec");
                var t2 = new Label("가입 신청 " + g.applies.Length); t2.AddToClassList("inv2-sec-t"); s2.Add(t2);
                _sheetBody.Add(s2);
                foreach (var ap in g.applies)
                {
                    // A per-iteration local, so each accept/reject lambda sends its own
                    // applicant's name.
                    var who = ap.name;
                    var r = new VisualElement(); r.AddToClassList("guild-mem");
                    var n = new Label(who); n.enableRichText = false; n.AddToClassList("guild-mem-n"); r.Add(n);
                    // The buttons only send the request; the list stays as it is until the sheet
                    // is rebuilt.
                    var y = new Button(() => _chat.GAccept(who)) { text = "수락" }; y.AddToClassList("bag-tab"); y.AddToClassList("bag-tab-on"); r.Add(y);
                    var no = new Button(() => _chat.GReject(who)) { text = "거절" }; no.AddToClassList("bag-tab"); no.style.marginLeft = 4; r.Add(no);
                    _sheetBody.Add(r);
                }
            }

            // 멤버 — 점 (접속 여부) + 역할 + 이름 + 레벨. 행을 누르면 멤버 팝업.
            {
                var s3 = new VisualElement(); s3.AddToClassList("pet-sec");
                var t3 = new Label("멤버"); t3.AddToClassList("inv2-sec-t"); s3.Add(t3);
                _sheetBody.Add(s3);
                if (g.members != null)
                foreach (var m in g.members)
                {
                    var row0 = new VisualElement(); row0.AddToClassList("guild-mem"); row0.AddToClassList("guild-mem-tap");
                    var av = new VisualElement(); av.AddToClassList("guild-mem-av");
                    // An avatar id of 0 or less leaves the circle empty. The online dot is added
                    // inside the avatar element, not directly to the row.
                    if (m.avatar > 0) FillAvatar(av, m.avatar, 28, false);
                    row0.Add(av);
                    var dot = new VisualElement(); dot.AddToClassList("guild-mem-dot"); if (m.online) dot.AddToClassList("guild-mem-dot-on"); av.Add(dot);
                    // 닉네임 앞에 "길드장"/"부길드장" — 일반 멤버는 없음.
                    if (!string.IsNullOrEmpty(RoleName(m.role)))
                    {
                        var role = new Label(RoleName(m.role));
                        role.AddToClassList("guild-role");
                        // The role string becomes a style suffix, e.g. "guild-role-leader" or
                        // "guild-role-sub".
                        role.AddToClassList("guild-role-" + m.role);
                        row0.Add(role);
                    }
                    var n2 = new Label(m.name + (m.me ? " (나)" : "")); n2.enableRichText = false; n2.AddToClassList("guild-mem-n"); row0.Add(n2);
                    row0.Add(LvChip(m.lv, false));
                    // StopPropagation keeps the tap from reaching handlers on ancestors of the
                    // row; MemberPop receives both the row and the member record.
                    row0.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); MemberPop(row0, m); });
                    _sheetBody.Add(row0);
                }
            }

            // 버튼들 — 설정(길드장·부길드장만) / 길드 채팅 / 탈퇴
            {
                var acts = new VisualElement();
                acts.style.flexDirection = FlexDirection.Row;
                acts.style.marginTop = 12;
                if (lead)
                {
                    // Only leads see this button, yet GuildSettingsPop still checks `_guild`
                    // itself before building.
                    var set = new Button(GuildSettingsPop) { text = "길드 설정" }; set.AddToClassList("guild-btn"); acts.Add(set);
                }
                // 길드 채팅 — 시트를 닫고 대화 창으로.
                var chat = new Button(() => { CloseSheet(); SetView(false); }) { text = "길드 채팅" }; chat.AddToClassList("guild-btn"); acts.Add(chat);
                var leave = new Button(GuildLeavePop) { text = "탈퇴" }; leave.AddToClassList("guild-btn"); leave.AddToClassList("guild-btn-red"); acts.Add(leave);
                _sheetBody.Add(acts);
            }
        }
        void GuildFinder()
        {
            // 길드 소개 + 만들기/찾기.
            var about = new VisualElement(); about.style.display = DisplayStyle.None;
            var body = new Label("· 20명 단체 채팅방 (채팅창의 [길드] 탭)\n" +
                                 "· 매주 길드 레이드 — 모든 길드가 같은 보스로 순위 경쟁 (준비 중)");
            body.AddToClassList("donate-p");
            about.Add(body);
            _sheetBody.Add(about);
            if (_gme != null && _gme.coolMs > 0)
                _sheetBody.Add(HintRow("길드를 나온 지 얼마 안 됐습니다 · " + Mathf.CeilToInt(_gme.coolMs / 3600000f) + "시간 뒤에 들어갈 수 있습니다."));
            if (_gme != null && _gme.pending != null && _gme.pending.Length > 0)
                _sheetBody.Add(HintRow("가입 신청 중 · " + string.Join(", ", _gme.pending)));

            // 찾기
            {
                var row = new VisualElement(); row.style.flexDirection = FlexDirection.Row; row.style.alignItems = Align.Center; row.style.marginTop = 8;
                // The 8-character limit matches the 2~8 character name rule shown in the create
                // popup.
                var f = new TextField { maxLength = 8 }; f.AddToClassList("nick-field"); f.style.flexGrow = 1; f.style.marginTop = 0; f.style.marginBottom = 0; row.Add(f);
                var ok = new Button(() => _chat.GList(f.value.Trim())) { text = "찾기" }; ok.AddToClassList("bag-tab"); ok.AddToClassList("bag-tab-on"); ok.style.marginLeft = 6; row.Add(ok);
                // Registered in the trickle-down phase so Enter is caught on its way down to the
                // field. Stopping it there means it is handled only here, with the same search as
                // the button.
                f.RegisterCallback<KeyDownEvent>(e => { if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) { e.StopPropagation(); _chat.GList(f.value.Trim()); } }, TrickleDown.TrickleDown);
                _sheetBody.Add(row);
            }
            // A null list means none has been received yet, so an unfiltered list is requested and
            // a loading hint is shown instead of rows.
            if (_glist == null)
            {
                _chat.GList("");
                _sheetBody.Add(HintRow("길드 목록을 받는 중…"));
            }
            else if (_glist.Length == 0)
                _sheetBody.Add(HintRow("길드가 아직 없습니다. 처음으로 만들어 보세요."));
            else
                foreach (var g in _glist)
                {
                    // Copied so each button lambda keeps this guild's values.
                    var gg = g;
                    var row = new VisualElement(); row.AddToClassList("guild-row");
                    row.Add(Emblem(gg.emblem, gg.color, 36));
                    var info = new VisualElement(); info.style.marginLeft = 9; info.style.flexGrow = 1;
                    var gn = new Label(gg.name); gn.AddToClassList("guild-row-n"); info.Add(gn);
                    var gs = new Label(gg.count + "/" + gg.max + " · " + (gg.mode == "apply" ? "가입 신청" : "누구나 가입")); gs.AddToClassList("guild-row-s"); info.Add(gs);
                    row.Add(info);
                    Button b;
                    // Order matters: an existing application is checked first, so it can still be
                    // cancelled when the guild is full. A full guild then gets a disabled button,
                    // and anything else gets join or apply.
                    if (gg.applied) b = new Button(() => _chat.GCancel(gg.id)) { text = "신청 취소" };
                    else if (gg.count >= gg.max) { b = new Button { text = "가득 참" }; b.SetEnabled(false); }
                    else b = new Button(() => { _chat.GJoin(gg.id); if (gg.mode == "apply") _chat.GList(""); }) { text = gg.mode == "apply" ? "신청" : "가입" };
                    // The highlight style goes only on the actionable join/apply button.
                    b.AddToClassList("bag-tab"); if (!gg.applied && gg.count < gg.max) b.AddToClassList("bag-tab-on");
                    row.Add(b);
                    _sheetBody.Add(row);
                }
            // With no `_gme` the cost falls back to 500000; "N0" adds group separators, e.g.
            // 500,000 in an English culture.
            var make = new Button(GuildCreatePop) { text = "길드 만들기 · " + (_gme != null ? _gme.cost : 500000L).ToString("N0") + " 골드" };
            make.AddToClassList("guild-make");
            _sheetBody.Add(make);
            var coolt = new Label("탈퇴하면 24시간 동안 다른 길드에 들어갈 수 없습니다.");
            coolt.AddToClassList("hint");
            coolt.style.unityTextAlign = TextAnchor.MiddleCenter;
            _sheetBody.Add(coolt);
        }
        void GuildCreatePop()
        {
            var p = NewPop(); p.AddToClassList("confirm"); p.style.width = 312;
            var t = new Label("길드 만들기"); t.AddToClassList("item-name"); p.Add(t);
            var cost = _gme != null ? _gme.cost : 500000L;
            p.Add(HintRow("이름 2~8자 · " + cost.ToString("N0") + " 골드 (지금 " + _s.gold.ToString("N0") + ")"));
            var tf = new TextField { maxLength = 8 }; tf.AddToClassList("nick-field"); p.Add(tf);
            // The local SetMode writes the captured mode and toggles both buttons. It must not run
            // before mo and ma are both assigned, which is why the first call comes after they are
            // built.
            var mode = "open";
            var mr = new VisualElement(); mr.AddToClassList("bag-tabs"); mr.style.marginTop = 4;
            Button mo = null, ma = null;
            void SetMode(string v)
            {
                mode = v;
                mo.EnableInClassList("bag-tab-on", v == "open");
                ma.EnableInClassList("bag-tab-on", v == "apply");
            }
            mo = new Button(() => SetMode("open")) { text = "누구나 가입" }; mo.AddToClassList("bag-tab"); mr.Add(mo);
            ma = new Button(() => SetMode("apply")) { text = "가입 신청 받기" }; ma.AddToClassList("bag-tab"); ma.style.marginLeft = 4; mr.Add(ma);
            p.Add(mr);
            SetMode("open");
            // Random.Range with ints excludes the upper bound, so the starting emblem index is 0
            // to EmblemCount-1.
            var emb = EmblemId(UnityEngine.Random.Range(0, EmblemCount));
            p.Add(HintRow("문장"));
            // The picker writes into the captured emb, which the create button and the Enter
            // handler read when they fire.
            p.Add(EmblemPicker(emb, v => emb = v));
            var cfBtns = new VisualElement(); cfBtns.AddToClassList("confirm-btns");
            // Only trimming happens here; the 2~8 length is shown as a hint, not checked before
            // GCreate is sent.
            var ok = PopButton("만들기", () => { _chat.GCreate(tf.value.Trim(), mode, emb); ClosePop(); });
            cfBtns.Add(ok);
            var no = PopButton("취소", ClosePop); no.AddToClassList("confirm-no"); cfBtns.Add(no);
            p.Add(cfBtns);
            // Enter submits exactly like the 만들기 button, then closes the popup.
            tf.RegisterCallback<KeyDownEvent>(e => { if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) { e.StopPropagation(); _chat.GCreate(tf.value.Trim(), mode, emb); ClosePop(); } }, TrickleDown.TrickleDown);
            CenterOnRoot(p);
            // Focus is deferred 60 ms through the field's scheduler instead of being set
            // immediately.
            tf.schedule.Execute(() => tf.Focus()).ExecuteLater(60);
        }
        void GuildSettingsPop()
        {
            if (_guild == null) return;
            var p = NewPop(); p.AddToClassList("confirm"); p.style.width = 312;
            var t = new Label("길드 설정"); t.AddToClassList("item-name"); p.Add(t);
            p.Add(HintRow("공지 (80자까지)"));
            // A null notice opens as an empty field.
            var tf = new TextField { maxLength = 80, value = _guild.notice ?? "" }; tf.AddToClassList("nick-field"); p.Add(tf);
            // Any stored mode other than "apply" is treated as "open".
            var mode = _guild.mode == "apply" ? "apply" : "open";
            var mr = new VisualElement(); mr.AddToClassList("bag-tabs"); mr.style.marginTop = 4;
            Button mo = null, ma = null;
            void SetMode(string v)
            {
                mode = v;
                mo.EnableInClassList("bag-tab-on", v == "open");
                ma.EnableInClassList("bag-tab-on", v == "apply");
            }
            mo = new Button(() => SetMode("open")) { text = "누구나 가입" }; mo.AddToClassList("bag-tab"); mr.Add(mo);
            ma = new Button(() => SetMode("apply")) { text = "가입 신청 받기" }; ma.AddToClassList("bag-tab"); ma.style.marginLeft = 4; mr.Add(ma);
            p.Add(mr);
            SetMode(mode);
            // If the current emblem has no texture (it renders as a letter chip), the picker
            // starts from an empty string, and that is what GSet receives unless a cell is picked.
            var emb = EmblemTex(_guild.emblem) != null ? _guild.emblem : "";
            p.Add(HintRow("문장"));
            p.Add(EmblemPicker(emb, v => emb = v));
            var cfBtns = new VisualElement(); cfBtns.AddToClassList("confirm-btns");
            var ok = PopButton("저장", () => { _chat.GSet(tf.value.Trim(), mode, emb); ClosePop(); });
            cfBtns.Add(ok);
            var no = PopButton("취소", ClosePop); no.AddToClassList("confirm-no"); cfBtns.Add(no);
            p.Add(cfBtns);
            CenterOnRoot(p);
        }
        void GuildLeavePop()
        {
            if (_guild == null) return;
            var p = NewPop(); p.AddToClassList("confirm"); p.style.width = 300;
            var t = new Label("[" + _guild.name + "] 에서 나갈까요?"); t.AddToClassList("item-name"); p.Add(t);
            // True when one member or fewer remain, which switches the warning text.
            bool last = _guild.count <= 1;
            // The last-member warning takes precedence; the leader handover note appears only
            // otherwise and only for the "leader" role. The cooldown line is always appended.
            p.Add(HintRow((last ? "마지막 멤버라 나가면 길드가 없어집니다.\n" : (_gme != null && _gme.role == "leader") ? "길드장은 부길드장(없으면 가장 오래된 멤버)에게 넘어갑니다.\n" : "")
                          + "나간 뒤 24시간 동안 다른 길드에 들어갈 수 없습니다."));
            var cfBtns = new VisualElement(); cfBtns.AddToClassList("confirm-btns");
            // The popup is closed before the leave request is sent, the reverse of the create
            // button's order.
            var ok = PopButton("탈퇴", () => { ClosePop(); _chat.GLeave(); });
            cfBtns.Add(ok);
            var no = PopButton("취소", ClosePop); no.AddToClassList("confirm-no"); cfBtns.Add(no);
            p.Add(cfBtns);
            CenterOnRoot(p);
        }
    }
}
