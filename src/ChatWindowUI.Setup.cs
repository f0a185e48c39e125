/*
 * Builds the chat window's UI when the component is enabled. It first sets panel scaling so the
 * layout is drawn at a fixed width of 380 units, then applies the theme and a Korean-capable font.
 * Bind then finds the named elements in the UIDocument, adds decorative elements of its own, and
 * wires clicks, pointer and key handlers to methods in the rest of the class. Several repeating
 * ticks are scheduled on the root: window-size memory, the rainbow tick, alert saving and the
 * login coin bob. If a stored or test token exists, a token login starts immediately.
 */
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Net;
using System.Collections.Generic;

namespace TalleNo.App {
    /// <summary>
    /// 앱 UI(UI Toolkit). 대화/로그/로그인 화면과 시트·메뉴 버튼을 묶는 중앙 허브다.
    /// </summary>
    public partial class ChatWindowUI : MonoBehaviour {
        // ───────── 레이아웃: UI Toolkit ─────────

        private void ShowJoin(bool open) {
            // _joinOpen is what the login-new button reads when it toggles, so it must stay in
            // step with the panel shown here.
            _joinOpen = open;
            _loginJoin.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
            _loginGo.text = open ? "새로 만들기" : "입장하기";
            _loginNew.text = ""; // 레거시 버튼은 탭으로 대체(숨김)
            // The tab buttons are optional; the null-conditional calls skip either tab that the
            // layout lacks.
            _root.Q<Button>("login-tab-in")?.EnableInClassList("login-tab-on", !open);
            _root.Q<Button>("login-tab-new")?.EnableInClassList("login-tab-on", open);
            // Closing the join panel clears its field, so reopening it starts empty.
            if (!open) _loginJoin.value = "";
        }

        /// <summary>
        /// Only a stored value of exactly 1 counts as on; a missing key reads as 0, so the default
        /// is off.
        /// </summary>
        private bool Simple => PlayerPrefs.GetInt(PrefSimple, 0) == 1;
        private int NotifyMin => PlayerPrefs.GetInt(PrefNotifyMin, 0);

        void OnEnable() {
            // _root must be set first, because Theme.Apply, ApplyKoreanFont and Bind all work
            // through it.
            _root = GetComponent<UIDocument>().rootVisualElement;
            Theme.Load();
            Theme.Apply(_root);
            // 기준 해상도 고정 — UI는 언제나 380×640 기준으로 그려지고 창 크기에 맞춰 늘어난다.
            var ps = GetComponent<UIDocument>().panelSettings;
            // The panel settings may be unassigned, and then the scaling setup is skipped.
            // PanelSettings is an asset, so these values reach every document that shares it.
            if (ps != null) {
                ps.scaleMode = PanelScaleMode.ScaleWithScreenSize;
                ps.referenceResolution = new Vector2Int(380, 640);
                ps.screenMatchMode = PanelScreenMatchMode.MatchWidthOrHeight;
                // A match of 0 scales by width only. For example, a 760-wide window gives scale 2,
                // so a 1000-pixel-tall window shows 500 reference units of height.
                ps.match = 0.0f; // 가로 기준(항상 380 폭으로 동일 렌더)
                ps.scale = 1f;
            }
            // 창 크기 기억 — 리사이즈는 이벤트로 안 온다 → 틱으로 폴링
            _root.schedule.Execute(WindowShell.RememberSize).Every(500);
            // The font is applied before Bind so that elements created there inherit the root's
            // font definition.
            ApplyKoreanFont();
            Bind();
            RefreshAll();
        }

        /// <summary>Pretendard 폰트 — UI Toolkit 기본 폰트는 한글 글리프가 없어 전부 사각형으로 보였다.
        /// 우선순위: 번들 SDF 에셋 → 번들 TTF 원본 → OS 폰트.</summary>
        private void ApplyKoreanFont() {
            // All four assets load up front. Bold and regular are chosen separately, so a bundle
            // may have a bold SDF alongside a regular TTF.
            var regFont = Resources.Load<Font>("fonts/Pretendard-Regular");
            var boldFont = Resources.Load<Font>("fonts/Pretendard-Bold");
            var regSdf = Resources.Load<UnityEngine.TextCore.Text.FontAsset>("fonts/Pretendard-Regular SDF");
            var boldSdf = Resources.Load<UnityEngine.TextCore.Text.FontAsset>("fonts/Pretendard-Bold SDF");
            // If neither bold asset loads, BoldFont keeps whatever value it already had.
            if (boldSdf != null) BoldFont = new StyleFontDefinition(FontDefinition.FromSDFFont(boldSdf));
            else if (boldFont != null) BoldFont = new StyleFontDefinition(FontDefinition.FromFont(boldFont));
            // This runs before any regular-font branch returns, so it runs on every path,
            // including the warning path.
            FontFeaturesOffSoon();
            if (regSdf != null) {
                _root.style.unityFontDefinition = new StyleFontDefinition(FontDefinition.FromSDFFont(regSdf));
                return;
            }
            if (regFont != null) {
                _root.style.unityFontDefinition = new StyleFontDefinition(FontDefinition.FromFont(regFont));
                return;
            }
            // OS fonts are tried in this order at size 13, and the first non-null result wins.
            foreach (var name in new[] { "Malgun Gothic", "맑은 고딕", "Gulim", "돋움", "Arial Unicode MS" }) {
                var os = Font.CreateDynamicFontFromOSFont(name, 13);
                if (os != null) {
                    _root.style.unityFontDefinition = new StyleFontDefinition(FontDefinition.FromFont(os));
                    return;
                }
            }
            // Reached only when no bundled or OS font was assigned; the root keeps its default
            // font.
            Debug.LogWarning("[TalleNo] 한글 폰트를 찾지 못했습니다. 글자가 안 보일 수 있습니다.");
        }

        private void Bind() {
            _log = _root.Q<ScrollView>("log");
            _log.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
			// 스크롤 상단 안개 — log 위에 떠서 잘림을 알리는 8단 띠
			for (int i = 0; i < 8; i++) {
				// The strips go into the scroll view's hierarchy, not its content container, so
				// they stay fixed over the top edge while the log scrolls.
				var fog = new VisualElement();
				fog.AddToClassList("log-topfade");
				fog.pickingMode = PickingMode.Ignore;
				// u drops from 1 toward 1/8, so alpha is 0.35·u². Strip 0 sits at top 0 with alpha
				// 0.35, strip 4 at 8 px with about 0.0875, and strip 7 at 14 px with about 0.0055.
				float u = 1f - i / 8f;
				fog.style.top = i * 2f;
				// 제곱 감쇠
				fog.style.backgroundColor = new StyleColor(new Color(0.729f, 0.808f, 0.878f, 0.35f * u * u));
				_log.hierarchy.Add(fog);
			}
			BuildJump();
			// 어디서든 손을 떼면 홀드 끝 — 하단 ▼ 위에서 떼도
			_root.RegisterCallback<PointerUpEvent>(_ => StopHold(), TrickleDown.TrickleDown);
			_root.RegisterCallback<PointerCancelEvent>(_ => StopHold(), TrickleDown.TrickleDown);
			// 포인터가 루트를 벗어나면 홀드 끝
			_root.RegisterCallback<PointerLeaveEvent>(e => {
				// Leave events that name a child as target are ignored; only the pointer leaving
				// the root itself ends the hold.
				if (ReferenceEquals(e.target, _root)) StopHold();
			});
			_noticeLine = _root.Q<Label>("notice-line");
			_noticeBody = _root.Q<VisualElement>("notice-body");
			_statGold = _root.Q<Label>("stat-gold");
			_statPrism = _root.Q<Label>("stat-prism");
			_statRate = _root.Q<Label>("stat-rate");
			_statRateK = _root.Q<Label>("stat-rate-k");
			_budgetText = _root.Q<Label>("budget-text");
			_budgetK = _root.Q<Label>("budget-k");
			_budgetFill = _root.Q<VisualElement>("budget-fill");
			_roomSub = _root.Q<Label>("room-sub");
			// 안내 줄 탭 — 대화 화면에서는 접속 인원, 그 밖에서는 길드를 연다
			_roomSub.RegisterCallback<ClickEvent>(_ => {
                // Before login the tap does nothing.
                if (_loggedIn && _showTalk) OpenUsers();
                else if (_loggedIn) OpenGuild();
            });

            _login = _root.Q<VisualElement>("login");
            var loginAvatar = _root.Q<VisualElement>("login-avatar");
            if (loginAvatar != null) loginAvatar.Add(new AppIconArt());
            _loginUser = _root.Q<TextField>("login-user");
            _loginPw = _root.Q<TextField>("login-pw");
            _loginJoin = _root.Q<TextField>("login-join");
            _loginMsg = _root.Q<Label>("login-msg");
            _loginGo = _root.Q<Button>("login-go");
            _loginNew = _root.Q<Button>("login-new");
            _loginVer = _root.Q<Label>("login-ver");
            if (_loginVer != null) _loginVer.text = "· v3.0.0";
            // 로그인 화면 배경 — 1구역 바닥 그림 + 동전 3개가 떠다닌다
            var loginScene = _root.Q<VisualElement>("login-scene");
            // The background is set only when both the scene element and the zone art exist.
            var zone1 = FloorArt.Zone(1);
            if (loginScene != null && zone1 != null) {
                loginScene.style.backgroundImage = new StyleBackground(zone1);
                loginScene.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Cover));
            }
            var loginCoins = _root.Q<VisualElement>("login-coins");
            var coinTex = Resources.Load<Texture2D>("ui/gold_coin");
            if (loginCoins != null && coinTex != null) {
                var coins = new System.Collections.Generic.List<VisualElement>();
                for (int i = 0; i < 3; i++) {
                    var coin = new VisualElement();
                    coin.AddToClassList("login-coin");
                    coin.style.backgroundImage = new StyleBackground(coinTex);
                    coin.pickingMode = PickingMode.Ignore;
                    loginCoins.Add(coin);
                    coins.Add(coin);
                }
                // Every 33 ms each coin rises by 5·max(0, sin(2.8t − 0.8i)). Only the upper half
                // of the wave lifts it, so each coin rests for half of each 2.24 s cycle, and the
                // coins are staggered by 0.8 rad. The tick keeps firing after login but returns
                // early while the login screen is hidden.
                loginCoins.schedule.Execute(() => {
                    if (_login == null || _login.resolvedStyle.display == DisplayStyle.None) return;
                    float e = Time.realtimeSinceStartup;
                    for (int i = 0; i < coins.Count; i++)
                        coins[i].style.translate = new Translate(0, -5f * Mathf.Max(0.0f, Mathf.Sin(e * 2.8f - i * 0.8f)));
                }).Every(33);
            }
            _root.Q<Button>("login-tab-in")?.RegisterCallback<ClickEvent>(_ => ShowJoin(false));
            _root.Q<Button>("login-tab-new")?.RegisterCallback<ClickEvent>(_ => ShowJoin(true));
            _loginSrv = _root.Q<Label>("login-srv");
            _loginDot = _root.Q<VisualElement>("login-dot");
            // 알림 창의 표시 칸들
            _noticeEff = _root.Q<Label>("notice-eff");
            _noticeGold = _root.Q<Label>("notice-gold");
            _noticeGoldU = _root.Q<Label>("notice-gold-u");
            _noticePrism = _root.Q<VisualElement>("notice-prism");
            _noticePrismN = _root.Q<Label>("notice-prism-n");
            _noticeBarFill = _root.Q<VisualElement>("notice-bar-fill");
            // The prism icon is added only when its container exists.
            if (_noticePrism != null) _noticePrism.Add(new ItemArt("prism", 14));
			
            // This needs _loginJoin, _loginGo and _loginNew, which are all assigned above.
            ShowJoin(false);
            _loginNew.clicked += () => ShowJoin(!_joinOpen);
            _scrim = _root.Q<VisualElement>("scrim");
            _sheet = _root.Q<VisualElement>("sheet");
            // 누른 자리 — 상세창을 그 옆에 편다(ShowDetailOver)
            _root.RegisterCallback<PointerDownEvent>(e => _downPos = new Vector2(e.position.x, e.position.y), TrickleDown.TrickleDown);
            _sheetTitle = _root.Q<Label>("sheet-title");
			// 제목 배경 띠 — 시트 첫 자식으로 꽂고, 높이는 제목 배치가 바뀔 때마다 (제목 하단+4px)로 맞춘다.
			// 변할 때만 대입해 레이아웃 루프를 막는다
			{
				var band = new VisualElement();
				band.AddToClassList("sheet-band");
				band.pickingMode = PickingMode.Ignore;
				// Inserting at index 0 places the band behind every other child of the sheet.
				_sheet.Insert(0, band);
				_sheetTitle.RegisterCallback<GeometryChangedEvent>(_ => {
					float t = _sheetTitle.layout.yMax + 4f;
					// Layouts giving 20 px or less are skipped, before the title is placed. A
					// title bottom of 28 gives a band of 32, and it is rewritten only when it
					// differs by more than 0.5 px.
					if (t > 20f && Mathf.Abs(band.resolvedStyle.height - t) > 0.5f)
						band.style.height = t;
				});
			}
            _sheetBody = _root.Q<ScrollView>("sheet-body");
			_sheetTool = new VisualElement();
			_sheetTool.AddToClassList("sheet-tool");
			_sheet.Add(_sheetTool);
			// RainbowTick starts here, every 66 ms, whether or not the user is logged in.
			_root.schedule.Execute(RainbowTick).Every(66);
            _sheetBody.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
			// 몸통 콘텐츠의 클리핑 해제 — 속성이 있는 런타임에서만
			var clipProp = typeof(VisualElement).GetProperty("disableClipping",
					System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
			// The property is looked up by reflection, so runtimes without it load normally and
			// nothing is changed.
			if (clipProp != null)
				clipProp.SetValue(_sheetBody.contentContainer, false);
            _input = _root.Q<TextField>("input");
            _roomName = _root.Q<Label>("room-name");
            _send = _root.Q<Button>("btn-send");
            _segTalk = _root.Q<Button>("seg-talk");
            _segLog = _root.Q<Button>("seg-log");
			
            BuildIcons();
			// 알림 카드 바닥에 펼침 몸통의 위치를 맞춘다
			var noticeCard = _root.Q<VisualElement>("notice");
			// The notice body's top follows the card's bottom edge on every layout change of the
			// card.
			noticeCard.RegisterCallback<GeometryChangedEvent>(_ => _noticeBody.style.top = noticeCard.layout.yMax);
			// 드래그 영역: 눌러야 창 이동
			_root.Q<Label>("drag-zone")?.RegisterCallback<PointerDownEvent>(_ => WindowShell.BeginDrag());
            // These buttons are dereferenced without null checks, unlike the pet and dispatch
            // buttons below, so the layout must contain them.
            _root.Q<Button>("btn-close").clicked += Quit;
            _root.Q<Button>("btn-min").clicked += () => WindowShell.Minimize();
            _root.Q<Button>("btn-lupin").clicked += () => LupinToggle(true);
            // The enhancement mode is cleared before the pickaxe sheet opens from this button.
            _root.Q<Button>("btn-plus").clicked += () => { _enhMode = ""; OpenPickaxe(); };
            _root.Q<Button>("btn-pick").clicked += () => OpenGuild();
            _root.Q<Button>("btn-market").clicked += OpenMarket;
            _root.Q<Button>("btn-bag").clicked += OpenBag;
            _root.Q<Button>("btn-forge").clicked += OpenForgeHub;
            _root.Q<Button>("btn-dungeon").clicked += OpenDungeons;
            var petBtn = _root.Q<Button>("btn-pet");
            if (petBtn != null) petBtn.clicked += OpenPetSheet;
            _root.Q<Button>("btn-menu").clicked += OpenMenu;
            _root.Q<Button>("btn-quest").clicked += OpenQuests2;
            var dispBtn = _root.Q<Button>("btn-disp");
            if (dispBtn != null) dispBtn.clicked += OpenDispatch;
            _scrim.RegisterCallback<ClickEvent>(_ => {
				// Each scrim tap closes one layer: first the detail popup, then the item popup,
				// and only then the sheet.
				if (_detailPop != null) { CloseDetail(); return; } // 상세 팝만 닫고, 뒤의 목록은 유지
                if (_itemPop != null) ClosePop(); else CloseSheet();
			});
			// 시트 빈 곳 탭 → 연 팝 닫기. 버튼 탭은 제외
			_sheet.RegisterCallback<ClickEvent>(e => {
				// Walks from the tapped element up to the sheet. A label inside a button hits the
				// Button on the way, so taps on buttons never close popups.
				for (VisualElement n = e.target as VisualElement; n != null && n != _sheet; n = n.parent) {
					if (n is Button) return;
				}
				if (_detailPop != null) { CloseDetail(); return; }
				ClosePop();
			});
			// 시트 머리 ‹ 버튼(처음엔 숨김)
			_sheetBack = new Button(GoBack) { text = "‹" };
            _sheetBack.AddToClassList("sheet-back");
            _sheetBack.style.display = DisplayStyle.None;
            _sheet.Add(_sheetBack);
			// Clicking the button, or pressing Return or keypad Enter in any of the three login
			// fields, calls TryLogin.
			_loginGo.clicked += TryLogin;
            foreach (var f in new[] { _loginUser, _loginPw, _loginJoin })
                f.RegisterCallback<KeyDownEvent>(e => { if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) TryLogin(); });
			// 저장된 토큰이 있으면 폼을 거치지 않고 즉시 입장
			var token = PlayerPrefs.GetString(PrefToken, "");
			// A non-empty test token replaces the stored one.
			if (!string.IsNullOrEmpty(ChatClient.TestToken)) token = ChatClient.TestToken;
            if (!string.IsNullOrEmpty(token)) {
                // The pending flag is set before the login call, so it is already true if the
                // client reports back during that call.
                _tokenPending = true;
                _chat.LoginWithToken(token);
			}
            _segTalk.clicked += () => SetView(true);
            _segLog.clicked += () => SetView(false);
			// The second segment is relabelled in code, whatever text the layout gave it.
			_segLog.text = "길드";
			// 상단 탭 빨간 점 — 처음엔 숨김
			_guildDot = new VisualElement();
			_guildDot.AddToClassList("seg-dot");
			_guildDot.pickingMode = PickingMode.Ignore;
			_guildDot.style.display = DisplayStyle.None;
			// The dot is a child of the tab, so it moves with the tab and ignores taps.
			_segLog.Add(_guildDot);
			// AlertSave runs every 20 seconds for as long as the root is alive.
			_root.schedule.Execute(AlertSave).Every(20000);
            _send.clicked += SendInput;
			// 한글 IME: 조합 중 엔터는 변환 확정이므로 바로 보내지 않고 전송을 예약한다
            UnityEngine.Input.imeCompositionMode = IMECompositionMode.On;
            _input.verticalScrollerVisibility = ScrollerVisibility.Auto;
            _input.RegisterCallback<KeyDownEvent>(e => {
                // Shift+Return and all other keys pass through untouched; keypad Enter is not
                // handled here.
                if (e.keyCode != KeyCode.Return || e.shiftKey) return;
                if (!string.IsNullOrEmpty(Input.compositionString)) {
                    _sendWanted = true; // 조합 중 — 전송 예약
                } else {
                    // Stopping the event during trickle-down keeps the text field from acting on
                    // this Return once the message is sent.
                    e.StopPropagation();
                    SendInput();
                }
			}, TrickleDown.TrickleDown);
			// 입력이 있으면 전송 버튼 강조
			_input.RegisterValueChangedCallback(e => {
                // Whitespace-only input does not highlight the send button.
                _send.EnableInClassList("send-on", !string.IsNullOrWhiteSpace(e.newValue));
            });
			
			// 첫 그리기 시점 처리
			_root.generateVisualContent += OnFirstPaint;
        }
    }
}
