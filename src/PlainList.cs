/*
 * Draws a bottom-right text block from InfoText.Text, shown only with the Basic style, as a black
 * shadow one pixel down and right under a white rich-text label. Draw stores the box rectangle and
 * the shadow string, and rebuilds them only when the text, size, wide flag, nudges or screen size
 * differ from the values kept in the _for fields. Styles must run before that rebuild, because
 * CalcHeight measures with _look. NoTags produces the shadow string.
 */
using System.Text;
using UnityEngine;

namespace HudWorld
{
    // The bottom-right list, drawn in OnGUI. Repaint fires every frame; the styles are
    // recreated only on size change, and the box only when the text, size, offsets or screen
    // change.
    internal static class PlainList
    {
        private static GUIStyle _look;
        private static GUIStyle _shade;
        private static int _styleSize = -1;
        private static readonly GUIContent Words = new GUIContent();

        /// <summary>
        /// Inputs of the last layout. _forText starts empty and Draw returns early on empty text,
        /// so the first drawn frame always builds the box.
        /// </summary>
        private static int _forSize = -1;
        private static int _forX = int.MinValue;
        private static int _forY = int.MinValue;
        private static int _forW = -1;
        private static int _forH = -1;
        private static string _forText = string.Empty;
        private static bool _forWide;
        private static Rect _box;
        private static string _plain = string.Empty;

        public static void Draw(Settings s)
        {
            string text = InfoText.Text;
            if (!s.InfoOn.Value || s.Style.Value != HudStyle.Basic || string.IsNullOrEmpty(text))
            {
                return;
            }

            // A setting of 40 is drawn at 28, and one of 6 at 10.
            int size = Mathf.Clamp(s.InfoSize.Value, 10, 28);

            Styles(size, s.Opacity01);
            bool wide = s.MonstersPerType != null && s.MonstersPerType.Value;
            int nudgeX = s.InfoX != null ? s.InfoX.Value : 0;
            int nudgeY = s.InfoY != null ? s.InfoY.Value : 0;
            if (!string.Equals(_forText, text) || _forSize != size || _forWide != wide
                || _forX != nudgeX || _forY != nudgeY
                || _forW != Screen.width || _forH != Screen.height)
            {
                // Worked example: on a 1920x1080 screen with width 320, a measured height of 60
                // and both nudges 0, the box sits at x = 1920-320-12 = 1588 and y = 1080-60-26 =
                // 994. Positive nudges move it left and up.
                float width = wide ? 430f : 320f;
                Words.text = text;
                float height = _look.CalcHeight(Words, width);
                _box = new Rect(
                    Screen.width - width - 12f - nudgeX,
                    Screen.height - height - 26f - nudgeY,
                    width,
                    height);
                _plain = NoTags(text);
                _forText = text;
                _forSize = size;
                _forWide = wide;
                _forX = nudgeX;
                _forY = nudgeY;
                _forW = Screen.width;
                _forH = Screen.height;
            }

            // Shadow first, then the list over the top.
            GUI.Label(new Rect(_box.x + 1f, _box.y + 1f, _box.width, _box.height), _plain, _shade);

            GUI.Label(_box, text, _look);
        }

        private static void Styles(int size, float opacity)
        {
            // The styles are rebuilt only on a size change, but the colours below are set on every
            // call, so an opacity change takes effect without a rebuild.
            if (_look == null || _styleSize != size)
            {
                _styleSize = size;
                _look = new GUIStyle(GUI.skin.label)
                {
                    fontSize = size,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.LowerRight,

                    // Width is set by hand so letters can never wrap one at a time.
                    wordWrap = false,
                    richText = true
                };
                _shade = new GUIStyle(GUI.skin.label)
                {
                    fontSize = size,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.LowerRight,
                    wordWrap = false,
                    richText = false
                };
            }

            _look.normal.textColor = new Color(1f, 1f, 1f, opacity);
            // The shadow's alpha never exceeds the text's or 0.85. An opacity of 0.5 gives 0.5,
            // and an opacity of 1 gives 0.85.
            _shade.normal.textColor = new Color(0f, 0f, 0f, Mathf.Min(0.85f, opacity));
        }

        // The shadow is the same sentence with the markup taken off, so it cannot print a tag.
        private static string NoTags(string text)
        {
            var sb = new StringBuilder(text.Length);
            bool inside = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // Everything from a '<' through the next '>' is dropped, so "<b>Hi</b>" becomes
                // "Hi". A '<' with no closing '>' drops the rest of the string.
                if (c == '<')
                {
                    inside = true;
                }
                else if (inside)
                {
                    if (c == '>')
                    {
                        inside = false;
                    }
                }
                else
                {
                    sb.Append(c);
                }
            }

            return sb.ToString();
        }
    }
}
