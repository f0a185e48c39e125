/*
 * Draws a row of _max stars centred in the element, filling the first Stars of them gold with a
 * dark outline and the rest translucent white; flash tints the last filled star toward white.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    // n개 채운 ★을 그린다. flash≥0이면 "n번째(마지막 칸)"가 번쩍인다.
    public class StarRow : VisualElement
    {
        public float flash = -1f;   // >=0이면 마지막 채워진 ★을 이 값(0~1)으로 번쩍인다

        private int _n;
        private readonly int _max;
        /// <summary>
        /// Setting Stars requests a repaint, but flash is a plain field, so changing only flash
        /// needs its own MarkDirtyRepaint.
        /// </summary>
        public int Stars { get => _n; set { _n = value; MarkDirtyRepaint(); } }

        public StarRow(int n, int max = 5, float h = 7f)
        {
            _n = n; _max = max;
            style.height = h;
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Draw;
        }

        void Draw(MeshGenerationContext mgc)
        {
            var p = mgc.painter2D;
            var r = contentRect;
            float H = r.height, W = r.width;
            if (H <= 0 || W <= 0) return;
            // Each star is as wide as the row is tall. With height 7 and five stars, gap is 0.84
            // and total is 38.36, so the first star starts at (W - 38.36)/2, which is negative
            // when the row is narrower than that.
            float s = H;                                // ★ 높이
            float gap = Mathf.Max(0.5f, s * 0.12f);
            float total = _max * s + (_max - 1) * gap;
            float x0 = (W - total) / 2f;
            for (int i = 0; i < _max; i++)
            {
                var c = new Vector2(x0 + i * (s + gap) + s / 2f, H / 2f + s * 0.04f);
                bool lit = i < _n;
                StarPath(p, c, s * 0.52f, s * 0.23f);
                if (lit)
                {
                    Color col = new Color32(255, 194, 26, 255);
                    // A flash of 0 gives white and a flash of 1 gives the plain gold. When Stars
                    // is 0, no index equals _n - 1, so nothing flashes.
                    if (flash >= 0f && i == _n - 1) col = Color.Lerp(Color.white, col, Mathf.Clamp01(flash));
                    p.fillColor = col;
                    p.Fill(FillRule.NonZero);
                    StarPath(p, c, s * 0.52f, s * 0.23f);
                    p.strokeColor = new Color32(154, 94, 0, 255);
                    p.lineWidth = Mathf.Max(0.8f, s * 0.11f);
                    p.Stroke();
                }
                else
                {
                    p.fillColor = new Color(1, 1, 1, 0.28f);
                    p.Fill(FillRule.NonZero);
                }
            }
        }

        public static void StarPath(Painter2D p, Vector2 c, float R, float r)
        {
            p.BeginPath();
            for (int i = 0; i < 10; i++)
            {
                // The ten points alternate between outer radius R and inner radius r in 36-degree
                // steps from -90 degrees, which points up because UI y grows downward.
                float a = -Mathf.PI / 2f + i * Mathf.PI / 5f;
                float rr = (i % 2 == 0) ? R : r;
                var pt = c + new Vector2(Mathf.Cos(a) * rr, Mathf.Sin(a) * rr);
                if (i == 0) p.MoveTo(pt); else p.LineTo(pt);
            }
            p.ClosePath();
        }
    }
}
