// Stand-in for the Unity engine (no Unity on this machine): assets and Resources.Load from src/Resources.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's texture, font, sprite and Resources classes using plain files on disk, so
    /// most asset data is never decoded. Load caches each result by path and requested type until
    /// UnloadUnusedAssets empties that cache.
    /// </summary>
    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        BGRA32 = 14,
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2,
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3,
    }

    public class Texture : Object
    {
        internal int _width, _height;

        public virtual int width { get => _width; set => _width = value; }
        public virtual int height { get => _height; set => _height = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    // Pixels are kept (transparent until set); image files are not decoded, only their size is read.
    public sealed class Texture2D : Texture
    {
        Color32[] _pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            _width = Math.Max(1, width);
            _height = Math.Max(1, height);
            format = textureFormat;
        }

        public TextureFormat format { get; private set; }

        Color32[] Pixels => _pixels ??= new Color32[_width * _height];

        public Color32[] GetPixels32() => (Color32[])Pixels.Clone();

        public void SetPixels32(Color32[] colors) => SetPixels32(colors, 0);

        /// <summary>
        /// The miplevel argument is ignored here, as it is in SetPixels. The array must match the
        /// full size and always fills the one pixel buffer, whereas Unity writes the mip level it
        /// is given.
        /// </summary>
        public void SetPixels32(Color32[] colors, int miplevel)
        {
            if (colors == null || colors.Length != _width * _height)
                throw new ArgumentException("Array size must be width * height.");
            Array.Copy(colors, Pixels, colors.Length);
        }

        public void SetPixels(Color[] colors) => SetPixels(colors, 0);

        public void SetPixels(Color[] colors, int miplevel)
        {
            if (colors == null || colors.Length != _width * _height)
                throw new ArgumentException("Array size must be width * height.");
            var p = Pixels;
            for (int i = 0; i < p.Length; i++) p[i] = colors[i];
        }

        /// <summary>
        /// Both overloads are empty here, whereas Unity's Apply uploads pending pixel changes to
        /// the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        public bool Reinitialize(int width, int height)
        {
            _width = Math.Max(1, width);
            _height = Math.Max(1, height);
            _pixels = null;
            return true;
        }

        // Reads the size from a PNG header; other formats give 1x1.
        public bool LoadImage(byte[] data)
        {
            if (data == null || data.Length == 0) return false;
            int w = 1, h = 1;
            if (data.Length >= 24 && data[0] == 0x89 && data[1] == (byte)'P' && data[2] == (byte)'N' && data[3] == (byte)'G'
                && data[12] == (byte)'I' && data[13] == (byte)'H' && data[14] == (byte)'D' && data[15] == (byte)'R')
            {
                w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
                h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            }
            Reinitialize(w, h);
            return true;
        }
    }

    public class TextAsset : Object
    {
        readonly byte[] _bytes;

        internal TextAsset(byte[] bytes) { _bytes = bytes; }

        public string text => System.Text.Encoding.UTF8.GetString(_bytes);
        public byte[] bytes => _bytes;
        public override string ToString() => text;
    }

    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }

        internal byte[] _fileBytes;

        public string[] fontNames { get; set; } = new string[0];
        public int fontSize { get; internal set; }

        // No font files are read; a font object with the asked name is given back.
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) =>
            new Font(fontname) { fontNames = new[] { fontname }, fontSize = size };
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        /// <summary>
        /// The pivot argument is dropped, whereas Unity keeps it in the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect };
    }

    public sealed class Mesh : Object { }

    public class Material : Object { }

    public sealed class AudioClip : Object { }

    public static class Resources
    {
        static readonly Dictionary<(string, Type), Object> _loaded = new Dictionary<(string, Type), Object>();
        static string _dir;

        static readonly string[] ImageExt = { ".png", ".jpg", ".jpeg", ".tga", ".psd", ".bmp", ".exr" };
        static readonly string[] TextExt = { ".txt", ".json", ".bytes", ".xml", ".csv", ".html", ".htm", ".yaml", ".md" };
        static readonly string[] FontExt = { ".ttf", ".otf" };
        static readonly string[] AudioExt = { ".wav", ".ogg", ".mp3" };

        // src/Resources: RESOURCES_DIR if set, else found by walking up from the program and the current folder.
        internal static string Folder
        {
            get
            {
                var env = Environment.GetEnvironmentVariable("RESOURCES_DIR");
                if (!string.IsNullOrEmpty(env)) return env;
                if (_dir != null) return _dir;
                foreach (var start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
                {
                    for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
                    {
                        var c = Path.Combine(d.FullName, "src", "Resources");
                        if (Directory.Exists(c)) return _dir = c;
                        if (d.Name == "src" && Directory.Exists(Path.Combine(d.FullName, "Resources")))
                            return _dir = Path.Combine(d.FullName, "Resources");
                    }
                }
                return _dir = "";
            }
        }

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (string.IsNullOrEmpty(path)) return null;
            var key = (path, systemTypeInstance);
            if (_loaded.TryGetValue(key, out var cached) && cached != null) return cached;
            var file = FindFile(path, ExtensionsFor(systemTypeInstance));
            if (file == null) return null;
            Object obj;
            try
            {
                obj = Create(systemTypeInstance, file);
            }
            catch (IOException)
            {
                return null;
            }
            if (obj == null) return null;
            obj.name = Path.GetFileName(path);
            _loaded[key] = obj;
            return obj;
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.AllLive<T>().ToArray();

        public static AsyncOperation UnloadUnusedAssets()
        {
            _loaded.Clear();
            return new AsyncOperation { isDone = true };
        }

        static string[] ExtensionsFor(Type t)
        {
            if (typeof(Texture).IsAssignableFrom(t) || t == typeof(Sprite)) return ImageExt;
            if (t == typeof(TextAsset)) return TextExt;
            if (t == typeof(Font)) return FontExt;
            if (t == typeof(AudioClip)) return AudioExt;
            if (t == typeof(TextCore.Text.FontAsset)) return new[] { ".asset" };
            return null;
        }

        static string FindFile(string path, string[] exts)
        {
            var root = Folder;
            if (string.IsNullOrEmpty(root)) return null;
            var full = Path.Combine(root, path.Replace('\\', '/'));
            var dir = Path.GetDirectoryName(full);
            var stem = Path.GetFileName(full);
            if (dir == null || !Directory.Exists(dir)) return null;
            string loose = null;
            foreach (var f in Directory.GetFiles(dir))
            {
                if (f.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)) continue;
                var s = Path.GetFileNameWithoutExtension(f);
                if (!string.Equals(s, stem, StringComparison.OrdinalIgnoreCase)) continue;
                var ext = Path.GetExtension(f);
                if (exts != null && Array.FindIndex(exts, e => string.Equals(e, ext, StringComparison.OrdinalIgnoreCase)) < 0) continue;
                if (s == stem) return f;
                loose ??= f;
            }
            return loose;
        }

        static Object Create(Type t, string file)
        {
            var bytes = File.ReadAllBytes(file);
            if (t == typeof(Texture2D) || t == typeof(Texture))
            {
                var tex = new Texture2D(1, 1);
                tex.LoadImage(bytes);
                return tex;
            }
            if (t == typeof(Sprite))
            {
                var tex = new Texture2D(1, 1);
                tex.LoadImage(bytes);
                return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            }
            if (t == typeof(TextAsset)) return new TextAsset(bytes);
            if (t == typeof(Font)) return new Font { _fileBytes = bytes };
            // The file's bytes are read but no audio is decoded, so the clip holds no sound data,
            // unlike a clip loaded by Unity.
            if (t == typeof(AudioClip)) return new AudioClip();
            // The FontAsset is created empty, and the contents of the .asset file are not read
            // into it.
            if (t == typeof(TextCore.Text.FontAsset)) return ScriptableObject.CreateInstance<TextCore.Text.FontAsset>();
            // Other asset types may offer `static Object FromResourceFile(string file)`.
            var m = t.GetMethod("FromResourceFile", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(string) }, null);
            if (m != null) return m.Invoke(null, new object[] { file }) as Object;
            if (t == typeof(Object)) return new TextAsset(bytes);
            return null;
        }
    }
}
