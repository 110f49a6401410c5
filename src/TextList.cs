/*
 * Draws a lower-right list of text lines, one TextMeshPro label per line, all children of one box
 * on the BasicLook canvas. Refresh splits the text on newlines and picks a font size so that the
 * longest variant fits below the areas MapPanel.Counter reports for GoalUI and HaulUI. It then
 * lays the lines out bottom-up, reusing labels and skipping rows whose cached Row state is
 * unchanged. Styling copies font and colours from the game's stats or counter text when those
 * exist, and otherwise falls back to green or white text. Show toggles visibility, Clear hides the
 * lines, and Destroy tears everything down so the next Refresh rebuilds it.
 */
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;

namespace HudWorld;

/// <summary>
/// Lower-right list of pickup and monster counts.
/// </summary>
internal static class TextList
{
    /// <summary>
    /// One label per line slot, where slot 0 is the bottom line; always kept the same length as
    /// Rows and indexed in parallel with it.
    /// </summary>
    private static readonly List<TextMeshProUGUI> Labels = new();
    /// <summary>
    /// Last state applied to each label, so Put can skip unchanged rows; a default entry (On false)
    /// means hidden or never drawn.
    /// </summary>
    private static readonly List<Row> Rows = new();
    /// <summary>
    /// Scratch lines from the last SplitLines call, read by ListHeight and by Refresh, so which
    /// text was split last matters.
    /// </summary>
    private static readonly List<string> Split = new();
    private static GameObject? _box;
    private static RectTransform? _boxRect;
    /// <summary>
    /// Text and style last laid out; a mismatch in Refresh destroys and rebuilds the whole box.
    /// </summary>
    private static string _shownText = string.Empty;
    private static HudStyle? _shownStyle;
    /// <summary>
    /// Reused buffer for NoTags.
    /// </summary>
    private static readonly StringBuilder Strip = new();
    /// <summary>
    /// Cached shadowed material plus the atlas texture it was built from.
    /// </summary>
    private static Material? _silverMaterial;
    private static Texture? _silverAtlas;

    /// <summary>
    /// Sticky-size state for SteadySize; -1 means no size has been settled yet.
    /// </summary>
    private static int _steadySize = -1;
    private static int _steadyBase = -1;
    private static float _steadyWidth = -1f;

    /// <summary>
    /// Lowest size FitUnderCounters will shrink to, even if the list still overlaps.
    /// </summary>
    private const int SmallestFit = 10;
    private const float CounterGap = 8f;
    /// <summary>
    /// Offsets from the bottom-right corner in unscaled units, before the user's InfoX/InfoY are
    /// added.
    /// </summary>
    private const float BottomLift = 12f;
    private const float RightInset = 25f;

    public static void Show(bool on)
    {
        // The request is ignored while the HUD itself is hidden; a missing box or an unchanged
        // state makes this a no-op.
        on = on && HudShowing();
        if (_box == null || _box.activeSelf == on)
        {
            return;
        }
        _box.SetActive(on);
    }

    /// <summary>
    /// Lets the size only shrink while the wanted size and width stay the same. Example: wanted 20,
    /// width 320, fitted 18 gives 18; a later fitted 19 still gives 18; fitted 16 gives 16;
    /// changing wanted to 22 resets to whatever is fitted then.
    /// </summary>
    private static int SteadySize(int wanted, float width, int fitted)
    {
        if (_steadySize < 0 || _steadyBase != wanted || !Mathf.Approximately(_steadyWidth, width))
        {
            _steadyBase = wanted;
            _steadyWidth = width;
            _steadySize = fitted;
        }
        else if (fitted < _steadySize)
        {
            _steadySize = fitted;
        }
        return _steadySize;
    }

    // The next fit starts from the setting.
    public static void ForgetSize()
    {
        _steadySize = -1;
    }

    public static void Refresh(Settings s, string text, string full)
    {
        HudStyle style = s.Style.Value;
        // Other styles return without touching any label.
        if (style != HudStyle.RepoClassic)
        {
            return;
        }

        // Blank text hides every slot and forgets the shown text, so the next non-blank text
        // triggers a full rebuild below.
        if (string.IsNullOrWhiteSpace(text))
        {
            for (int i = 0; i < Labels.Count; i++)
            {
                Hide(i);
            }
            _shownText = string.Empty;
            _shownStyle = null;
            return;
        }

        // Any change of text or style destroys the box and all labels, so the Row cache only saves
        // work across refreshes with identical text.
        if (!string.Equals(_shownText, text, System.StringComparison.Ordinal) || _shownStyle != style)
        {
            Destroy();
        }
        Make(style);
        if (_boxRect == null)
        {
            return;
        }

        // Example: InfoSize 24 gives 16, 40 is capped at 28, and 10 is raised to 5.
        int wanted = Mathf.Clamp(s.InfoSize.Value - 8, 5, 28);
        float width = s.MonstersPerType.Value ? 430f : 320f;
        // Negative x moves left from the right edge, so a larger InfoX shifts the list further
        // left and a larger InfoY shifts it up.
        Vector2 at = new(-RightInset - s.InfoX.Value, BottomLift + s.InfoY.Value);

        // The longest version picks the size.
        SplitLines(string.IsNullOrEmpty(full) ? text : full);
        wanted = SteadySize(wanted, width, FitUnderCounters(wanted, width, at));

        SplitLines(text);
        float scale = HudScale();
        // Anchor and pivot both sit at the bottom-right, so the box grows up and to the left from
        // the scaled position.
        _boxRect.anchorMin = new Vector2(1f, 0f);
        _boxRect.anchorMax = new Vector2(1f, 0f);
        _boxRect.pivot = new Vector2(1f, 0f);
        _boxRect.anchoredPosition = at * scale;
        // The label pool only grows here; extra labels are hidden further down, not removed.
        while (Labels.Count < Split.Count)
        {
            AddLabel();
        }

        float opacity = s.Opacity01;
        // Font pixels are scaled for the screen, with a floor of 6.
        int pixels = Mathf.Max(6, Mathf.RoundToInt(wanted * scale));
        float top = 0f;
        // Lines are walked last to first so the last line lands in slot 0 at the bottom. Example
        // with lines A, blank, B at size 16: B gets y 0 and height 22, the blank gets y 22 and
        // height 9.6, and A gets y 31.6, for a total of 53.6.
        for (int n = Split.Count - 1, slot = 0; n >= 0; n--, slot++)
        {
            string line = Split[n];
            bool blank = string.IsNullOrWhiteSpace(line);
            // These heights must match ListHeight, or the fitted size would not describe what is
            // drawn.
            float height = blank ? Mathf.Max(6f, wanted * 0.6f) : Mathf.Max(8f, wanted + 6f);
            if (blank)
            {
                Hide(slot);
            }
            else
            {
                Put(slot, line, style, width * scale, top * scale, height * scale, pixels, opacity);
            }
            top += height;
        }

        // Hides slots left over from an earlier, longer list.
        for (int n = Split.Count; n < Labels.Count; n++)
        {
            Hide(n);
        }
        // Height is kept at least 1 even when every line is blank and tiny.
        _boxRect.sizeDelta = new Vector2(width * scale, Mathf.Max(1f, top * scale));
        _shownText = text;
        _shownStyle = style;
    }

    /// <summary>
    /// Sums the same unscaled per-line heights Refresh uses, over whatever Split currently holds.
    /// </summary>
    private static float ListHeight(int size)
    {
        float total = 0f;
        foreach (string t in Split)
        {
            total += string.IsNullOrWhiteSpace(t) ? Mathf.Max(6f, size * 0.6f) : Mathf.Max(8f, size + 6f);
        }
        return total;
    }

    /// <summary>
    /// Builds the list's rectangle in the HUD root's local space from the root rect and the offset,
    /// and lets MapPanel.Counter update counters and high for both game counters. The code then
    /// treats counters as the ceiling and shrinks the size one step at a time until the list fits.
    /// Example: with room 100 and three text lines, size 28 needs 102, so it steps down to 27,
    /// which needs 99 and fits. Any exception keeps the size.
    /// </summary>
    private static int FitUnderCounters(int size, float width, Vector2 at)
    {
        try
        {
            RectTransform? root = HudRoot();
            if (root == null)
            {
                return size;
            }
            Rect rootRect = root.rect;
            float right = rootRect.xMax + at.x;
            float left = right - width;
            float bottom = rootRect.yMin + at.y;
            float counters = float.MaxValue;
            float high = float.MinValue;
            bool any = MapPanel.Counter(GoalUI.instance, root, left, right, rootRect, ref counters, ref high);
            any |= MapPanel.Counter(HaulUI.instance, root, left, right, rootRect, ref counters, ref high);
            // With no counter found, or a ceiling at or below the list's bottom, no size could
            // fit, so the wanted size is kept.
            if (!any || counters <= bottom)
            {
                return size;
            }
            float room = counters - CounterGap - bottom;
            while (size > SmallestFit && ListHeight(size) > room)
            {
                size--;
            }
            return size;
        }
        catch
        {
            return size;
        }
    }

    /// <summary>
    /// Destroying the box also destroys its child labels, so the lists are cleared to drop the dead
    /// references; _shownText is left as it is.
    /// </summary>
    public static void Destroy()
    {
        if (_box != null)
        {
            Object.Destroy(_box);
        }
        _box = null;
        _boxRect = null;
        Labels.Clear();
        Rows.Clear();
        Split.Clear();
    }

    /// <summary>
    /// Keeps the objects but hides every line; forgetting _shownText makes the next non-blank
    /// Refresh rebuild through Destroy.
    /// </summary>
    public static void Clear()
    {
        for (int i = 0; i < Labels.Count; i++)
        {
            Hide(i);
        }
        Split.Clear();
        _shownText = string.Empty;
        _shownStyle = null;
    }

    private static Transform? ParentFor(HudStyle style)
    {
        // The style is ignored; the parent is always the BasicLook canvas.
        return BasicLook.Canvas.transform;
    }

    private static RectTransform? HudRoot()
    {
        return ScreenLayer.HudRoot();
    }

    private static float HudScale()
    {
        return ScreenLayer.Scale();
    }

    private static bool HudShowing()
    {
        return ScreenLayer.HudShowing(false);
    }

    // The game's counter text right now: GoalUI first, HaulUI when GoalUI has none.
    private static TextMeshProUGUI? HudSample()
    {
        TextMeshProUGUI? sample = GoalUI.instance != null ? GoalUI.instance.GetComponent<TextMeshProUGUI>() : null;
        if (sample == null && HaulUI.instance != null)
        {
            sample = HaulUI.instance.GetComponent<TextMeshProUGUI>();
        }
        return sample;
    }

    /// <summary>
    /// Prefers the counter sample, then the stats text, and requires a font on whichever is used.
    /// </summary>
    private static TMP_Text? GameFont()
    {
        TextMeshProUGUI? sampled = HudSample();
        if (sampled != null && sampled.font != null)
        {
            return sampled;
        }
        if (StatsUI.instance != null && StatsUI.instance.Text != null && StatsUI.instance.Text.font != null)
        {
            return StatsUI.instance.Text;
        }
        return null;
    }

    private static void Make(HudStyle style)
    {
        Transform? parent = ParentFor(style);
        // For an existing box, the only work is reparenting when the canvas changed, after which
        // the box's own text look is copied again.
        if (_box != null && _boxRect != null)
        {
            if (parent != null && _boxRect.parent != parent)
            {
                _boxRect.SetParent(parent, false);
                _boxRect.SetAsLastSibling();
                TextMeshProUGUI? copiedBox = _box.GetComponent<TextMeshProUGUI>();
                if (copiedBox != null)
                {
                    CopyHudLook(copiedBox);
                }
            }
            return;
        }

        _box = new GameObject("HudUiRepoWorld.NativeOverlay", typeof(RectTransform));
        _box.transform.SetParent(parent, false);
        _box.transform.SetAsLastSibling();
        _boxRect = _box.GetComponent<RectTransform>();
        // The box carries its own TextMeshProUGUI as well as the per-line child labels.
        TextMeshProUGUI text = _box.AddComponent<TextMeshProUGUI>();
        text.raycastTarget = false;
        text.richText = false;
        text.enableWordWrapping = false;
        text.alignment = TextAlignmentOptions.BottomRight;
        text.overflowMode = TextOverflowModes.Overflow;
        text.lineSpacing = -4f;
        text.paragraphSpacing = -1f;
        CopyHudLook(text);
        NoEffects(text);
        // Stays hidden until Show turns it on.
        _box.SetActive(false);
        // Any old labels belonged to a destroyed box, so the pools start empty.
        Labels.Clear();
        Rows.Clear();
    }

    private static void CopyHudLook(TextMeshProUGUI t)
    {
        TextMeshProUGUI? sample = HudSample();
        // White colour and bottom-right alignment apply even without a sample; everything else
        // needs one.
        t.color = Color.white;

        t.alignment = TextAlignmentOptions.BottomRight;
        if (sample == null)
        {
            return;
        }
        t.font = sample.font;
        t.fontSharedMaterial = sample.fontSharedMaterial;
        t.fontStyle = sample.fontStyle;
        t.enableAutoSizing = false;
        t.fontSizeMin = 5f;
        t.fontSizeMax = 28f;
        t.characterSpacing = 0f;
        t.wordSpacing = 0f;
        t.lineSpacing = -4f;
        t.paragraphSpacing = -1f;
        t.enableWordWrapping = false;
        t.overflowMode = TextOverflowModes.Overflow;
        t.isRightToLeftText = sample.isRightToLeftText;
        t.extraPadding = false;
        t.richText = false;
        t.margin = sample.margin;
        t.outlineColor = sample.outlineColor;
        t.outlineWidth = sample.outlineWidth;
        t.enableVertexGradient = false;
    }

    private static void NoEffects(TextMeshProUGUI? t)
    {
        if (t != null && t.fontSharedMaterial != null)
        {
            // Swaps in whatever material GameHud.Plain derives from the current one.
            t.fontSharedMaterial = GameHud.Plain(t.fontSharedMaterial);
        }
    }

    private static void AddLabel()
    {
        GameObject go = new("HudUiRepoWorld.NativeOverlay.Line" + Labels.Count, typeof(RectTransform));
        go.transform.SetParent(_box!.transform, false);
        TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
        t.raycastTarget = false;
        t.richText = false;
        t.enableWordWrapping = false;
        t.alignment = TextAlignmentOptions.BottomRight;
        t.overflowMode = TextOverflowModes.Overflow;
        t.horizontalAlignment = HorizontalAlignmentOptions.Right;
        t.verticalAlignment = VerticalAlignmentOptions.Bottom;
        t.lineSpacing = 0f;
        t.paragraphSpacing = 0f;

        NoEffects(t);
        Labels.Add(t);
        // A default Row (On false) forces the first Put on this slot to do a full update.
        Rows.Add(default);
    }

    private static void Put(int i, string line, HudStyle style, float width, float y, float height, int size, float opacity)
    {
        TextMeshProUGUI t = Labels[i];
        if (t == null)
        {
            return;
        }

        bool rich = line.IndexOf("<color=", System.StringComparison.OrdinalIgnoreCase) >= 0;
        StatsUI? stats = StatsUI.instance;
        TextMeshProUGUI? sampled = stats != null ? stats.Text : null;
        TextMeshProUGUI? sampledValue = stats != null ? stats.textNumbers : null;
        // The native path runs only when the stats text has both a font and a material.
        bool nativeText = sampled != null && sampled.font != null && sampled.fontSharedMaterial != null;
        Color label;
        string text;
        bool valueRich;
        if (nativeText)
        {
            Color lit = sampled!.color;
            Color number = sampledValue != null ? sampledValue.color : Color.white;
            // Example: "Guns: <color=red>3</color>" has its colon before the first tag, so the
            // value is recoloured with the stats number colour; tags that appear elsewhere leave
            // the line untouched, with a white label colour.
            bool native = rich && LabelBeforeTags(line);
            label = rich && !native ? Color.white : new Color(lit.r, lit.g, lit.b, 1f);
            text = native ? RichLine(line, number) : rich ? line : GameLine(NoTags(line), number);
            valueRich = true;
        }
        else
        {
            // The fallback draws rich lines in white and plain lines in green, both at the
            // configured opacity.
            label = rich ? new Color(1f, 1f, 1f, opacity) : new Color(0f, 1f, 0f, opacity);
            text = rich ? line : NoTags(line);
            valueRich = rich;
        }

        // Skip everything unchanged.
        Color32 tint = label;
        Row row = Rows[i];
        // Tint is compared as Color32 bytes, so float noise in the colour does not count as a
        // change.
        bool changed = !row.On || row.Rich != valueRich || row.Size != size || !SameColor(row.Tint, tint) || !string.Equals(row.Text, text, System.StringComparison.Ordinal);
        if (changed && nativeText)
        {
            t.gameObject.SetActive(true);
            t.canvasRenderer.Clear();
            t.text = string.Empty;
            t.richText = true;
            t.text = text;

            TMP_Text? face = GameHud.HaulText;
            // The font and material come from GameHud.HaulText when it has them, otherwise from
            // the stats text.
            TMP_FontAsset? asset = face != null && face.font != null ? face.font : sampled!.font;
            if (t.font != asset)
            {
                t.font = asset;
            }
            Material? material = SilverMaterial(face != null && face.fontSharedMaterial != null ? face.fontSharedMaterial : sampled!.fontSharedMaterial);
            if (material != null)
            {
                t.fontSharedMaterial = material;
            }

            t.fontStyle = FontStyles.UpperCase;
            t.characterSpacing = 0f;
            t.wordSpacing = 0f;
            t.enableVertexGradient = false;
            t.fontSize = size;
            t.color = label;
            t.enableWordWrapping = false;
            t.alignment = TextAlignmentOptions.BottomRight;
            t.overflowMode = TextOverflowModes.Overflow;
            t.horizontalAlignment = HorizontalAlignmentOptions.Right;
            t.verticalAlignment = VerticalAlignmentOptions.Bottom;
            t.SetAllDirty();
            // Builds the mesh immediately instead of waiting for the canvas rebuild.
            t.ForceMeshUpdate(true, true);
        }
        else if (changed)
        {
            t.gameObject.SetActive(true);

            t.canvasRenderer.Clear();
            t.text = string.Empty;
            t.richText = rich;
            t.text = text;

            TMP_Text? face = GameFont();
            if (face != null && face.font != null)
            {
                if (t.font != face.font)
                {
                    t.font = face.font;
                }
            }
            else
            {
                NoEffects(t);
            }
            TextMeshProUGUI? gameSample = HudSample();
            if (gameSample != null)
            {
                t.outlineWidth = gameSample.outlineWidth;
                t.outlineColor = gameSample.outlineColor;
            }
            // Bold is used only when no game font was found.
            t.fontStyle = face != null ? FontStyles.Normal : FontStyles.Bold;
            Material? material = GameHud.CrispGreen(face != null && face.fontSharedMaterial != null ? face.fontSharedMaterial : t.fontSharedMaterial);
            if (material != null)
            {
                t.fontSharedMaterial = material;
            }
            t.fontSize = size;
            t.color = label;
            t.enableWordWrapping = false;
            t.alignment = TextAlignmentOptions.BottomRight;
            t.overflowMode = TextOverflowModes.Overflow;
            t.horizontalAlignment = HorizontalAlignmentOptions.Right;
            t.verticalAlignment = VerticalAlignmentOptions.Bottom;
            t.SetAllDirty();
            t.ForceMeshUpdate(true, true);
        }
        else if (!t.gameObject.activeSelf)
        {
            t.gameObject.SetActive(true);
        }

        // The rect is touched only when geometry changed; width, y and height are already scaled
        // by the caller.
        if (!row.On || !Mathf.Approximately(row.Y, y) || !Mathf.Approximately(row.Width, width) || !Mathf.Approximately(row.Height, height))
        {
            RectTransform r = t.rectTransform;
            r.anchorMin = new Vector2(1f, 0f);
            r.anchorMax = new Vector2(1f, 0f);
            r.pivot = new Vector2(1f, 0f);
            r.anchoredPosition = new Vector2(0f, y);
            r.sizeDelta = new Vector2(width, height);
        }
        Rows[i] = new Row { On = true, Rich = valueRich, Size = size, Text = text, Tint = tint, Width = width, Y = y, Height = height };
    }

    private static string GameLine(string plain, Color number)
    {
        // Splits at the first colon; with no colon, or a colon as the last character, the whole
        // line is escaped and left uncoloured.
        int colon = plain.IndexOf(':');
        if (colon < 0 || colon == plain.Length - 1)
        {
            return Escape(plain);
        }
        string label = plain.Substring(0, colon + 1);
        string value = plain.Substring(colon + 1).Trim();
        // Example: "Monsters: 4" becomes "Monsters:" plus a colour tag holding "4" in the number
        // colour as RRGGBBAA hex; both parts are escaped first.
        return Escape(label) + " <color=#" + ColorUtility.ToHtmlStringRGBA(number) + ">" + Escape(value) + "</color>";
    }

    private static Material? SilverMaterial(Material? from)
    {
        // Keep the last material when Repo has no counter sample right now.
        if (from == null)
        {
            return _silverMaterial;
        }
        // The material is rebuilt only when there is no cached one or the source atlas texture
        // differs; a different material with the same atlas reuses the cache.
        if (_silverMaterial == null || _silverAtlas != from.mainTexture)
        {
            _silverMaterial = GameHud.Shadowed(from, 0.20f, 0.16f);
            _silverMaterial.name = "HudUiRepoWorld_RepoClassicListMaterial";
            _silverAtlas = from.mainTexture;
        }
        return _silverMaterial;
    }

    private static bool LabelBeforeTags(string line)
    {
        int colon = line.IndexOf(':');
        int tag = line.IndexOf('<');
        // A missing '<' gives -1, and a colon at index 0 also fails, so RichLine always sees a
        // colon at index 1 or later.
        return colon > 0 && tag > colon;
    }

    private static string RichLine(string line, Color number)
    {
        int colon = line.IndexOf(':');
        // The label part is kept verbatim, tags included, and is not escaped.
        string label = line.Substring(0, colon + 1);
        string value = line.Substring(colon + 1).Trim();
        return label + " <color=#" + ColorUtility.ToHtmlStringRGBA(number) + ">" + value + "</color>";
    }

    private static string Escape(string s)
    {
        // Each '<' is wrapped in noparse so TextMeshPro shows it instead of reading a tag.
        return s.IndexOf('<') >= 0 ? s.Replace("<", "<noparse><</noparse>") : s;
    }

    private static void Hide(int i)
    {
        // Out-of-range slots are ignored.
        if (i < 0 || i >= Labels.Count)
        {
            return;
        }
        TextMeshProUGUI? t = Labels[i];
        if (t != null)
        {
            t.canvasRenderer.Clear();
            t.text = string.Empty;
            t.gameObject.SetActive(false);
        }
        // Resetting the Row makes the next Put on this slot do a full update.
        Rows[i] = default;
    }

    private static bool SameColor(Color32 a, Color32 b)
    {
        return a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a;
    }

    /// <summary>
    /// Always yields at least one entry; a trailing newline adds a final empty line, so "A\nB\n"
    /// gives A, B and an empty line.
    /// </summary>
    private static void SplitLines(string text)
    {
        Split.Clear();
        int start = 0;
        for (int n = 0; n < text.Length; n++)
        {
            if (text[n] == '\n')
            {
                Split.Add(Cut(text, start, n));
                start = n + 1;
            }
        }
        Split.Add(Cut(text, start, text.Length));
    }

    private static string Cut(string text, int from, int to)
    {
        // Only carriage returns are trimmed, from both ends; "\rA\r" becomes "A".
        while (from < to && text[from] == '\r')
        {
            from++;
        }
        while (to > from && text[to - 1] == '\r')
        {
            to--;
        }
        return to > from ? text.Substring(from, to - from) : string.Empty;
    }

    /// <summary>
    /// Drops everything from '&lt;' to the next '&gt;'; a stray '&gt;' is dropped too, and an
    /// unclosed '&lt;' drops the rest of the line. "&lt;b&gt;Hi&lt;/b&gt;" becomes "Hi".
    /// </summary>
    private static string NoTags(string line)
    {
        Strip.Clear();
        bool tag = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (c == '<')
            {
                tag = true;
                continue;
            }
            if (c == '>')
            {
                tag = false;
                continue;
            }
            if (tag)
            {
                continue;
            }
            Strip.Append(c);
        }
        return Strip.ToString();
    }

    /// <summary>
    /// Last values Put applied to one slot; the default value means hidden or never drawn.
    /// </summary>
    private struct Row
    {
        public bool On;
        public bool Rich;
        public int Size;
        public string Text;
        public Color32 Tint;
        public float Width;
        public float Y;
        public float Height;
    }

}
