using System;
using UnityEngine;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>
        /// 펫 합성 연출 — 고른 셋(spr: 종)이 둥지로 모여 알이 되고, 결과가 오면 새 펫이 깨어난다.
        /// r은 합치는 등급. send(서버 요청)는 연출이 0.3초 돈 뒤 보내고, 결과는 PetFuseTake로,
        /// 실패는 PetFuseFxFail로 연출에 넘어간다(PetFuseAnim.Start가 _petFuseHold/_petFuseAbort를 건다).
        /// </summary>
        void PetFuseFx(string[] spr, int r, Action send)
        {
            // 한 번에 연출 하나. 다른 연출이 떠 있으면 요청도 보내지 않는다.
            if (_gacha != null) return;
            CloseToast(); ClosePop();
            // 간단 모드는 연출 없이 보내기만 한다(결과는 토스트로).
            if (Simple) { send?.Invoke(); return; }
            new PetFuseAnim().Start(this, spr, r, send);
        }
    }
}
