// Stand-in for TextMeshPro's font assets (made from a Font read from a TTF file, with a
// distance-field material), its settings' default font and the shader property ids of
// ShaderUtilities. Nothing is rendered.
using UnityEngine;

namespace TMPro
{
    public class TMP_FontAsset : ScriptableObject
    {
        public Material material;

        /// <summary>The font the asset was made from.</summary>
        public Font sourceFontFile { get; internal set; }

        /// <summary>An asset named after the font, with a new distance-field material; null for no font.</summary>
        public static TMP_FontAsset CreateFontAsset(Font font)
        {
            if (font == null) return null;
            var atlas = new Texture2D(64, 64, TextureFormat.Alpha8, false) { name = font.name + " Atlas" };
            var material = new Material(ShaderUtilities.DistanceField) { name = font.name + " Material", mainTexture = atlas };
            return new TMP_FontAsset { name = font.name, sourceFontFile = font, material = material };
        }
    }

    public static class TMP_Settings
    {
        /// <summary>The font a new text starts with; null until the host sets one.</summary>
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public static class ShaderUtilities
    {
        private const string DistanceFieldName = "TextMeshPro/Distance Field";
        private static readonly string[] Properties =
        {
            "_FaceDilate", "_OutlineColor", "_OutlineWidth", "_OutlineSoftness",
            "_Bevel", "_UnderlayColor", "_UnderlayOffsetX", "_UnderlayOffsetY", "_UnderlayDilate",
            "_UnderlaySoftness", "_GlowColor", "_GlowPower", "_GlowOuter",
        };
        private static Shader _distanceField;

        public static readonly int ID_FaceDilate = Shader.PropertyToID("_FaceDilate");
        public static readonly int ID_OutlineColor = Shader.PropertyToID("_OutlineColor");
        public static readonly int ID_OutlineWidth = Shader.PropertyToID("_OutlineWidth");
        public static readonly int ID_OutlineSoftness = Shader.PropertyToID("_OutlineSoftness");
        public static readonly int ID_BevelAmount = Shader.PropertyToID("_Bevel");
        public static readonly int ID_UnderlayColor = Shader.PropertyToID("_UnderlayColor");
        public static readonly int ID_UnderlayOffsetX = Shader.PropertyToID("_UnderlayOffsetX");
        public static readonly int ID_UnderlayOffsetY = Shader.PropertyToID("_UnderlayOffsetY");
        public static readonly int ID_UnderlayDilate = Shader.PropertyToID("_UnderlayDilate");
        public static readonly int ID_UnderlaySoftness = Shader.PropertyToID("_UnderlaySoftness");
        public static readonly int ID_GlowColor = Shader.PropertyToID("_GlowColor");
        public static readonly int ID_GlowPower = Shader.PropertyToID("_GlowPower");
        public static readonly int ID_GlowOuter = Shader.PropertyToID("_GlowOuter");

        /// <summary>Stand-in API: the distance-field shader, with every property above; made once.</summary>
        public static Shader DistanceField
        {
            get
            {
                if (!_distanceField) _distanceField = new Shader(DistanceFieldName, Properties);
                return _distanceField;
            }
        }
    }
}
