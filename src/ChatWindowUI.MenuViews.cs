/*
 * Builds the menu sheet, its donation and game-settings pages, and the logout confirm and teardown
 * for the chat window. Each page opener calls OpenSheet, stores itself in _reopen and then fills
 * _sheetBody with rows made by the shared builders MenuTile, MenuBig, MenuRow and Switch. Toggles
 * that change a setting call their page opener again, so the page is rebuilt from the new state
 * instead of being patched in place. Logout runs the other way: it closes the overlays, drops the
 * session token and per-player state, and only then switches the view.
 */
using System;
using System.Collections.Generic;
using TalleNo.Core;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    /// <summary>
    /// 시트 컨테이너(OpenSheet) 메뉴 화면·후원·게임 설정·로그아웃.
    /// </summary>
    public partial class ChatWindowUI
    {
        #region ---- 상태 필드 ----

        private float _bagBumpAt = -9f;
        private readonly List<VisualElement> _reelSpill = new List<VisualElement>();
        private readonly List<FxQ> _reelParts = new List<FxQ>();
        private readonly List<FxConf> _reelConf = new List<FxConf>();
        private float _reelRevealAt = -1f;
        private int _reelLandN = 1;
        private string _dispPlace = "";
        private string _dispPet = "";
        private readonly List<DispCd> _dispCd = new List<DispCd>();
        private float _cartsAt = -999f;
        private float _cartsAskAt = -999f;
        private int _wdSel = -1;
        private readonly float[] _dgScroll = { -1f, -1f, -1f };
        private int _forgeTab = -1;
        private int _ascTab = -1;
        private readonly List<Action> _growQ = new List<Action>();
        private float _xpShownK = -1f;
        private readonly List<VisualElement> _guildRows = new List<VisualElement>();
        private readonly List<AlertEntry> _alerts = new List<AlertEntry>();
        private float _graidAt = -999f;
        private readonly List<(string, string)> _lpChat = new List<(string, string)>();
        private readonly Queue<string> _lpOut = new Queue<string>();
        private float _lpLastSay = -9f;
        private string _notesTop = "";
        private string _pick3Chest = "chest_pick";
        private int _pick3Sel = -1;
        private float _qfxAt = -10f;
        private int _refSlot = -1;
        private int _refAt = -1;
        private float _refFxAt = -1f;
        private string _tutSub = "";
        /// <summary>
        /// Per-player game state read by these pages (OpenDonate reads the sponsor fields); Logout
        /// replaces it with a fresh instance instead of clearing fields one by one.
        /// </summary>
        private GameState _s = new GameState();
        private bool _showTalk = true;
        /// <summary>
        /// Chat connection whose Logout is called from Logout before the stored token is deleted.
        /// </summary>
        private readonly ChatClient _chat = new ChatClient();
        private readonly HashSet<string> _blocked = new HashSet<string>();
        /// <summary>
        /// Rows of the chat list; Logout clears this list so rows from the previous session are not
        /// kept.
        /// </summary>
        private readonly List<VisualElement> _talkRows = new List<VisualElement>();
        private string[] _onlineNames = new string[0];
        private bool _stickBottom = true;
        private readonly Dictionary<string, (ItemShow, bool)> _peekWait = new Dictionary<string, (ItemShow, bool)>();
        private readonly Dictionary<string, Button> _cheerLabels = new Dictionary<string, Button>();
        private readonly HashSet<string> _myCheers = new HashSet<string>();
        private readonly HashSet<string> _cheerDone = new HashSet<string>();
        private readonly HashSet<VisualElement> _fireworkBusy = new HashSet<VisualElement>();
        private int _attachAt = -1;
        private int _attachSlot = -1;
        private int _titleTab = 5;
        private float _dgPunchAt = -9f;
        private readonly List<Action> _back = new List<Action>();
        private string _enhMode = "";
        private int _enhTimes = 1;
        private int _shopTab = 4;
        private string _mkFilter = "";
        private readonly Dictionary<string, VisualElement> _tkRows = new Dictionary<string, VisualElement>();
        private string _chartOre = "ore_coal";
        private readonly List<int> _fuseSel = new List<int>();
        private readonly List<(VisualElement el, float k, int t)> _rainbow = new List<(VisualElement el, float k, int t)>();
        private int _reelBigAt = -1;
        private int _reelUnder = -1;
        private int _ch = 1;
        private int _channels = 5;
        private string _rankBy = "gear";
        private string _inqKind = "문의";

        #endregion

        #region ---- 신규 메뉴 화면들 ----

        /// <summary>
        /// Opens the root menu sheet: a row of four tiles, a second row of four tiles, one wide
        /// inquiry tile, a settings section, the logout button and the version label, added to
        /// _sheetBody in that order.
        /// </summary>
        private void OpenMenu()
        {
            OpenSheet("메뉴", null);
            // Records this opener in _reopen, the same step every sheet opener in this file takes
            // right after OpenSheet.
            _reopen = OpenMenu;

            // === 타일 2x2 — 통계·랭킹·도감·채널 ===
            var grid = new VisualElement();
            grid.AddToClassList("menu-tiles");
            grid.Add(MenuTile(IconKind.MenuStats, "통계", () => { _statTab = 0; OpenStats(); }));
            // The ranking tile also sets _rank to null before opening the stats sheet, whereas the
            // stats tile only sets the tab.
            grid.Add(MenuTile(IconKind.MenuRank, "랭킹", () => { _statTab = 1; _rank = null; OpenStats(); }));
            grid.Add(MenuTile(IconKind.MenuCodex, "도감", OpenCodex));
            var chTile = MenuTile(IconKind.MenuChannel, "채널", () => OpenChannels());
            // The fourth tile of the row loses its right margin so the row fits the sheet width.
            chTile.style.marginRight = 0;
            grid.Add(chTile);
            _sheetBody.Add(grid);

            // === 행 2: 알림·설정·노트 타일(4칸이 안 되면 빈 타일로 채움) ===
            var grid2 = new VisualElement();
            grid2.AddToClassList("menu-tiles");
            grid2.AddToClassList("menu-tiles-2");
            var tiles = new List<VisualElement>();
            tiles.Add(MenuTile(IconKind.MenuAlerts, "알림 기록", OpenAlerts));
            tiles.Add(MenuTile(IconKind.MenuNotify, "알림 설정", OpenNotifySettings));
            tiles.Add(MenuTile(IconKind.MenuSettings, "게임 설정", OpenGameSettings));
            var notes = MenuTile(IconKind.MenuNotes, "패치 노트", OpenPatchNotes);
            if (PatchNotesUnread())
            {
                // The unread dot ignores picking, so a click on it still reaches the patch-notes
                // tile button.
                var dot = new VisualElement(); dot.AddToClassList("pn-tile-dot");
                dot.pickingMode = PickingMode.Ignore; notes.Add(dot);
            }
            tiles.Add(notes);
            // With the four tiles added above this loop adds nothing; if the row ever has fewer,
            // e.g. three, one empty non-clickable tile is added so the row keeps four slots.
            while (tiles.Count < 4)
            {
                var pad = new VisualElement();
                pad.AddToClassList("menu-tile"); pad.AddToClassList("menu-tile-empty");
                pad.pickingMode = PickingMode.Ignore; tiles.Add(pad);
            }
            // Whatever ends up last, a real tile or a padding tile, gets the zero right margin.
            tiles[tiles.Count - 1].style.marginRight = 0;
            foreach (var tl in tiles) grid2.Add(tl);
            _sheetBody.Add(grid2);

            // === 행 3: 문의하기 1타일(넓게) ===
            var bigs = new VisualElement();
            bigs.AddToClassList("menu-bigs");
            var inq = MenuBig(IconKind.MenuInquiry, "문의하기", "건의 · 버그 알림", OpenInquiry);
            inq.style.marginRight = 0;
            bigs.Add(inq);
            _sheetBody.Add(bigs);

            var set = new VisualElement();
            set.AddToClassList("inv2-sec");
            var set0 = new Label("설정"); set0.AddToClassList("inv2-sec-t");
            set.Add(set0);
            _sheetBody.Add(set);

            // The switch's right control replaces the chevron; its toggle writes the opposite of
            // the current Simple value as 0 or 1, saves the prefs, closes any open effect with
            // CloseWow, posts a message chosen by Simple, and rebuilds the menu so the row shows
            // the stored value.
            _sheetBody.Add(MenuRow("연출 줄이기", "가챠·릴·이펙트 없이 결과만", null,
                Switch(Simple, () => {
                    PlayerPrefs.SetInt(PrefSimple, Simple ? 0 : 1); PlayerPrefs.Save();
                    CloseWow();                        // 열려 있던 연출이 있으면 닫고
                    Sys(Simple ? "연출을 줄였습니다. 가챠·릴·이펙트가 뜨지 않습니다." : "연출을 다시 켰습니다.");
                    OpenMenu();
                })));
            _sheetBody.Add(MenuRow("테마", Theme.Names[Theme.Index], OpenThemePop));
            // Shows the zoom as a whole percent, e.g. a Zoom of 1.25 is shown as "125%".
            _sheetBody.Add(MenuRow("화면 크기", Mathf.RoundToInt(WindowShell.Zoom * 100f) + "%", OpenZoomPop));
            _sheetBody.Add(MenuRow("후원하기", "서버 비용 후원 · 멤버십", OpenDonate));
            // The sheet is closed before StartTutorial runs, so the tutorial is not drawn under
            // the menu.
            var tut = MenuRow("튜토리얼 다시 보기", "처음 화면 안내", () => { CloseSheet(); StartTutorial(true); });
            tut.style.borderBottomWidth = 0;         // 섹션 마지막 줄 — 밑선 없음
            _sheetBody.Add(tut);

            // The logout button only opens the confirm pop; Logout itself runs from that pop's OK
            // button.
            var logout = new Button(ConfirmLogout); logout.text = "로그아웃";
            logout.AddToClassList("menu-out");
            _sheetBody.Add(logout);
            var ver = new Label("베타 3.0.0");
            ver.AddToClassList("menu-ver");
            _sheetBody.Add(ver);
        }

        // 넓은 가로 타일 — 아이콘 + 제목·부제 칸
        Button MenuBig(IconKind kind, string title, string sub, Action onClick)
        {
            // The click is wrapped with a null check, so a null onClick gives a button that does
            // nothing instead of throwing.
            var b = new Button(() => onClick?.Invoke());
            b.AddToClassList("menu-big");
            b.Add(new Icon(kind, 20) { Tint = new Color32(0x33, 0x41, 0x4D, 255) });
            var col = new VisualElement(); col.AddToClassList("menu-big-col");
            var t = new Label(title); t.AddToClassList("menu-big-t");
            col.Add(t);
            var s = new Label(sub); s.AddToClassList("menu-big-s");
            col.Add(s);
            b.Add(col);
            return b;
        }

        // 후원하기 — 멤버십 버튼은 크게, 설명은 작게. 구독형이라 후원 중이어도 막지 않는다.
        void OpenDonate()
        {
            // Donation page: a card with the membership button and description, an optional
            // sponsor-until line, then a list of four perk rows.
            OpenSheet("후원하기", "donate");
            _reopen = OpenDonate;

            VisualElement Sec(string t) { var l = new Label(t); l.AddToClassList("donate-sec"); return l; }

            // 카드 = 큰 버튼 + 설명 + 후원 중 표시
            var hero = new VisualElement();
            hero.AddToClassList("donate-card");
            hero.style.alignItems = Align.Stretch;
            // The membership button opens DonateUrl outside the app; nothing on this page changes
            // game state.
            var go = new Button(() => Application.OpenURL(DonateUrl)) { text = "월 5,000원 정기 후원 (멤버십)" };
            go.AddToClassList("donate-go");
            hero.Add(go);
            var desc = new Label("서버 비용을 후원합니다.");
            desc.AddToClassList("donate-p");
            desc.style.unityTextAlign = TextAnchor.MiddleCenter;
            hero.Add(desc);
            // Only while SponsorNow holds, a line shows the end of sponsorship as month/day from
            // MsgTime(_s.sponsorUntil).
            if (SponsorNow)
            {
                var on = new Label("후원 중 · " + MsgTime(_s.sponsorUntil).ToString("M/d") + " 까지 — 고맙습니다!");
                on.AddToClassList("donate-on");
                hero.Add(on);
            }
            _sheetBody.Add(hero);

            _sheetBody.Add(Sec("후원 보상"));
            var perks = new VisualElement();
            perks.AddToClassList("donate-perks");

            // Builds one perk row into perks; a null icon still adds the empty icon box, so the
            // text column stays aligned with the other rows.
            void Perk(VisualElement icon, string name, string sub)
            {
                var r = new VisualElement(); r.AddToClassList("donate-perk");
                var ic = new VisualElement(); ic.AddToClassList("donate-perk-ic");
                if (icon != null) ic.Add(icon);
                r.Add(ic);
                var col = new VisualElement(); col.AddToClassList("donate-perk-col");
                var nm = new Label(name); nm.AddToClassList("donate-perk-n"); col.Add(nm);
                var s = new Label(sub); s.AddToClassList("donate-perk-s"); col.Add(s);
                r.Add(col);
                perks.Add(r);
            }

            // === 보상 4종 ===
            float mul = _s.sponsorMul > 0 ? _s.sponsorMul : 1.2f;                                // 서버 값이 없으면 기본 1.2
            Perk(new Icon(IconKind.Flame, 18) { Tint = new Color32(0xF0, 0x62, 0x1A, 255) }, "채집 효율 ×" + mul.ToString("0.##"), "후원 기간 내내 · 접속 중에도, 꺼 두어도");
            // The coin interval is clamped to at least 1, so a missing value of 0 reads "1일",
            // while 30 reads "30일".
            Perk(new ItemArt("shiba_coin", 26), "시바 코인 매달 1개", "후원 " + Mathf.Max(1, _s.sponsorCoinDays) + "일마다 지급함으로 · 상점 교환소에서 핫타임 이용권으로");
            Perk(new Icon(IconKind.Person, 18) { Tint = new Color32(0xC9, 0x8A, 0x10, 255) }, "후원자 전용 프로필 4종", "별빛 광부 · 벚꽃 고양이 · 오로라 여우 · 해파리 정령");
            Perk(new Icon(IconKind.Party, 18) { Tint = new Color32(0xC9, 0x8A, 0x10, 255) }, "금빛 테두리 · 하트 배지", "어떤 프로필이든 · 칭호 [바리스타]");

            _sheetBody.Add(perks);
        }

        // 타일 2x2 (좁은 시트 폭에 맞춤)
        Button MenuTile(IconKind kind, string label, Action onClick)
        {
            // Same null-guarded click wrapper as MenuBig; the tile holds only an icon and a single
            // label.
            var b = new Button(() => onClick?.Invoke());
            b.AddToClassList("menu-tile");
            b.Add(new Icon(kind, 20) { Tint = new Color32(0x33, 0x41, 0x4D, 255) });
            var l = new Label(label); l.AddToClassList("menu-tile-l");
            b.Add(l);
            return b;
        }

        // 설정 줄 — 오른쪽 끝에 컨트롤이 없으면 '›'
        VisualElement MenuRow(string name, string sub, Action onClick, VisualElement right = null)
        {
            // Builds one settings row: name, optional subtitle, then either the given right
            // control or a "›" chevron.
            var r = new VisualElement();
            r.AddToClassList("menu-row");
            var n = new Label(name); n.AddToClassList("menu-row-n"); r.Add(n);
            if (!string.IsNullOrEmpty(sub)) { var s = new Label(sub); s.AddToClassList("menu-row-s"); r.Add(s); }
            if (right != null) r.Add(right);
            else { var chev = new Label("›"); chev.AddToClassList("menu-row-chev"); r.Add(chev); }
            // Only rows with an onClick get the button class and a click handler; rows with a null
            // onClick, such as those carrying a switch, stay plain.
            if (onClick != null)
            {
                r.AddToClassList("menu-row-btn");
                // The click stops propagating, so an enclosing element's click handler is not run
                // as well.
                r.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); onClick(); });
            }
            return r;
        }

        // 켜기/끄기 스위치 — 누르면 모양을 바로 바꾸고 onToggle 호출
        VisualElement Switch(bool on, Action onToggle)
        {
            // The on argument only sets the starting look; after that the switch's state lives
            // only in its "sw-on" class.
            var sw = new VisualElement(); sw.AddToClassList("sw");
            if (on) sw.AddToClassList("sw-on");
            var knob = new VisualElement(); knob.AddToClassList("sw-knob");
            // The knob ignores picking so clicks land on the switch element that holds the
            // handler.
            knob.pickingMode = PickingMode.Ignore;
            sw.Add(knob);
            // The class is flipped before onToggle runs, so the switch looks changed at once even
            // when onToggle rebuilds the page.
            sw.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); sw.ToggleInClassList("sw-on"); onToggle(); });
            return sw;
        }

        void OpenGameSettings()
        {
            VisualElement Sec(string t) { var r = new VisualElement(); r.AddToClassList("inv2-sec"); var l = new Label(t); l.AddToClassList("inv2-sec-t"); r.Add(l); return r; }
            // 줄 오른쪽 작은 단추 — danger면 빨간 단추
            Button adt(string t, Action act, bool danger) { var b = new Button(() => act()) { text = t }; b.AddToClassList("bag-tab"); if (danger) b.AddToClassList("pop-danger"); b.RegisterCallback<ClickEvent>(e => e.StopPropagation()); return b; }
            OpenSheet("게임 설정", null);
            _reopen = OpenGameSettings;

            // 창 — 항상 위에 두기 / 창 크기 되돌리기
            _sheetBody.Add(Sec("창"));
            // ToggleTopMost returns the new state, which picks the message; the page is then
            // rebuilt so the switch matches WindowShell.TopMost.
            _sheetBody.Add(MenuRow("항상 위에 두기", "다른 창 위에 떠 있게", null, Switch(WindowShell.TopMost, () => {
                bool on = WindowShell.ToggleTopMost();
                Sys(on ? "항상 위에 둡니다." : "항상 위를 해제했습니다.");
                OpenGameSettings();
            })));
            // The reset runs three times: at once, with its returned text posted by Sys, again
            // after 150 ms, and again after 900 ms, where only that last returned size is shown in
            // a toast with the 380 × 640 hint.
            var resize = MenuRow("창 크기 되돌리기", "380 × 640", null, adt("적용", () => {
                string before = WindowShell.ResetSize();
                Sys(before);
                _root.schedule.Execute(() => WindowShell.ResetSizeAgain()).ExecuteLater(150);
                _root.schedule.Execute(() => { string shown = WindowShell.ResetSizeAgain(); Toast("창 크기", "지금 " + shown + "\n(380 × 640 이 아니면 게임을 껐다 켜 주세요)", true, null, null, -1, null, 0, false); }).ExecuteLater(900);
            }, false));
            resize.style.borderBottomWidth = 0;    // 섹션 마지막 줄 — 밑선 없음
            _sheetBody.Add(resize);

            // 게임 — 종료 줄
            _sheetBody.Add(Sec("게임"));
            // The danger-styled button calls QuitForReal directly, with no confirm pop.
            var quit = MenuRow("게임 종료", "꺼져 있는 동안은 미접속(30%)으로 캡니다", null, adt("종료", QuitForReal, true));
            quit.style.borderBottomWidth = 0;      // 섹션 마지막 줄 — 밑선 없음
            _sheetBody.Add(quit);
        }

        // Color → Color32 (반올림 변환)
        static Color32 ToColor32(Color c) => new((byte)Mathf.RoundToInt(c.r * 255), (byte)Mathf.RoundToInt(c.g * 255), (byte)Mathf.RoundToInt(c.b * 255), 255);

        /// <summary>
        /// Builds a 312-wide centered confirm pop whose OK button runs Logout and whose cancel
        /// button only closes the pop.
        /// </summary>
        void ConfirmLogout()
        {
            var box = NewPop(); box.AddToClassList("confirm"); box.style.width = 312;
            var h = new Label("로그아웃"); h.AddToClassList("item-name"); box.Add(h);
            box.Add(HintRow("자동 로그인이 풀리고, 다시 들어올 때까지 미접속(30%)으로 캡니다. 진행은 서버에 그대로 남습니다."));
            var btns = new VisualElement(); btns.AddToClassList("confirm-btns");
            var ok = PopButton("로그아웃", Logout); ok.AddToClassList("confirm-ok"); btns.Add(ok);
            var no = PopButton("취소", ClosePop); no.AddToClassList("confirm-no"); btns.Add(no);
            box.Add(btns); CenterOnRoot(box);
        }

        void Logout()
        {
            // Closes the tutorial, the confirm pop and the menu sheet first, so nothing from the
            // logged-in screens stays on top of the login view.
            EndTutorial(); ClosePop(); CloseSheet();
            // The chat client is logged out first, then the saved token is deleted and the prefs
            // saved, so the token is gone from disk, not only from memory.
            _chat.Logout();
            PlayerPrefs.DeleteKey(PrefToken); PlayerPrefs.Save();
            _loggedIn = false;
            // A fresh GameState means screens that read _s, such as the donation page, show
            // defaults and not the previous player's values.
            _s = new GameState();
            _talkRows.Clear();
            _guildRows.Clear();
            // Guild references are dropped along with the guild rows so no guild data from the old
            // session is kept.
            _guild = null; _gme = null; _glist = null;
            // The password field is emptied before the login message is set and the view switched,
            // so the next person sees a blank password.
            _loginPw.value = "";
            LoginMsg("로그아웃했습니다.");
            // The view switch comes last, after all session state has been reset.
            SetView(true);
        }

        #endregion
    }
}
