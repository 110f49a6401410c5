/*
 * Counts how long the current level has been playable and draws that time as text on the HUD every
 * frame. Tick is the per-frame entry point. It restarts the count when Session.LevelNumber
 * changes, stops and latches it on end or death states or a completed level, and starts it only
 * once the main state accepts input with a live player. It then adds frame time while running and
 * calls Draw. Draw lazily creates two labels through Build and shows only one: the plain label for
 * the Basic style, or the HUD label otherwise. Drop destroys what Build created, so the next Draw
 * rebuilds it.
 */
using System;
using TMPro;
using UnityEngine;

namespace HudWorld;

/// <summary>
/// The level timer. It starts once the level is playable and stops for good when the level ends.
/// </summary>
internal static class Clock
{
    private static float _seconds;
    private static bool _running;
    /// <summary>
    /// Latched true once the level ends. It keeps Tick from starting the count again until Restart
    /// clears it for a new level.
    /// </summary>
    private static bool _finished;
    /// <summary>
    /// Starts at -1 so the first Tick with any real level number runs Restart.
    /// </summary>
    private static int _level = -1;
    private static TextMeshProUGUI _hudText;
    private static TextMeshProUGUI _plainText;
    /// <summary>
    /// A copy of the haul text's font material that this class owns, which is why Drop destroys it.
    /// </summary>
    private static Material _hudMaterial;

    public static void Restart(int level)
    {
        _seconds = 0f;
        _running = false;
        _finished = false;
        _level = level;
    }

    public static void Tick(Settings s)
    {
        var level = Session.LevelNumber;
        if (level != _level) Restart(level);
        if (SemiFunc.RunIsLevel() && GameDirector.instance != null)
        {
            var director = GameDirector.instance;
            var state = director.currentState;
            if (state == GameDirector.gameState.Outro || state == GameDirector.gameState.End
                || state == GameDirector.gameState.EndWait || state == GameDirector.gameState.Death
                || director.LevelCompleted)
            {
                _running = false;
                _finished = true;
            }
            else if (!_finished && !_running && state == GameDirector.gameState.Main && !director.DisableInput
                     && PlayerAvatar.instance != null && !PlayerAvatar.instance.isDisabled)
            {
                // Starting needs every gate at once: not finished, not already running, Main
                // state, input enabled, and a player avatar that exists and is not disabled.
                _running = true;
            }
            // Time.deltaTime is scaled time, so frames with a zero time scale add nothing.
            if (_running) _seconds += Time.deltaTime;
        }
        else
        {
            // Outside a level the count pauses but keeps its seconds and finished flag until the
            // level number changes.
            _running = false;
        }
        Draw(s);
    }

    public static void Drop()
    {
        if (_hudText != null) UnityEngine.Object.Destroy(_hudText.gameObject);
        _hudText = null;
        if (_hudMaterial != null) UnityEngine.Object.Destroy(_hudMaterial);
        _hudMaterial = null;
        GameHud.DropGreenGlow();
        if (_plainText != null) UnityEngine.Object.Destroy(_plainText.gameObject);
        _plainText = null;
    }

    private static bool Visible(Settings s)
    {
        if (s.ClockOn == null || !s.ClockOn.Value || !SemiFunc.RunIsLevel()) return false;
        if (SemiFunc.RunIsLobbyMenu() || SemiFunc.RunIsLobby() || SemiFunc.IsMainMenu()) return false;
        var director = GameDirector.instance;
        if (director != null)
        {
            if (director.currentState == GameDirector.gameState.Unload
                || director.currentState == GameDirector.gameState.Load) return false;
        }
        if (MenuManager.instance != null && MenuManager.instance.currentMenuState == 0) return false;
        return !Session.MapUp;
    }

    private static void Draw(Settings s)
    {
        if (!Visible(s))
        {
            Show(_hudText, false);
            Show(_plainText, false);
            return;
        }
        if (!Build()) return;
        var text = Format(_seconds);
        var size = s.ClockSize != null ? s.ClockSize.Value : 24;
        var x = s.ClockX != null ? s.ClockX.Value : 0f;
        var y = s.ClockY != null ? s.ClockY.Value : 0f;
        // With the default size 24, scaled is 36. The Basic label then gets round(36 × 0.7225) =
        // 26 and the HUD label gets round(36 / 3 × 1.25) = 15, each floored at 6.
        var scaled = Mathf.RoundToInt(size * 1.5f);
        var style = s.ClockLook != null ? s.ClockLook.Value : ClockStyle.Silver;
        if (style == ClockStyle.Basic)
        {
            Show(_hudText, false);
            if (_plainText != null)
            {
                Show(_plainText, true);
                // Both labels anchor to the top centre. The Basic one sits 15 units below that
                // point and the HUD one 15 above, each shifted by the X and Y settings.
                Place(_plainText, new Vector2(-5f + x, -15f + y));
                _plainText.fontSize = Mathf.Max(6, Mathf.RoundToInt(scaled * 0.7225f));
                _plainText.color = Color.white;
                Write(_plainText, "<color=#FFFFFF>" + text + "</color>");
            }
            return;
        }
        Show(_plainText, false);
        if (_hudText == null) return;
        Show(_hudText, true);
        // RepoClassic prefers the shared green glow material and falls back to this class's own
        // copy when that glow is not there.
        var material = style == ClockStyle.RepoClassic
            ? GameHud.GreenGlow != null ? GameHud.GreenGlow : _hudMaterial
            : _hudMaterial;
        if (material != null && _hudText.fontSharedMaterial != material) _hudText.fontSharedMaterial = material;
        Place(_hudText, new Vector2(-5f + x, 15f + y));
        _hudText.fontSize = Mathf.Max(6, Mathf.RoundToInt(scaled / 3f * 1.25f));
        Write(_hudText, style == ClockStyle.RepoClassic
            ? "<color=#00FF00>" + text + "</color>"
            : "<color=#" + GameHud.Hex(GameHud.Value) + ">" + text + "</color>");
    }

    private static bool Build()
    {
        // The HUD label can only be made once both the HUD root and the haul text exist, since it
        // copies the haul text's font and material. Until then it is retried on every Draw.
        if (_hudText == null)
        {
            var root = GameHud.Root;
            var haul = GameHud.HaulText;
            if (root != null && haul != null)
            {
                var go = new GameObject("HudUiRepoWorld Timer Text Native", typeof(RectTransform));
                go.transform.SetParent(root.transform, false);
                _hudText = go.AddComponent<TextMeshProUGUI>();
                _hudText.font = haul.font;
                if (haul.fontSharedMaterial != null)
                {
                    _hudMaterial = new Material(haul.fontSharedMaterial);
                    GameHud.SetColor(_hudMaterial, ShaderUtilities.ID_UnderlayColor, new Color(0f, 0f, 0f, 0.72f));
                    GameHud.SetFloat(_hudMaterial, ShaderUtilities.ID_UnderlayDilate, 0.24f);
                    GameHud.SetFloat(_hudMaterial, ShaderUtilities.ID_UnderlaySoftness, 0.18f);
                    GameHud.GreenGlowForClock(haul.fontSharedMaterial);
                    _hudText.fontSharedMaterial = _hudMaterial;
                }
                _hudText.alignment = TextAlignmentOptions.Top;
                _hudText.raycastTarget = false;
            }
        }
        if (_plainText == null)
        {
            var canvas = BasicLook.Canvas;
            if (canvas != null)
            {
                var go = new GameObject("HudUiRepoWorld Timer Text Basic", typeof(RectTransform));
                go.transform.SetParent(canvas.transform, false);
                _plainText = go.AddComponent<TextMeshProUGUI>();
                if (BasicLook.TmpFont != null) _plainText.font = BasicLook.TmpFont;
                _plainText.alignment = TextAlignmentOptions.Top;
                _plainText.raycastTarget = false;
            }
        }
        return _hudText != null || _plainText != null;
    }

    private static void Place(TextMeshProUGUI t, Vector2 at)
    {
        var rt = t.rectTransform;
        rt.anchorMin = new Vector2(0.5f, 1f);
        rt.anchorMax = new Vector2(0.5f, 1f);
        rt.pivot = new Vector2(0.5f, 1f);
        rt.anchoredPosition = at;
        rt.sizeDelta = new Vector2(400f, 60f);
    }

    private static void Show(TextMeshProUGUI t, bool on)
    {
        if (t != null) t.gameObject.SetActive(on);
    }

    private static void Write(TextMeshProUGUI t, string text)
    {
        // The ordinal comparison skips SetText when the string is unchanged, so an idle clock does
        // no text work per frame.
        if (!string.Equals(t.text, text, StringComparison.Ordinal)) t.SetText(text, true);
    }

    public static string Format(float seconds)
    {
        // Negative input is clamped to zero, and hours appear only from one hour up. So 59.9 gives
        // 00:59, 3725 gives 01:02:05 and 90000 gives 25:00:00.
        var t = TimeSpan.FromSeconds(Mathf.Max(0f, seconds));
        return t.TotalHours >= 1
            ? $"{(int)t.TotalHours:D2}:{t.Minutes:D2}:{t.Seconds:D2}"
            : $"{t.Minutes:D2}:{t.Seconds:D2}";
    }
}
