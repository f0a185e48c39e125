/*
 * Builds a boss picture element for a boss id and tags it with the boss-art class. A non-empty id
 * loads Resources/boss/<id> as a contained background and stops there. Otherwise, including when
 * the id is empty or null, it picks a body colour from the id's hash and registers Draw to paint a
 * horned blob with two eyes.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    // 보스 그림: Resources/boss/<id> 가 있으면 그 그림, 없으면 id 로 색을 고른 뿔 달린 덩어리 괴물을 그린다.
    public class BossArt : VisualElement
    {
        public string BossId { get; }
        private readonly Color _body;

        public BossArt(string id, float size)
        {
            // A null id becomes an empty string so the hash below can be computed.
            BossId = id ?? "";
            AddToClassList("boss-art");
            style.width = size; style.height = size;
            style.flexShrink = 0;
            pickingMode = PickingMode.Ignore;
            var tex = string.IsNullOrEmpty(id) ? null : Resources.Load<Texture2D>("boss/" + id);
            if (tex != null)
            {
                style.backgroundImage = new StyleBackground(tex);
                style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Contain));
                // Returning here leaves Draw unregistered, so a loaded texture is never painted
                // over.
                return;
            }
            // 그림이 없으면 id 의 해시로 고른 색으로 그린다 — 같은 보스는 늘 같은 색.
            float h = (Mathf.Abs(BossId.GetHashCode()) % 360) / 360f;
            // Only the hue varies between bosses; saturation and value stay fixed at 0.55.
            _body = Color.HSVToRGB(h, 0.55f, 0.55f);
            generateVisualContent += Draw;
        }

        void Draw(MeshGenerationContext mgc)
        {
            var r = contentRect;
            float s = Mathf.Min(r.width, r.height);
            if (s <= 0) return;
            var p = mgc.painter2D;
            // Like the avatars, the drawing uses a square of the smaller side, centred by o.
            var o = new Vector2((r.width - s) / 2f, (r.height - s) / 2f);
            Vector2 P(float x, float y) => o + new Vector2(x * s, y * s);
            // 몸통
            p.fillColor = _body;
            p.BeginPath();
            // The body runs from the bottom left, over two Bézier curves meeting at the top (0.5,
            // 0.22), to the bottom right; ClosePath gives it a flat base.
            p.MoveTo(P(0.15f, 0.9f));
            p.BezierCurveTo(P(0.05f, 0.45f), P(0.3f, 0.22f), P(0.5f, 0.22f));
            p.BezierCurveTo(P(0.7f, 0.22f), P(0.95f, 0.45f), P(0.85f, 0.9f));
            p.ClosePath();
            p.Fill();
            // 뿔
            p.fillColor = new Color(0.95f, 0.9f, 0.8f);
            // The horn triangles reach from the top edge of the body up to 0.08, and are drawn
            // after the body so they overlap it.
            p.BeginPath(); p.MoveTo(P(0.3f, 0.3f)); p.LineTo(P(0.22f, 0.08f)); p.LineTo(P(0.4f, 0.25f)); p.ClosePath(); p.Fill();
            p.BeginPath(); p.MoveTo(P(0.7f, 0.3f)); p.LineTo(P(0.78f, 0.08f)); p.LineTo(P(0.6f, 0.25f)); p.ClosePath(); p.Fill();
            // 눈
            p.fillColor = new Color(1f, 0.85f, 0.2f);
            // The eyes are circles of 6 % of the side, drawn last so they lie on the body.
            p.BeginPath(); p.Arc(P(0.38f, 0.5f), s * 0.06f, Angle.Degrees(0f), Angle.Degrees(360f)); p.Fill();
            p.BeginPath(); p.Arc(P(0.62f, 0.5f), s * 0.06f, Angle.Degrees(0f), Angle.Degrees(360f)); p.Fill();
        }
    }
}
