using System.Collections.Generic;
using TalleNo.Core;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        // ============================ 상자 결과 ============================

        // 여러 개를 연 결과 — 목록 알림. 닫으면 more(전체 목록 등)가 이어진다.
        void ChestReveal(string title, List<string> rows, System.Action more = null)
        {
            var lines = new List<ToastLine>();
            if (rows != null)
                foreach (var r in rows) lines.Add(new ToastLine(r, Color.white));
            Toast(title, null, true, null, null, 0, lines);
            // Toast shows nothing while the sheet is closed; then there is nothing to chain on.
            if (_toast != null) _afterToast = more;
        }

        // 한 개를 연 결과. 룰렛이 돌았으면 룰렛이 이미 축하했으니 알림만 띄운다.
        void ChestReveal2(string id, string name, bool reeled)
        {
            var rar = Items.RarityOf(id);
            Toast(name, Rarities.Name(rar), true, Rarities.Color(rar), id, reeled ? 0 : -1);
        }

        // ============================ 골드 상자 ============================

        bool GoldChestFxRunning => _gacha != null && _gacha.ClassListContains("goldfx");

        // 골드 상자 연출이 떠 있으면 결과를 연출에 넘긴다(act별 자리). 넘겼으면 true.
        bool GoldChestFxTake(GoldChestResult r)
        {
            if (r == null || !GoldChestFxRunning) return false;
            if (r.act == "double") _gcDouble = r;
            else if (r.act == "take") _gcTake = r;
            else _gcOpen = r;
            return true;
        }

        // ============================ 세 장 중 하나 ============================

        // 세 장 뽑기 화면 — 덱을 섞어 세 장을 나눠 주고(StartFlips), 카드를 뒤집어 본 뒤 하나를 고른다.
        // resumed(접속 전에 열어 둔 상자)나 간단한 모드면 섞는 연출 없이 바로 뒤집기부터.
        void Pick3Screen(string[] cands, bool resumed)
        {
            if (_root == null || cands == null || cands.Length == 0) return;
            Pick3Close();
            CloseToast(); ClosePop();
            _pick3Cands = cands;
            _pick3Done = _pick3Sent = false;
            _pick3Ready = _pick3AllUp = false;
            _pick3Flipped = 0; _pick3Sel = -1;
            _pick3Intro = false; _pick3IntroSkip = null;

            _pick3Dim = new VisualElement { pickingMode = PickingMode.Ignore };
            _pick3Dim.AddToClassList("p3-dim");
            _pick3Dim.style.position = Position.Absolute;
            _pick3Dim.style.left = 0; _pick3Dim.style.top = 0; _pick3Dim.style.right = 0; _pick3Dim.style.bottom = 0;
            _pick3Dim.style.backgroundColor = new Color(0.016f, 0.024f, 0.047f, 0.86f);
            _root.Add(_pick3Dim);

            var over = new VisualElement();
            over.AddToClassList("p3-over");
            over.style.position = Position.Absolute;
            over.style.left = 0; over.style.top = 0; over.style.right = 0; over.style.bottom = 0;
            over.style.alignItems = Align.Center; over.style.justifyContent = Justify.Center;
            _pick3 = over;
            var pick = new Pick3Scope { owner = this, over = over, cands = cands };

            _pick3Cap = new Label(Items.NameOf(_pick3Chest ?? "chest_pick")); _pick3Cap.AddToClassList("p3-cap");
            _pick3Cap.pickingMode = PickingMode.Ignore;
            over.Add(_pick3Cap);
            _pick3Sub = new Label(resumed ? "열어 둔 상자예요 · " + cands.Length + "장 중 하나를 가져요" : cands.Length + "장 중 하나를 가져요");
            _pick3Sub.AddToClassList("p3-sub"); _pick3Sub.pickingMode = PickingMode.Ignore;
            over.Add(_pick3Sub);

            var row = new VisualElement();
            row.AddToClassList("p3-row");
            row.style.flexDirection = FlexDirection.Row; row.style.justifyContent = Justify.Center;
            over.Add(row);
            pick.row = row;
            _pick3Cards = new VisualElement[cands.Length];
            for (int i = 0; i < cands.Length; i++)
            {
                var card = Pick3BackCard();
                // StartFlips shows the cards once they are dealt.
                card.style.opacity = 0f;
                var click = new Pick3CardClick { card = card, at = i, pick = pick };
                card.RegisterCallback<ClickEvent>(click.OnClick);
                row.Add(card);
                _pick3Cards[i] = card;
            }

            _pick3Hint = new Label(resumed || Simple ? "" : "카드를 섞는 중…"); _pick3Hint.AddToClassList("p3-hint");
            _pick3Hint.pickingMode = PickingMode.Ignore;
            over.Add(_pick3Hint);
            _pick3Ok = new Button(pick.OnConfirm) { text = "이걸로 할래요" };
            _pick3Ok.AddToClassList("p3-ok");
            // Pick3Select shows it once a face-up card is chosen.
            _pick3Ok.style.display = DisplayStyle.None;
            over.Add(_pick3Ok);

            over.RegisterCallback<ClickEvent>(pick.OnOverClick);
            over.RegisterCallback<PointerDownEvent>(pick.OnPointerDown);
            _root.Add(over);
            if (Simple || resumed) pick.StartFlips();
            else row.RegisterCallback<GeometryChangedEvent>(pick.OnRowLayout);
        }
    }
}
