/*
 * Builds the default profile picture element for avatar numbers 0–9, with out-of-range numbers
 * clamped to that range. The constructor loads the texture Resources/avatars/<n> and shows it
 * contained. Only when that texture is missing does it register Draw, which paints a miner face
 * through DrawMiner using the hat colour for that number. DrawMiner is static and internal, so
 * AvatarFx reuses it for its own fallback face.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    // 기본 프로필 그림(0~9번). Resources/avatars/<n> 이 있으면 그 그림, 없으면 바탕색 위에 얼굴을 그린다.
    public class AvatarArt : VisualElement
    {
        /// <summary>
        /// Ten names, one for each number that Clamp allows, in the same order as the colour
        /// tables; the array itself is not clamped, so callers must index it with 0–9.
        /// </summary>
        public static readonly string[] Names = { "광부", "새내기 광부", "곰 광부", "토끼 광부", "고양이 광부", "강아지 광부", "펭귄 광부", "부엉이 광부", "개구리 광부", "판다 광부" };

        /// <summary>
        /// Holds one background colour per avatar number; outside code reads it only through Bg,
        /// which clamps the index first.
        /// </summary>
        static readonly Color32[] _bg =
        {
            new Color32(0xFF, 0xE0, 0x8A, 255), new Color32(0xFF, 0xE0, 0x8A, 255), new Color32(0xE8, 0xC9, 0xA6, 255),
            new Color32(0xFF, 0xD6, 0xE0, 255), new Color32(0xFF, 0xE7, 0xC2, 255), new Color32(0xD9, 0xEC, 0xFF, 255),
            new Color32(0xCF, 0xE3, 0xF2, 255), new Color32(0xE6, 0xDC, 0xF5, 255), new Color32(0xD5, 0xF2, 0xCF, 255),
            new Color32(0xEE, 0xEE, 0xEE, 255),
        };
        // 안전모 색
        static readonly Color32[] _hat =
        {
            new Color32(0xF5, 0xB7, 0x00, 255), new Color32(0xF5, 0xB7, 0x00, 255), new Color32(0x8B, 0x5A, 0x2B, 255),
            new Color32(0xE8, 0x4F, 0x7D, 255), new Color32(0xF0, 0x8A, 0x24, 255), new Color32(0x3B, 0x82, 0xF6, 255),
            new Color32(0x33, 0x41, 0x4D, 255), new Color32(0x7C, 0x5C, 0xC4, 255), new Color32(0x2F, 0x9E, 0x44, 255),
            new Color32(0x22, 0x22, 0x22, 255),
        };

        /// <summary>
        /// Keeps every index inside the ten-entry tables: -3 becomes 0 and 12 becomes 9.
        /// </summary>
        static int Clamp(int n) => Mathf.Clamp(n, 0, 9);

        /// <summary>Background colour behind avatar n.</summary>
        public static Color32 Bg(int n) => _bg[Clamp(n)];

        private readonly int _n;

        public AvatarArt(int n, float size)
        {
            // The clamped value is stored, so _hat[_n] in Draw and the texture path both stay in
            // range; asking for 12 loads "avatars/9".
            _n = Clamp(n);
            style.width = size; style.height = size;
            style.flexShrink = 0;
            // Ignoring picking lets pointer events fall through to whatever the avatar sits in.
            pickingMode = PickingMode.Ignore;
            var tex = Resources.Load<Texture2D>("avatars/" + _n);
            if (tex != null)
            {
                style.backgroundImage = new StyleBackground(tex);
                style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Contain));
            }
            else generateVisualContent += Draw;
        }

        void Draw(MeshGenerationContext mgc) => DrawMiner(mgc.painter2D, contentRect, _hat[_n]);

        /// <summary>A round face under a helmet of the given colour, filling rect r.</summary>
        internal static void DrawMiner(Painter2D p, Rect r, Color hat)
        {
            // The face is drawn in a square of the smaller side, centred in the rect, so it stays
            // round. A 100×60 rect gives s = 60 and o = (r.x + 20, r.y).
            float s = Mathf.Min(r.width, r.height);
            if (s <= 0) return;
            var o = new Vector2(r.x + (r.width - s) / 2f, r.y + (r.height - s) / 2f);
            // Maps unit coordinates inside that square to panel coordinates, so (0.5, 0.5) is the
            // square's centre.
            Vector2 P(float x, float y) => o + new Vector2(x * s, y * s);
            p.fillColor = new Color32(0xFF, 0xD9, 0xB3, 255);
            p.BeginPath(); p.Arc(P(0.5f, 0.58f), s * 0.34f, Angle.Degrees(0f), Angle.Degrees(360f)); p.Fill();
            p.fillColor = hat;
            // The 180° to 360° arc runs through the upward direction because y grows downward, so
            // it makes a dome. ClosePath shuts it along its diameter. The dome is slightly wider
            // than the face (0.36 against 0.34) and sits higher, so it covers the top of the face.
            p.BeginPath(); p.Arc(P(0.5f, 0.45f), s * 0.36f, Angle.Degrees(180f), Angle.Degrees(360f)); p.ClosePath(); p.Fill();
            p.fillColor = new Color(1f, 0.95f, 0.6f);
            // The small light-coloured circle on the helmet front is drawn after the helmet so it
            // lies on top of it.
            p.BeginPath(); p.Arc(P(0.5f, 0.3f), s * 0.07f, Angle.Degrees(0f), Angle.Degrees(360f)); p.Fill();
            p.fillColor = new Color32(0x22, 0x22, 0x22, 255);
            p.BeginPath(); p.Arc(P(0.38f, 0.6f), s * 0.04f, Angle.Degrees(0f), Angle.Degrees(360f)); p.Fill();
            p.BeginPath(); p.Arc(P(0.62f, 0.6f), s * 0.04f, Angle.Degrees(0f), Angle.Degrees(360f)); p.Fill();
        }
    }
}
