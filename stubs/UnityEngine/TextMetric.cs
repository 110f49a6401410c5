// The stand-ins' one simple, fixed text metric, shared by IMGUI and TextMeshPro: every visible
// character is half an em wide and a line is 1.2 em high. Rich-text tags take no room.
using System.Text;

namespace UnityEngine
{
    public static class TextMetric
    {
        public const float CharEm = 0.5f;
        public const float LineEm = 1.2f;

        /// <summary>The text without its rich-text tags.</summary>
        public static string Plain(string text)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOf('<') < 0) return text ?? string.Empty;
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                int close = text[i] == '<' ? text.IndexOf('>', i) : -1;
                if (close > i + 1 && IsTag(text.Substring(i + 1, close - i - 1))) { i = close; continue; }
                sb.Append(text[i]);
            }
            return sb.ToString();
        }

        private static bool IsTag(string inner)
        {
            string t = inner.TrimStart('/');
            return t.Length > 0 && char.IsLetter(t[0]) && t.IndexOf(' ') < 0 || inner == "/";
        }

        public static float Width(string line, float size) => (line ?? string.Empty).Length * size * CharEm;
        public static float LineHeight(float size) => size * LineEm;
    }
}
