/*
 * Builds the expedition panel shown on the map and lays out two auto-sized text blocks in its
 * right column: the enemy lines, and everything else from InfoText. Update splits InfoText.Text at
 * MonsterLines when enemies go on top and turns each part into styled label and value rows. Layout
 * then fixes both blocks between the top and bottom insets, keeping them clear of the band the
 * game's goal and haul counters cover. Build must run first, since Update does nothing until
 * Ready, and Forget drops the references without destroying anything. Text and rect transforms are
 * only written when they change.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace HudWorld;

/// <summary>
/// The expedition panel on the Map.
/// </summary>
internal static class MapPanel
{
    private const float RightInset = 25f;
    private const float Width = 565f;
    private const float TopInset = 88f;
    private const float BottomInset = 48f;
    private const float CounterGap = 12f;
    private const float BlockGap = 14f;
    private const float PlayersGap = 4f;
    private const float MinRegion = 60f;
    private const float FontMin = 10f;
    private const float FontMax = 16f;
    private const float LineSpacing = -6f;
    private static readonly StringBuilder Out = new StringBuilder(1024);
    /// <summary>
    /// Holds the enemy type names that may be paired two to a row. Update refills it on each call.
    /// </summary>
    private static readonly HashSet<string> TwoColumnNames =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private static readonly List<KeyValuePair<string, string>> Waiting =
        new List<KeyValuePair<string, string>>();
    private static GameObject _panel;
    private static Image _backing;
    private static TextMeshProUGUI _info;
    private static TextMeshProUGUI _monsters;
    private static string _infoShown = string.Empty;
    private static string _monstersShown = string.Empty;

    /// <summary>
    /// _band* is the accepted counter band that Layout avoids, and _cand* is a differing reading
    /// waiting to be accepted. _candSince is when that reading was first seen, or -1 when none is
    /// pending.
    /// </summary>
    private static bool _bandKnown;
    private static bool _bandHas;
    private static bool _candHas;
    private static float _bandLo, _bandHi, _candLo, _candHi;
    private static float _candSince = -1f;

    /// <summary>
    /// A NaN x never compares within 0.5 of anything, so the first Put after a reset always writes
    /// the rect.
    /// </summary>
    private static Vector4 _infoRect = new Vector4(float.NaN, 0f, 0f, 0f);
    private static Vector4 _monstersRect = new Vector4(float.NaN, 0f, 0f, 0f);

    public static bool Ready => _panel && _backing && _info && _monsters;

    public static TextMeshProUGUI InfoLabel => _info;

    public static void Build(Transform parent, TMP_Text haul)
    {
        _panel = new GameObject("Open Map Panel",
            typeof(RectTransform), typeof(CanvasRenderer));
        _panel.transform.SetParent(parent, false);
        _backing = _panel.AddComponent<Image>();
        _backing.color = Color.clear;
        _backing.raycastTarget = false;
        SilverHud.Fill(_backing.rectTransform);
        _info = NewText("Open Map Text", haul);
        _monsters = NewText("Open Map Monsters Text", haul);
        ForgetLayout();
    }

    public static void Show(bool on)
    {
        if (_panel != null) _panel.SetActive(on);
    }

    public static void Forget()
    {
        // Only the references are cleared; the objects themselves are not destroyed here. Ready
        // stays false until Build runs again.
        _panel = null;
        _backing = null;
        _info = null;
        _monsters = null;
        ForgetLayout();
    }

    public static void ResetText()
    {
        _infoShown = string.Empty;
        _monstersShown = string.Empty;
    }

    public static void Update(Settings s)
    {
        if (!Ready) return;
        var lines = (InfoText.Text ?? string.Empty).Split('\n');
        var enemies = Mathf.Clamp(InfoText.MonsterLines, 0, lines.Length);
        var atTop = s.MonstersOnTop == null || s.MonstersOnTop.Value;
        TwoColumnNames.Clear();
        // Names are only collected when there are more than three enemy types, and Format pairs
        // them only in that case.
        if (Monsters.Breakdown.Count > 3)
            foreach (var kv in Monsters.Breakdown) TwoColumnNames.Add(kv.Key);
        var monstersText = string.Empty;
        string infoText;
        if (atTop && enemies > 0)
        {
            monstersText = Format(lines, 0, enemies);
            infoText = Format(lines, enemies, lines.Length);
        }
        else
        {
            // With enemies not on top, the monsters string stays empty. Layout then hides that
            // block and gives the info block all the space.
            infoText = Format(lines, 0, lines.Length);
        }
        Layout(s, ref monstersText, ref infoText);
        if (!string.Equals(_monstersShown, monstersText, StringComparison.Ordinal))
        {
            _monsters.SetText(monstersText, true);
            _monstersShown = monstersText;
        }
        if (!string.Equals(_infoShown, infoText, StringComparison.Ordinal))
        {
            _info.SetText(infoText, true);
            _infoShown = infoText;
        }
    }

    private static TextMeshProUGUI NewText(string name, TMP_Text haul)
    {
        var t = SilverHud.NewText(name, haul, _panel.transform,
            TextAlignmentOptions.TopRight, 0.2f, 0.16f);
        t.enableAutoSizing = true;
        t.fontSizeMin = FontMin;
        t.fontSizeMax = FontMax;
        t.fontSize = FontMax;
        t.overflowMode = TextOverflowModes.Truncate;
        t.lineSpacing = LineSpacing;
        // Anchoring at the box's bottom-right with a top-right pivot means the offsets Put
        // computes place each block's top-right corner, measured from that corner.
        var rt = t.rectTransform;
        rt.anchorMin = new Vector2(1f, 0f);
        rt.anchorMax = new Vector2(1f, 0f);
        rt.pivot = new Vector2(1f, 1f);
        return t;
    }

    private static void ForgetLayout()
    {
        _bandKnown = false;
        _bandHas = false;
        _candHas = false;
        _candSince = -1f;
        _infoRect = new Vector4(float.NaN, 0f, 0f, 0f);
        _monstersRect = new Vector4(float.NaN, 0f, 0f, 0f);
    }

    private static string Format(string[] lines, int from, int to)
    {
        Out.Clear();
        Waiting.Clear();
        // Pairing lasts until the first batch of queued names is flushed. Later names in the same
        // call get one row each.
        var twoColumn = TwoColumnNames.Count > 3;
        for (int i = from; i < to; i++)
        {
            var line = lines[i];
            // A blank line closes any queued pairs and keeps an empty row, which preserves the
            // gaps InfoText put between groups.
            if (string.IsNullOrWhiteSpace(line)) { Flush(ref twoColumn); Out.Append('\n'); continue; }
            if (line.IndexOf("PLAYERS", StringComparison.OrdinalIgnoreCase) >= 0
                || line.Contains("m</color>") || line.Contains("m</color") || line.Contains("☠")) continue;
            if (line.StartsWith("<color", StringComparison.OrdinalIgnoreCase))
            {
                Flush(ref twoColumn);
                Out.Append(line.Trim()).Append('\n');
                continue;
            }
            var at = line.IndexOf(':');
            if (at < 0)
            {
                // A line without a colon becomes a heading, upper-cased and shrunk to 76% in the
                // label colour.
                Flush(ref twoColumn);
                Out.Append("<size=76%><color=#").Append(GameHud.Hex(GameHud.Label)).Append('>')
                    .Append(line.Trim().ToUpperInvariant()).Append("</color></size>\n");
                continue;
            }
            var label = line.Substring(0, at).Trim();
            var value = line.Substring(at + 1).Trim();
            if (twoColumn && TwoColumnNames.Contains(label))
                Waiting.Add(new KeyValuePair<string, string>(label, value));
            else
            {
                Flush(ref twoColumn);
                Out.Append(GameHud.Pair(label, value)).Append('\n');
            }
        }
        Flush(ref twoColumn);
        return Out.ToString().Trim('\n');
    }

    /// <summary>
    /// Writes queued entries two per row, joined by eight spaces, so five queued names give three
    /// rows with the last one alone. It then clears the queue and turns pairing off.
    /// </summary>
    private static void Flush(ref bool pairing)
    {
        if (Waiting.Count == 0) return;
        for (int i = 0; i < Waiting.Count; i += 2)
        {
            Out.Append(GameHud.Pair(Waiting[i].Key, Waiting[i].Value));
            if (i + 1 < Waiting.Count)
                Out.Append("        ").Append(GameHud.Pair(Waiting[i + 1].Key, Waiting[i + 1].Value));
            Out.Append('\n');
        }
        Waiting.Clear();
        pairing = false;
    }

    private static void Layout(Settings s, ref string monsters, ref string info)
    {
        var box = _backing.rectTransform;
        var cr = box.rect;
        // The column's right edge moves with the InfoX setting, and the column is always 565 wide
        // to its left.
        var right = cr.xMax - RightInset + s.InfoX.Value;
        var left = right - Width;
        var top = cr.yMax - TopInset;
        var bottom = cr.yMin + BottomInset;
        var playersTop = SilverHud.PlayersTopIn(box);
        // When the top of the players list plus the 4 unit gap lies below the default bottom, the
        // column's bottom drops to it, but never below the box.
        if (!float.IsNaN(playersTop) && playersTop + PlayersGap < bottom) bottom = Mathf.Max(cr.yMin, playersTop + PlayersGap);

        MeasureCounters(box, left, right, cr);

        var bandTop = top;
        var infoBottom = bottom;
        float monstersTop = top, monstersBottom = top;
        var hasMonsters = monsters.Length > 0;
        if (_bandHas)
        {
            // For example, top 500, bottom 50 and a band from 300 to 360 give 372 above and 288
            // below. Since 288 − 50 = 238 ≥ 60, info's top moves to 288, and since 500 − 372 = 128
            // ≥ 60, the enemies get 500 down to 372.
            var spaceAboveBottom = Mathf.Min(top, _bandHi + CounterGap);
            var spaceBelowTop = Mathf.Max(bottom, _bandLo - CounterGap);
            // Info moves below the counters only when at least 60 units remain there, and only
            // then do the enemies take the space above them.
            if (spaceBelowTop - bottom >= MinRegion) bandTop = spaceBelowTop;
            if (hasMonsters && bandTop < top && top - spaceAboveBottom >= MinRegion)
                monstersBottom = spaceAboveBottom;
            else if (hasMonsters)
            {
                // Otherwise the enemies sit above info in the region under bandTop. They take what
                // they need if both fit with the 14 unit gap; if not, the region minus the gap is
                // split by need, so region 200 with both needing 150 gives the enemies 93.
                var region = bandTop - bottom;
                var needM = Needed(_monsters, monsters);
                var needI = info.Length > 0 ? Needed(_info, info) : 0f;
                float heightM;
                if (needI <= 0f || needM + BlockGap + needI <= region)
                    heightM = Mathf.Min(needM, region);
                else
                    heightM = Mathf.Max(0f, region - BlockGap) * needM / (needM + needI);
                monstersTop = bandTop;
                monstersBottom = bandTop - heightM;
                bandTop = monstersBottom - BlockGap;
            }
        }
        else if (hasMonsters)
        {
            // With no band, the enemy block gets its need clamped between 60 and half the column,
            // so a 400 tall column and a need of 300 gives 200.
            var hM = Mathf.Clamp(Needed(_monsters, monsters), MinRegion, (top - bottom) * 0.5f);
            monstersBottom = top - hM;
            bandTop = monstersBottom - BlockGap;
        }

        _monsters.gameObject.SetActive(hasMonsters);
        if (hasMonsters) Put(_monsters, ref _monstersRect, cr, right, monstersTop, monstersTop - monstersBottom);
        // Info always runs from bandTop down to the bottom edge, and Put floors a negative height
        // at zero.
        Put(_info, ref _infoRect, cr, right, bandTop, bandTop - infoBottom);
    }

    /// <summary>
    /// What a block needs at its biggest size, with a per-line estimate when it cannot be measured.
    /// </summary>
    private static float Needed(TextMeshProUGUI t, string text)
    {
        // Measuring switches autosizing off to take the height at the largest font within the 565
        // width, plus 4. A failed or tiny result falls back to 20 per line, so three lines give
        // 60.
        var measured = 0f;
        try
        {
            var auto = t.enableAutoSizing;
            t.enableAutoSizing = false;
            t.fontSize = FontMax;
            measured = t.GetPreferredValues(text, Width, 0f).y + 4f;
            t.enableAutoSizing = auto;
        }
        catch { }
        if (measured <= 8f)
            measured = text.Split('\n').Length * 20f;
        return measured;
    }

    private static void Put(TextMeshProUGUI t, ref Vector4 last, Rect cr, float right, float top,
        float height)
    {
        // x is an offset from the right edge and y an offset from the bottom, matching the
        // bottom-right anchor set in NewText.
        var want = new Vector4(right - cr.xMax, top - cr.yMin, Width, Mathf.Max(0f, height));
        if (Mathf.Abs(want.x - last.x) < 0.5f && Mathf.Abs(want.y - last.y) < 0.5f
            && Mathf.Abs(want.z - last.z) < 0.5f && Mathf.Abs(want.w - last.w) < 0.5f) return;
        last = want;
        t.rectTransform.anchoredPosition = new Vector3(want.x, want.y);
        t.rectTransform.sizeDelta = new Vector2(want.z, want.w);
    }

    /// <summary>
    /// Where the two game-drawn counters sit on this box's axes. A change is only taken once it has
    /// held for a fifth of a second.
    /// </summary>
    private static void MeasureCounters(RectTransform box, float left, float right, Rect cr)
    {
        var lo = float.MaxValue;
        var hi = float.MinValue;
        var has = Counter(GoalUI.instance, box, left, right, cr, ref lo, ref hi);
        has |= Counter(HaulUI.instance, box, left, right, cr, ref lo, ref hi);

        if (!_bandKnown)
        {
            Take(has, lo, hi);
            return;
        }
        if (Same(has, lo, hi, _bandHas, _bandLo, _bandHi))
        {
            _candSince = -1f;
            return;
        }
        // Unscaled time keeps the wait running while the game's time scale is zero.
        var now = Time.unscaledTime;
        if (_candSince < 0f || !Same(has, lo, hi, _candHas, _candLo, _candHi))
        {
            _candHas = has;
            _candLo = lo;
            _candHi = hi;
            _candSince = now;
        }
        else if (now - _candSince >= 0.2f)
        {
            Take(has, lo, hi);
        }
    }

    private static void Take(bool has, float lo, float hi)
    {
        _bandKnown = true;
        _bandHas = has;
        _bandLo = lo;
        _bandHi = hi;
        _candSince = -1f;
    }

    /// <summary>
    /// Two readings without a counter are always equal. Two readings with one are equal when both
    /// bounds differ by at most 3 units.
    /// </summary>
    private static bool Same(bool hasA, float loA, float hiA, bool hasB, float loB, float hiB) =>
        hasA == hasB && (!hasA || Mathf.Abs(loA - loB) <= 3f && Mathf.Abs(hiA - hiB) <= 3f);

    /// <summary>
    /// Widens the band by the counter seen on screen right now, in this box's own units. True
    /// when the counter overlaps the panel's columns and the box; false otherwise.
    /// </summary>
    internal static bool Counter(SemiUI ui, RectTransform box, float left, float right, Rect cr,
        ref float lo, ref float hi)
    {
        try
        {
            if (ui == null || !ui.isActiveAndEnabled) return false;
            var t = ui.uiText;
            if (t == null || !t.enabled || !t.gameObject.activeInHierarchy
                || ui.hideTimer > 0f || string.IsNullOrEmpty(t.text)) return false;
            var tb = t.textBounds;
            if (tb.size.x <= 0.01f || tb.size.y <= 0.01f) return false;

            // The corners are moved to where the show position plus scoot puts the counter, so an
            // animation in progress does not move the band.
            var shake = ui.animateTheEntireObject
                ? ui.transform
                : ui.textRectTransform != null ? ui.textRectTransform : ui.transform;
            // shift is how far the animated object is from its show position plus scoot, in its
            // parent's space.
            var baseLocal = shake.localPosition;
            var target = ui.showPosition + ui.scootPositionCurrent;
            var shift = new Vector3(target.x - baseLocal.x, target.y - baseLocal.y, 0f);
            var parent = shake.parent;

            var minX = float.MaxValue;
            var maxX = float.MinValue;
            var minY = float.MaxValue;
            var maxY = float.MinValue;
            // The low two bits of i pick each corner: 0 is min x and min y, 1 is max x, 2 is max
            // y, and 3 is max of both.
            for (int i = 0; i < 4; i++)
            {
                var local = new Vector3((i & 1) == 0 ? tb.min.x : tb.max.x,
                    (i & 2) == 0 ? tb.min.y : tb.max.y, tb.center.z);
                var world = t.rectTransform.TransformPoint(local);
                // Each corner is moved by shift in the parent's space and then read in the box's
                // space.
                if (parent != null) world = parent.TransformPoint(parent.InverseTransformPoint(world) + shift);
                var p = box.InverseTransformPoint(world);
                minX = Mathf.Min(minX, p.x);
                maxX = Mathf.Max(maxX, p.x);
                minY = Mathf.Min(minY, p.y);
                maxY = Mathf.Max(maxY, p.y);
            }
            if (maxX < left || minX > right || maxY < cr.yMin || minY > cr.yMax) return false;
            lo = Mathf.Min(lo, minY);
            hi = Mathf.Max(hi, maxY);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
