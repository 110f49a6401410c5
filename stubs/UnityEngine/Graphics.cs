// Stand-in for Unity's shaders, materials (copies with properties by id and keywords), textures and
// fonts read from TTF files. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();
        private readonly HashSet<int> _properties = new HashSet<int>();

        /// <summary>Stand-in API: a shader with the given properties, found by name afterwards.</summary>
        public Shader(string name, params string[] properties)
        {
            this.name = name;
            foreach (string p in properties) _properties.Add(PropertyToID(p));
            Known[name] = this;
        }

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }

        public static Shader Find(string name) => Known.TryGetValue(name, out Shader s) && s ? s : null;

        internal bool Has(int id) => _properties.Contains(id);
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        private readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();
        private readonly HashSet<string> _keywords = new HashSet<string>();
        public Shader shader;
        public Texture mainTexture;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "Material";
        }

        public Material(Material source)
        {
            shader = source.shader;
            mainTexture = source.mainTexture;
            name = source.name;
            foreach (var kv in source._floats) _floats[kv.Key] = kv.Value;
            foreach (var kv in source._colors) _colors[kv.Key] = kv.Value;
            _keywords.UnionWith(source._keywords);
        }

        public bool HasProperty(int id) => shader != null && shader.Has(id);
        public void SetFloat(int id, float v) => _floats[id] = v;
        public float GetFloat(int id) => _floats.TryGetValue(id, out float v) ? v : 0f;
        public void SetColor(int id, Color c) => _colors[id] = c;
        public Color GetColor(int id) => _colors.TryGetValue(id, out Color c) ? c : Color.clear;
        public void EnableKeyword(string k) => _keywords.Add(k);
        public void DisableKeyword(string k) => _keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => _keywords.Contains(k);
    }

    public enum TextureFormat { Alpha8, RGB24, RGBA32, ARGB32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public sealed class Texture2D : Texture
    {
        private static Texture2D _white;
        private Color[] _pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// format and mipChain are ignored here; in Unity they choose the pixel format and whether
        /// mipmaps are made.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (!_white)
                {
                    _white = new Texture2D(4, 4);
                    Array.Fill(_white._pixels, Color.white);
                }
                return _white;
            }
        }

        public void SetPixels(Color[] colors) => _pixels = (Color[])colors.Clone();
        /// <summary>
        /// The array is indexed directly, so an x or y outside the texture throws or reads another
        /// row, where Unity clamps or repeats it by the wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => _pixels[y * width + x];
        /// <summary>
        /// Does nothing here; in Unity it uploads the set pixels to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public sealed class Font : Object
    {
        public Material material;

        public Font() { }

        /// <summary>A font read from a TrueType or OpenType file; a file of another kind is refused.</summary>
        public Font(string path)
        {
            // Unity's Font(string) only names a new empty font; here the string is a file path,
            // and nothing but its first four bytes is read.
            byte[] head = new byte[4];
            using (FileStream f = File.OpenRead(path))
                if (f.Read(head, 0, 4) < 4) throw new ArgumentException("Not a font file: " + path);
            uint tag = (uint)(head[0] << 24 | head[1] << 16 | head[2] << 8 | head[3]);
            if (tag != 0x00010000 && tag != 0x74727565 && tag != 0x4F54544F)
                throw new ArgumentException("Not a font file: " + path);
            name = Path.GetFileNameWithoutExtension(path);
            Data = path;
        }

        /// <summary>The file the font was read from.</summary>
        public string Data { get; }

        // This machine has no OS font list for the game to read.
        public static string[] GetOSInstalledFontNames() => Array.Empty<string>();

        /// <summary>
        /// Always null here, whereas Unity returns a dynamic font.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => null;
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow, Clip }
}
