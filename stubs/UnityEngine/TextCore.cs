// Stand-in for the Unity engine (no Unity on this machine): TextCore font types, plain values only.
namespace UnityEngine.TextCore
{
    public struct FaceInfo
    {
        public float pointSize { get; set; }
        public float scale { get; set; }
    }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode
    {
        SMOOTH_HINTED = 4121,
        SMOOTH = 4117,
        RASTER_HINTED = 4122,
        RASTER = 4118,
        SDF = 4134,
        SDF8 = 8230,
        SDF16 = 16422,
        SDF32 = 32806,
        SDFAA_HINTED = 4169,
        SDFAA = 4165,
    }

    public enum FontEngineError
    {
        Success = 0,
        Invalid_File_Path = 1,
    }

    public static class FontEngine
    {
        // No font faces are loaded here.
        public static FontEngineError UnloadAllFontFaces() => FontEngineError.Success;
    }
}

namespace UnityEngine.TextCore.Text
{
    using UnityEngine.TextCore.LowLevel;

    public enum AtlasPopulationMode
    {
        Static = 0,
        Dynamic = 1,
        DynamicOS = 2,
    }

    /// <summary>
    /// The properties here are a plain settable bag. Unlike Unity's font asset, no atlas textures
    /// or glyph tables are ever built from sourceFontFile.
    /// </summary>
    public class FontAsset : ScriptableObject
    {
        public bool getFontFeatures { get; set; } = true;
        public GlyphRenderMode atlasRenderMode { get; set; } = GlyphRenderMode.SDFAA;
        public FaceInfo faceInfo { get; set; } = new FaceInfo { pointSize = 90f, scale = 1f };
        public int atlasPadding { get; set; } = 9;
        public int atlasWidth { get; set; } = 1024;
        public int atlasHeight { get; set; } = 1024;
        public bool isMultiAtlasTexturesEnabled { get; set; }
        public AtlasPopulationMode atlasPopulationMode { get; set; } = AtlasPopulationMode.Dynamic;
        public Font sourceFontFile { get; set; }
    }
}
