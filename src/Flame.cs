/*
 * Draws a small animated fire: flame tongues in two coloured layers, with lightning zigzags
 * flickering across them. Each tongue's position, height and phase, and each bolt's position and
 * phase, are drawn from the passed Random once in the constructor and never change. After that,
 * only T moves the picture: setting it stores the time and asks for a repaint, and Draw turns that
 * time into the flicker, sway and bolt visibility.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    // 100×68 칸에서 일렁이는 불길과 그 사이를 튀는 전격. T(초)를 넣을 때마다 다시 그린다.
    public class Flame : VisualElement
    {
        const int Tongues = 9, Bolts = 3;
        private readonly float[] _x = new float[Tongues], _h = new float[Tongues], _ph = new float[Tongues];
        private readonly float[] _bx = new float[Bolts], _bph = new float[Bolts];
        private float _t;

        public float T { get => _t; set { _t = value; MarkDirtyRepaint(); } }

        public Flame(System.Random rnd)
        {
            style.position = Position.Absolute;
            style.width = 100f; style.height = 68f;
            for (int i = 0; i < Tongues; i++)
            {
                // Tongues sit on an even grid from x = 8 to 92, with a step of 84 / 8 = 10.5, each
                // shifted by up to ±3 px. For example, tongue 4 lands near 8 + 42 = 50.
                _x[i] = 8f + i * (84f / (Tongues - 1)) + ((float)rnd.NextDouble() - 0.5f) * 6f;
                // Base heights fall between 26 and 56 px, so the tallest tongue at full flicker
                // stays inside the 68 px box.
                _h[i] = 26f + (float)rnd.NextDouble() * 30f;
                _ph[i] = (float)rnd.NextDouble() * 6.28f;
            }
            for (int i = 0; i < Bolts; i++)
            {
                _bx[i] = 15f + (float)rnd.NextDouble() * 70f;
                _bph[i] = (float)rnd.NextDouble() * 6.28f;
            }
            generateVisualContent += Draw;
        }

        void Draw(MeshGenerationContext mgc)
        {
            var p = mgc.painter2D;
            // Tongues and bolts grow upward from the bottom edge of the element.
            float baseY = 68f;
            // 바깥 짙은 빨강, 안쪽 주황 — 혀마다 제 박자로 일렁인다
            for (int pass = 0; pass < 2; pass++)
            {
                p.fillColor = pass == 0 ? new Color(0.62f, 0.06f, 0.02f, 0.85f) : new Color(1f, 0.45f, 0.08f, 0.8f);
                // The second pass repeats every tongue at 60% height and width, so the orange core
                // sits inside the red outline.
                float k = pass == 0 ? 1f : 0.6f;
                for (int i = 0; i < Tongues; i++)
                {
                    // Gives a height factor between 0.5 and 1.0 that pulses about 1.75 times a
                    // second, offset per tongue by its phase.
                    float flick = 0.75f + 0.25f * Mathf.Sin(_t * 11f + _ph[i]);
                    float h = _h[i] * flick * k, w = 9f * k;
                    float sway = Mathf.Sin(_t * 7f + _ph[i] * 1.3f) * 4f;
                    p.BeginPath();
                    p.MoveTo(new Vector2(_x[i] - w, baseY));
                    // Each tongue is two quadratic curves: from the base left to a tip pushed
                    // sideways by the sway, then back down to the base right.
                    p.QuadraticCurveTo(new Vector2(_x[i] - w * 0.8f, baseY - h * 0.55f), new Vector2(_x[i] + sway, baseY - h));
                    p.QuadraticCurveTo(new Vector2(_x[i] + w * 0.8f, baseY - h * 0.55f), new Vector2(_x[i] + w, baseY));
                    p.ClosePath();
                    p.Fill();
                }
            }
            // 전격: 짧게 번쩍이는 꺾은선
            p.strokeColor = new Color(0.75f, 0.9f, 1f, 0.95f);
            p.lineWidth = 1.4f;
            for (int i = 0; i < Bolts; i++)
            {
                // A bolt shows only while this sine is at least 0.6, which is about 30% of each
                // cycle of roughly 0.37 s, so it reads as a brief flash.
                if (Mathf.Sin(_t * 17f + _bph[i]) < 0.6f) continue;
                float x = _bx[i], y = baseY - 6f;
                p.BeginPath(); p.MoveTo(new Vector2(x, y));
                for (int s = 1; s <= 4; s++)
                {
                    // The zigzag alternates -5 px and +5 px with a ±2 px wobble, while each of the
                    // four steps climbs 11 px. The bolt therefore rises 44 px, from y = 62 to y =
                    // 18.
                    x += ((s & 1) == 0 ? 5f : -5f) + Mathf.Sin(_t * 23f + s + _bph[i]) * 2f;
                    y -= 11f;
                    p.LineTo(new Vector2(x, y));
                }
                p.Stroke();
            }
        }
    }
}
