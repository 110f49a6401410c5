// Stand-in for TextMeshPro's UI text (TMP_Text, TextMeshProUGUI): the text and its settings are
// kept; textBounds and GetPreferredValues are laid out with the stand-ins' one TextMetric. Lines
// break at '\n' and, with word wrapping, at spaces; the box is placed in the rect by the alignment.
using System;
using UnityEngine;

namespace TMPro
{
    public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        private const float Eps = 1e-3f;

        private string _text = string.Empty;
        private TMP_FontAsset _font;
        private Material _sharedMaterial;
        private TextAlignmentOptions _alignment = TextAlignmentOptions.TopLeft;

        public float fontSize = 36f;
        public float fontSizeMin = 18f;
        public float fontSizeMax = 72f;
        public bool enableAutoSizing;
        public FontStyles fontStyle = FontStyles.Normal;
        public FontWeight fontWeight = FontWeight.Regular;
        public bool enableWordWrapping = true;
        public TextOverflowModes overflowMode = TextOverflowModes.Overflow;
        public bool richText = true;
        public float lineSpacing;
        public float paragraphSpacing;
        public float characterSpacing;
        public float wordSpacing;
        public bool isRightToLeftText;
        public bool extraPadding;
        /// <summary>Left, top, right, bottom.</summary>
        public Vector4 margin;
        public Color32 outlineColor = new Color32(0, 0, 0, 255);
        public float outlineWidth;
        public bool enableVertexGradient;

        protected TMP_Text()
        {
            // A new text starts with the settings' default font, if the host has set one.
            _font = TMP_Settings.defaultFontAsset;
        }

        public string text { get => _text; set => _text = value; }

        public void SetText(string sourceText) => text = sourceText;

        public void SetText(string sourceText, bool syncTextInputBox) => text = sourceText;

        /// <summary>A different font drops a material set before it: the text then uses the font's material.</summary>
        public TMP_FontAsset font
        {
            get => _font;
            set
            {
                if (ReferenceEquals(_font, value)) return;
                _font = value;
                _sharedMaterial = null;
            }
        }

        /// <summary>The material set on this text, else its font's material.</summary>
        public Material fontSharedMaterial
        {
            get => _sharedMaterial != null ? _sharedMaterial : _font != null ? _font.material : null;
            set => _sharedMaterial = value;
        }

        public TextAlignmentOptions alignment { get => _alignment; set => _alignment = value; }

        public HorizontalAlignmentOptions horizontalAlignment
        {
            get => (HorizontalAlignmentOptions)((int)_alignment & 0xFF);
            set => _alignment = (TextAlignmentOptions)((int)value | (int)verticalAlignment);
        }

        public VerticalAlignmentOptions verticalAlignment
        {
            get => (VerticalAlignmentOptions)((int)_alignment & 0xFF00);
            set => _alignment = (TextAlignmentOptions)((int)horizontalAlignment | (int)value);
        }

        /// <summary>The layout is worked out whenever it is read, so there is nothing to rebuild.</summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }

        /// <summary>
        /// The laid-out text's box in the text's own space (that of rectTransform.rect), placed in
        /// the rect less its margins by the alignment; zero-sized at the alignment point when empty.
        /// </summary>
        public Bounds textBounds
        {
            get
            {
                Rect r = rectTransform != null ? rectTransform.rect : default;
                Rect inner = Rect.MinMaxRect(r.xMin + margin.x, r.yMin + margin.w, r.xMax - margin.z, r.yMax - margin.y);
                string drawn = Drawn(_text);
                Vector2 box = Measure(drawn, SizeToFit(drawn, inner.size), inner.width);

                HorizontalAlignmentOptions h = horizontalAlignment;
                VerticalAlignmentOptions v = verticalAlignment;
                float left = h == HorizontalAlignmentOptions.Right ? inner.xMax - box.x
                    : h == HorizontalAlignmentOptions.Center ? inner.center.x - box.x / 2f
                    : inner.xMin;
                float top = v == VerticalAlignmentOptions.Bottom ? inner.yMin + box.y
                    : v == VerticalAlignmentOptions.Middle ? inner.center.y + box.y / 2f
                    : inner.yMax;
                return new Bounds(new Vector3(left + box.x / 2f, top - box.y / 2f, 0f), new Vector3(box.x, box.y, 0f));
            }
        }

        /// <summary>
        /// The (widest line, lines * line height) the given text needs at the current fontSize (never
        /// auto-sized), wrapped to the width when word wrapping is on; a width of 0 or less sets no limit.
        /// </summary>
        public Vector2 GetPreferredValues(string text, float width, float height) =>
            Measure(Drawn(text), fontSize, width > 0f ? width : float.PositiveInfinity);

        // ---- layout from the one metric ----

        // What is drawn: without tags when rich text is on, and in the case the style asks for.
        private string Drawn(string source)
        {
            string s = richText ? TextMetric.Plain(source) : source ?? string.Empty;
            if ((fontStyle & (FontStyles.UpperCase | FontStyles.SmallCaps)) != 0) s = s.ToUpperInvariant();
            else if ((fontStyle & FontStyles.LowerCase) != 0) s = s.ToLowerInvariant();
            return s;
        }

        private float LineStep(float size) => Math.Max(0f, TextMetric.LineHeight(size) + lineSpacing * size / 100f);

        // The widest line and the lines' total height; wrapped at spaces to maxWidth when word wrapping is on.
        private Vector2 Measure(string drawn, float size, float maxWidth)
        {
            if (string.IsNullOrEmpty(drawn)) return Vector2.zero;
            float widest = 0f;
            int lines = 0;
            foreach (string paragraph in drawn.Split('\n'))
            {
                if (!enableWordWrapping || float.IsPositiveInfinity(maxWidth))
                {
                    widest = Math.Max(widest, TextMetric.Width(paragraph, size));
                    lines++;
                    continue;
                }
                string line = null;
                foreach (string word in paragraph.Split(' '))
                {
                    if (line == null) { line = word; continue; }
                    string joined = line + " " + word;
                    // A word that does not fit starts a new line; the space it broke at is dropped.
                    if (TextMetric.Width(joined, size) <= maxWidth + Eps || line.Trim().Length == 0) { line = joined; continue; }
                    widest = Math.Max(widest, TextMetric.Width(line, size));
                    lines++;
                    line = word;
                }
                widest = Math.Max(widest, TextMetric.Width(line, size));
                lines++;
            }
            return new Vector2(widest, lines * LineStep(size));
        }

        // The size the text is laid out at: fontSize, or with auto-sizing the largest size from
        // fontSizeMax down to fontSizeMin (step 1) whose text fits the room, else fontSizeMin.
        private float SizeToFit(string drawn, Vector2 room)
        {
            if (!enableAutoSizing) return fontSize;
            for (float size = fontSizeMax; size >= fontSizeMin - Eps; size -= 1f)
            {
                Vector2 need = Measure(drawn, size, room.x);
                if (need.x <= room.x + Eps && need.y <= room.y + Eps) return size;
            }
            return fontSizeMin;
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
