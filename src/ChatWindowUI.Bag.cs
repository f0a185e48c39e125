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
        // 마지막으로 누른 자리(루트 기준) — 상세창을 손가락 옆에 편다.
        Vector2 _downPos;

        // 인벤토리 착용 칸 한 줄(곡괭이·목걸이·장갑 / 투구·벨트·신발).
        VisualElement Doll(EquipSlot[] slots) => new BagView { owner = this }.SlotColumn(slots);

        // 가방 칸 i가 지금 낀 장비와 같은 것이면 1, 아니면 0 — 정렬에서 낀 것을 앞에 둔다.
        int BagEquipped(int i)
        {
            var st = i >= 0 && i < _s.bag.Count ? _s.bag[i] : null;
            var d = st == null ? null : Items.Get(st.id);
            if (d == null || d.Kind != ItemKind.Equip) return 0;
            return _s.GetEquipped(d.Slot) == st.id ? 1 : 0;
        }

        // 길게 누르기 — 0.5초 동안 떼지 않고 벗어나지 않으면 act를 부른다.
        void LongHoldStart(VisualElement el, Action act)
        {
            bool up = false;
            EventCallback<PointerUpEvent> onUp = _ => up = true;
            EventCallback<PointerLeaveEvent> onLeave = _ => up = true;
            el.RegisterCallback(onUp);
            el.RegisterCallback(onLeave);
            el.schedule.Execute(() =>
            {
                el.UnregisterCallback(onUp);
                el.UnregisterCallback(onLeave);
                if (!up && el.panel != null) act?.Invoke();
            }).ExecuteLater(500);
        }

        // 별표(즐겨찾기)는 서버의 잠금 표시를 쓴다 — 잠긴 칸에 자물쇠 배지가 붙고 일괄 판매에서 빠진다.
        bool IsStarCell(int at) => at >= 0 && at < _s.bag.Count && _s.bag[at] != null && _s.bag[at].@lock;

        void StarCell(int at)
        {
            if (at < 0 || at >= _s.bag.Count || _s.bag[at] == null) return;
            bool on = _s.bag[at].@lock;
            Act(() => _chat.Lock(at, !on), OpenBag);
        }

        // 길게 눌러 고른 칸 — 무엇을 했는지 한 줄 남기고 pick(at)을 부른다.
        void LongHoldPick(int at, string label, Action<int> pick)
        {
            if (at < 0 || at >= _s.bag.Count || _s.bag[at] == null) return;
            Sys(Items.NameOf(_s.bag[at].id) + " — " + label);
            pick?.Invoke(at);
        }

        // 상자 구성품 한 묶음 — 제목 한 줄, 그 아래 후보마다 그림·이름·확률. special은 스페셜 장비 몫.
        void Sec(string title, IList<string> ids, IList<float> pcts, float special, VisualElement pop)
        {
            var h = new Label(title);
            h.AddToClassList("opt-title");
            pop.Add(h);
            var grid = new VisualElement();
            grid.AddToClassList("gc-row");
            grid.style.flexWrap = Wrap.Wrap;
            grid.style.justifyContent = Justify.FlexStart;
            void Cell(string id, float? pct)
            {
                var cell = new VisualElement();
                cell.style.alignItems = Align.Center;
                cell.style.width = 64f;
                cell.style.marginRight = 4f;
                cell.style.marginBottom = 4f;
                cell.Add(new ItemArt(id, 28f));
                var nm = new Label(Items.NameOf(id));
                nm.AddToClassList("item-meta");
                nm.style.whiteSpace = WhiteSpace.Normal;
                nm.style.unityTextAlign = TextAnchor.MiddleCenter;
                cell.Add(nm);
                // Without chest info from the server the share is left out.
                if (pct.HasValue)
                {
                    var pl = new Label(Pct(pct.Value));
                    pl.AddToClassList("chest-pct");
                    cell.Add(pl);
                }
                grid.Add(cell);
            }
            for (int i = 0; i < ids.Count; i++)
                Cell(ids[i], pcts == null ? (float?)null : (i < pcts.Count ? pcts[i] : 0f));
            if (special > 0f) Cell(Items.Unknown(Rarity.스페셜), special);
            pop.Add(grid);
        }

        // 펫 합성 연출이 도는 중(결과를 기다리거나 보여 주는 중)인가.
        bool PetFuseFxRunning => _gacha != null && _petFuseAbort != null;

        // 펫 합성 요청이 실패했다 — 돌던 연출을 접는다(한 번만).
        void PetFuseFxFail()
        {
            if (!PetFuseFxRunning) return;
            var f = _petFuseAbort;
            f?.Invoke();
        }

        // 파견 카운트다운 종류(Cd의 kind): 글씨 / 줄어드는 막대 / 차오르는 막대.
        const int CdMain = 0;
        static class CdPath
        {
            public const int Drain = 1;
            public const int W = 2;
        }

        // 감쇠 진동으로 0→1에 닿는 곡선: 1 − e^(−k·t)·cos(w·t). k 2.3, w 1.15면 살짝 넘쳤다가 돌아온다.
        static float SmoothDamp(float t, float k, float w)
        {
            if (t <= 0f) return 0f;
            return 1f - Mathf.Exp(-k * t) * Mathf.Cos(w * t);
        }

        // 룰렛 감기·감속 한 프레임. 감속 거리 안으로 들어오면 (1−k)^5 곡선으로 _reelEnd에 멈춘다.
        void ReelMotionStep()
        {
            if (_reel == null || _reel.panel == null || _reelStrip == null) { _reelJob?.Pause(); return; }
            float now = Time.realtimeSinceStartup;
            // dt is capped so a stalled frame does not jump the strip.
            float dt = Mathf.Min(0.05f, now - _reelLast);
            _reelLast = now;
            if (!_reelDecel)
            {
                _reelX += ReelSpeed * dt;
                if (_reelEnd - _reelX > _reelDecelDist) { ReelPlace(_reelX, ReelSpeed, true); return; }
                // Decel starts here. Over _reelDur the quintic ease-out starts at 5·D/dur, which is
                // ReelSpeed when D is the decel distance, so the speed does not jump.
                _reelDecel = true;
                _reelStart = _reelX;
                _reelT0 = now;
            }
            float k = Mathf.Clamp01((now - _reelT0) / Mathf.Max(0.01f, _reelDur));
            float dist = _reelEnd - _reelStart;
            float x = _reelStart + dist * OutCubic5(k);
            float speed = Mathf.Abs(5f * dist / Mathf.Max(0.01f, _reelDur) * Mathf.Pow(1f - k, 4f));
            _reelX = x;
            ReelPlace(x, speed, true);
            if (k < 1f || _reelVerified) return;
            // 멈췄다 — 한 번만 결과 카드를 띄우고 기다리던 쪽에 알린다.
            _reelVerified = true;
            _reelJob?.Pause();
            ReelFinish(_reelLanding, _reelLandTarget, _reelLandReward, _reelLandCol, _reelLandRar);
            var done = _reelDone; _reelDone = null;
            done?.Invoke();
        }
    }
}
