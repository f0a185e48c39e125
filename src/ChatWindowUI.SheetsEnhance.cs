/*
 * Drives the chat window's status notice, the bottom-sheet navigation with its back stack, chat
 * input sending, and the equipment enhancement screen. RefreshStatus repaints counters and bars
 * from _s, and until _s.loaded it shows only connection text. Screens open through OpenSheet,
 * which pushes the previous screen's _reopen delegate onto _back so GoBack can run it again. Act
 * records _reopen before sending, so the screen that issued an action can be reopened. OpenPickaxe
 * builds the enhance sheet from SlotChips and EnhanceBody, whose button calls ArmEnhance, and
 * ArmEnhance sends through Act with OpenPickaxe as the reopen delegate. Clearing and sending input
 * are flags that PumpInputJobs consumes later.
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
        // -----------------------------------------------------
        void RefreshStatus()
        {
            // Runs before the loaded check, so the quest dot updates even while the rest of the
            // status is unavailable.
            RefreshQuestDot();
            // Before loading, the efficiency, gold and prism labels are blanked or hidden so no
            // stale numbers stay visible, and the method returns early.
            if (!_s.loaded)
            {
                _noticeLine.text = "서버에 연결하는 중…";
                if (_noticeEff != null) { _noticeEff.text = ""; _noticeGold.text = ""; _noticePrismN.style.display = DisplayStyle.None; _noticePrism.style.display = DisplayStyle.None; }
                _roomSub.text = _loggedIn ? "" : "채팅 탭에서 들어오세요";
                if (_loginSrv != null)
                {
                    // Both 붙음 and 로그인됨 count as connected. 붙는중 gets its own text and every other
                    // state gets the log-in hint. The online count is appended only when it is
                    // above zero.
                    var conn = _chat.Now == ChatClient.State.붙음 || _chat.Now == ChatClient.State.로그인됨;
                    _loginSrv.text = conn ? "서버 연결됨" + (_online > 0 ? " · " + _online + "명 접속 중" : "")
                        : _chat.Now == ChatClient.State.붙는중 ? "서버에 연결하는 중…" : "로그인하면 서버에 연결됩니다";
                    _loginDot.EnableInClassList("login-dot-on", conn);
                }
                return;
            }

            // 효율/남은 시간의 유일한 원천: 서버가 계산해 준 오늘 묶음 값
            var eff = _s.eff;
            long g = ShownGold();
            // The 0.001 tolerance absorbs float rounding: with effFull 1.0, an eff of 0.9995 still
            // counts as full.
            var full = eff >= _s.effFull - 0.001f;
            // Time since the last progress update is subtracted only at full efficiency, so the
            // countdown keeps moving between server updates. Example: fullLeft 100, _sinceProg 30,
            // full gives 70; the result is clamped at 0.
            var left = Mathf.Max(0, _s.fullLeft - (full ? _sinceProg : 0));

            // A multiplier counts only while its until timestamp (Unix milliseconds) is later than
            // now; otherwise it is 1.
            var hotAll = _s.hot != null && _s.hot.until > System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() ? _s.hot.mult : 1f;
            var hotMe = _s.hotMe != null && _s.hotMe.until > System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() ? _s.hotMe.mult : 1f;
            // Hot time shows when the larger multiplier exceeds 1 and _hotHold is off. The
            // personal label is used only when it is strictly greater, so a tie shows the global
            // text.
            var hotOn = Mathf.Max(hotAll, hotMe) > 1f && !_hotHold;
            _noticeLine.text = hotOn
                ? (hotMe > hotAll ? "혼자 핫타임 ×" + hotMe.ToString("0.#") : "핫타임 ×" + hotAll.ToString("0.#"))
                : "채굴 중";
            _noticeLine.EnableInClassList("notice-hot", hotOn);
            HotPillRefresh();
            _root.Q<VisualElement>("notice")?.EnableInClassList("notice-card-hot", hotOn);
            // The fuel multiplier and the orange icon tint both depend on fuel time remaining
            // being positive.
            bool burn = FuelLeftSec() > 0;
            if (_noticeEff != null)
            {
                // Shown efficiency is eff times the fuel multiplier while burning, times
                // sponsorMul when SponsorNow and it is positive. Example: eff 0.8, fuel.mul 1.5,
                // no sponsor gives "효율 120%".
                _noticeEff.text = "효율 " + ((eff * (burn ? _s.fuel.mul : 1f) * (SponsorNow && _s.sponsorMul > 0 ? _s.sponsorMul : 1f)) * 100f).ToString("0") + "%";
            }
            if (_fuelIcon != null) _fuelIcon.Tint = burn ? new Color32(0xf0, 0x62, 0x1a, 0xff) : new Color32(0xb0, 0xb8, 0xc0, 0xff);
            if (_noticeGold != null) { _noticeGold.text = g.ToString("N0"); }
            if (_noticePrismN != null)
            {
                _noticePrismN.text = _s.prism.ToString("N0");
                // A prism count of zero hides both the number and its icon.
                var have = _s.prism > 0;
                _noticePrismN.style.display = have ? DisplayStyle.Flex : DisplayStyle.None;
                if (_noticePrism != null) _noticePrism.style.display = have ? DisplayStyle.Flex : DisplayStyle.None;
            }

            // 알림줄 아래 줄: 레벨이 없으면 "남은 채굴 시간" 막대
            if (_noticeBarFill != null && (_s.level == null || _s.level.lv <= 0))
            {
                // A fallback divisor is used when fullDay is not positive, avoiding division by
                // zero. Example: fullDay 20000 and left 5000 give 25% width.
                var fd = _s.fullDay > 0 ? _s.fullDay : 32400f;
                _noticeBarFill.style.width = Length.Percent(Mathf.Clamp01(left / fd) * 100f);
            }
            RefreshRaidBar();
            GrowthRefresh();

            // 채팅 탭 아랫줄: 채팅 중이면 채널과 사람 수, 로그인했으면 길드, 아니면 남은 채굴 시간
            _roomSub.text = _showTalk && _loggedIn
                ? _ch + "번 채널 · " + _online + "명"
                : _loggedIn
                    ? (_guild != null ? _guild.name + " · 접속 " + _guild.online + "명" : "길드 없음 · 눌러서 찾기")
                    : (left > 0
                        ? (_s.effFull * 100f).ToString("0") + "% 채굴 " + Hours(TimeSpan.FromSeconds(left)) + " 남음"
                        : "오늘 " + (_s.effFull * 100f).ToString("0") + "% 시간 소진 · " + (_s.effSpent * 100f).ToString("0") + "%");
            // 채굴 탭의 똑같은 표시(언제나 현재 값)
            _statGold.text = g.ToString("N0");
            _statPrism.text = _s.prism.ToString("N0");
            // Falls back to TickWatchingSeconds when the server gives no positive tick. The rate
            // is shown per tick: rate 0.5 with tsec 2 shows "1.00".
            var tsec = _s.tickSeconds > 0 ? _s.tickSeconds : TickWatchingSeconds;
            _statRateK.text = tsec.ToString("0.##") + "초당";
            _statRate.text = (_s.rate * tsec).ToString("0.00");
            _budgetText.text = TimeSpan.FromSeconds(left).ToString(@"h\:mm\:ss");
            // Only rewritten when effFull is positive, so the label keeps its previous text
            // otherwise.
            if (_budgetK != null && _s.effFull > 0)
                _budgetK.text = "오늘 " + Mathf.RoundToInt(_s.effFull * 100f) + "% 남은 시간";
            // Math.Max(1, fullDay) guards against division by zero; unlike the notice bar, there
            // is no fallback constant here.
            _budgetFill.style.width = Length.Percent(Mathf.Clamp01(left / Mathf.Max(1f, _s.fullDay)) * 100f);
        }

        // -----------------------------------------------------
        // 입력/전송
        // -----------------------------------------------------
        void SendInput()
        {
            // A null field value stays null here and is normalised below.
            var txt = _input.value?.Trim();
            // 붙인 아이템은 문자 없이도 보낼 수 있다
            bool att = _attachChip != null && (_attachAt >= 0 || _attachSlot >= 0);
            // Nothing happens when there is neither text nor an attached item.
            if (string.IsNullOrEmpty(txt) && !att) return;
            // Makes txt non-null so StartsWith and the send calls below get a string.
            if (string.IsNullOrEmpty(txt)) txt = "";
            // When logged out, the method switches to the chat view instead of sending, and the
            // typed text stays because ClearInput has not run yet.
            if (!_loggedIn) { SetView(true); return; }
            // Only sets a flag; the field is actually emptied in PumpInputJobs.
            ClearInput();  // 일반/길드/명령 모두 입력란을 여기서 비운다
            // Commands go to RunCommand in either view; an attachment is left in place.
            if (txt.StartsWith("/")) { RunCommand(txt); return; }
            // 길드 글은 길드 채팅창으로 간다. 길드에 아직 안 들어온 계정은 가입하기로 넘긴다
            if (!_showTalk && !att)
            {
                // In the guild view without a guild, the guild screen opens instead and the
                // already cleared text is dropped.
                if (_guild == null) { OpenGuild(); return; }
                _chat.GSay(txt);
                return;
            }
            // Reaching here from the guild view means an attachment is present, because guild text
            // without one returned above, so the method switches to chat first.
            if (!_showTalk) SetView(true);
            // 아이템을 붙여 보낸다
            if (att)
            {
                // Copies the indices before ClearAttach resets them.
                int at = _attachAt; int slot = _attachSlot; ClearAttach();
                _chat.SayWith(txt, at, slot);
                return;
            }
            _chat.Say(txt);
        }
        /// <summary>
        /// First discards trailing _back entries equal to the current _reopen, so going back never
        /// reopens the same screen; if none remain, the sheet closes. The popped delegate runs with
        /// _goingBack set so OpenSheet does not push onto the stack meanwhile, and finally resets
        /// it even if the delegate throws.
        /// </summary>
        void GoBack()
        {
            while (_back.Count > 0 && Equals(_back[_back.Count - 1], _reopen)) _back.RemoveAt(_back.Count - 1);
            if (_back.Count == 0) { CloseSheet(); return; }
            var prev = _back[_back.Count - 1]; _back.RemoveAt(_back.Count - 1);
            _goingBack = true;
            try { prev(); } finally { _goingBack = false; }
            RefreshBackBtn();
        }
        void RefreshBackBtn()
        {
            if (_sheetBack == null) return;
            // A lone entry equal to _reopen would only be discarded by GoBack and then close the
            // sheet, so no back button is shown for it.
            bool has = _back.Count > 0 && !(_back.Count == 1 && Equals(_back[0], _reopen));
            _sheetBack.style.display = has ? DisplayStyle.Flex : DisplayStyle.None;
            // The larger left margin makes room for the back button.
            _sheetTitle.style.marginLeft = has ? 40 : 15;
        }
        void OpenSheet(string title, string key = null)
        {
            ClosePop();  // 가려 두는 창을 먼저 닫는다
            string k = key ?? title;
            // Pushes only when a sheet is already open, the current screen has a reopen delegate,
            // GoBack is not running, and the key differs. Redrawing the same key, as OpenPickaxe
            // does after a slot change, does not grow the stack.
            if (_sheet.ClassListContains("open") && _reopen != null && !_goingBack && _sheetKey != k)
            {
                // Avoids stacking the same delegate twice in a row.
                if (_back.Count == 0 || !Equals(_back[_back.Count - 1], _reopen)) _back.Add(_reopen);
            }
            // Cleared here, so a screen that wants to be returned to must set _reopen after
            // calling OpenSheet, as OpenPickaxe does.
            _reopen = null;
            _sheetTitleText = title; _sheetKey = k;  // 팝으로 돌아갈 자리 표시: 제목과 화면
            _sheetTitle.text = title;
            RefreshBackBtn();
            _sheetTool.Clear();
            _sheetBody.Clear();
            // 창 높이는 내용에 맞춰 정해지고, 내용이 많아지면 거기서 멈춰 안에서 스크롤한다 (전체 높이를 고정하지 않는다)
            _sheetBody.style.minHeight = StyleKeyword.Null;
            _sheet.style.maxHeight = StyleKeyword.Null;
            _sheet.style.height = StyleKeyword.Null;
            _sheetBody.style.flexGrow = StyleKeyword.Null;
            _sheet.AddToClassList("open");
            _scrim.AddToClassList("open");
            ShowJump(false);
        }

        void CloseSheet()
        {
            CloseToast(); ChestReelStop(); ClosePop();
            _enhStamp?.RemoveFromHierarchy(); _enhStamp = null;
            _sheetTitleText = null; _sheetKey = null;
            // UpdateJump is scheduled one millisecond later on _log's scheduler rather than called
            // now.
            _log.schedule.Execute(UpdateJump).ExecuteLater(1);
            _reopen = null;
            // History is dropped, so the next sheet starts without a back path.
            _back.Clear();
            _sheet.RemoveFromClassList("open");
            _scrim.RemoveFromClassList("open");
        }

        // 버튼에서 부르는 진입점: 다시 여는 법을 기억해 두고 보낸다
        void Act(Action send, Action reopen = null)
        {
            // A frozen window ignores the press silently; a logged-out user gets a system message
            // instead.
            if (_frozen) return;
            if (!_loggedIn) { Sys("들어와야 할 수 있습니다. 채팅 탭에서 로그인하세요."); return; }
            // _reopen is set before send so that, if send opens another sheet, OpenSheet pushes
            // this screen onto the back stack.
            _reopen = reopen; send();
        }
        void ClearInput() { _clearWanted = true; }
        void PumpInputJobs()
        {
            // The clear runs before any pending send within the same pump.
            if (_clearWanted)
            {
                _clearWanted = false;
                _input.SetValueWithoutNotify("");
                _input.SelectRange(0, 0);
                _send.RemoveFromClassList("send-on");
            }
            if (_sendWanted) { _sendWanted = false; SendInput(); }
        }
        /// <summary>
        /// The sub label and the button are each added only when their text is non-empty. A null
        /// onClick is tolerated through ?.Invoke, and enabled only greys out the button.
        /// </summary>
        VisualElement Row(string name, string sub, string btn, Action onClick, bool enabled = true)
        {
            var row = new VisualElement(); row.AddToClassList("list-row");
            var nm = new Label(name); nm.AddToClassList("list-name"); row.Add(nm);
            if (!string.IsNullOrEmpty(sub)) { var sb = new Label(sub); sb.AddToClassList("list-sub"); row.Add(sb); }
            if (!string.IsNullOrEmpty(btn))
            {
                var b = new Button(() => onClick?.Invoke()) { text = btn };
                b.AddToClassList("list-btn");
                b.SetEnabled(enabled);
                row.Add(b);
            }
            return row;
        }
        // 강화 결과에 섞여 온 전리품을 말로 옮긴다: 소모품과 파편 조각
        static string ConsolText(EnhanceResult r)
        {
            var parts = new List<string>();
            if (r.consol != null && !string.IsNullOrEmpty(r.consol.id) && r.consol.n > 0) parts.Add(Items.NameOf(r.consol.id) + " " + r.consol.n + "개");
            if (r.shards > 0) parts.Add("강화의 파편 " + r.shards + "개");
            return parts.Count > 0 ? "\n대신 " + string.Join(" · ", parts) + "를 받았습니다" : "";
        }
        // 곡괭이/장비 강화 화면: 강화할 대상(0=곡괭이)에 맞춰 값이 갈린다
        GearEnh CurGear { get => _enhSlot == EquipSlot.Pickaxe ? null : _s.GearEnhOf(_enhSlot); }
        /// <summary>
        /// Non-pickaxe slots fall back to 0 when GearEnhOf returns null.
        /// </summary>
        long CurCost { get => _enhSlot == EquipSlot.Pickaxe ? _s.cost : CurGear?.cost ?? 0; }
        long CurCostPlain { get => _enhSlot == EquipSlot.Pickaxe ? _s.costPlain : CurGear?.costPlain ?? 0; }
        // 강화할 부위 세그먼트
        VisualElement SlotChips()
        {
            var row = new VisualElement(); row.AddToClassList("enh-slots");
            foreach (var sl in EnhSlots)
            {
                // Takes a per-iteration copy so each button's closure keeps its own slot.
                var s = sl;
                var id = _s.GetEquipped(s);
                // The pickaxe level comes from _s.plus; gear uses its entry's plus, or 0 without
                // one.
                int pl = s == EquipSlot.Pickaxe ? _s.plus : _s.GearEnhOf(s)?.plus ?? 0;
                // Choosing a chip redraws the whole sheet; the same key means no back entry is
                // added.
                var b = new Button(() => { _enhSlot = s; OpenPickaxe(); });
                b.AddToClassList("enh-slot");
                if (s == _enhSlot) b.AddToClassList("enh-slot-on");
                if (string.IsNullOrEmpty(id)) b.AddToClassList("enh-slot-none");
                if (!string.IsNullOrEmpty(id)) b.Add(new ItemArt(id, 22));
                // Shows "+N" only for an equipped item above +0; otherwise it shows the slot name.
                var sub = new Label(!string.IsNullOrEmpty(id) && pl > 0 ? "+" + pl : SlotName(s)); sub.AddToClassList("enh-slot-lb"); b.Add(sub);
                _tip.Attach(b, SlotName(s) + (string.IsNullOrEmpty(id) ? " · 없음" : " · " + Items.NameOf(id) + (pl > 0 ? " +" + pl : "")));
                row.Add(b);
            }
            return row;
        }
        void OpenPickaxe()
        {
            OpenSheet("장비 강화");
            // Set after OpenSheet because OpenSheet clears _reopen.
            _reopen = OpenPickaxe;
            _sheetBody.Add(SlotChips());
            // Gear slots get the chips row and then hand off to OpenGearEnhance.
            if (_enhSlot != EquipSlot.Pickaxe) { OpenGearEnhance(); return; }
            var id = _s.GetEquipped(EquipSlot.Pickaxe);
            // Uses the cheaper of the two mode costs, never below 1.
            long mn = (long)Mathf.Max(1, Mathf.Min(_s.cost, _s.costPlain));
            // 담은 횟수를 지금 골드로 치를 수 없으면 줄인다
            while (_enhTimes > 1 && _s.gold < BatchMax(mn, _enhTimes)) _enhTimes--;
            if (string.IsNullOrEmpty(id))
            {
                var none = new Label("끼고 있는 곡괭이가 없습니다. 인벤토리에서 곡괭이를 끼우세요."); none.AddToClassList("hint");
                _sheetBody.Add(none);
                return;
            }
            EnhanceBody(null, id);
        }
        // null이면 곡괭이, 아니면 그 장비
        void EnhanceBody(GearEnh g, string id)
        {
            // A null g means the pickaxe; the costs, levels and options below switch on this.
            bool pick = g == null;
            // 신규 계정 체험 강화는 방식을 고르지 않고 랜덤 강화로 연다
            bool tutShow = pick && _s.tutEnh;
            // Fills a mode only when none is chosen, so a mode the player already picked is kept.
            if (tutShow && _enhMode == "") _enhMode = "dopa";
            int plus = pick ? _s.plus : g.plus;
            long costFixed = pick ? _s.costPlain : g.costPlain, costDopa = pick ? _s.cost : g.cost;
            // Only gear can be maxed, and only when the cap is positive and plus has reached it.
            bool maxed = !pick && _s.gearEnhanceMax > 0 && !(g.plus < _s.gearEnhanceMax);
            int slot = pick ? (int)EquipSlot.Pickaxe : g.slot;
            VisualElement heroBig = null, heroEl = null;
            {
                var hero = new VisualElement(); hero.AddToClassList("enh-hero");
                heroEl = hero;
                var big = new VisualElement(); big.AddToClassList("pop-big"); big.AddToClassList("enh-hero-big"); heroBig = big;
                var hc = Rarities.Color(Items.RarityOf(id));
                RarityBox(big, Items.RarityOf(id));
                var art = new ItemArt(id, 38); big.Add(art);
                if (AuraOn(id, plus)) AddAura(big, art, plus);
                hero.Add(big);
                var txt = new VisualElement(); txt.AddToClassList("enh-hero-txt");
                var nm = new Label(Items.NameOf(id)); nm.AddToClassList("enh-hero-name"); NameColor(nm, Items.RarityOf(id)); txt.Add(nm);
                // 옵션 줄마다 지금 수치 + 강화로 붙는 수치
                var lineMap = new Dictionary<int, VisualElement>();
                // Each line is stored in lineMap by option number so EnhFxDraw can find it.
                Action<PickOption, float, float> optLine = (o, total, added) => {
                    var line = new VisualElement(); line.AddToClassList("enh-hero-opt");
                    var ch = Items.OptionColor(o);
                    line.Add(new ItemArt(Items.OptionIconOf(o), 14, ch));
                    var os = new Label(Items.OptionText(id, o, total)); os.AddToClassList("enh-hero-d"); line.Add(os);
                    // 신규 계정 체험 강화에서는 다음 강화로 붙는 수치를 숨긴다
                    if (!tutShow && added > 0f) {
                        var add = new Label("  →  강화 +1  " + Items.OptionTextStepFrom(id, o, total)); add.AddToClassList("enh-hero-d"); line.Add(add);
                    }
                    txt.Add(line);
                    lineMap[(int)o] = line;
                };
                if (pick)
                {
                    foreach (var o in PickOptions.All)
                    {
                        var oi = _s.Opt(o);
                        optLine(o, oi.total, oi.added);
                    }
                }
                else
                {
                    var o = (PickOption)g.opt;
                    optLine(o, _s.Opt(o).total, g.added);
                    if (_s.gearEnhanceMax > 0) { var lim = new Label("+" + _s.gearEnhanceMax + " 까지"); lim.AddToClassList("enh-hero-d"); txt.Add(lim); }
                }
                hero.Add(txt);
                var pl = new Label("+" + plus); pl.AddToClassList("enh-hero-plus");
                hero.Add(pl);
                _sheetBody.Add(hero);
                EnhFxDraw(hero, big, pl, lineMap);
            }
            // 강화 방식 두 장: 일반 강화 / 랜덤 강화
            {
                var modes = new VisualElement(); modes.AddToClassList("enh-modes");
                modes.Add(EnhModeCard("plain", "일반 강화", costFixed, g));
                var cr = EnhModeCard("dopa", "랜덤 강화", costDopa, g); cr.style.marginRight = 0; modes.Add(cr);
                _sheetBody.Add(modes);
            }

            // Scroll use is capped by both the per-enhance maximum and the scrolls owned, and
            // _armScrolls itself is lowered. Example: scrollMax 3 with 1 scroll owned gives 1.
            int uMax = Mathf.Min(_s.scrollMax, _s.scrolls);
            if (_armScrolls > uMax) _armScrolls = uMax;
            int use = _armScrolls;

            float chance = pick ? _s.ChanceWith(use) : g.ChanceWith(use);
            // A gear entry's own break settings override the shared ones when set.
            int breakFrom = !pick && g.breakFrom > 0 ? g.breakFrom : _s.breakFrom;
            float[] breakBy = !pick && g.breakBy != null && g.breakBy.Length > 0 ? g.breakBy : _s.breakBy;
            // The level reached by the last attempt of the batch. Example: plus 5, times 3 gives
            // 7, so risks are judged at the batch's highest level.
            int after = plus + Mathf.Max(1, _enhTimes) - 1;
            // The break chance is indexed by scroll count and applies only when the array has an
            // entry for that count.
            float bchance = breakFrom > 0 && after >= breakFrom && breakBy != null && breakBy.Length > use ? breakBy[use] : 0f;
            // 실패 하락 확률: 정해진 단계부터 붙는다
            float dropChance = _s.dropChance > 0 && _s.dropFrom > 0 && after >= _s.dropFrom ? _s.dropChance : 0f;
            // 성공/실패/하락/파괴를 하나의 누적 막대로 나타낸다
            {
                var bar = new VisualElement(); bar.AddToClassList("enh-bar");
                // Zero shares are skipped; flexGrow makes each width proportional to its share.
                void Seg(float f, string cls) { if (f <= 0) return; var s = new VisualElement(); s.AddToClassList("enh-seg"); s.AddToClassList(cls); s.style.flexGrow = f; bar.Add(s); }
                Seg(chance, "enh-seg-ok");
                float rest = 1f - chance;
                // Failure is split by break and then drop. Example: chance 0.4, bchance 0.1, drop
                // 0.2 gives 0.4 / 0.432 / 0.108 / 0.06, summing to 1.
                Seg(rest * (1f - bchance) * (1f - dropChance), "enh-seg-no");
                Seg(rest * (1f - bchance) * dropChance, "enh-seg-drop");
                Seg(rest * bchance, "enh-seg-break");
                _sheetBody.Add(bar);
                // 확률별 항목: 성공 / 실패 시 하락 / 실패 시 파괴 / 실패(아무 변화 없음)
                var lg = new VisualElement(); lg.AddToClassList("enh-legend");
                void L(string t, string cls) { var li = new Label(t); li.AddToClassList("enh-lg"); li.AddToClassList(cls); lg.Add(li); }
                L("성공 " + Pct(chance) + (use > 0 ? " (스크롤 " + use + ")" : ""), "enh-lg-ok");
                if (dropChance > 0) L("실패 시 하락 " + (dropChance * 100f).ToString("0.#") + "%", "enh-lg-drop");
                // When a drop line is already listed, the break label loses its failure prefix.
                if (bchance > 0) L((dropChance > 0 ? "파괴 " : "실패 시 파괴 ") + (bchance * 100f).ToString("0.#") + "%", "enh-lg-break");
                if (dropChance <= 0 && bchance <= 0) L("실패해도 그대로", "enh-lg-no");
                _sheetBody.Add(lg);
            }
            if (maxed) { var mx = new Label("이 부위는 +" + _s.gearEnhanceMax + " 까지입니다."); mx.AddToClassList("hint"); _sheetBody.Add(mx); }

            // 강화 스크롤
            _sheetBody.Add(ScrollStepper(uMax));

            // The guard preference is read from PlayerPrefs once and then kept in memory.
            if (!_enhGuardLoaded) { _enhGuard = PlayerPrefs.GetInt("enhGuard", 0) == 1; _enhGuardLoaded = true; }
            int guards = _s.CountItem("tk_guard");
            // The guard row appears when the player owns a guard or breaking is possible.
            if (guards > 0 || bchance > 0) _sheetBody.Add(GuardRow(guards, bchance > 0));
            bool guardOn = _enhGuard && guards > 0;

            bool gPicked = _enhMode == "plain" || _enhMode == "dopa"; // 방식을 골라야 강화하기 버튼이 산다

            {
                // With no mode picked this uses the random-mode cost, but the button is disabled
                // then anyway.
                long eC = _enhMode == "plain" ? costFixed : costDopa;
                int go = _enhTimes; long gWorst = BatchMax(eC, go);
                // && binds tighter than ||, so a tutorial random enhance skips the gold check;
                // every other case needs the worst-case batch cost.
                bool can = gPicked && !maxed && (_s.gold >= gWorst || tutShow && _enhMode == "dopa");
                // Captures the mode at build time so the button sends the mode it displays.
                string enhMode = _enhMode;
                var go_btn = new Button(() => ArmEnhance(enhMode));
                go_btn.AddToClassList("enh-go");
                go_btn.SetEnabled(can);
                var go_t = new Label(!gPicked ? "강화 방식을 고르세요" : (_enhMode == "plain" ? "일반 강화" : "랜덤 강화") + (go > 1 ? " ×" + go : "")); go_t.AddToClassList("enh-go-t"); go_btn.Add(go_t);
                // A cost range is shown when the worst case exceeds times multiplied by the single
                // cost.
                if (gPicked) { var go_c = new Label(tutShow && _enhMode == "dopa" && go == 1 ? "체험 · 무료" : go > 1 && gWorst > eC * go ? (eC * go).ToString("N0") + "~" + gWorst.ToString("N0") + " 골드" : (eC * go).ToString("N0") + " 골드"); go_c.AddToClassList("enh-go-c"); go_btn.Add(go_c); }
                _sheetBody.Add(go_btn);
            }
        }
        // 강화하기 — 고른 칸·방식·연속 횟수·스크롤·보호권을 서버에 보낸다. 결과는 prog의 enhance로 온다.
        void ArmEnhance(string mode)
        {
            // Any mode other than the two known ones is ignored.
            if (mode != "plain" && mode != "dopa") return;
            int slot = (int)_enhSlot, times = Mathf.Max(1, _enhTimes), scrolls = _armScrolls;
            // Ownership is checked again at click time, so a guard is requested only while one is
            // owned.
            bool guard = _enhGuard && _s.CountItem("tk_guard") > 0;
            // Passing OpenPickaxe lets the enhance screen be reopened when the result arrives
            // through Act's reopen record.
            Act(() => _chat.Enhance(slot, mode, times, scrolls, guard), OpenPickaxe);
        }
    }
}
