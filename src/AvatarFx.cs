/*
 * Builds the animated profile element for the special numbers 20–22 and the sponsor numbers 30–33.
 * The constructor loads Resources/avatars/<n> as a contained background and always registers Draw,
 * which paints four pulsing sparkles over it. When the texture is missing, Draw also paints a
 * DrawMiner face under them. When animate is true, a job scheduled every 33 ms updates _t, bobs
 * the element up and down and requests a repaint. Draw reads _t, so with animate false the
 * sparkles stay frozen at _t = 0.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    // 움직이는 프로필(스페셜 20~22, 후원자 전용 30~33). Resources/avatars/<n> 그림 위로 반짝이가 돈다.
    // animate 가 false(간단 모드)면 멈춘 그림만 보인다.
    public class AvatarFx : VisualElement
    {
        public static readonly int[] Special = { 20, 21, 22 };
        public static readonly int[] Sponsor = { 30, 31, 32, 33 };

        /// <summary>
        /// True for either list, so sponsor numbers count as animated avatars too.
        /// </summary>
        public static bool Is(int n) => System.Array.IndexOf(Special, n) >= 0 || IsSponsor(n);
        public static bool IsSponsor(int n) => System.Array.IndexOf(Sponsor, n) >= 0;

        public static string NameOf(int n)
        {
            switch (n)
            {
                case 20: return "새끼 용";
                case 21: return "프리즘 정령";
                case 22: return "두더지 왕";
                case 30: return "별빛 광부";
                case 31: return "벚꽃 고양이";
                case 32: return "오로라 여우";
                case 33: return "해파리 정령";
                default: return "";
            }
        }

        public static Color BgOf(int n)
        {
            switch (n)
            {
                case 20: return new Color32(0xFF, 0xD6, 0xC2, 255);
                case 21: return new Color32(0xE4, 0xDD, 0xFF, 255);
                case 22: return new Color32(0xE8, 0xD5, 0xB9, 255);
                // Every number other than 20–22, including all sponsor numbers, gets the same
                // background colour.
                default: return new Color32(0x14, 0x1C, 0x36, 255);
            }
        }

        // 반짝이 색: 후원자는 금빛, 스페셜은 흰빛
        private readonly int _n;
        /// <summary>
        /// Decides in Draw whether a fallback miner face is painted under the sparkles.
        /// </summary>
        private readonly bool _hasTex;
        /// <summary>
        /// Holds the seconds since construction and is written only by the scheduled job.
        /// </summary>
        private float _t;

        public AvatarFx(int n, float size, bool animate)
        {
            _n = n;
            style.width = size; style.height = size;
            style.flexShrink = 0;
            pickingMode = PickingMode.Ignore;
            var tex = Resources.Load<Texture2D>("avatars/" + n);
            _hasTex = tex != null;
            if (_hasTex)
            {
                style.backgroundImage = new StyleBackground(tex);
                style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Contain));
            }
            generateVisualContent += Draw;
            if (!animate) return;
            float t0 = Time.realtimeSinceStartup;
            // 패널에서 떨어져 있는 동안 예약 작업은 쉬었다가 다시 붙으면 이어서 돈다.
            schedule.Execute(() =>
            {
                _t = Time.realtimeSinceStartup - t0;
                // The bob is ±3 % of size with a period of 2π/2.4, about 2.6 s; at size 48 it
                // moves up to 1.44 px.
                style.translate = new Translate(0, Mathf.Sin(_t * 2.4f) * size * 0.03f);
                // A translate change alone does not rerun generateVisualContent, and the sparkles
                // depend on _t, so the repaint is requested by hand.
                MarkDirtyRepaint();
            }).Every(33);
        }

        void Draw(MeshGenerationContext mgc)
        {
            var r = contentRect;
            float s = Mathf.Min(r.width, r.height);
            if (s <= 0) return;
            var p = mgc.painter2D;
            // The hat hue comes from the number: 20 gives 2.74 % 1 = 0.74, and 21 gives 0.877.
            if (!_hasTex) AvatarArt.DrawMiner(p, r, Color.HSVToRGB((_n * 0.137f) % 1f, 0.7f, 0.9f));
            Color spark = IsSponsor(_n) ? new Color(1f, 0.85f, 0.35f) : Color.white;
            for (int i = 0; i < 4; i++)
            {
                // 네 개의 반짝이가 서로 다른 박자로 깜박인다
                float a = 0.5f + 0.5f * Mathf.Sin(_t * 3f + i * 1.7f);
                // a swings between 0 and 1; below 0.2 a sparkle is skipped, so each one vanishes
                // for part of its cycle.
                if (a < 0.2f) continue;
                // Positions depend only on i and stay between 15 % and 85 % of the rect; sparkle 0
                // sits at x 0.22, y 0.36, and sparkle 1 at x 0.479, y 0.787.
                float x = r.x + r.width * (0.15f + 0.7f * ((i * 0.37f + 0.1f) % 1f));
                float y = r.y + r.height * (0.15f + 0.7f * ((i * 0.61f + 0.3f) % 1f));
                p.fillColor = new Color(spark.r, spark.g, spark.b, a);
                // The radius grows with brightness, up to 3.5 % of the smaller side.
                p.BeginPath(); p.Arc(new Vector2(x, y), s * 0.035f * a, Angle.Degrees(0f), Angle.Degrees(360f)); p.Fill();
            }
        }
    }
}
