// Stand-in for the Unity engine (no Unity on this machine): Application, Screen, Input, Debug, PlayerPrefs, JsonUtility.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    /// <summary>
    /// Stands in for Unity's global services on plain .NET: settings such as screen size and frame
    /// rate are stored values, logging goes to standard error, player preferences live in a JSON
    /// file loaded on first use and written by Save through a temporary file, and JsonUtility wraps
    /// System.Text.Json with lenient converters and a resolver limited to fields.
    /// </summary>
    public static class Application
    {
        public static string dataPath => Path.Combine(AppContext.BaseDirectory, "ChatWindow_Data");

        public static int targetFrameRate { get; set; } = -1;
        public static bool isFocused { get; set; } = true;

        // Prints the address instead of opening a browser.
        public static void OpenURL(string url)
        {
            Console.Out.WriteLine("open-url " + url);
            Console.Out.Flush();
        }

        // Asks the host to stop; it then calls EngineHost.Quit.
        public static void Quit() => EngineHost.QuitRequested = true;
    }

    public static class Screen
    {
        public static int width { get; set; } = 380;
        public static int height { get; set; } = 640;
        public static bool fullScreen { get; set; }

        /// <summary>
        /// Width and height change at once here, unlike Unity, where the new resolution takes
        /// effect only after the current frame.
        /// </summary>
        public static void SetResolution(int w, int h, bool fullscreen)
        {
            width = w;
            height = h;
            fullScreen = fullscreen;
        }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public enum IMECompositionMode
    {
        Auto = 0,
        On = 1,
        Off = 2,
    }

    // Input state is plain stored values; the host may set them. No mouse button is held here.
    public static class Input
    {
        public static IMECompositionMode imeCompositionMode { get; set; }
        public static string compositionString { get; set; } = "";

        public static bool GetMouseButton(int button) => false;
    }

    public static class Debug
    {
        /// <summary>
        /// Always false here, unlike Unity, where it is true in the editor and in development
        /// builds.
        /// </summary>
        public static bool isDebugBuild => false;

        public static void Log(object message) => Write("", message);
        public static void LogWarning(object message) => Write("warning: ", message);
        public static void LogError(object message) => Write("error: ", message);

        public static void LogException(Exception exception)
        {
            EngineHost.ExceptionCount++;
            EngineHost.LastException = exception;
            Write("exception: ", exception);
        }

        static void Write(string level, object message)
        {
            Console.Error.WriteLine(level + (message == null ? "Null" : message.ToString()));
        }
    }

    // Kept in PREFS_DIR/prefs.json (default ~/.chatwindow-prefs); loaded on first use.
    public static class PlayerPrefs
    {
        static readonly object _lock = new object();
        static Dictionary<string, object> _values;
        static string _loadedFrom;
        static bool _dirty;

        static string FilePath
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable("PREFS_DIR");
                if (string.IsNullOrEmpty(dir))
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".chatwindow-prefs");
                return Path.Combine(dir, "prefs.json");
            }
        }

        // Reloads when PREFS_DIR points somewhere else than the last load.
        static Dictionary<string, object> Values
        {
            get
            {
                var path = FilePath;
                if (_values != null && _loadedFrom == path) return _values;
                _values = new Dictionary<string, object>();
                _loadedFrom = path;
                _dirty = false;
                try
                {
                    if (File.Exists(path)) Read(File.ReadAllText(path));
                }
                catch (Exception ex) when (ex is IOException || ex is JsonException || ex is InvalidOperationException)
                {
                    Debug.LogWarning("PlayerPrefs: could not read " + path + ": " + ex.Message);
                }
                return _values;
            }
        }

        static void Read(string json)
        {
            var root = JsonNode.Parse(json) as JsonObject;
            if (root == null) return;
            if (root["int"] is JsonObject ints)
                foreach (var kv in ints) _values[kv.Key] = kv.Value.GetValue<int>();
            if (root["float"] is JsonObject floats)
                foreach (var kv in floats) _values[kv.Key] = kv.Value.GetValue<float>();
            if (root["string"] is JsonObject strings)
                foreach (var kv in strings) _values[kv.Key] = kv.Value.GetValue<string>();
        }

        static void Set(string key, object value)
        {
            lock (_lock)
            {
                Values[key] = value;
                _dirty = true;
            }
        }

        static T Get<T>(string key, T defaultValue)
        {
            lock (_lock)
            {
                return Values.TryGetValue(key, out var v) && v is T t ? t : defaultValue;
            }
        }

        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value ?? "");
        public static int GetInt(string key, int defaultValue) => Get(key, defaultValue);
        public static float GetFloat(string key, float defaultValue) => Get(key, defaultValue);
        public static string GetString(string key, string defaultValue) => Get(key, defaultValue);

        public static void DeleteKey(string key)
        {
            lock (_lock)
            {
                if (Values.Remove(key)) _dirty = true;
            }
        }

        public static void Save()
        {
            lock (_lock)
            {
                if (_values == null || !_dirty) return;
                var root = new JsonObject();
                var ints = new JsonObject();
                var floats = new JsonObject();
                var strings = new JsonObject();
                foreach (var kv in _values)
                {
                    if (kv.Value is int i) ints[kv.Key] = i;
                    else if (kv.Value is float f) floats[kv.Key] = f;
                    else strings[kv.Key] = (string)kv.Value;
                }
                root["int"] = ints;
                root["float"] = floats;
                root["string"] = strings;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_loadedFrom));
                    var tmp = _loadedFrom + ".tmp";
                    File.WriteAllText(tmp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
                    File.Move(tmp, _loadedFrom, true);
                    _dirty = false;
                }
                catch (IOException ex)
                {
                    Debug.LogWarning("PlayerPrefs: could not save " + _loadedFrom + ": " + ex.Message);
                }
            }
        }
    }

    // Public fields (and [SerializeField] ones), no properties, as Unity's serializer.
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions _options = MakeOptions(false);
        static readonly JsonSerializerOptions _pretty = MakeOptions(true);

        static JsonSerializerOptions MakeOptions(bool indent)
        {
            var resolver = new DefaultJsonTypeInfoResolver();
            resolver.Modifiers.Add(FieldsOnly);
            return new JsonSerializerOptions
            {
                IncludeFields = true,
                WriteIndented = indent,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                PropertyNameCaseInsensitive = false,
                NumberHandling = JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.AllowNamedFloatingPointLiterals,
                ReadCommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
                TypeInfoResolver = resolver,
                Converters = { new LenientInt(), new LenientLong(), new LenientFloat(), new LenientDouble(), new LenientBool(), new LenientString() },
            };
        }

        // Unity's reader is forgiving: null gives the default, 1.0 fits an int, "2" fits a number.
        abstract class Lenient<T> : JsonConverter<T>
        {
            public override bool HandleNull => true;

            public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                switch (reader.TokenType)
                {
                    case JsonTokenType.Null:
                        return default;
                    case JsonTokenType.True:
                        return FromDouble(1);
                    case JsonTokenType.False:
                        return FromDouble(0);
                    case JsonTokenType.String:
                        var s = reader.GetString();
                        return double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d)
                            ? FromDouble(d) : default;
                    case JsonTokenType.Number:
                        return FromNumber(ref reader);
                    default:
                        throw new JsonException("Expected a value for " + typeof(T).Name);
                }
            }

            protected virtual T FromNumber(ref Utf8JsonReader reader) => FromDouble(reader.GetDouble());
            protected abstract T FromDouble(double d);
        }

        sealed class LenientInt : Lenient<int>
        {
            protected override int FromNumber(ref Utf8JsonReader r) => r.TryGetInt32(out var i) ? i : FromDouble(r.GetDouble());
            protected override int FromDouble(double d) => d >= int.MaxValue ? int.MaxValue : d <= int.MinValue ? int.MinValue : (int)d;
            public override void Write(Utf8JsonWriter w, int v, JsonSerializerOptions o) => w.WriteNumberValue(v);
        }

        sealed class LenientLong : Lenient<long>
        {
            protected override long FromNumber(ref Utf8JsonReader r) => r.TryGetInt64(out var i) ? i : FromDouble(r.GetDouble());
            protected override long FromDouble(double d) => d >= long.MaxValue ? long.MaxValue : d <= long.MinValue ? long.MinValue : (long)d;
            public override void Write(Utf8JsonWriter w, long v, JsonSerializerOptions o) => w.WriteNumberValue(v);
        }

        sealed class LenientFloat : Lenient<float>
        {
            protected override float FromDouble(double d) => (float)d;
            public override void Write(Utf8JsonWriter w, float v, JsonSerializerOptions o)
            {
                if (float.IsFinite(v)) w.WriteNumberValue(v);
                else w.WriteNumberValue(0);
            }
        }

        sealed class LenientDouble : Lenient<double>
        {
            protected override double FromDouble(double d) => d;
            public override void Write(Utf8JsonWriter w, double v, JsonSerializerOptions o)
            {
                if (double.IsFinite(v)) w.WriteNumberValue(v);
                else w.WriteNumberValue(0);
            }
        }

        sealed class LenientString : JsonConverter<string>
        {
            public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                switch (reader.TokenType)
                {
                    case JsonTokenType.String: return reader.GetString();
                    case JsonTokenType.Number: return System.Text.Encoding.UTF8.GetString(reader.ValueSpan);
                    case JsonTokenType.True: return "true";
                    case JsonTokenType.False: return "false";
                    case JsonTokenType.Null: return null;
                    // An object or array where a string field stands is skipped, as the engine leaves such a field unset.
                    default: reader.Skip(); return null;
                }
            }

            public override void Write(Utf8JsonWriter w, string v, JsonSerializerOptions o)
            {
                if (v == null) w.WriteNullValue();
                else w.WriteStringValue(v);
            }
        }

        sealed class LenientBool : JsonConverter<bool>
        {
            public override bool HandleNull => true;

            public override bool Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                switch (reader.TokenType)
                {
                    case JsonTokenType.True: return true;
                    case JsonTokenType.False: return false;
                    case JsonTokenType.Number: return reader.GetDouble() != 0;
                    case JsonTokenType.String: return reader.GetString() == "true";
                    default: return false;
                }
            }

            public override void Write(Utf8JsonWriter w, bool v, JsonSerializerOptions o) => w.WriteBooleanValue(v);
        }

        static void FieldsOnly(JsonTypeInfo info)
        {
            if (info.Kind != JsonTypeInfoKind.Object) return;
            for (int i = info.Properties.Count - 1; i >= 0; i--)
            {
                var p = info.Properties[i];
                // Readonly public fields pass this filter and are written out, unlike Unity's
                // serializer, which skips them.
                if (p.AttributeProvider is PropertyInfo) info.Properties.RemoveAt(i);
                else if (p.AttributeProvider is FieldInfo f && ((f.Attributes & FieldAttributes.NotSerialized) != 0 || f.IsStatic)) info.Properties.RemoveAt(i);
            }
            var names = new HashSet<string>();
            foreach (var p in info.Properties) names.Add(p.Name);
            for (var t = info.Type; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.GetCustomAttribute<SerializeField>() == null || !names.Add(f.Name)) continue;
                    var field = f;
                    var p = info.CreateJsonPropertyInfo(f.FieldType, f.Name);
                    p.Get = o => field.GetValue(o);
                    p.Set = (o, v) => field.SetValue(o, v);
                    info.Properties.Add(p);
                }
            }
        }

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            // Any type is written here, dictionaries and nested classes without [Serializable]
            // included, unlike Unity's JsonUtility, which leaves those out.
            return JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? _pretty : _options);
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            // Malformed input throws JsonException here, unlike Unity, which throws
            // ArgumentException.
            return JsonSerializer.Deserialize(json, type, _options);
        }
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerLeft = 6,
        LowerCenter = 7,
        LowerRight = 8,
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        BoldAndItalic = 3,
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Clear = 12,
        Return = 13,
        Pause = 19,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266,
        KeypadDivide = 267,
        KeypadMultiply = 268,
        KeypadMinus = 269,
        KeypadPlus = 270,
        KeypadEnter = 271,
        KeypadEquals = 272,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Insert = 277,
        Home = 278,
        End = 279,
        PageUp = 280,
        PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        LeftCommand = 310,
        RightCommand = 309,
        Mouse0 = 323, Mouse1, Mouse2,
    }
}
