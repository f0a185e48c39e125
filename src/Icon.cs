/*
 * Monochrome line icons drawn from point lists on a 24-unit grid. An Icon fixes its kind and
 * square size at construction, then on each repaint Draw scales the grid into the content rect and
 * runs the drawing case for its kind. Three local helpers, Line, Shape and Circle, share the
 * painter, scale and offset set up at the top of Draw. Changing Tint only recolours the icon,
 * through a repaint.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    /// <summary>
    /// Each value needs a case in the switch in Icon.Draw. A value without one produces an empty
    /// element, since the switch has no default.
    /// </summary>
    public enum IconKind
    {
        Anvil, Cart, Check, ChevronDown, ChevronUp, Flame, Gear, Guild, Inventory, Lock, Mask, Megaphone, Menu,
        MenuAlerts, MenuChannel, MenuCodex, MenuInquiry, MenuNotes, MenuNotify, MenuRank, MenuSettings, MenuStats,
        Mine, Party, Paw, Person, Plus, Podium, Quest, Search, Shop, WinClose, WinMin
    }

    // 선으로 그리는 단색 아이콘 (24×24 격자 기준). Tint를 바꾸면 다시 그린다.
    public class Icon : VisualElement
    {
        public IconKind Kind { get; }
        /// <summary>
        /// Colour used until Tint is assigned. It is applied to both stroke and fill.
        /// </summary>
        private Color _tint = new Color32(0x33, 0x41, 0x4D, 0xFF);
        public Color Tint { get => _tint; set { _tint = value; MarkDirtyRepaint(); } }

        public Icon(IconKind kind, float size)
        {
            Kind = kind;
            AddToClassList("icon");
            style.width = size; style.height = size;
            // Without this, a crowded flex row could squeeze the icon below its requested size and
            // distort the square grid.
            style.flexShrink = 0;
            // Lets pointer events pass through to whatever the icon sits on, such as a button.
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Draw;
        }

        void Draw(MeshGenerationContext mgc)
        {
            var r = contentRect;
            // Before layout the rect can be empty. Skipping avoids a zero scale and degenerate
            // paths.
            if (r.width <= 0 || r.height <= 0) return;
            var p = mgc.painter2D;
            // Uses the shorter side so the grid stays square. For a 48×32 rect, k = 32 / 24 ≈
            // 1.33.
            float k = Mathf.Min(r.width, r.height) / 24f;
            // Centres the scaled grid in the leftover space. In the 48×32 case o = (8, 0), so grid
            // point (12, 12) maps to (24, 16).
            var o = new Vector2((r.width - 24f * k) / 2f, (r.height - 24f * k) / 2f);
            Vector2 P(float x, float y) => o + new Vector2(x * k, y * k);
            p.strokeColor = _tint; p.fillColor = _tint;
            // The stroke is 2 grid units wide but never thinner than 1 px. At a 12 px icon, k =
            // 0.5 gives exactly 1.
            p.lineWidth = Mathf.Max(1f, 2f * k);
            // Round caps and joins keep short strokes and sharp polyline corners from looking
            // clipped at small sizes.
            p.lineCap = LineCap.Round; p.lineJoin = LineJoin.Round;

            void Line(params float[] xy)
            {
                p.BeginPath(); p.MoveTo(P(xy[0], xy[1]));
                // Reads coordinates as x,y pairs. A trailing unpaired value would be ignored.
                for (int i = 2; i + 1 < xy.Length; i += 2) p.LineTo(P(xy[i], xy[i + 1]));
                p.Stroke();
            }
            void Shape(bool fill, params float[] xy)
            {
                p.BeginPath(); p.MoveTo(P(xy[0], xy[1]));
                for (int i = 2; i + 1 < xy.Length; i += 2) p.LineTo(P(xy[i], xy[i + 1]));
                // Closes back to the first point, so outlines do not need to repeat it.
                p.ClosePath();
                if (fill) p.Fill(); else p.Stroke();
            }
            void Circle(float x, float y, float rad, bool fill)
            {
                // The radius is in grid units and scales with k like the points.
                p.BeginPath(); p.Arc(P(x, y), rad * k, Angle.Degrees(0f), Angle.Degrees(360f));
                if (fill) p.Fill(); else p.Stroke();
            }

            switch (Kind)
            {
                case IconKind.Check: Line(5, 12.5f, 10, 17.5f, 19, 7); break;
                case IconKind.Plus: Line(12, 5, 12, 19); Line(5, 12, 19, 12); break;
                case IconKind.ChevronDown: Line(6, 9, 12, 15, 18, 9); break;
                case IconKind.ChevronUp: Line(6, 15, 12, 9, 18, 15); break;
                case IconKind.WinMin: Line(6, 12, 18, 12); break;
                case IconKind.WinClose: Line(6, 6, 18, 18); Line(18, 6, 6, 18); break;
                case IconKind.Menu: Line(5, 7, 19, 7); Line(5, 12, 19, 12); Line(5, 17, 19, 17); break;
                // A filled body below an open shackle polyline that rises from y = 11 to y = 4.
                case IconKind.Lock: Shape(true, 5, 11, 19, 11, 19, 21, 5, 21); Line(8, 11, 8, 7, 12, 4, 16, 7, 16, 11); break;
                case IconKind.Search: Circle(10.5f, 10.5f, 6f, false); Line(15, 15, 20, 20); break;
                case IconKind.Mine: Line(4, 10, 12, 5, 20, 10); Line(12, 5, 12, 20); Line(6, 20, 18, 20); break;   // 곡괭이
                case IconKind.Anvil: Shape(true, 3, 7, 21, 7, 17, 12, 15, 12, 15, 16, 18, 20, 6, 20, 9, 16, 9, 12, 7, 12); break;
                case IconKind.Inventory: Shape(false, 5, 8, 19, 8, 19, 20, 5, 20); Line(9, 8, 9, 5, 15, 5, 15, 8); Line(5, 13, 19, 13); break;
                case IconKind.Paw: Circle(12, 15, 4.5f, true); Circle(6, 10, 2f, true); Circle(10, 6, 2f, true); Circle(14, 6, 2f, true); Circle(18, 10, 2f, true); break;
                case IconKind.Flame: Shape(true, 12, 3, 17, 10, 18, 15, 15, 20, 9, 20, 6, 15, 8, 10, 10, 12); break;
                case IconKind.Cart: Shape(false, 4, 8, 20, 8, 18, 16, 6, 16); Circle(8, 19, 1.6f, true); Circle(16, 19, 1.6f, true); break;
                case IconKind.Shop: Shape(false, 4, 9, 20, 9, 19, 20, 5, 20); Line(4, 9, 6, 4, 18, 4, 20, 9); Line(10, 20, 10, 14, 14, 14, 14, 20); break;
                case IconKind.Guild: Line(6, 21, 6, 4); Shape(true, 6, 4, 18, 7, 6, 11); break;   // 깃발
                case IconKind.Quest: Shape(false, 6, 3, 18, 3, 18, 21, 6, 21); Line(9, 8, 15, 8); Line(9, 12, 15, 12); Line(9, 16, 13, 16); break;
                case IconKind.Mask: Shape(true, 3, 9, 21, 9, 20, 15, 14, 15, 12, 13, 10, 15, 4, 15); break;
                case IconKind.Megaphone: Shape(true, 4, 10, 9, 10, 18, 5, 18, 19, 9, 14, 4, 14); Line(8, 14, 10, 20); break;
                case IconKind.Party: Shape(true, 4, 20, 9, 7, 17, 15); Line(13, 6, 14, 3); Line(17, 9, 21, 8); Line(16, 4, 19, 3); break;
                // An outlined ring with a filled hub, four straight spokes and four diagonal ones.
                case IconKind.Gear: Circle(12, 12, 6f, false); Circle(12, 12, 2.2f, true); Line(12, 2, 12, 5); Line(12, 19, 12, 22); Line(2, 12, 5, 12); Line(19, 12, 22, 12); Line(5, 5, 7, 7); Line(17, 17, 19, 19); Line(19, 5, 17, 7); Line(5, 19, 7, 17); break;
                case IconKind.Person: Circle(12, 8, 4f, true); Shape(true, 4, 21, 6, 15, 18, 15, 20, 21); break;
                case IconKind.Podium: Shape(true, 9, 6, 15, 6, 15, 20, 9, 20); Shape(true, 3, 11, 9, 11, 9, 20, 3, 20); Shape(true, 15, 14, 21, 14, 21, 20, 15, 20); break;
                case IconKind.MenuStats: Line(4, 20, 20, 20); Line(7, 20, 7, 13); Line(12, 20, 12, 6); Line(17, 20, 17, 10); break;
                case IconKind.MenuRank: Shape(false, 6, 4, 18, 4, 17, 10, 12, 13, 7, 10); Line(12, 13, 12, 18); Line(8, 20, 16, 20); break;
                case IconKind.MenuCodex: Shape(false, 5, 4, 17, 4, 19, 6, 19, 20, 5, 20); Line(9, 4, 9, 20); break;
                case IconKind.MenuChannel: Shape(false, 3, 5, 21, 5, 21, 16, 10, 16, 6, 20, 6, 16, 3, 16); break;
                case IconKind.MenuAlerts: Shape(false, 6, 17, 6, 11, 12, 5, 18, 11, 18, 17); Line(4, 17, 20, 17); Line(10, 20, 14, 20); break;
                // Shares the MenuAlerts outline and base line but swaps its short bottom line for
                // a filled dot at the upper right.
                case IconKind.MenuNotify: Shape(false, 6, 17, 6, 11, 12, 5, 18, 11, 18, 17); Line(4, 17, 20, 17); Circle(18, 6, 2.5f, true); break;
                case IconKind.MenuSettings: Line(4, 7, 20, 7); Line(4, 12, 20, 12); Line(4, 17, 20, 17); Circle(9, 7, 2f, true); Circle(15, 12, 2f, true); Circle(8, 17, 2f, true); break;
                case IconKind.MenuNotes: Shape(false, 6, 3, 15, 3, 19, 7, 19, 21, 6, 21); Line(9, 11, 16, 11); Line(9, 15, 16, 15); break;
                // A ring holding a question-mark path and a filled dot beneath it.
                case IconKind.MenuInquiry: Circle(12, 12, 8.5f, false); Line(9.5f, 9.5f, 12, 7, 14.5f, 9.5f, 12, 12.5f, 12, 14); Circle(12, 17, 1.2f, true); break;
            }
        }
    }
}
