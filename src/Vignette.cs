/*
 * Covers its parent with an overlay that ignores the pointer. Its background is a 64×64 texture in
 * one colour, with alpha rising from 0 near the centre to strength at the edges, stretched to the
 * element's size. Each colour and strength pair builds its texture once and then shares it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    // 가장자리부터 어두워지는 막: 가운데는 맑고 바깥으로 갈수록 color 로 짙어진다(가장 짙은 곳의 불투명도 = strength).
    public class Vignette : VisualElement
    {
        /// <summary>
        /// Entries are never removed, so each distinct colour and strength pair keeps its texture
        /// for as long as the program runs.
        /// </summary>
        static readonly Dictionary<(Color, float), Texture2D> _cache = new Dictionary<(Color, float), Texture2D>();

        public Vignette(Color color, float strength)
        {
            pickingMode = PickingMode.Ignore;
            style.position = Position.Absolute;
            style.left = 0; style.top = 0; style.right = 0; style.bottom = 0;
            // Strength is clamped before the lookup, so 1.5 and 2 both map to the texture for 1.
            style.backgroundImage = new StyleBackground(Tex(color, Mathf.Clamp01(strength)));
            style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(Length.Percent(100), Length.Percent(100)));
        }

        static Texture2D Tex(Color c, float strength)
        {
            if (_cache.TryGetValue((c, strength), out var t)) return t;
            var px = new Color32[64 * 64];
            byte r = (byte)(c.r * 255), g = (byte)(c.g * 255), b = (byte)(c.b * 255);
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // Offsets are measured from the texture's centre at 31.5, so a side midpoint
                    // is about 0.98 away and a corner about 1.39.
                    float dx = (x - 31.5f) / 32f, dy = (y - 31.5f) / 32f;
                    // 반지름 0.35 안은 맑고, 1.2 부터는 가장 짙다
                    float k = Mathf.Clamp01((Mathf.Sqrt(dx * dx + dy * dy) - 0.35f) / 0.85f);
                    // This smoothstep eases both ends of the ramp: k = 0.25 becomes about 0.156,
                    // while 0.5 stays 0.5.
                    k = k * k * (3f - 2f * k);
                    px[y * 64 + x] = new Color32(r, g, b, (byte)(k * strength * 255f));
                }
            t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear;
            t.SetPixels32(px); t.Apply();
            return _cache[(c, strength)] = t;
        }
    }
}
