/*
 * A gold rounded-rectangle border laid over the whole parent through absolute zero insets. Each
 * repaint strokes the border, then a pale 40° arc at an angle taken from _t. With animate off, _t
 * stays 0 and the arc sits still at 0°. With animate on, a scheduled task about every 33 ms sets
 * _t to the seconds since construction and repaints, so the arc circles once every 2.5 s.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    // 후원자 프로필의 금빛 테두리. 부모 칸을 꽉 채워 둥근 테두리를 그리고, animate 면 빛이 테두리를 따라 돈다.
    public class SponsorRing : VisualElement
    {
        private float _t;

        public SponsorRing(bool animate)
        {
            AddToClassList("sponsor-ring");
            pickingMode = PickingMode.Ignore;
            style.position = Position.Absolute;
            style.left = 0; style.top = 0; style.right = 0; style.bottom = 0;
            generateVisualContent += Draw;
            if (!animate) return;
            float t0 = Time.realtimeSinceStartup;
            // 패널에서 떨어져 있는 동안 예약 작업은 쉬었다가 다시 붙으면 이어서 돈다.
            schedule.Execute(() =>
            {
                _t = Time.realtimeSinceStartup - t0;
                MarkDirtyRepaint();
            }).Every(33);
        }

        void Draw(MeshGenerationContext mgc)
        {
            var r = contentRect;
            if (r.width <= 0 || r.height <= 0) return;
            var p = mgc.painter2D;
            // The stroke is 6% of the shorter side, at least 1.5 px.
            float w = Mathf.Max(1.5f, Mathf.Min(r.width, r.height) * 0.06f);
            // For a 50×50 ring, w = 3 and rad = 20 − 1.5 = 18.5.
            float rad = Mathf.Min(r.width, r.height) * 0.4f - w / 2f;
            Color gold = new Color32(0xF5, 0xC2, 0x42, 255);
            p.strokeColor = gold; p.lineWidth = w;
            // Insetting by half the stroke width keeps the whole line inside the element's rect.
            RoundRect(p, r, w / 2f, rad);
            p.Stroke();
            // 테두리를 도는 빛 — 2.5초에 한 바퀴
            float a = (_t / 2.5f) % 1f * 360f;
            var c = new Vector2(r.width / 2f, r.height / 2f);
            p.strokeColor = new Color(1f, 1f, 0.9f, 0.85f);
            p.BeginPath();
            // The glow follows a circle centred in the element, with radius equal to half the
            // shorter side less half the stroke.
            p.Arc(c, Mathf.Min(r.width, r.height) / 2f - w / 2f, Angle.Degrees(a), Angle.Degrees(a + 40f));
            p.Stroke();
        }

        static void RoundRect(Painter2D p, Rect r, float inset, float rad)
        {
            float x0 = r.x + inset, y0 = r.y + inset, x1 = r.xMax - inset, y1 = r.yMax - inset;
            // Caps the radius at half the inner box so opposite corners never overlap, and keeps
            // it from going negative on tiny rects.
            rad = Mathf.Max(0f, Mathf.Min(rad, (x1 - x0) / 2f, (y1 - y0) / 2f));
            p.BeginPath();
            // Starts just past the top-left corner; each ArcTo then rounds one corner, going
            // clockwise.
            p.MoveTo(new Vector2(x0 + rad, y0));
            p.ArcTo(new Vector2(x1, y0), new Vector2(x1, y1), rad);
            p.ArcTo(new Vector2(x1, y1), new Vector2(x0, y1), rad);
            p.ArcTo(new Vector2(x0, y1), new Vector2(x0, y0), rad);
            p.ArcTo(new Vector2(x0, y0), new Vector2(x1, y0), rad);
            p.ClosePath();
        }
    }
}
