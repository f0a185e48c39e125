using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI
    {
        /// <summary>
        /// 깨진 조각 하나 — 텍스처, 그 조각을 그리는 요소, 회전축(sx, sy, 조각 격자 좌표),
        /// 날아가는 방향(vx, vy)과 회전 속도(w). 요소는 만든 쪽이 나중에 채우므로 클래스다.
        /// </summary>
        sealed class FxShard
        {
            public Texture2D tex;
            public VisualElement el;
            public float sx, sy, vx, vy, w;
        }

        /// <summary>
        /// 틀 위의 금 한 줄 — 단계 st(1~3)에서 그 단계 진행도가 t를 넘으면 (x1, y1)에서 (x2, y2)로
        /// 자라고, 굵기는 밑동 w1에서 끝 w2로 변한다. 좌표는 틀 기준.
        /// </summary>
        struct FxCrack { public int st; public float t, x1, y1, x2, y2, w1, w2; }
    }
}
