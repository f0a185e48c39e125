/*
 * Builds the header and dock icons with their tooltips and notification dots, runs the per-frame
 * loop, handles quitting and login input, and manages the scrolling talk/guild log. The per-frame
 * loop covers the delayed window reveal, frame-rate throttling, network ticking, status refresh
 * and a periodic game tick. Log rows live in two lists, _talkRows and _guildRows, each capped at
 * MaxLogRows. Push mirrors a new row into the _log ScrollView only when its list is the one on
 * screen, and redraws everything if the view has drifted from the list. The shared flag
 * _stickBottom decides scrolling: while it is true, growth in content keeps the view pinned to the
 * end, and otherwise a "jump to recent" button is offered. Drop reports go through MineQuiet, and
 * high-rarity drops also raise a system notification when the main window is in the background.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using TalleNo.Core;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>
        /// _tip is created first because every AddIcon and DockIcon call attaches its tooltip
        /// through it. After the icons, the method starts MemSnapStart and sets up the miner avatar
        /// and growth display.
        /// </summary>
        void BuildIcons()
        {
            _tip = new Tip(_root);
            AddIcon("btn-min", IconKind.WinMin, 16f, "최소화");
            AddIcon("btn-lupin", IconKind.Mask, 17f, "루팡 모드 — 작은 카드로 몰래");
            AddIcon("btn-close", IconKind.WinClose, 16f, "닫기");
            // Each window button idles at its own opacity and goes to full opacity on hover. The
            // leave handler restores that button's captured value, for example 0.56 for the lupin
            // button.
            foreach (var (id, alpha) in new[] { ("btn-min", 0.7f), ("btn-lupin", 0.56f), ("btn-close", 0.85f) })
            {
                var b = _root.Q<Button>(id);
                var icon = b?.Q<Icon>();
                // A button that is missing from the tree, or has no Icon child, is skipped.
                if (icon == null) continue;
                float a = alpha;
                icon.style.opacity = a;
                b.RegisterCallback<PointerEnterEvent>(_ => icon.style.opacity = 1f);
                b.RegisterCallback<PointerLeaveEvent>(_ => icon.style.opacity = a);
            }
            AddIcon("btn-disp", IconKind.Cart, 17f, "파견 — 광부를 갱도로 보낸다", new Color32(31, 31, 31, 255), new Color32(0, 0, 0, 255));
            AddIcon("btn-market", IconKind.Shop, 16f, "상점");
            AddIcon("btn-pick", IconKind.Guild, 15f, "길드", new Color32(31, 31, 31, 255), new Color32(0, 0, 0, 255));
            AddIcon("btn-quest", IconKind.Quest, 16f, "퀘스트", new Color32(31, 31, 31, 255), new Color32(0, 0, 0, 255));

            // The dots ignore picking so that clicks on them still reach the button underneath.
            var questBtn = _root.Q<Button>("btn-quest");
            _questDot = new VisualElement();
            _questDot.AddToClassList("hdr-dot");
            _questDot.pickingMode = PickingMode.Ignore;
            questBtn?.Add(_questDot);

            _bagDot = new VisualElement();
            _bagDot.AddToClassList("hdr-dot");
            _bagDot.pickingMode = PickingMode.Ignore;

            var dispBtn = _root.Q<Button>("btn-disp");
            _dispDot = new VisualElement();
            _dispDot.AddToClassList("hdr-dot");
            _dispDot.pickingMode = PickingMode.Ignore;
            dispBtn?.Add(_dispDot);

            AddIcon("btn-menu", IconKind.Menu, 16f, "메뉴", new Color32(31, 31, 31, 255), new Color32(0, 0, 0, 255));
            DockIcon("btn-plus", IconKind.Plus, 18f, "강화", "곡괭이 강화");
            DockIcon("btn-forge", IconKind.Anvil, 19f, "조합", "조합 — 장비 합성 · 재조합 · 광석 조합 · 승급");
            DockIcon("btn-dungeon", IconKind.Mine, 17f, "던전", "던전", true);
            DockIcon("btn-bag", IconKind.Inventory, 18f, "가방", "인벤토리");
            DockIcon("btn-pet", IconKind.Paw, 19f, "펫", "펫 — 알 부화 · 먹이 · 합성");
            // The fuel button is optional; when it exists it gets a flame icon, opens FuelPop on
            // click and gets a tooltip.
            var fuelB = _root.Q<Button>("notice-fuel");
            if (fuelB != null)
            {
                _fuelIcon = new Icon(IconKind.Flame, 14f) { Tint = new Color32(176, 184, 192, 255) };
                fuelB.Add(_fuelIcon);
                fuelB.clicked += FuelPop;
                _tip.Attach(fuelB, "화로 — 광석을 태워 채집 효율 ↑");
            }
            // megaphone-slot is queried without a null check, so the layout must contain it.
            _root.Q<VisualElement>("megaphone-slot").Add(new Icon(IconKind.Megaphone, 15f) { Tint = new Color32(0xFF, 0xD8, 0x6B, 0xFF) });
            if (_root.Q<VisualElement>("chev-slot") is var cSlot && cSlot != null) cSlot.style.display = DisplayStyle.None;
            MemSnapStart();

            var av = _root.Q<VisualElement>("hdr-avatar");
            _miner = new MinerAvatar();
            av.Add(_miner);
            GrowthInit();
        }

        /// <summary>
        /// Returns null when the named button is absent. Big dock icons use the same theme color
        /// for idle and hover, so only the tooltip reacts to hover. The caption label ignores
        /// picking so it does not steal the button's clicks.
        /// </summary>
        Icon DockIcon(string name, IconKind kind, float size, string label, string tip, bool big = false)
        {
            var btn = _root.Q<Button>(name);
            if (btn == null) return null;
            var icon = new Icon(kind, size);
            btn.Add(icon);
            if (big)
                _tip.Attach(btn, tip, icon, () => Theme.DockBigIcon, () => Theme.DockBigIcon);
            else
                _tip.Attach(btn, tip, icon, () => Theme.DockIcon, () => Theme.DockIconHover);
            var l = new Label(label); l.AddToClassList("dock-lb");
            l.pickingMode = PickingMode.Ignore;
            btn.Add(l);
            return icon;
        }

        /// <summary>
        /// Names listed in HeaderButtons take the theme's header colors. Every other button gets
        /// the optional idle and hover colors passed in, which may be null.
        /// </summary>
        Icon AddIcon(string name, IconKind kind, float size, string tip, Color? idle = null, Color? hover = null)
        {
            var btn = _root.Q<Button>(name);
            if (btn == null) return null;
            var icon = new Icon(kind, size);
            btn.Add(icon);
            if (HeaderButtons.Contains(name))
                _tip.Attach(btn, tip, icon, () => Theme.HeaderIcon, () => Theme.HeaderIconHover);
            else
                _tip.Attach(btn, tip, icon, idle, hover);
            return icon;
        }

        /// <summary>
        /// When not logged in, the game quits at once. Otherwise a centered confirmation pop offers
        /// exit (QuitForReal) or cancel (ClosePop).
        /// </summary>
        void Quit()
        {
            if (!_loggedIn) { QuitForReal(); return; }

            var pop = NewPop();
            pop.AddToClassList("confirm");
            pop.style.width = 312;
            var q = new Label("게임을 종료할까요?");
            q.AddToClassList("item-name");
            pop.Add(q);
            pop.Add(HintRow("꺼져 있는 동안에도 30% 효율로 계속 캡니다."));
            var row = new VisualElement();
            row.AddToClassList("confirm-btns");
            var yes = PopButton("종료", QuitForReal);
            row.Add(yes);
            var no = PopButton("취소", ClosePop);
            no.AddToClassList("confirm-no");
            row.Add(no);
            pop.Add(row);
            CenterOnRoot(pop);
        }

        /// <summary>
        /// If the process is still alive 2.5 seconds after Application.Quit, a background thread
        /// kills it. Any exception from Kill is swallowed, and IsBackground means the thread itself
        /// does not hold the process open.
        /// </summary>
        void QuitForReal()
        {
            if (_lupinOn) LupinToggle(false);  // 창 크기를 기억하기 전에 펼쳐진 크기로 되돌린다.
            WindowShell.RememberSize();
            Notifier.Close();   // 최소화해 둔 채 종료해도 좌하단 패널이 남지 않게
            _chat.Stop();
            new Thread(() => { Thread.Sleep(2500); try { Process.GetCurrentProcess().Kill(); } catch { } })
                { IsBackground = true }.Start();
            Application.Quit();
        }

        /// <summary>
        /// Seconds are dropped. For example, 1h30m gives "1시간 30분", 25h gives "25시간 0분", and 45
        /// minutes gives "45분".
        /// </summary>
        static string Hours(TimeSpan t)
        {
            if (t.TotalHours >= 1) return (int)t.TotalHours + "시간 " + t.Minutes + "분";
            return t.Minutes + "분";
        }

        /// <summary>
        /// The handler unsubscribes itself so it runs once; Update reads _painted to know when it
        /// may reveal the window.
        /// </summary>
        void OnFirstPaint(MeshGenerationContext ctx)
        {
            _root.generateVisualContent -= OnFirstPaint;
            _painted = true;
        }

        /// <summary>
        /// Settings change only on a transition. Invisible means no vSync and 5 fps; visible means
        /// vSync on and targetFrameRate -1, the platform default.
        /// </summary>
        void FrameThrottle()
        {
            bool wantLow = WindowShell.IsInvisible;
            if (wantLow == _lowFps) return;
            _lowFps = wantLow;
            if (wantLow) { QualitySettings.vSyncCount = 0; Application.targetFrameRate = 5; }
            else { QualitySettings.vSyncCount = 1; Application.targetFrameRate = -1; }
        }


        void Update()
        {
            // Because of short-circuiting, the frame counter only advances after the first paint
            // and stops once revealed. The window is shown on the second Update after painting.
            if (!_revealed && _painted && ++_framesSincePaint >= 2)
            {
                _revealed = true;
                WindowShell.RevealAfterBoot();
            }
            FrameThrottle();
            PollWidgetRequests();
            LupinPoll();
            // A click on the notifier restores the window and, once the save is loaded, opens the
            // bag with its filter reset to 0.
            if (Notifier.ConsumeClick())
            {
                WindowShell.Show();
                if (_s.loaded) { _bagFilter = 0; OpenBag(); }
            }

            // 연결·수신은 창 숨김/멈춤과 무관하게 계속 돈다.
            _chat.NetTick();
            // When frozen, everything after NetTick is skipped, including chat polling and input
            // jobs.
            if (_frozen) return;

            PollChat();
            PumpInputJobs();

            if (!_s.loaded) return;
            // Unscaled delta keeps these timers independent of Time.timeScale. Status refreshes
            // every 0.25 s.
            float dt = Time.unscaledDeltaTime;
            _sinceProg += dt; _sinceStatus += dt;
            if (_sinceStatus >= 0.25f) { _sinceStatus = 0f; RefreshStatus(); }
            _sinceTick += dt;
            // The interval depends on whether the window is hidden. The timer resets to zero
            // rather than subtracting, so overshoot is dropped, and it resets even when not logged
            // in.
            if (_sinceTick >= (WindowShell.IsHidden ? TickHiddenSeconds : TickWatchingSeconds))
            {
                _sinceTick = 0f;
                if (_loggedIn) _chat.Tick();
            }
        }

        void PollWidgetRequests() { }

        /// <summary>
        /// Shows report lines and then drops. When drops are given with dropAt &gt;= 0, only lines
        /// before dropAt are shown.
        /// </summary>
        void ShowLines(string[] lines, Drop[] drops = null, int dropAt = -1)

        {
            if (lines == null) return;
            int upTo = (drops != null && dropAt >= 0) ? Mathf.Min(dropAt, lines.Length) : lines.Length;
            for (int i = 0; i < upTo; i++) MineQuiet(lines[i]);
            if (drops == null) return;

            var top = Rarity.일반;
            bool any = false;
            for (int i = 0; i < drops.Length; i++)
            {
                var d = drops[i];
                if (d == null || string.IsNullOrEmpty(d.id)) continue;
                MineQuiet(DropText(d));
                var r = Items.RarityOf(d.id);
                // The !any check makes the first valid drop set top, whatever its rarity. Later
                // drops only raise top.
                if (!any || r > top) top = r;
                any = true;
            }
            if (any) BagDropFx(drops);

            // A negative NotifyMin disables drop notifications. They are also suppressed in lupin
            // mode and while the main window is not in the background.
            int min = NotifyMin;
            if (any && min >= 0 && top >= (Rarity)min && !_lupinOn && Notifier.MainInBackground())
            {
                string n = null; string nid = null; int shown = 0;
                // Counts drops at or above the threshold. The displayed name starts as the first
                // qualifying drop and is replaced by each later drop whose rarity equals top, so
                // the last top-rarity drop wins. Three qualifying drops give the subtitle "획득 · 외
                // 2개", and "×n" is appended only for counts above 1.
                foreach (var d in drops)
                    if (d != null && !string.IsNullOrEmpty(d.id) && Items.RarityOf(d.id) >= (Rarity)min)
                    { shown++; if (n == null || Items.RarityOf(d.id) == top) { n = Items.NameOf(d.id) + (d.count > 1 ? " ×" + d.count : ""); nid = d.id; } }
                if (n != null)
                    Notifier.Show(n, Rarities.Name(top), "획득" + (shown > 1 ? " · 외 " + (shown - 1) + "개" : ""),
                        ToColor32(Rarities.Color(top)), ItemArt.Tex(nid));
            }
        }

        /// <summary>
        /// Four rarities map to fixed hex strings; any other rarity falls back to Rarities.Color.
        /// </summary>
        static string LogHex(Rarity r)
        {
            if (r == Rarity.일반) return "E3E8ED"; // Standard
            if (r == Rarity.아티팩트) return "FFD86B"; // Artifact (Gold)
            if (r == Rarity.스페셜) return "5EF2E6"; // Special (빛나는 Cyan)
            if (r == Rarity.태초) return "FF8A50"; // Primordial (Volcanic Orange/Fire)
            return ColorUtility.ToHtmlStringRGB(Rarities.Color(r));
        }

        /// <summary>
        /// A chest gives a plain sentence with its count. Any other drop gives rich text
        /// "&lt;color=#hex&gt;name&lt;/color&gt; ×count", colored by Rarities.Color.
        /// </summary>
        string DropText(Drop d)
        {
            string n = Items.NameOf(d.id);
            string hex = ColorUtility.ToHtmlStringRGB(Rarities.Color(Items.RarityOf(d.id)));
            string colored = "<color=#" + hex + ">" + n + "</color>";
            if (d.id == "chest")
                return "보물상자를 " + d.count + "개 찾았습니다.";
            return colored + " ×" + d.count;
        }

        /// <summary>
        /// Switching tabs forces sticking, so the new tab opens at its newest row. The login panel
        /// appears only when neither logged in nor waiting on a token, and the lupin button is
        /// hidden while it is up.
        /// </summary>
        void SetView(bool talk)
        {
            if (_showTalk != talk) _stickBottom = true;
            _showTalk = talk;
            _segTalk.EnableInClassList("seg-on", talk);
            _segLog.EnableInClassList("seg-on", !talk);
            if (!talk && _guildDot != null) _guildDot.style.display = DisplayStyle.None;  // 길드 탭을 열면 숨김
            bool atLogin = !_loggedIn && !_tokenPending;
            _login.style.display = atLogin ? DisplayStyle.Flex : DisplayStyle.None;
            _log.style.display = DisplayStyle.Flex;
            _root.Q<VisualElement>("titlebar")?.EnableInClassList("titlebar-login", atLogin);
            var lup = _root.Q<Button>("btn-lupin");
            if (lup != null) lup.style.display = atLogin ? DisplayStyle.None : DisplayStyle.Flex;
            RedrawLog();
        }

        /// <summary>
        /// Rebuilds the log children from the selected list. An empty log counts as sticking
        /// because there is no position to keep. When not sticking, the saved offset is restored
        /// one scheduler tick later, after the new rows are laid out.
        /// </summary>
        void RedrawLog()
        {
            // 맨 아래에 있을 때만 따라간다 — 행을 고쳐 그려도 위치를 그대로 둔다.
            bool stick = _stickBottom || _log.childCount == 0;
            float keep = _log.scrollOffset.y;
            _log.Clear();
            var rows = _showTalk ? _talkRows : _guildRows;
            if (rows.Count == 0)
            {
                if (!_showTalk) { _log.Add(GuildEmpty()); ShowJump(false); return; }
                var hint = new Label("아직 대화가 없습니다.\n먼저 인사를 건네보세요.");
                hint.AddToClassList("hint");
                _log.Add(hint);
                ShowJump(false); return;
            }
            for (int i = 0; i < rows.Count; i++) _log.Add(rows[i]);
            if (stick) ScrollToEnd();
            else _log.schedule.Execute(() => { _log.scrollOffset = new Vector2(0f, keep); UpdateJump(); }).ExecuteLater(1);
        }

        /// <summary>
        /// The jump button lives in the log's parent so it floats over the log instead of scrolling
        /// with it. It is placed 44 px above the log's bottom edge on each geometry change. When
        /// the content height changes by more than 0.5 px while sticking, the scroller handler
        /// re-pins to the end instead of recomputing the jump state.
        /// </summary>
        void BuildJump()
        {
            _jumpWrap = new VisualElement();
            _jumpWrap.AddToClassList("jump-wrap");
            _jumpWrap.pickingMode = PickingMode.Ignore;  // 메시지 영역의 자리만 비우고 클릭은 흘려보낸다.
            _jump = new Button(() => { _stickBottom = true; ScrollToEnd(); ShowJump(false); });
            _jump.AddToClassList("jump");
            var ci = new Icon(IconKind.ChevronDown, 12f) { Tint = new Color32(255, 255, 255, 255) };
            ci.pickingMode = PickingMode.Ignore;
            _jump.Add(ci);
            var jt = new Label("최근 채팅으로"); jt.AddToClassList("jump-text");
            jt.pickingMode = PickingMode.Ignore;
            _jump.Add(jt);
            _jumpWrap.Add(_jump);
            _log.parent.Add(_jumpWrap);
            _log.RegisterCallback<GeometryChangedEvent>(_ =>
            {
                _jumpWrap.style.top = _log.layout.yMax - 44;
                KeepBottom();
            });
            _log.contentContainer.RegisterCallback<GeometryChangedEvent>(_ => KeepBottom());
            _log.contentContainer.style.paddingLeft = 15;
            _log.contentContainer.style.paddingBottom = 12;
            _log.verticalScroller.valueChanged += _ =>
            {
                float h = _log.contentContainer.layout.height;     // 끝에 있던 동안은 새 길이에 맞춰 바닥으로 따라 내려간다.
                if (_stickBottom && Mathf.Abs(h - _contentH) > 0.5f) { _contentH = h; KeepBottom(); return; }
                _contentH = h; UpdateJump();
            };
        }

        /// <summary>
        /// h is the scrollable distance. With 1000 px of content in a 400 px viewport, h is 600, so
        /// an offset of 565 counts as bottom and 555 does not. Content that fits always counts as
        /// bottom.
        /// </summary>
        bool AtBottom()
        {
            float h = _log.contentContainer.layout.height - _log.contentViewport.layout.height;
            return h <= 0f || _log.scrollOffset.y >= h - 40f;
        }

        /// <summary>
        /// _stickBottom is rederived from the real position, so scrolling up manually turns
        /// following off and scrolling back down turns it on.
        /// </summary>
        void UpdateJump()
        {
            if (_jumpWrap == null) return;
            _stickBottom = AtBottom();                       // 수동 스크롤로 읽는 시점을 기록한다.
            ShowJump(!_stickBottom && _loggedIn);            // 로그인 화면에서는 꺼 둔다.
        }

        /// <summary>
        /// While sticking, the offset is set to the full content height, which is at least the
        /// maximum scroll distance.
        /// </summary>
        void KeepBottom()
        {
            if (_stickBottom) { _contentH = _log.contentContainer.layout.height; _log.scrollOffset = new Vector2(0f, _contentH); ShowJump(false); return; }
            UpdateJump();
        }

        /// <summary>
        /// The button stays hidden whenever _sheet has the "open" class, whatever on says.
        /// </summary>
        void ShowJump(bool on)
        {
            if (_jumpWrap != null)
                _jumpWrap.style.display = on && !_sheet.ClassListContains("open") ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>
        /// The list is trimmed from the front. have is the child count the view should hold if it
        /// matched the list before this push, whether one row was trimmed or none. A view that
        /// differs, for example after several rows were trimmed at once, is redrawn instead of
        /// patched.
        /// </summary>
        void Push(List<VisualElement> rows, VisualElement row, bool isTalkList = false)
        {
            rows.Add(row);
            VisualElement removed = null;
            while (rows.Count > MaxLogRows) { removed = rows[0]; rows.RemoveAt(0); }
            if (rows != (_showTalk ? _talkRows : _guildRows)) return;
            int have = rows.Count - 1 + (removed != null ? 1 : 0);
            if (_log.childCount != have) { RedrawLog(); return; }
            if (removed != null) removed.RemoveFromHierarchy();
            _log.Add(row);
            if (_stickBottom) ScrollToEnd();
            else UpdateJump();   // 읽는 중에는 그 자리를 지키고 "최근 채팅으로"만 띄운다.
        }

        /// <summary>
        /// KeepBottom runs after 1 and after 60 scheduler milliseconds so pinning lands after
        /// layout settles. If the user scrolls up in between, the later call falls through to
        /// UpdateJump.
        /// </summary>
        void ScrollToEnd()
        {
            _stickBottom = true;
            _log.schedule.Execute(KeepBottom).ExecuteLater(1);
            _log.schedule.Execute(KeepBottom).ExecuteLater(60);
        }

        /// <summary>
        /// A note counts as short when it is a single line of at most 40 characters.
        /// </summary>
        static bool ShortNote(string t)
            => !string.IsNullOrEmpty(t) && t.IndexOf('\n') < 0 && t.Length <= 40;

        /// <summary>
        /// Sys and Mine differ only in the flag passed to AlertAdd. Both also pop a Notify for
        /// short notes.
        /// </summary>
        void Sys(string text)
        {
            AlertAdd(text, false);
            if (ShortNote(text)) Notify(text);
        }

        void Mine(string text)
        {
            AlertAdd(text, true);
            if (ShortNote(text)) Notify(text);
        }

        // 잡다한 보고는 알림 팝업을 띄우지 않고 경보창에만.
        void MineQuiet(string text) => AlertAdd(text, true);

        /// <summary>
        /// The date divider goes first. The bubble is marked as a continuation when the previous
        /// talk row was also from me, so consecutive own messages group together.
        /// </summary>
        void Me(string text, ItemShow show = null, long at = 0, string pet = null, int pr = 0)
        {
            DateDivider(at);
            bool cont = _lastTalkSender == "me";
            _lastTalkSender = "me";
            Push(_talkRows, Bubble(null, text, true, cont, null, show, at, null, 0, -1, 0, pet, pr, 0, null, 0), true);
        }

        /// <summary>
        /// at is Unix milliseconds; zero or a negative value means the current local time.
        /// </summary>
        static DateTime MsgTime(long at)
            => at > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(at).ToLocalTime().DateTime : DateTime.Now;

        /// <summary>
        /// The date is formatted in Korean with the weekday. A divider is added only when this
        /// string differs from the last one.
        /// </summary>
        void DateDivider(long at)
        {
            string day = MsgTime(at).ToString("yyyy년 M월 d일 dddd", new CultureInfo("ko-KR"));
            if (day == _lastTalkDate) return;
            _lastTalkDate = day;
            var divider = new Label(day);
            divider.AddToClassList("sys");
            divider.AddToClassList("sys-date");
            _lastTalkSender = null;  // 닉네임 줄이 붙은 채로 새 날의 맨 위에 오지 않게.
            Push(_talkRows, divider, true);
        }

        static bool HasShow(ItemShow sh) => sh != null && !string.IsNullOrEmpty(sh.id);


        void OnDestroy() { _chat.Stop(); }

        // 오류 문구는 토스트(너무 짧게 뜸) 대신 창 안에.
        void TryLogin()
        {
            // The username and join code are trimmed but the password is not. The minimums are 2
            // and 6 characters.
            string u = (_loginUser.value ?? "").Trim();
            string p = _loginPw.value ?? "";
            string j = (_loginJoin.value ?? "").Trim();   // 새 계정 가입은 가입코드까지 받아 한 번에 처리한다.
            if (u.Length < 2) { LoginMsg("아이디는 2자 이상이어야 합니다."); return; }
            if (p.Length < 6) { LoginMsg("비밀번호는 6자 이상이어야 합니다."); return; }
            // This must run before SetEnabled(false), because LoginMsg re-enables the button. A
            // later LoginMsg with an error restores it the same way.
            LoginMsg("");
            _loginGo.SetEnabled(false);
            _loginGo.text = "로그인 중…";
            _chat.Login(u, p, j);
        }

        /// <summary>
        /// Empty text hides the label. The button label follows _joinOpen, reading "새로 만들기" for
        /// join and "로그인" otherwise.
        /// </summary>
        void LoginMsg(string text)
        {
            _loginMsg.text = text;
            _loginMsg.style.display = string.IsNullOrEmpty(text) ? DisplayStyle.None : DisplayStyle.Flex;
            _loginGo.SetEnabled(true);
            _loginGo.text = _joinOpen ? "새로 만들기" : "로그인";
        }
    }
}
