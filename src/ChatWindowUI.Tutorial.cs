using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Net;

namespace TalleNo.App {
  public partial class ChatWindowUI : MonoBehaviour {
    // 칭호 획득 연출 상태 — 갱신·그리기·클릭 처리는 이 상태를 함께 쓴다.
    sealed partial class PlaqueFx {
      public ChatWindowUI owner;
      public TitleClaimResult r;
      public bool special, big;
      public Color tc;
      public float PH;
      public VisualElement over, dim, cam, glow, plBox, sweep;
      public FxCanvas raysCv, frontCv;
      public Label nameL, head, chip, rw, tip;
      public System.Random rnd;
      public List<FxQ> parts;
      public List<FxConf> confs;
      public List<(float, float, float)> shakes;
      public float t, lastReal, stopUntil;
      public bool done;
      public IVisualElementScheduledItem job;
    }

    // 칭호 획득 연출 — 등급별 명판 이미지에 이름·등급 칩·보상을 얹고, 빛줄기·입자는 Painter2D 캔버스에 그린다. 눌러서 닫는다.
    void TitlePlaqueFx(TitleClaimResult r) {
      var fx = new PlaqueFx { owner = this, r = r };
      // The overlay is built only when no other effect overlay is up (_gacha is null) and there is
      // a result; otherwise this object is simply dropped.
      if (_gacha != null || fx.r == null) return;
      // Tier is clamped to 0..5, so an out-of-range tier shows as tier 0 or tier 5. Gold is tier
      // 4, special is 5, and "big" covers both.
      int tier = Mathf.Clamp(fx.r.tier, 0, 5);
      bool gold = tier == 4;
      fx.special = tier == 5;
      fx.big = tier >= 4;
      var plaque = Resources.Load<Texture2D>(fx.special ? "title/plaque_special" : gold ? "title/plaque_gold" : "title/plaque_basic");
      fx.tc = TierColor(tier);
      var soft = FxSoft();
      // PH keeps the texture's aspect at a fixed 300px width. For example, a 600×400 image gives
      // 300·400/600 = 200. Without the texture, 66 is used.
      fx.PH = plaque != null ? 300f * plaque.height / plaque.width : 66f;

      fx.over = new VisualElement(); fx.over.AddToClassList("gacha"); fx.over.AddToClassList("tpfx");
      fx.over.style.backgroundColor = new Color(0f, 0f, 0f, 0f);
      fx.over.style.overflow = Overflow.Hidden;
      fx.dim = FxEl(fx.over, null);
      fx.dim.style.left = 0f; fx.dim.style.top = 0f; fx.dim.style.right = 0f; fx.dim.style.bottom = 0f;
      fx.dim.style.backgroundColor = new Color(0.02f, 0.03f, 0.05f, 0f);
      fx.cam = FxEl(fx.over, null);
      fx.cam.style.transformOrigin = new TransformOrigin(0f, 0f);
      FxPlace(fx.cam, 0f, 0f, 380f, 640f);
      fx.raysCv = new FxCanvas(); fx.cam.Add(fx.raysCv);
      fx.glow = FxEl(fx.cam, soft); fx.glow.style.opacity = 0f;
      fx.plBox = FxEl(fx.cam, null);
      // The plate is centred in the 380×640 camera box: x = (380−300)/2 = 40, and its middle sits
      // at y = 290.
      FxPlace(fx.plBox, 40f, 290f - fx.PH / 2f, 300f, fx.PH);
      // The pivot is at the bottom centre of the plate, so scaling or rotation grows it upward
      // from its base.
      fx.plBox.style.transformOrigin = new TransformOrigin(150f, fx.PH);
      var plate = FxEl(fx.plBox, plaque);
      FxPlace(plate, 0f, 0f, 300f, fx.PH);
      // Only tiers below 4 tint the plate toward the tier colour. Gold and special keep their own
      // artwork colours.
      if (!fx.big) plate.style.unityBackgroundImageTintColor = Color.Lerp(fx.tc, Color.white, 0.45f);
      var shine = FxEl(fx.plBox, null);                 // 명판 위를 훑고 지나가는 빛줄기 자리
      FxPlace(shine, 30f, fx.PH * 0.22f, 240f, fx.PH * 0.56f);
      shine.style.overflow = Overflow.Hidden;
      fx.sweep = FxEl(shine, null);
      FxPlace(fx.sweep, -60f, -20f, 34f, fx.PH + 40f);
      fx.sweep.style.backgroundColor = new Color(1f, 1f, 1f, 0.5f);
      fx.sweep.style.rotate = new Rotate(20f);

      fx.nameL = new Label(""); fx.nameL.AddToClassList("tp-name"); fx.nameL.pickingMode = PickingMode.Ignore;
      fx.nameL.style.position = Position.Absolute;
      fx.nameL.style.left = 0f; fx.nameL.style.right = 0f; fx.nameL.style.top = 0f; fx.nameL.style.bottom = 0f;
      fx.nameL.style.color = gold ? new Color(0.34f, 0.18f, 0.02f) : Color.white;
      if (gold) fx.nameL.AddToClassList("tp-name-gold");
      fx.plBox.Add(fx.nameL);

      fx.head = new Label("칭호 획득"); fx.head.AddToClassList("tp-head"); fx.head.pickingMode = PickingMode.Ignore;
      fx.head.style.position = Position.Absolute;
      // The heading sits 44px above the plate's top edge, and the reward line sits 46px below its
      // bottom edge.
      fx.head.style.left = 0f; fx.head.style.right = 0f; fx.head.style.top = 290f - fx.PH / 2f - 44f;
      fx.head.style.opacity = 0f;
      fx.cam.Add(fx.head);

      fx.chip = new Label(TierNames[tier]); fx.chip.AddToClassList("tp-chip"); fx.chip.pickingMode = PickingMode.Ignore;
      fx.chip.style.backgroundColor = fx.special ? new Color(0.08f, 0.08f, 0.1f) : fx.tc;
      fx.chip.style.opacity = 0f;
      fx.cam.Add(fx.chip);

      fx.rw = new Label(fx.r.reward != null && fx.r.reward.Length != 0 ? "보상  " + RewardText(fx.r.reward) : "");
      fx.rw.AddToClassList("tp-rw"); fx.rw.pickingMode = PickingMode.Ignore;
      fx.rw.style.position = Position.Absolute;
      fx.rw.style.left = 0f; fx.rw.style.right = 0f; fx.rw.style.top = 290f + fx.PH / 2f + 46f;
      fx.rw.style.opacity = 0f;
      fx.cam.Add(fx.rw);

      fx.tip = new Label("눌러서 닫기"); fx.tip.AddToClassList("ap-skip"); fx.tip.pickingMode = PickingMode.Ignore;
      fx.tip.style.opacity = 0f;
      fx.over.Add(fx.tip);
      fx.frontCv = new FxCanvas(); fx.over.Add(fx.frontCv);

      // Setting _gacha here is what makes the guard at the top refuse a second overlay while this
      // one exists.
      _gacha = fx.over;
      _root.Add(fx.over);
      fx.rnd = new System.Random();
      fx.parts = new List<FxQ>();
      fx.confs = new List<FxConf>();
      fx.shakes = new List<(float, float, float)>();
      fx.t = 0f;
      fx.lastReal = Time.realtimeSinceStartup;
      fx.stopUntil = 0f;
      fx.done = false;
      fx.job = null;
      fx.over.RegisterCallback<ClickEvent>(fx.OnClick);
      fx.raysCv.Draw = fx.PaintRays;
      fx.frontCv.Draw = fx.Draw;
      // Ticks every 16 ms, roughly 60 per second. lastReal gives the first tick its real-time
      // starting point.
      fx.job = fx.over.schedule.Execute(fx.Tick).Every(16);
    }

    // 튜토리얼 끝의 세 단계: '직접 해 보기' 강화 → '직접 해 보기' 보물상자 → 마지막 안내
    static int TutEnhStep => TutSteps.Length - 3;
    /// <summary>
    /// These three indices count from the end of TutSteps, so the array needs at least three
    /// entries. Any new steps must be inserted before them.
    /// </summary>
    static int TutChestStep => TutSteps.Length - 2;
    static int TutLastStep => TutSteps.Length - 1;

    // 가리킬 요소가 없거나 숨겨진 단계는 건너뛴다('직접 해 보기'·대상 없는 단계는 건너뛰지 않는다).
    bool TutSkip(TutStep st) {
      // Free ("try it") steps and steps without a target are never skipped.
      if (st.free || string.IsNullOrEmpty(st.target)) return false;
      var el = _root.Q(st.target);
      // An element with no panel is detached from the UI tree, so the step is skipped.
      if (el == null || el.panel == null) return true;
      // Every ancestor is checked, because a hidden parent hides the target even when the target's
      // own display is Flex.
      for (var p = el; p != null; p = p.parent)
        if (p.resolvedStyle.display == DisplayStyle.None) return true;
      return false;
    }

    /// <summary>
    /// The key is per character name. When _chat is null, the concatenation leaves just PrefTut as
    /// the key.
    /// </summary>
    bool TutorialSeen() => PlayerPrefs.GetInt(PrefTut + _chat?.MyName, 0) == 1;

    void MarkTutorialSeen() {
      PlayerPrefs.SetInt(PrefTut + _chat?.MyName, 1);
      // Save writes the flag now instead of waiting for a normal quit.
      PlayerPrefs.Save();
    }

    void StartTutorial() { StartTutorial(false); }

    // 튜토리얼 막을 만든다: 어두운 4조각 + 구멍 + 맥박 테두리 + 설명 카드(닫기/다음).
    void StartTutorial(bool replay) {
      _tutReplay = replay;
      // Any previous overlay and its pulse job are removed first, without marking the tutorial as
      // seen.
      EndTutorial(); CloseSheet(); ClosePop(); CloseToast();
      if (!_showTalk) SetView(true);
      _tutStep = 0; _tutChestSeen = false; _tutEnhDone = false; _tutSub = "";
      if (_loggedIn) _chat.Tutorial();

      var over = new VisualElement(); over.AddToClassList("tut"); over.pickingMode = PickingMode.Ignore;
      for (int i = 0; i < 4; i++) {                   // 어두운 막 조각 — 눌러도 아래 화면으로 전달하지 않는다
        var m = new VisualElement(); m.AddToClassList("tut-mask");
        m.RegisterCallback<ClickEvent>(e => e.StopPropagation());
        over.Add(m);
      }
      var holeEl = new VisualElement(); holeEl.AddToClassList("tut-hole");
      // In guided steps the hole element covers the highlighted control and swallows clicks. Free
      // steps hide it, so the real control can be pressed.
      holeEl.RegisterCallback<ClickEvent>(e => e.StopPropagation());
      over.Add(holeEl);
      var ring = new VisualElement(); ring.AddToClassList("tut-ring"); ring.pickingMode = PickingMode.Ignore;
      over.Add(ring);

      var card = new VisualElement(); card.AddToClassList("tut-card");
      var head = new VisualElement(); head.AddToClassList("tut-head");
      var face = new MinerAvatar(); face.AddToClassList("tut-face"); head.Add(face);
      var hcol = new VisualElement(); hcol.AddToClassList("tut-hcol");
      var stepL = new Label(); stepL.AddToClassList("tut-step"); hcol.Add(stepL);
      var titleL = new Label(); titleL.AddToClassList("tut-title"); hcol.Add(titleL);
      head.Add(hcol); card.Add(head);
      var body = new Label(); body.AddToClassList("tut-body"); card.Add(body);
      var btns = new VisualElement(); btns.AddToClassList("tut-btns");
      if (replay) {                                   // 다시 보기에서만 '닫기'를 둔다
        var close = new Button(() => EndTutorial(true)) { text = "닫기" };
        close.AddToClassList("tut-skip");
        btns.Add(close);
      }
      var next = new Button(() => {
        // On the last step, Next finishes the tutorial and records it as seen.
        if (_tutStep >= TutSteps.Length - 1) { EndTutorial(true); return; }
        // Leaving the upgrade step jumps straight to the chest step without any skip check.
        if (_tutStep == TutEnhStep) {                 // 강화 단계를 마치면 강화 창을 닫고 보물상자 단계로
          _tutEnhDone = false;
          CloseSheet();
          _tutStep = TutChestStep; _tutSub = "";
          ShowTutStep();
          return;
        }
        // The do-while always advances at least once. It skips hidden steps but stops at
        // TutLastStep, so the last step is always shown. Free steps are never skipped, so
        // advancing stops at the upgrade step.
        do { _tutStep++; } while (_tutStep < TutLastStep && TutSkip(TutSteps[_tutStep]));
        ShowTutStep();
      }) { text = "다음" };
      next.AddToClassList("tut-next");
      btns.Add(next);
      card.Add(btns);
      over.Add(card);

      _tut = over;
      _root.Add(over);
      ShowTutStep();
      float t0 = Time.realtimeSinceStartup;
      _tutJob = over.schedule.Execute(() => {         // 테두리 맥박 + 위치 다시 맞춤
        // Once the overlay is detached, the job pauses itself.
        if (over.panel == null) { _tutJob?.Pause(); return; }
        // p swings between 0 and 1 at 3.5 rad/s, which is about a 1.8 s period. Ring alpha runs
        // 0.55–1 and scale runs 1.00–1.02.
        float p = 0.5f + 0.5f * Mathf.Sin((Time.realtimeSinceStartup - t0) * 3.5f);
        StyleColor c = new Color(1f, 0.85f, 0.2f, 0.55f + 0.45f * p);
        ring.style.borderLeftColor = c; ring.style.borderRightColor = c;
        ring.style.borderBottomColor = c; ring.style.borderTopColor = c;
        float s = 1f + 0.02f * p;
        ring.style.scale = new Scale(new Vector2(s, s));
        // Relayout runs every 33 ms so the hole follows targets that move or appear.
        ShowTutStep(true);
      }).Every(33);
    }

    // '직접 해 보기' 단계에서 지금 눌러야 할 실제 요소를 찾는다(강화 단계 · 보물상자 단계).
    // 반환: (테두리를 그릴 요소, 단계 제목, 설명) — 못 찾으면 요소는 null.
    (VisualElement hole, string title, string text) TutFreeTarget() {
      // Check order matters. An open result toast wins, then "result seen", then the open upgrade
      // sheet, and finally the button that opens it.
      if (_tutStep == TutEnhStep) {        // 「직접 해 보기」 강화 — 결과 토스트 카드가 있으면 그곳부터 가리킨다.
        if (_toast != null)
          return (_toast.Q(null, "toast-card") ?? _toast, "직접 해 보기 ① 강화", "결과 카드를 눌러서 닫으세요.");
        if (_tutEnhDone)                       // 결과를 본 뒤에는 강화 창의 장비 카드를 가리킨다.
          return (_sheetTitleText == "장비 강화" ? _sheetBody?.Q(null, "enh-hero") : null,
                  "직접 해 보기 ① 강화", "성공! 강화 결과는 이렇게 장비 카드에 바로 떠요. 강화 수치가 높아질수록 실패하거나 떨어지고, 터질 수도 있으니 조심! [다음] 을 누르세요.");
        if (_sheetTitleText == "장비 강화")
          return (_sheetBody?.Q<Button>(null, "enh-go"), "직접 해 보기 ① 강화",
                  "랜덤 강화가 골라져 있어요. 아래 노란 단추를 눌러 강화하세요. 이번 한 번은 공짜!");
        // 강화 창이 닫혀 있으면 강화 단추부터 가리킨다.
        return (_root.Q("btn-plus"), "직접 해 보기 ① 강화", "아래 강화 단추를 눌러 강화 창을 여세요.");
      }
      if (_tutStep == TutChestStep) {         // 「직접 해 보기」 보물상자 — 릴 → 아이템 팝업 [열기] → 가방 칸 → 가방 단추 순으로 찾는다.
        if (_reel != null)
          return (_reelFrame, "직접 해 보기 ② 보물상자", "돌아갑니다… 멈추면 화면을 눌러서 닫으세요.");
        if (_itemPop != null) {               // 아이템 팝업의 '열기' 버튼 자리를 직접 짚어 누르게 한다.
          Button open = null;
          // The button is found by its text "열기". If that label is renamed, this step finds
          // nothing.
          foreach (var b in _itemPop.Query<Button>().ToList()) if (b.text == "열기") { open = b; break; }
          if (open != null)
            return (open, "직접 해 보기 ② 보물상자", "[열기] 를 누르세요!");
        }
        if (_sheetTitleText == "인벤토리") {            // 가방을 연 상태면 보물상자 칸을 직접 누르게 한다.
          VisualElement slot = null;
          if (_bagPane != null)
            foreach (var ai in _bagPane.Query<ItemArt>().ToList())
              if (ai.ItemId == "chest") { slot = ai.parent; break; }
          return (slot, "직접 해 보기 ② 보물상자", slot != null ? "보물상자 칸을 누르세요." : "보물상자가 안 보이면 [전체] 탭을 누르세요.");
        }
        return (_root.Q("btn-bag"), "직접 해 보기 ② 보물상자", "보물상자를 하나 드렸어요. 아래 가방 단추를 누르세요.");
      }
      return (null, "", "");
    }

    // 단계 '팝업'을 띄우거나 위치를 다시 맞춤(매 프레임). 어두운 막 4조각으로 가리킬 칸만 구멍을 낸다.
    void ShowTutStep(bool relayoutOnly = false) {
      if (_tut == null) return;
      var st = TutSteps[Mathf.Clamp(_tutStep, 0, TutSteps.Length - 1)];
      var hole = string.IsNullOrEmpty(st.target) ? null : _root.Q(st.target);          // ① 지금 구멍을 뚫을 원본 요소(있고, 해금됐으면)
      var title = st.title; var text = st.text;
      if (st.free) {                       // '직접 해 보기' — 팝업 단계는 매번 실제 화면 자리에서 구한다
        var f = TutFreeTarget(); hole = f.hole; title = f.title; text = f.text;
        // The key holds both step and text, so a text change inside one step still rebuilds the
        // card.
        var fsub = _tutStep + ":" + text;  // 한 칸 안의 팝업 전환 때도 문구를 바꾼다
        if (fsub != _tutSub) { _tutSub = fsub; relayoutOnly = false; }
        _tut.BringToFront();               // 강화 창·팝업보다 위
      }
      // Next shows on every guided step. On free steps it shows only in the upgrade step, after
      // the result and once the toast is closed. The chest step advances only through
      // TutAfterChest.
      bool canNext = !st.free || (_tutStep == TutEnhStep && _tutEnhDone && _toast == null);
      var (vw, vh) = (_root.layout.width, _root.layout.height);
      // A width of 0 or less means the target is not laid out yet, so it is treated as having no
      // hole.
      bool noHole = hole == null || hole.layout.width <= 0; // 가릴 칸이 없으면(직접 해 보기 등) 구멍 없이 둔다
      // 구멍 자리(가리킬 칸보다 6px 넓게). 구멍이 없으면 화면 가운데의 빈 자리.
      var cut = noHole ? new Rect(vw / 2, vh / 2, 0, 0) : _root.WorldToLocal(hole.worldBound);
      // Grows the cut 6px on each side. For example, 100×40 at (20,30) becomes 112×52 at (14,24).
      cut = noHole ? new Rect(vw / 2, vh / 2, 0, 0) : new Rect(cut.x - 6, cut.y - 6, cut.width + 12, cut.height + 12);

      // Free steps drop all masks so the whole real screen stays usable.
      foreach (var m in _tut.Query(null, "tut-mask").ToList()) m.style.display = st.free ? DisplayStyle.None : DisplayStyle.Flex;
      var keep = _tut.Q(null, "tut-hole"); if (keep != null) keep.style.display = (st.free || noHole) ? DisplayStyle.None : DisplayStyle.Flex;
      var masks = _tut.Query(null, "tut-mask").ToList();                    // 구멍만 비우고 둘러싸는 어두운 4조각
      // Exactly four strips are expected. Top and bottom span the full width; left and right span
      // only the hole's height. Max(0, …) stops negative sizes when the cut runs past the screen.
      if (masks.Count == 4) {
        masks[0].style.left = 0; masks[0].style.top = 0; masks[0].style.width = vw; masks[0].style.height = Mathf.Max(0, cut.y); //  위
        masks[1].style.left = 0; masks[1].style.top = cut.yMax; masks[1].style.width = vw; masks[1].style.height = Mathf.Max(0, vh - cut.yMax); //  아래
        masks[2].style.left = 0; masks[2].style.top = cut.y; masks[2].style.width = Mathf.Max(0, cut.x); masks[2].style.height = cut.height;   //  왼쪽
        masks[3].style.left = cut.xMax; masks[3].style.top = cut.y; masks[3].style.width = Mathf.Max(0, vw - cut.xMax); masks[3].style.height = cut.height; //  오른쪽
      }
      var ring = _tut.Q(null, "tut-ring");           // ② 구멍 둘레의 밝은 테두리
      ring.style.left = cut.x; ring.style.top = cut.y; ring.style.width = cut.width; ring.style.height = cut.height;
      ring.style.display = noHole ? DisplayStyle.None : DisplayStyle.Flex;
      var holeEl = _tut.Q(null, "tut-hole");            // ③ 구멍 자리 칸
      if (holeEl != null) { holeEl.style.left = cut.x; holeEl.style.top = cut.y; holeEl.style.width = cut.width; holeEl.style.height = cut.height; }

      var card = _tut.Q(null, "tut-card");                  // 설명 카드 — 단계가 바뀌어 설명이 바뀔 때만 다시 굽는다
      if (!relayoutOnly) {
        int shown = 0, total = 0;                           // 화면에 실제로 보이는 칸만 센다(건너뛰는 칸 제외)
        // Skips are re-evaluated here, so the "n / total" counter can change as controls unlock.
        for (int i = 0; i < TutSteps.Length; i++) if (!TutSkip(TutSteps[i])) { total++; if (i <= _tutStep) shown++; }
        _tut.Q<Label>(null, "tut-step").text = shown + " / " + total;
        _tut.Q<Label>(null, "tut-title").text = title;
        _tut.Q<Label>(null, "tut-body").text = text;
        var nextBtn = _tut.Q<Button>(null, "tut-next");     // 끝 단계는 '시작하기'(첫 로그인이면 닉네임 단계로 이어진다)
        nextBtn.text = _tutStep >= TutSteps.Length - 1 ? "시작하기" : "다음";
        nextBtn.style.display = canNext ? DisplayStyle.Flex : DisplayStyle.None; // '직접 해 보기'는 강화 결과를 보기 전까지 '다음'을 숨긴다
      }
      // 카드는 가리킨 칸 아래에, 화면 밖으로 넘치면 위에 둔다. 구멍이 없으면 가운데.
      float h = card.layout.height > 0 ? card.layout.height : 150;
      float y = cut.yMax + 12;
      // The card goes below the cut, or flips above it if it would pass 8px from the bottom.
      if (y + h > vh - 8) y = cut.y - 12 - h;
      // A free-step card goes to the top (y = 78) when there is no target or the target's centre
      // is below 45% of the height. Otherwise it goes to the bottom.
      if (st.free) y = noHole || cut.center.y > vh * 0.45f ? 78 : vh - h - 12;          // '직접 해 보기'는 가리킨 칸과 겹치지 않게 위 또는 아래 끝에 둔다.
      if (noHole) y = vh / 2 - h / 2;                            // 가운데
      card.style.left = 16f; card.style.width = vw - 16f * 2; card.style.top = Mathf.Max(8, y);
    }

    // 강화 단계에서 강화 결과가 나오면 '다음'을 열어 준다.
    void TutAfterEnhance() {
      // Outside the upgrade step, or with no overlay, an upgrade result is ignored.
      if (_tut == null || _tutStep != TutEnhStep) return;
      _tutEnhDone = true;
    }

    // 보물상자 단계에서 상자를 열고 나면 팝업·창을 닫고 마지막 단계로 넘어간다.
    void TutAfterChest() {
      // _tutChestSeen is cleared on every call, even when no tutorial is running.
      _tutChestSeen = false;
      if (_tut == null || _tutStep != TutChestStep) return;
      ClosePop(); CloseSheet();
      _tutStep = TutLastStep; _tutSub = "";
      ShowTutStep();
    }

    // 튜토리얼 막을 걷는다. markSeen이면 이 캐릭터는 본 것으로 기록한다.
    void EndTutorial(bool markSeen = false) {
      // The job is paused before the overlay is removed, so its callback does not keep firing.
      _tutJob?.Pause(); _tutJob = null;                 // ring 맥박 스케줄 정지(요소 Panel이 사라져도 안전)
      if (_tut != null) { _tut.RemoveFromHierarchy(); _tut = null; }
      if (markSeen) MarkTutorialSeen();
      // 튜토리얼을 끝냈는데 닉네임이 아직 없으면 닉네임 창을 0.4초 뒤에 열어 준다.
      if (markSeen && _loggedIn && !_chat.NickSet)
        _root.schedule.Execute(() => NicknameDialog(first: true)).ExecuteLater(400);
    }
  }
}
