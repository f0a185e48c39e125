/*
 * Keeps the current theme as an index into Keys and the palette rows, saved under one PlayerPrefs
 * key. Load reads the saved key at start; Set checks a key, saves it and calls Apply, which leaves
 * exactly one "theme-<key>" class on the given root. The colour properties read the palette row of
 * the current Index, so they change as soon as Index does.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    // 화면 테마: 루트에 "theme-<key>" 클래스를 달고, 코드가 직접 칠하는 색(머리줄 아이콘·독·말풍선)을 내준다.
    public static class Theme
    {
        const string Pref = "talleno.theme";

        public static readonly string[] Keys = { "light", "dark", "mint", "sunset" };
        public static readonly string[] Names = { "밝은 광산", "어두운 갱도", "민트", "노을" };
        public static readonly string[] Descs = { "흰 바탕에 또렷한 글씨", "눈이 편한 어두운 화면", "시원한 민트빛", "따뜻한 주황빛" };

        // 테마마다: 머리줄, 본문, 내 말풍선, 남 말풍선, 머리줄 아이콘, 아이콘(올렸을 때), 독 아이콘, 독 아이콘(올렸을 때), 큰 독 아이콘
        static readonly Color32[][] _pal =
        {
            new[] { C(0xFFFFFF), C(0xF3F5F7), C(0xFFE27A), C(0xFFFFFF), C(0x5E7488), C(0x1F1F1F), C(0x5E7488), C(0x22303C), C(0xFFFFFF) },
            new[] { C(0x1E2228), C(0x14171B), C(0x6B5A1E), C(0x2A3038), C(0xA9B4BF), C(0xFFFFFF), C(0xA9B4BF), C(0xFFFFFF), C(0xFFFFFF) },
            new[] { C(0xE6FAF4), C(0xF2FCF9), C(0xB8F0DC), C(0xFFFFFF), C(0x2F7D66), C(0x12352B), C(0x2F7D66), C(0x12352B), C(0xFFFFFF) },
            new[] { C(0xFFF1E6), C(0xFFF8F2), C(0xFFC99A), C(0xFFFFFF), C(0x9A5A2E), C(0x3D2210), C(0x9A5A2E), C(0x3D2210), C(0xFFFFFF) },
        };

        /// <summary>
        /// Splits a 0xRRGGBB value into bytes with full alpha; the byte casts keep the low eight
        /// bits, so 0x5E7488 gives 94, 116, 136.
        /// </summary>
        static Color32 C(uint hex) => new Color32((byte)(hex >> 16), (byte)(hex >> 8), (byte)hex, 255);

        public static int Index { get; private set; }
        public static string Key => Keys[Index];

        /// <summary>
        /// Slots follow the palette's order comment: 2 and 3 are the bubbles, 4 to 8 the icons.
        /// </summary>
        static Color At(int slot) => _pal[Index][slot];
        public static Color HeaderIcon => At(4);
        public static Color HeaderIconHover => At(5);
        public static Color DockIcon => At(6);
        public static Color DockIconHover => At(7);
        public static Color DockBigIcon => At(8);
        public static Color BubbleMine => At(2);
        public static Color BubbleThem => At(3);

        /// <summary>Header, content and the two bubble colours of theme k.</summary>
        public static Color[] Swatch(int k)
        {
            // Clamps so any k, even out of range, picks a row; Swatch does not change Index.
            var p = _pal[Mathf.Clamp(k, 0, Keys.Length - 1)];
            return new Color[] { p[0], p[1], p[2], p[3] };
        }

        /// <summary>Reads the saved theme; an unknown key gives the first one.</summary>
        public static void Load()
        {
            // IndexOf gives -1 for an unknown saved key, and Max turns that into 0.
            Index = System.Math.Max(0, System.Array.IndexOf(Keys, PlayerPrefs.GetString(Pref, Keys[0])));
        }

        public static void Set(string key, VisualElement root)
        {
            int i = System.Array.IndexOf(Keys, key);
            // An unknown key changes nothing: no save and no class change.
            if (i < 0) return;
            Index = i;
            PlayerPrefs.SetString(Pref, key);
            PlayerPrefs.Save();
            Apply(root);
        }

        public static void Apply(VisualElement root)
        {
            if (root == null) return;
            // Removes every theme class first, so switching leaves only the new one.
            foreach (var k in Keys) root.RemoveFromClassList("theme-" + k);
            root.AddToClassList("theme-" + Key);
        }
    }
}
