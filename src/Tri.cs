using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    // 삼각형 파편 하나: 한 변이 size 인 정삼각형을 fill 로 칠하고 edge 로 테두리를 그린다.
    // 위치·회전·투명도는 부르는 쪽이 style 로 움직인다.
    public class Tri : VisualElement
    {
        private readonly Color _fill, _edge;

        public Tri(float size, Color fill, Color edge)
        {
            _fill = fill; _edge = edge;
            style.position = Position.Absolute;
            style.width = size; style.height = size;
            generateVisualContent += Draw;
        }

        void Draw(MeshGenerationContext mgc)
        {
            var r = contentRect;
            if (r.width <= 0 || r.height <= 0) return;
            var p = mgc.painter2D;
            p.BeginPath();
            p.MoveTo(new Vector2(r.width / 2f, 0f));
            p.LineTo(new Vector2(r.width, r.height * 0.87f));
            p.LineTo(new Vector2(0f, r.height * 0.87f));
            p.ClosePath();
            p.fillColor = _fill;
            p.Fill();
            p.strokeColor = _edge;
            p.lineWidth = 1f;
            p.Stroke();
        }
    }
}
