/*
 * Builds the news cards that chat shows for game events and runs the settings and output path for
 * background notifications. Each card method reads one Shout, picks colours, a headline and chips,
 * builds the card with NewsCard, wires its click, then clears _lastTalkSender and hands the card
 * to Push with _talkRows. EnhanceCard also stamps its card's userData so that a later enhance by
 * the same player on the same slot can replace it. NotifyOut is the gate every game notification
 * passes through, and the settings sheet stores its choices in PlayerPrefs and rebuilds itself
 * after each change. The patch notes methods cache the list and its top id, which decides whether
 * notes count as unread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TalleNo.Core;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;

using Items = TalleNo.Core.Items;

namespace TalleNo.App {
  public partial class ChatWindowUI : MonoBehaviour {
    /// <summary>
    /// Handles three outcomes in order: destroyed, failed, then succeeded. Each of the first two
    /// returns early, so a success card is never built for a destroyed or failed attempt.
    /// </summary>
    void EnhanceCard(Shout sh) {
      // Slot 0 has no EquipSlot name and gets the fixed pickaxe label. An empty item falls back to
      // a fixed gold colour instead of a rarity colour.
      var slotName = sh.slot != 0 ? SlotName((EquipSlot)sh.slot) : "곡괭이";
      var itC = !string.IsNullOrEmpty(sh.item) ? CardColor(TalleNo.Core.Items.RarityOf(sh.item)) : new Color(1f, 0.85f, 0.3f);
      if (sh.broken) {
        var red = new Color(1f, 0.42f, 0.35f);
        // The broken card's chips show the mode and whether an equipment slot is now empty or play
        // falls back to the base pickaxe.
        var card = NewsCard("터짐", red, sh.item, $"{sh.name} 님의 <color=#{Hex(red)}>{slotName} +{sh.plus}</color> 이 터졌다…", new List<VisualElement>{ Chip(sh.mode == "plain" ? "일반 강화" : "랜덤 강화"), Chip(sh.slot != 0 ? $"{slotName} 칸 비었음" : "기본 곡괭이로") }, sh, false, true);
        ItemCardClick(card, sh.item, sh.plus);
        _lastTalkSender = null; Push(_talkRows, card);
        return;
      }
      if (!sh.ok) {
        // 로그는 시도한 강화도(plus)로 오므로, 실제 도달한 수치는 cur로 보여 준다.
        int now = sh.cur > 0 ? sh.cur : sh.plus - 1;
        var card = NewsCard("강화", new Color(0.54f, 0.58f, 0.63f), sh.item, $"{sh.name} 님이 {(sh.slot != 0 ? slotName + " " : "")}+{sh.plus} 도전 실패 <color=#9AA8B4>· 지금 +{now}</color>", null, sh, false, false, true, itC);
        ItemCardClick(card, sh.item, now, sh);
        _lastTalkSender = null; Push(_talkRows, card);
        return;
      }
      // +20 이상, 또는 장비 칸 +15 이상이면 크게 축하한다.
      var big = sh.plus >= 20 || (sh.slot != 0 && sh.plus >= 15);
      // 확률 추첨으로 등급이 뽑힌 강화만 등급 칩으로 구분하고, 일반 강화는 증가량만 보여 준다.
      var optChips = new List<VisualElement> { Chip(sh.mode == "plain" ? "일반 강화" : "랜덤 강화") };
      if (!string.IsNullOrEmpty(sh.optName)) {
        // A negative t marks a roll with no grade, so g stays -1 and no grade name is indexed.
        bool graded = sh.mode != "plain" && sh.t >= 0f;
        int g = graded ? GradeOf(sh.t) : -1;
        string label = ShortOptName(sh.optName) + " +" + sh.gain.ToString("0.##") + sh.unit + (graded ? " " + GradeNames[g] : "");
        // Grade 4 and up gets an emphasized red chip, grade 3 gets its grade colour, and lower or
        // ungraded rolls get a plain chip.
        optChips.Add(g >= 4 ? Chip(label, new Color(1f, 0.35f, 0.35f), true) : g >= 3 ? Chip(label, GradeColors[g]) : Chip(label));
      }
      var line = $"{sh.name} 님이 <color=#{Hex(itC)}>{(sh.slot != 0 ? slotName + " " : "")}+{sh.plus} 달성{(big ? "!" : "")}</color>";
      var newsCard = NewsCard("강화", itC, sh.item, line, optChips, sh, big);
      var artE = newsCard.Q<ItemArt>();
      // The aura is added only when the card actually contains an ItemArt and AuraOn accepts this
      // item and level.
      if (artE != null && AuraOn(sh.item, sh.plus)) AddAura(newsCard.Q<VisualElement>(null, "nc-tile"), artE, sh.plus);
      ItemCardClick(newsCard, sh.item, sh.plus, sh);
      // 같은 사람이 같은 칸을 1분 안에 잇달아 올리면 최근 네 줄 안의 이전 강화 줄을 지우고 제일 최근 것만 남긴다.
      // 당겨 오기로 받은 강화(_historyMode) 줄과는 섞이지 않는다.
      var eid = "enh:" + sh.name + ":" + sh.item + ":" + sh.slot;
      var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
      ((VisualElement)newsCard).userData = eid + "|" + (_historyMode ? 0 : nowMs);
      // Only the last four rows are scanned, newest first, and the scan stops at the first row
      // with the same id, so at most one earlier card is removed.
      if (!_historyMode) for (int ui = _talkRows.Count - 1; ui >= 0 && ui >= _talkRows.Count - 4; ui--) {
          string ud = _talkRows[ui].userData as string;
          if (ud != null && ud.StartsWith(eid + "|")) {
            long.TryParse(ud.Substring(eid.Length + 1), out var umoS);
            // For example, a row stamped 1,000,000 is removed at 1,045,000 because the gap is
            // 45,000 ms. A row stamped 0 or a gap of 60,000 ms or more keeps the old row.
            if (umoS <= 0 || nowMs - umoS >= 60000) break;
            _talkRows[ui].RemoveFromHierarchy(); _talkRows.RemoveAt(ui); break;
          }
        }
      _lastTalkSender = null; Push(_talkRows, newsCard);
      return;
    }

    // 강화 소식에 적힌 옵션 이름을 칩에 맞게 축약한다.
    static string ShortOptName(string n) {
      // Names outside these three pass through unchanged.
      if (n == "골드 획득량") return "골드";
      if (n == "크리티컬 확률") return "크리";
      if (n == "아이템 파밍률") return "파밍";
      return n;
    }

    // 상자·던전·합성으로 아이템을 손에 넣은 소식 한 장. 합성이거나 희귀도가 높으면 크게 축하한다.
    void RareCard(Shout sh) {
      // Out-of-range rarity values are clamped before the cast; for example, 11 becomes 8 and -2
      // becomes 0.
      var rar = (Rarity)Mathf.Clamp(sh.rarity, 0, 8);
      var c = CardColor(rar);
      // Fusion always gets the fanfare. Other sources get it only at rarity index 4 or higher.
      bool fanfare = sh.kind == "fuse" || (int)rar >= 4;
      string where = sh.kind == "fuse" ? "합성" : sh.kind == "dungeon" ? "던전" : "상자";
      var itemName = $"<color=#{Hex(c)}>{TalleNo.Core.Items.NameOf(sh.item)}</color>";
      // Fusion cards omit the source in the headline and show it as a recipe chip instead. Other
      // sources name fromName inline.
      string line = sh.kind == "fuse" ? $"{sh.name} 님이 {itemName} 합성 성공!" : $"{sh.name} 님이 {sh.fromName}에서 {itemName} 획득{(fanfare ? "!" : "")}";
      var chips = new List<VisualElement> { Chip(TalleNo.Core.Rarities.Name(rar), c) };
      if (sh.kind == "fuse" && !string.IsNullOrEmpty(sh.fromName)) chips.Add(Chip(sh.fromName + " 조합"));
      chips.Add(Chip("누르면 상세"));
      var card = NewsCard(where, c, sh.item, line, chips, sh, fanfare);
      ItemCardClick(card, sh.item, sh.plus);
      _lastTalkSender = null; Push(_talkRows, card);
    }

    /// <summary>
    /// Gold chest payout card. Multipliers of 50 and up switch the headline and emphasize the gold
    /// chip.
    /// </summary>
    void GoldChestCard(Shout sh) {
      var gold = new Color(1f, 0.85f, 0.29f);
      bool jackpot = sh.mult >= 50f;
      string line = $"{sh.name} 님이 골드 상자에서 <color=#{Hex(gold)}>×{sh.mult:0.#}{(jackpot ? " 잭팟!!!" : " 대박!")}</color>";
      var chips = new List<VisualElement> { Chip("+" + sh.price.ToString("N0") + " 골드", gold, jackpot) };
      // The double chip appears only for a positive count.
      if (sh.count > 0) chips.Add(Chip("더블 " + sh.count + "번"));
      var card = NewsCard("상자", gold, "chest_gold", line, chips, sh, true);
      _lastTalkSender = null; Push(_talkRows, card);
    }

    /// <summary>
    /// Listing card for the exchange. Its click target depends on whether the item definition is
    /// equipment.
    /// </summary>
    void MarketCard(Shout sh) {
      var m = new Color(0.44f, 0.7f, 1f);
      var gc = CardColor(TalleNo.Core.Items.RarityOf(sh.item));
      // The level suffix appears only above +0, and the quantity suffix only for more than one
      // item.
      var itemName = $"<color=#{Hex(gc)}>{TalleNo.Core.Items.NameOf(sh.item)}{(sh.plus > 0 ? " +" + sh.plus : "")}{(sh.count > 1 ? " ×" + sh.count : "")}</color>";
      // 장비 등록은 상세 카드로 열고, 그 안에서 거래소로 간다.
      var def = TalleNo.Core.Items.Get(sh.item); bool gear = def != null && def.Kind == ItemKind.Equip;
      var card = NewsCard("거래소", m, sh.item, $"{sh.name} 님이 {itemName} 등록",
          new List<VisualElement> { Chip(sh.price.ToString("N0") + " 골드"), Chip(gear ? "누르면 상세 · 거래소 →" : "누르면 거래소 →") }, null, false, false, false, gc);
      // Equipment opens the item detail card, with the extra flag set. Everything else opens the
      // exchange directly, and StopPropagation keeps the click from reaching the parent row.
      if (gear) ItemCardClick(card, sh.item, sh.plus, sh, true);
      else ((VisualElement)card).RegisterCallback<ClickEvent>(e => { e.StopPropagation(); OpenExchange(); });
      _lastTalkSender = null; Push(_talkRows, card);
    }

    // 시세 급등·급락 소식. 누르면 시세표를 연다.
    void NewsCardMarket(Shout sh) {
      // Rises use a warm colour and falls use blue. The same colour tints the headline and the
      // first chip.
      var mc = sh.up ? new Color(1f, 0.48f, 0.42f) : new Color(0.44f, 0.7f, 1f);
      // A server-supplied title replaces the generated rise or fall headline, and optional text is
      // added beneath it in smaller type.
      var line = !string.IsNullOrEmpty(sh.title)
          ? $"<color=#{Hex(mc)}>{sh.title}</color>" + (!string.IsNullOrEmpty(sh.text) ? "\n<size=11><color=#D5DEE8>" + sh.text + "</color></size>" : "")
          : $"<color=#{Hex(mc)}>{TalleNo.Core.Items.NameOf(sh.item)}{(sh.up ? " 급등 ▲" : " 급락 ▼")}</color> {sh.mult:0.0}배";
      var chips = new List<VisualElement> { Chip(TalleNo.Core.Items.NameOf(sh.item) + (sh.up ? " ×" : " ×") + sh.mult.ToString("0.0#") + (sh.up ? " ▲" : " ▼"), mc), Chip("지금 " + sh.price.ToString("N0") + " 골드") };
      // For example, an until value 324,000 ms ahead gives 5.4 minutes, which rounds to 5. A past
      // or near-past time rounds to 0 and adds no chip.
      if (sh.until > 0) { int mins = Mathf.Max(0, Mathf.RoundToInt((float)(sh.until - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) / 60000f)); if (mins > 0) chips.Add(Chip(mins + "분 남음")); }
      chips.Add(Chip("누르면 시세표 →"));
      // Only titled rise news gets the big treatment.
      var card = NewsCard("시세", mc, sh.item, line, chips, null, !string.IsNullOrEmpty(sh.title) && sh.up);
      ((VisualElement)card).RegisterCallback<ClickEvent>(e => { e.StopPropagation(); OpenPrices(); });
      _lastTalkSender = null; Push(_talkRows, card);
    }

    // 소식 카드 타일에 불꽃 아이콘. 켜졌을 때는 두 프레임을 번갈아 타오른다.
    void AddFlame(VisualElement card, bool burning) {
      // Missing tile or base texture leaves the card untouched.
      var tile = card.Q(null, "nc-tile");
      var t1 = Resources.Load<Texture2D>("ui/flame");
      if (tile == null || t1 == null) return;
      var t2 = Resources.Load<Texture2D>("ui/flame2");
      var img = new VisualElement();
      img.pickingMode = PickingMode.Ignore;
      img.style.width = 26; img.style.height = 26;
      img.style.backgroundImage = new StyleBackground(t1);
      img.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Contain));
      tile.Add(img);
      // An unlit flame stays static at 35% opacity. A lit flame also stays static when the second
      // frame texture cannot be loaded.
      if (!burning) { img.style.opacity = 0.35f; return; }
      if (t2 == null) return;
      bool second = false;
      // The closure's bool flips every 180 ms, so the two frames alternate.
      img.schedule.Execute(() => { second = !second; img.style.backgroundImage = new StyleBackground(second ? t2 : t1); }).Every(180);
    }

    // 핫타임 시작·종료 소식. 상태 표시의 핫타임 정보도 함께 바꾼다.
    void HotCard(Shout sh) {
      var hcol = new Color(1f, 0.69f, 0.23f);
      // Any positive multiplier means the hot time started, and zero or less means it ended.
      bool on = sh.mult > 0f;
      var line = on ? $"<color=#{Hex(hcol)}>핫타임!</color> 채굴 골드 ×{sh.mult:0.#}" : "핫타임이 끝났습니다";
      // A ticket-started hot time credits the player who used it. The channel number is prefixed
      // only when it is positive and differs from the current channel _ch.
      if (on && sh.ticket > 0 && !string.IsNullOrEmpty(sh.by))
        line = (sh.ch > 0 && sh.ch != _ch ? sh.ch + "채널 " : "") + sh.by + " 님이 <color=#" + Hex(hcol) + ">다같이 핫타임!</color> 채굴 골드 ×" + sh.mult.ToString("0.#");
      var card = NewsCard("핫타임", on ? hcol : new Color(0.54f, 0.58f, 0.63f), null, line,
          on ? new List<VisualElement> { Chip(MsgTime(sh.until).ToString("tt h:mm", new CultureInfo("ko-KR")) + " 까지"), Chip("접속 중에만") } : null, null, on);
      AddFlame(card, on);
      _lastTalkSender = null; Push(_talkRows, card);
      // Runs for both start and end, so an end message writes multiplier 0 into the status. The
      // HotInfo object is created on first use.
      if (_s.hot == null) _s.hot = new HotInfo(); _s.hot.mult = sh.mult; _s.hot.until = sh.until; RefreshStatus();
    }
    // 개인 핫타임 소식.
    void HotMeCard(Shout sh) {
      var hcol = new Color(1f, 0.69f, 0.23f);
      var line = sh.name + " 님이 <color=#" + Hex(hcol) + ">혼자 핫타임</color> ×" + sh.mult.ToString("0.#");
      var card = NewsCard("핫타임", hcol, null, line, new List<VisualElement> { Chip(MsgTime(sh.until).ToString("tt h:mm", new CultureInfo("ko-KR")) + " 까지"), Chip("핫타임 이용권") }, sh);
      AddFlame(card, true);
      _lastTalkSender = null; Push(_talkRows, card);
    }
    // 칭호 획득 소식. 티어 4 이상이면 크게 축하한다.
    void TitleCard(Shout sh) {
      // Tiers 5 and up use a fixed near-white colour instead of TierColor, and the tier name index
      // is clamped to 0..5.
      var tc = sh.tier >= 5 ? new Color(0.93f, 0.95f, 1f) : TierColor(sh.tier);
      bool big = sh.tier >= 4;
      var card = NewsCard("칭호", tc, null, sh.name + " 님이 <color=#" + Hex(tc) + ">[" + sh.title + "]</color> 칭호 획득" + (big ? "!" : ""), new List<VisualElement> { TitleTag(sh.title, sh.tier, false, true), Chip(TierNames[Mathf.Clamp(sh.tier, 0, 5)] + " 칭호", tc) }, sh, big);
      var tile0 = card.Q<VisualElement>(null, "nc-tile");
      if (tile0 != null) tile0.Add(new Icon(IconKind.Podium, 20) { Tint = ToColor32(tc), pickingMode = PickingMode.Ignore });
      _lastTalkSender = null; Push(_talkRows, card);
    }

    /// <summary>
    /// Kinds with no stored value count as on. Only a stored 1 counts as on, so any other stored
    /// value turns the kind off.
    /// </summary>
    static bool NotifyOn(string key) => PlayerPrefs.GetInt("talleno.notify." + key, 1) == 1;
    /// <summary>
    /// Falls back to a fixed amber when the key is not among NotifyKinds.
    /// </summary>
    static Color32 NotifyColor(string key) { foreach (var k in NotifyKinds) if (k.key == key) return k.color; return new Color32(255, 201, 60, 255); }
    // 알림을 내는 공통 출구: 이 종류가 꺼져 있거나, 상주(루핀) 중이거나, 게임 창이 앞에 있으면 아무것도 띄우지 않는다.
    void NotifyOut(string key, string title, string chip, string sub, Texture2D icon = null) {
      // The per-kind switch and the window check come first, so a disabled rob kind is still
      // suppressed.
      if (!NotifyOn(key) || !Notifier.MainInBackground()) return;
      // 상주 중이어도 광차 털림 알림은 막지 않는다.
      if (_lupinOn && key != "rob") return;
      Notifier.Show(title, chip, sub, NotifyColor(key), icon);
    }
    // 내 광차가 털리는 동안 한 번만 알림을 띄운다.
    void CheckCartRobNotify() {
      // _robNotified is a flag. It is reset to null once nothing is left, so the next robbery
      // notifies again.
      int left = RobLeft();
      if (left <= 0) { _robNotified = null; return; }
      if (_robNotified != null) return;
      _robNotified = "on";
      string who = _s.dispatch.cart.rob.name;
      // The minutes figure is left divided by 60, floored, and at least 1; for example, 150 gives
      // 2 and 30 gives 1.
      NotifyOut("rob", (string.IsNullOrEmpty(who) ? "누군가" : who + " 님이") + " 광차를 뒤져요!", "광차 털림", Mathf.Max(1, left / 60) + "분 안에 들어와 막으세요");
    }

    // 알림 설정 시트.
    void OpenNotifySettings() {
      OpenSheet("알림 설정");
      // Every chip and switch handler writes PlayerPrefs and then calls this method again, so the
      // whole sheet is rebuilt with the new values highlighted.
      _reopen = OpenNotifySettings;
      var intro = new Label("게임 창이 뒤에 있을 때 게임이 있는 모니터의 오른쪽 아래에 알림 카드가 떠요.");
      intro.AddToClassList("hint"); intro.style.whiteSpace = WhiteSpace.Normal;
      _sheetBody.Add(intro);
      _sheetBody.Add(NotifySec("아이템 획득"));
      int cur = NotifyMin;
      var chips = new VisualElement(); chips.AddToClassList("nt-chips");
      // This local Chip hides the member Chip inside this method. It marks the chip that matches
      // cur and stores its own value as the new minimum.
      void Chip(int v, string t, Color? tone) {
        var c = new Label(t); c.AddToClassList("chip"); c.AddToClassList("chip-btn"); c.AddToClassList(cur == v ? "chip-on" : "chip-off");
        c.RegisterCallback<ClickEvent>(_ => { PlayerPrefs.SetInt("talleno.notify.min", v); OpenNotifySettings(); });
        chips.Add(c);
      }
      Chip(-1, "끄기", null);
      // Offers one chip per rarity from 일반 through 아티팩트 inclusive, after the off chip stored as
      // -1.
      for (int i = (int)Rarity.일반; i <= (int)Rarity.아티팩트; i++) Chip(i, Rarities.Name((Rarity)i), Rarities.Color((Rarity)i));
      _sheetBody.Add(chips);
      // The caption has three cases: negative means off, artifact or above means artifact only,
      // and anything else means that rarity and up.
      var cap = new Label(cur < 0 ? "아이템 알림을 띄우지 않아요" : cur >= (int)Rarity.아티팩트 ? "아티팩트를 캤을 때만 알려요" : Rarities.Name((Rarity)cur) + " 이상을 캐면 알려요 (레벨업·새 층 도달도 함께)");
      cap.AddToClassList("nt-cap");
      _sheetBody.Add(cap);
      _sheetBody.Add(NotifySec("게임 알림"));
      foreach (var k in NotifyKinds) {
        var kk = k;
        var row = new VisualElement(); row.AddToClassList("nt-row");
        var dot = new VisualElement(); dot.AddToClassList("nt-dot"); dot.style.backgroundColor = (Color)kk.color; row.Add(dot);
        var mid = new VisualElement { style = { flexGrow = 1, flexShrink = 1 } };
        var n = new Label(kk.name); n.AddToClassList("nt-row-n"); mid.Add(n);
        var d = new Label(kk.desc); d.AddToClassList("nt-row-d"); mid.Add(d);
        row.Add(mid);
        // The switch reads the current state at click time and stores the opposite, then rebuilds
        // the sheet.
        row.Add(Switch(NotifyOn(kk.key), () => { PlayerPrefs.SetInt("talleno.notify." + kk.key, NotifyOn(kk.key) ? 0 : 1); OpenNotifySettings(); }));
        _sheetBody.Add(row);
      }
      var pv = new Button(NotifyPreview) { text = "미리 보기" };
      pv.AddToClassList("nt-preview");
      _sheetBody.Add(pv);
      var cap2 = new Label("누를 때마다 아이템 → 파견 → 털림 → 레이드 → 판매 순서로 띄워요");
      cap2.AddToClassList("nt-cap"); cap2.style.unityTextAlign = TextAnchor.MiddleCenter;
      _sheetBody.Add(cap2);
    }
    void NotifyPreview() {
      // The counter cycles the five samples; for example, a value of 7 shows case 2. Notifier.Show
      // is called directly here, so the previews skip the NotifyOut gates.
      int idx = _previewKind++ % 5;
      switch (idx) {
        case 0: Notifier.Show(TalleNo.Core.Items.NameOf("eq_pick_3"), "희귀", "획득 · 미리 보기", ToColor32(Rarities.Color(Rarity.레어)), ItemArt.Tex("eq_pick_3")); break;
        case 1: Notifier.Show("파견 복귀 — 깊은 갱도", "파견 복귀", "철광석 12 · 금광석 3", NotifyColor("disp"), ItemArt.Tex("ore_gold")); break;
        case 2: Notifier.Show("누군가 님이 광차를 뒤져요!", "광차 털림", "5분 안에 들어와 막으세요", NotifyColor("rob")); break;
        case 3: Notifier.Show("흑요석 드래곤이 깨어났다!", "월드 레이드", "오늘 1번 무료 · 모두 함께 잡아요", NotifyColor("raid"), Resources.Load<Texture2D>("boss/raid")); break;
        default: Notifier.Show(TalleNo.Core.Items.NameOf("eq_pick_3") + " 팔렸어요", "거래소 판매", "+120,000 골드 · 누군가 님", NotifyColor("sold"), ItemArt.Tex("eq_pick_3")); break;
      }
      Sys("게임 창이 있는 모니터 오른쪽 아래에 알림을 띄웠습니다.");
    }
    static VisualElement NotifySec(string title) { var l = (VisualElement)new Label(title); l.AddToClassList("nt-sec"); return l; }

    /// <summary>
    /// Unread means a top note id is known and differs from the id saved under PrefNotesSeen.
    /// </summary>
    bool PatchNotesUnread() => !string.IsNullOrEmpty(_notesTop) && PlayerPrefs.GetString(PrefNotesSeen, "") != _notesTop;
    // 패치노트를 열 때마다, 로그인 중이면 목록을 새로 요청한다.
    void OpenPatchNotes() {
      if (_loggedIn) _chat.Notes();
      // Draws immediately from the cached list. A fresh list arrives through OnNotes, which
      // redraws only if the notes sheet is still open.
      DrawPatchNotes();
    }
    void OnNotes(NoteRow[] list) {
      _notes = list;
      // An empty or null list keeps the previous top id, so the unread state does not change.
      if (list != null && list.Length > 0) _notesTop = list[0].id;
      if (_sheetKey == "notes") DrawPatchNotes();
    }
  }
}
