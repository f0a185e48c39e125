/*
 * An item picture tile. Setting ItemId runs Redraw, which either shows the item's texture from
 * Resources or falls back to a rounded tile in the rarity colour with the first character of the
 * item's name. Textures and white silhouettes are cached per id in static dictionaries shared by
 * every instance. A separate aura of rings is painted through generateVisualContent whenever Aura
 * is non-transparent.
 */
using System.Collections.Generic;
using TalleNo.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    // 아이템 그림 한 칸: Resources/items/<id> 가 있으면 그 그림, 없으면 등급색 바탕에 이름 첫 글자.
    public class ItemArt : VisualElement
    {
        /// <summary>
        /// These caches store null results too, so an id with no texture, or with an unreadable
        /// one, is looked up in Resources only once.
        /// </summary>
        static readonly Dictionary<string, Texture2D> _tex = new Dictionary<string, Texture2D>();
        static readonly Dictionary<string, Texture2D> _sil = new Dictionary<string, Texture2D>();

        private string _id;
        private readonly float _size;
        /// <summary>
        /// When set, it tints the texture, or replaces the rarity colour on the fallback tile.
        /// </summary>
        private readonly Color? _tint;
        private Label _glyph;

        public ItemArt(string id, float size) : this(id, size, null) { }

        public ItemArt(string id, float size, Color? tint)
        {
            _size = size; _tint = tint;
            AddToClassList("item-art");
            style.width = size; style.height = size;
            style.flexShrink = 0;
            style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Contain));
            generateVisualContent += DrawAura;
            // Assigned last so that Redraw already sees _size, _tint and the base styles.
            ItemId = id;
        }

        private Color _aura = Color.clear;
        /// <summary>Glow colour around the art (강화 오라); clear draws none.</summary>
        public Color Aura
        {
            get => _aura;
            set { _aura = value; MarkDirtyRepaint(); }
        }

        void DrawAura(MeshGenerationContext mgc)
        {
            // The default clear colour has alpha 0, so no rings are drawn until Aura is set.
            if (_aura.a <= 0f) return;
            var r = contentRect;
            float s = Mathf.Min(r.width, r.height);
            if (s <= 0) return;
            var p = mgc.painter2D;
            var c = new Vector2(r.width / 2f, r.height / 2f);
            // 바깥으로 갈수록 옅어지는 세 겹 고리
            for (int i = 0; i < 3; i++)
            {
                // Ring opacity falls from 1× to 0.7× to 0.4× of the aura alpha, moving outward.
                p.strokeColor = new Color(_aura.r, _aura.g, _aura.b, _aura.a * (1f - i * 0.3f));
                p.lineWidth = Mathf.Max(1f, s * 0.05f);
                p.BeginPath();
                // Radii are 0.46, 0.50 and 0.54 of the shorter side. At 64 px that gives about
                // 29.4, 32 and 34.6, so the outer ring reaches past the tile's edge.
                p.Arc(c, s * (0.46f + i * 0.04f), Angle.Degrees(0f), Angle.Degrees(360f));
                p.Stroke();
            }
        }

        /// <summary>Setting the id redraws the element with that item's picture.</summary>
        public string ItemId
        {
            get => _id;
            set { _id = value; Redraw(); }
        }

        void Redraw()
        {
            var t = Tex(_id);
            if (t != null)
            {
                style.backgroundImage = new StyleBackground(t);
                style.backgroundColor = Color.clear;
                if (_tint.HasValue) style.unityBackgroundImageTintColor = _tint.Value;
                // The glyph is hidden rather than removed, so switching back to a textureless id
                // reuses it.
                if (_glyph != null) _glyph.style.display = DisplayStyle.None;
                return;
            }
            // 그림이 없으면 등급색 타일 + 이름 첫 글자
            style.backgroundImage = new StyleBackground((Texture2D)null);
            Color c = _tint ?? Rarities.Color(Items.RarityOf(_id));
            style.backgroundColor = new Color(c.r, c.g, c.b, 0.85f);
            // The corner radius is 22% of the tile, so a 50 px tile gets 11 px corners.
            float r = _size * 0.22f;
            style.borderTopLeftRadius = style.borderTopRightRadius = style.borderBottomLeftRadius = style.borderBottomRightRadius = r;
            // The label is built once, the first time any fallback is needed.
            if (_glyph == null)
            {
                _glyph = new Label();
                _glyph.pickingMode = PickingMode.Ignore;
                _glyph.style.unityTextAlign = TextAnchor.MiddleCenter;
                _glyph.style.flexGrow = 1;
                _glyph.style.color = Color.white;
                // Half the tile height, with a 6 px floor so very small tiles still show a
                // readable character.
                _glyph.style.fontSize = Mathf.Max(6f, _size * 0.5f);
                Add(_glyph);
            }
            _glyph.style.display = DisplayStyle.Flex;
            string name = string.IsNullOrEmpty(_id) ? "" : Items.NameOf(_id);
            // An empty id or an empty name shows "?"; otherwise the first character of the name is
            // shown.
            _glyph.text = string.IsNullOrEmpty(name) ? "?" : name.Substring(0, 1);
        }

        /// <summary>The item's texture from Resources/items/&lt;id&gt;, or null when there is none.</summary>
        public static Texture2D Tex(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            if (_tex.TryGetValue(id, out var t)) return t;
            // The assignment caches whatever Load returns, including null for a missing file.
            return _tex[id] = Resources.Load<Texture2D>("items/" + id);
        }

        /// <summary>
        /// A white copy of the item's texture keeping only its alpha, for tinting; null without a
        /// texture or when its pixels cannot be read.
        /// </summary>
        public static Texture2D Silhouette(string id)
        {
            var src = Tex(id);
            if (src == null) return null;
            // Tex is checked before this cache, so ids without a texture return null without
            // adding an entry here.
            if (_sil.TryGetValue(id, out var s)) return s;
            try
            {
                // GetPixels32 throws when the texture is not CPU-readable. The catch turns that
                // into a cached null.
                Color32[] px = src.GetPixels32();
                // Keeping only alpha, with white colour channels, lets a later tint show its exact
                // colour in the item's shape.
                for (int i = 0; i < px.Length; i++) px[i] = new Color32(255, 255, 255, px[i].a);
                s = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false);
                s.SetPixels32(px);
                // Uploads the changed pixels so the new texture can be drawn.
                s.Apply();
            }
            catch { s = null; }
            return _sil[id] = s;
        }
    }
}
