/*
 * Draws a screen-wide crack pattern as stroked polylines. The constructor builds eight wandering
 * spokes, each with at most one side branch, and stores them relative to Center. Setting Grow or
 * Center repaints the element. Draw reveals every polyline by the same fraction of its segments,
 * first as a wide dark pass and then as a thin bright one.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    // 화면 전체에 번지는 금: Center 에서 여덟 갈래가 구불구불 뻗고, Grow(0~1)만큼 자라 보인다.
    // 무늬는 만들 때 rnd 로 한 번 정하므로 같은 씨앗이면 같은 금이 난다.
    public class Cracks : VisualElement
    {
        private readonly Vector2[][] _lines;   // Center 기준 상대 좌표
        private Vector2 _center = new Vector2(190f, 320f);
        private float _grow;

        public Vector2 Center { get => _center; set { _center = value; MarkDirtyRepaint(); } }
        /// <summary>
        /// Clamps to 0..1 and repaints only when the clamped value actually changes.
        /// </summary>
        public float Grow { get => _grow; set { float g = Mathf.Clamp01(value); if (g != _grow) { _grow = g; MarkDirtyRepaint(); } } }

        public Cracks(System.Random rnd)
        {
            style.position = Position.Absolute;
            style.left = 0; style.top = 0; style.right = 0; style.bottom = 0;
            var lines = new List<Vector2[]>();
            for (int s = 0; s < 8; s++)
            {
                // Spokes start 45° apart, each jittered by up to ±0.25 rad; max gives each spoke a
                // length of 160 to 300 px.
                float a = s * Mathf.PI / 4f + ((float)rnd.NextDouble() - 0.5f) * 0.5f;
                var ln = new List<Vector2> { Vector2.zero };
                float len = 0f, max = 160f + (float)rnd.NextDouble() * 140f;
                while (len < max)
                {
                    float d = 16f + (float)rnd.NextDouble() * 22f;
                    a += ((float)rnd.NextDouble() - 0.5f) * 0.6f;
                    len += d;
                    // Each point lies len from the centre along the current angle rather than
                    // offset from the last point, so turns bend the spoke without shortening its
                    // outward reach.
                    ln.Add(new Vector2(Mathf.Cos(a) * len, Mathf.Sin(a) * len));
                }
                lines.Add(ln.ToArray());
                // 갈래마다 곁가지 하나
                if (ln.Count > 3)
                {
                    // fi runs from 1 to Count−2, so the branch never starts at the centre or at
                    // the tip, and it leaves at 0.5 to 1 rad off the spoke's final angle.
                    int fi = 1 + rnd.Next(ln.Count - 2);
                    float a2 = a + (rnd.Next(2) == 0 ? 1f : -1f) * (0.5f + (float)rnd.NextDouble() * 0.5f);
                    var br = new List<Vector2> { ln[fi] };
                    for (float l2 = 0f; l2 < 40f;)
                    {
                        float d = 8f + (float)rnd.NextDouble() * 10f;
                        a2 += ((float)rnd.NextDouble() - 0.5f) * 0.6f;
                        l2 += d;
                        br.Add(br[br.Count - 1] + new Vector2(Mathf.Cos(a2) * d, Mathf.Sin(a2) * d));
                    }
                    lines.Add(br.ToArray());
                }
            }
            _lines = lines.ToArray();
            generateVisualContent += Draw;
        }

        void Draw(MeshGenerationContext mgc)
        {
            if (_grow <= 0f) return;
            var p = mgc.painter2D;
            p.lineCap = LineCap.Round; p.lineJoin = LineJoin.Round;
            // 어두운 그림자 위에 밝은 금
            for (int pass = 0; pass < 2; pass++)
            {
                p.strokeColor = pass == 0 ? new Color(0f, 0f, 0f, 0.5f) : new Color(1f, 1f, 1f, 0.85f);
                p.lineWidth = pass == 0 ? 4f : 1.5f;
                foreach (var ln in _lines)
                {
                    // With 11 points and Grow 0.35, total is 3.5, so three whole segments are
                    // drawn, then half of the fourth.
                    float total = (ln.Length - 1) * _grow;
                    int whole = (int)total;
                    p.BeginPath();
                    p.MoveTo(_center + ln[0]);
                    for (int i = 1; i <= whole && i < ln.Length; i++) p.LineTo(_center + ln[i]);
                    // At Grow 1, whole is the last index, so no partial segment is added.
                    if (whole + 1 < ln.Length) p.LineTo(_center + Vector2.Lerp(ln[whole], ln[whole + 1], total - whole));
                    p.Stroke();
                }
            }
        }
    }
}
