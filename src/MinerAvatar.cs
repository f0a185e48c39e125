using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    // 머리줄의 광부 얼굴: 지금 층의 존 그림(FloorArt)을 바탕으로 깔고 그 위에 광부를 그린다.
    public class MinerAvatar : VisualElement
    {
        private int _floor;

        public MinerAvatar()
        {
            AddToClassList("miner-avatar");
            pickingMode = PickingMode.Ignore;
            style.flexGrow = 1;
            style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Cover));
            generateVisualContent += mgc => AvatarArt.DrawMiner(mgc.painter2D, contentRect, new Color32(0xF5, 0xB7, 0x00, 255));
            SetFloor(1);
        }

        /// <summary>Shows the zone art of floor n behind the miner.</summary>
        public void SetFloor(int n)
        {
            if (n == _floor) return;
            _floor = n;
            var t = FloorArt.Tex(n);
            style.backgroundImage = t != null ? new StyleBackground(t) : new StyleBackground((Texture2D)null);
        }
    }
}
