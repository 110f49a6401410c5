/*
 * Draws an in-game settings window with Unity's immediate-mode GUI and writes every change
 * straight into BepInEx config entries. Update toggles the window on the configured key, keeps the
 * cursor free and the player's input held while it is open, and runs a debounced save. OnGUI
 * scales and clamps the window, captures a key for rebinding and calls DrawWindow, which lays out
 * the page list, the current page and a resize grip. Page methods build rows from the Switch,
 * Choice and slider helpers; all writes go through Set, so the file is saved once, 0.8 s after the
 * last change. A Harmony prefix on SemiFunc.UIMouseHover is installed in Awake and removed in
 * OnDestroy, and it reads the static IsOpen flag and window rect to hide the mouse from the game's
 * menu while it is over the panel.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using BepInEx.Configuration;
using UnityEngine;
using GUI = UnityEngine.GUI;
using Event = UnityEngine.Event;

namespace HudWorld;

// Settings panel: one window with a page list on the left and every option on the pages.
internal sealed class SettingsPanel : MonoBehaviour
{
    /// <summary>
    /// Static copy of _open, kept in step by Toggle and cleared in OnDestroy, so the static hover
    /// prefix can tell whether a panel is showing.
    /// </summary>
    internal static bool IsOpen;

    /// <summary>
    /// Fixed id passed to GUI.Window every frame; IMGUI ties the window's drag and focus state to
    /// it, so it has to stay the same across frames.
    /// </summary>
    private const int WindowId = 1213551191;
    private const float NavWidth = 200f;
    /// <summary>
    /// Subtracted, with 20 px more margin, from the window height to size both the page list and
    /// the page column below the header line.
    /// </summary>
    private const float HeaderHeight = 58f;
    /// <summary>
    /// Lower bounds for the window size, used both in OnGUI and while resizing; on a screen smaller
    /// than these the minimum wins and the window overflows.
    /// </summary>
    private const float MinWidth = 860f;
    private const float MinHeight = 480f;

    /// <summary>
    /// Dark base colour; the window texture and the card, row and line colours are all mixed from
    /// it.
    /// </summary>
    private static readonly Color BgBase = new(0.035f, 0.05f, 0.065f);

    /// <summary>
    /// Window rect in logical (unscaled) pixels; Toggle loads it from the Panel* config entries on
    /// open and writes it back on close.
    /// </summary>
    private Rect _rect = new(60f, 60f, 960f, 660f);
    private bool _open;
    private Vector2 _scroll;
    private Vector2 _navScroll;
    private string _tab;
    private bool _rebinding;                    // next key press becomes the panel key
    private bool _resizing;
    /// <summary>
    /// Unscaled time until which a second click on the reset-all button counts as confirmation;
    /// zero or any past time means it is not armed.
    /// </summary>
    private float _confirmResetUntil;
    /// <summary>
    /// Cursor state from before opening, restored on close because Update forces the cursor
    /// unlocked and visible while open.
    /// </summary>
    private CursorLockMode _prevLock;
    private bool _prevVisible;
    private bool _dirty;
    /// <summary>
    /// Unscaled time of the pending save, or -1 when none is scheduled; each Set moves it 0.8 s
    /// ahead.
    /// </summary>
    private float _saveAt = -1f;
    private string _toast;
    private float _toastUntil;
    /// <summary>
    /// Offset from the mouse to the bottom-right corner at the moment the grip was pressed, so the
    /// corner keeps that distance instead of jumping to the cursor.
    /// </summary>
    private Vector2 _gripOff;
    /// <summary>
    /// Scale of the GUI matrix for the current frame, taken from PanelScale and clamped in OnGUI.
    /// </summary>
    private float _scale = 1f;
    /// <summary>
    /// Set once the legacy Input class has thrown; after that, mouse queries fall back to the data
    /// from OnGUI events.
    /// </summary>
    private static bool _legacyMouseOff;

    // Mouse position (GUI coordinates, top-left origin) from the last OnGUI event.
    private static Vector2 _mouseScreen = new(-1, -1);

    // Screen rect of the window (screen pixels), published every OnGUI frame for the hover guard.
    private static Rect _screenRect;
    /// <summary>
    /// Static so that one Harmony patch serves every panel instance; OnDestroy clears it after
    /// unpatching.
    /// </summary>
    private static bool _hoverPatched;

    /// <summary>
    /// Built once by Pages and reused; the order of this list is the order of the entries on the
    /// left.
    /// </summary>
    private List<Page> _pages;
    /// <summary>
    /// Card, row and divider colours, derived from BgBase in EnsureStyles.
    /// </summary>
    private Color _card;
    private Color _row;
    private Color _line;
    private GUIStyle _win;
    private GUIStyle _cardSt;
    private GUIStyle _title;
    private GUIStyle _small, _smallRight;
    private GUIStyle _lbl, _desc, _hint, _warn, _cardTitle;
    private GUIStyle _btnText;
    private GUIStyle _navText;
    private GUIStyle _value;
    private GUIStyle _closeBtn;
    private GUIStyle _toastSt;
    private Texture2D _tWin, _tCard;
    /// <summary>
    /// Opacity the styles were last built for; -1 forces EnsureStyles to rebuild on the next OnGUI.
    /// </summary>
    private float _styleOpacity = -1f;
    /// <summary>
    /// Rounded-rect styles keyed by radius and shared across instances; each holds a white texture
    /// that RFill tints through GUI.color.
    /// </summary>
    private static readonly Dictionary<int, GUIStyle> RoundStyles = [];

    /// <summary>
    /// Plugin options; Update and OnGUI return early while this is null.
    /// </summary>
    private Settings P => HudWorldPlugin.Options;

    private float _rowWidth = 500f;             // width the current page's rows lay out in
    private readonly Dictionary<string, float> _heightCache = new();   // wrapped desc height per width

    /// <summary>
    /// One entry of the page list: Id is the value PanelTab stores, Title is shown in the list, and
    /// Draw lays out the page body inside the scroll view.
    /// </summary>
    private sealed class Page
    {
        public string Id;
        public string Title;
        public Action Draw;
    }

    private readonly Color _accent = new(0.45f, 0.92f, 0.86f);
    private readonly Color _alt = new(0.79f, 0.91f, 0.9f);        // secondary value colour
    private readonly Color _text = new(0.95f, 0.97f, 0.96f);
    private readonly Color _dim = new(0.66f, 0.72f, 0.73f);
    private readonly Color _warnCol = new(1f, 0.68f, 0.32f);

    // ---------- life cycle ----------

    private void Update()
    {
        // Exceptions are logged at debug level and swallowed, so a failing game call cannot stop
        // the key toggle or the pending save on later frames.
        try
        {
            if (P == null) return;

            // While a rebind waits for its key, the toggle key is ignored, so pressing the current
            // key as the new one does not also close the panel.
            if (!_rebinding && InputCompat.GetKeyDown(P.PanelKey.Value))
                Toggle();

            if (_open)
            {
                // Reapplied every frame while open, so the cursor stays unlocked and visible even
                // if other code changes it in between.
                if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
                if (!Cursor.visible) Cursor.visible = true;
                // Outside the game's Load state, input is held every frame while open: the
                // player's InputDisableTimer is kept at 0.1 or more and aiming is disabled for 0.2
                // s, so both lapse shortly after the panel closes.
                if (!(GameDirector.instance != null && GameDirector.instance.currentState == GameDirector.gameState.Load))
                {
                    if (PlayerController.instance != null && PlayerController.instance.InputDisableTimer < 0.1f)
                        PlayerController.instance.InputDisableTimer = 0.1f;
                    if (InputManager.instance != null) InputManager.instance.DisableAiming(0.2f);
                }
            }

            // Debounced save: runs once the deadline set by the most recent Set has passed.
            if (_dirty && _saveAt > 0f && Time.unscaledTime >= _saveAt) SaveNow();
        }
        catch (Exception ex)
        {
            HudWorldPlugin.Log?.LogDebug("Settings panel update: " + ex.Message);
        }
    }

    /// <summary>
    /// Flushes a pending debounced save so a change made less than 0.8 s before quitting still
    /// reaches the file.
    /// </summary>
    private void OnApplicationQuit() { SaveNow(); }

    private void OnDestroy()
    {
        // Flushes any pending save before the panel goes away, as in OnApplicationQuit.
        SaveNow();
        IsOpen = false;
        // The hover guard goes with the panel, and the next panel patches it again.
        new Harmony(HudWorldPlugin.Guid + ".panel").UnpatchSelf();
        _hoverPatched = false;
    }

    private void Toggle()
    {
        // Any rebind or resize in progress is dropped on both opening and closing.
        _open = !_open;
        IsOpen = _open;
        _rebinding = false;
        _resizing = false;
        if (_open)
        {
            _prevLock = Cursor.lockState;
            _prevVisible = Cursor.visible;
            _rect.x = P.PanelX.Value;
            _rect.y = P.PanelY.Value;
            _rect.width = P.PanelWidth.Value;
            _rect.height = P.PanelHeight.Value;
            _tab = P.PanelTab.Value;
            // Forces EnsureStyles to rebuild the styles and textures on this opening.
            _styleOpacity = -1f;
        }
        else
        {
            // Geometry and tab are written through Value here, not through Set; the SaveNow below
            // only writes the file when a change made through Set is still pending.
            P.PanelX.Value = _rect.x;
            P.PanelY.Value = _rect.y;
            P.PanelWidth.Value = _rect.width;
            P.PanelHeight.Value = _rect.height;
            // A null tab falls back to the first page's id.
            P.PanelTab.Value = _tab ?? "Modes";
            SaveNow();
            Cursor.lockState = _prevLock;
            Cursor.visible = _prevVisible;
        }
    }

    // Writes the value without saving the file right away; the file is saved once, debounced.
    private void Set(ConfigEntryBase entry, object value)
    {
        // Equal values are skipped, so redrawing an unchanged control neither marks the file dirty
        // nor delays a pending save.
        if (entry == null) return;
        if (object.Equals(entry.BoxedValue, value)) return;
        ConfigFile file = entry.ConfigFile;
        bool saved = file.SaveOnConfigSet;
        // SaveOnConfigSet is turned off only around the assignment and restored in finally even if
        // a change handler throws, so other writers of the same ConfigFile keep their usual
        // saving.
        file.SaveOnConfigSet = false;
        try
        {
            entry.BoxedValue = value;
        }
        finally
        {
            file.SaveOnConfigSet = saved;
        }
        _dirty = true;
        // Each change moves the deadline: dragging a slider for two seconds saves once, 0.8 s
        // after the knob stops.
        _saveAt = Time.unscaledTime + 0.8f;
    }

    private void SaveNow()
    {
        // _dirty is cleared before saving, so a failed save is logged once and not tried again
        // until the next Set.
        if (!_dirty) return;
        _dirty = false;
        _saveAt = -1f;
        try
        {
            HudWorldPlugin.Self?.Config.Save();
        }
        catch (Exception ex)
        {
            HudWorldPlugin.Log?.LogWarning("Could not save settings: " + ex.Message);
        }
    }

    // ---------- feedback ----------

    private void Toast(string text)
    {
        // Only one message is kept; a new toast replaces the old one and restarts its 2.5 s.
        _toast = text;
        _toastUntil = Time.unscaledTime + 2.5f;
    }

    // ---------- main draw ----------

    private void OnGUI()
    {
        if (!_open || P == null) return;
        // Runs before the scale matrix is set, so the mouse position kept for the hover guard is
        // in unscaled screen pixels, like _screenRect.
        TrackMouse();

        // Capture a keypress for rebind before anything else.
        Event e = Event.current;
        // The key is taken from the event before any control sees it; Esc ends the wait without
        // changing the key, and Use stops the press from reaching the controls.
        if (_rebinding && e != null && e.type == EventType.KeyDown && e.keyCode != KeyCode.None)
        {
            if (e.keyCode != KeyCode.Escape)
            {
                Set(P.PanelKey, e.keyCode);
                Toast("Panel key: " + P.PanelKey.Value.ToString());
            }
            _rebinding = false;
            e.Use();
        }

        EnsureStyles();

        // The scale only changes while no control is held, so a drag keeps its scale.
        if (GUIUtility.hotControl == 0)
            _scale = Mathf.Clamp(P.PanelScale.Value, 0.75f, 2f);
        // Everything in the window is drawn in logical pixels and enlarged by _scale; the previous
        // matrix is restored at the end so later OnGUI code is not scaled.
        Matrix4x4 prev = GUI.matrix;
        GUI.matrix = Matrix4x4.Scale(new Vector3(_scale, _scale, 1f));

        // Example: at scale 1.5 on a 1920 x 1080 screen the window area is 1280 x 720 logical
        // pixels, so width is clamped to 860..1272 and height to 480..712.
        float sw = Screen.width / _scale;       // window area, logical pixels
        float sh = Screen.height / _scale;
        // The resize step runs before the size clamps below, so a drag past the screen edge is cut
        // back in the same pass.
        ResizeFollow(sw, sh);
        _rect.width = Mathf.Clamp(_rect.width, MinWidth, Mathf.Max(MinWidth, sw - 8f));
        _rect.height = Mathf.Clamp(_rect.height, MinHeight, Mathf.Max(MinHeight, sh - 8f));
        _rect = GUI.Window(WindowId, _rect, DrawWindow, GUIContent.none, _win);
        // After GUI.Window has applied any drag, the position is clamped so at least 120 x 60
        // logical pixels stay on screen and the header remains reachable.
        _rect.x = Mathf.Clamp(_rect.x, 0f, Mathf.Max(0f, sw - 120f));
        _rect.y = Mathf.Clamp(_rect.y, 0f, Mathf.Max(0f, sh - 60f));

        GUI.matrix = prev;
    }

    // ---------- window ----------

    private void DrawWindow(int id)
    {
        // Coordinates in this method are relative to the window, in logical pixels.
        GUI.Label(new Rect(22f, 10f, 360f, 34f), HudWorldPlugin.Name, _title);
        GUI.Label(new Rect(300f, 22f, 120f, 20f), "v" + HudWorldPlugin.Version, _small);
        // With no key bound, the hint is left empty.
        string key = P.PanelKey.Value == KeyCode.None ? "" : P.PanelKey.Value.ToString() + " = close";
        GUI.Label(new Rect(_rect.width - 128f, 21f, 80f, 20f), key, _smallRight);

        // Toggle closes the panel and the method returns at once, so nothing else is laid out for
        // this event.
        if (GUI.Button(new Rect(_rect.width - 40f, 14f, 28f, 28f), "X", _closeBtn))
        {
            Toggle();
            return;
        }
        Fill(new Rect(18f, 56f, _rect.width - 36f, 1f), _line);

        List<Page> pages = Pages();
        // A null tab, or a stored PanelTab that names no page, falls back to the first page.
        if (_tab == null || pages.FindIndex(p => p.Id == _tab) < 0) _tab = pages[0].Id;

        // Left page list.
        GUILayout.BeginArea(new Rect(18f, 66f, NavWidth, _rect.height - HeaderHeight - 20f));
        // Styled with GUIStyle.none for both bars, so the list can scroll but shows no scroll
        // bars.
        _navScroll = GUILayout.BeginScrollView(_navScroll, GUIStyle.none, GUIStyle.none);
        // A click is only recorded here and applied after the page is drawn, so each event lays
        // out the same page as its matching Layout event; switching mid-pass would leave IMGUI
        // with mismatched layout groups.
        string clicked = null;
        foreach (Page p in pages)
            if (NavItem(p.Title, p.Id == _tab)) clicked = p.Id;
        GUILayout.Space(10f);
        GUILayout.Label("Changes apply at once and are saved automatically. Every setting is also in the game's Mods menu.", _hint);
        if (!P.Enabled.Value)
        {
            GUILayout.Space(6f);
            GUILayout.Label("The mod is switched OFF (Modes page).", _warn);
        }
        GUILayout.EndScrollView();
        GUILayout.EndArea();

        // The page column starts right of the 200 px list plus margins; _rowWidth leaves room for
        // the scroll bar and card padding, and every row helper sizes its text from it.
        float colX = 230f;
        float colWidth = _rect.width - colX - 18f;
        GUILayout.BeginArea(new Rect(colX, 66f, colWidth, _rect.height - HeaderHeight - 20f));
        _scroll = GUILayout.BeginScrollView(_scroll);
        _rowWidth = colWidth - 34f;

        Page page = pages.Find(p => p.Id == _tab);
        try
        {
            // A page that throws shows the message in place of its remaining rows instead of
            // breaking the whole window.
            page.Draw();
        }
        catch (Exception ex)
        {
            GUILayout.Label("Page error: " + ex.Message, _warn);
        }
        GUILayout.Space(12f);

        GUILayout.EndScrollView();
        GUILayout.EndArea();

        if (clicked != null && clicked != _tab)
        {
            _tab = clicked;
            // A newly selected page starts scrolled to the top.
            _scroll = Vector2.zero;
            _confirmResetUntil = 0f;          // the two-step reset never lands on another page
        }

        // The toast is centred 50 px above the bottom: the box is 28 px wider than the text, so
        // its x is half the free width minus 14.
        if (!string.IsNullOrEmpty(_toast) && Time.unscaledTime < _toastUntil)
        {
            GUIContent tc = new(_toast);
            Vector2 sz = _toastSt.CalcSize(tc);
            Rect toast = new((_rect.width - sz.x) / 2f - 14f, _rect.height - 50f, sz.x + 28f, 32f);
            RFill(toast, new Color(0f, 0f, 0f, 0.82f), 14);
            GUI.Label(toast, tc, _toastSt);
        }

        // Resize grip in the bottom-right corner.
        if (!P.PanelLocked.Value)
        {
            // Ten 2 px strips, each 2 px longer than the one above and right-aligned, form a
            // stepped triangle in the corner.
            Rect grip = new(_rect.width - 26f, _rect.height - 26f, 24f, 24f);
            for (int i = 0; i < 10; i++)
                Fill(new Rect(grip.xMax - (i + 1) * 2f, grip.y + 4f + i * 2f, (i + 1) * 2f, 2f),
                    new Color(_accent.r, _accent.g, _accent.b, 0.6f));
            Event e = Event.current;
            // Pressing the grip starts a resize; the event is used so the window drag and the
            // controls underneath do not react as well.
            if (e.type == EventType.MouseDown && e.button == 0 && grip.Contains(e.mousePosition))
            {
                _resizing = true;
                _gripOff = new Vector2(_rect.width - e.mousePosition.x, _rect.height - e.mousePosition.y);
                e.Use();
            }
            // While resizing, drag events are consumed so GUI.DragWindow below does not also move
            // the window.
            if (_resizing && e.type == EventType.MouseDrag)
                e.Use();
        }

        // Only the top 54 px act as the drag handle; the large width covers any window width.
        GUI.DragWindow(new Rect(0f, 0f, 10000f, 54f));
    }

    // The window keeps being resized after the mouse leaves its frame: the size follows the
    // mouse position polled once per frame until the button is released.
    private void ResizeFollow(float sw, float sh)
    {
        Event e = Event.current;
        if (!_resizing || e == null)
            return;
        if (P.PanelLocked.Value)
        {
            _resizing = false;
            return;
        }
        // rawType is checked because a control may already have used the MouseUp, which changes
        // type but not rawType; releasing ends the resize and stores the size.
        if (e.rawType == EventType.MouseUp && e.button == 0)
        {
            _resizing = false;
            StoreSize();
            return;
        }
        // The size changes only on Layout events, which come once per GUI pass, so every other
        // event in the frame sees the same rect.
        if (e.type != EventType.Layout)
            return;
        // The screen mouse is divided by the scale to match _rect's logical pixels; example: at
        // scale 2 with the mouse at x 1400 and the window at x 100, width becomes 700 - 100 plus
        // the grip offset.
        Vector2 m = MouseOnScreen() / Mathf.Max(0.01f, _scale);
        _rect.width = Mathf.Clamp(m.x - _rect.x + _gripOff.x,
            MinWidth, Mathf.Max(MinWidth, sw - _rect.x - 4f));
        _rect.height = Mathf.Clamp(m.y - _rect.y + _gripOff.y,
            MinHeight, Mathf.Max(MinHeight, sh - _rect.y - 4f));
        // When the legacy Input is unavailable, MouseHeld always answers true, so only the MouseUp
        // branch above can end the resize.
        if (!MouseHeld())
        {
            _resizing = false;
            StoreSize();
        }
    }

    /// <summary>
    /// The new size goes through Set, so it is saved with the debounce rather than only when the
    /// panel closes.
    /// </summary>
    private void StoreSize()
    {
        Set(P.PanelWidth, _rect.width);
        Set(P.PanelHeight, _rect.height);
    }

    // The legacy Input class throws when the project uses only the new input system; then the
    // last OnGUI mouse position is used instead.
    private static Vector2 MouseOnScreen()
    {
        // Input.mousePosition has its origin at the bottom-left, so y is flipped to the top-left
        // origin that GUI coordinates use.
        if (!_legacyMouseOff)
            try { Vector3 m = Input.mousePosition; return new Vector2(m.x, Screen.height - m.y); }
            catch (InvalidOperationException) { _legacyMouseOff = true; }
        return _mouseScreen;
    }

    private static bool MouseHeld()
    {
        if (!_legacyMouseOff)
            try { return Input.GetMouseButton(0); }
            catch (InvalidOperationException) { _legacyMouseOff = true; }
        return true;
    }

    // ---------- hover guard ----------

    // SemiFunc.UIMouseHover reports no hover over the open window, so clicks on the panel do
    // not reach the game's menu buttons underneath.
    private void Awake()
    {
        // The flag is static and set before trying, so the patch is attempted only once while a
        // panel lives, even if it fails or another panel component is created.
        if (_hoverPatched) return;
        _hoverPatched = true;
        try
        {
            MethodInfo method = AccessTools.Method(typeof(SemiFunc), "UIMouseHover");
            if (method == null)
            {
                HudWorldPlugin.Log?.LogWarning("Settings panel: SemiFunc.UIMouseHover not found, menu clicks may pass through the panel.");
                return;
            }
            new Harmony(HudWorldPlugin.Guid + ".panel").Patch(method,
                new HarmonyMethod(typeof(SettingsPanel), nameof(UIMouseHoverPrefix)));
        }
        catch (Exception ex)
        {
            HudWorldPlugin.Log?.LogWarning("Settings panel: hover guard not installed: " + ex.Message);
        }
    }

    /// <summary>
    /// Harmony prefix: returning false skips the original method and leaves the __result set here;
    /// outside the window it returns true and the game's own check runs.
    /// </summary>
    private static bool UIMouseHoverPrefix(ref bool __result)
    {
        // Both values are in unscaled screen pixels with a top-left origin, because TrackMouse
        // reads the mouse before the scale matrix is applied.
        if (IsOpen && _screenRect.Contains(_mouseScreen))
        {
            __result = false;
            return false;
        }

        return true;
    }

    private void TrackMouse()
    {
        Event e = Event.current;
        if (e != null)
            _mouseScreen = e.mousePosition;
        // Logical rect times the scale gives the on-screen rect; example: x 60 and width 960 at
        // scale 1.5 become x 90 and width 1440.
        _screenRect = new Rect(_rect.x * _scale, _rect.y * _scale, _rect.width * _scale, _rect.height * _scale);
    }

    // ---------- pages ----------

    private List<Page> Pages()
    {
        if (_pages != null) return _pages;
        _pages = new List<Page>
        {
            new Page { Id = "Modes", Title = "Modes", Draw = PageModes },
            new Page { Id = "Timer", Title = "Level timer", Draw = PageTimer },
            new Page { Id = "Teammates", Title = "Teammates", Draw = PageTeammates },
            new Page { Id = "Carts", Title = "Carts & vehicles", Draw = PageCarts },
            new Page { Id = "Info", Title = "Info panel", Draw = PageInfo },
            new Page { Id = "Panel", Title = "This panel", Draw = PagePanel },
        };
        return _pages;
    }

    /// <summary>
    /// Boxes each value in the order Enum.GetValues returns them, ascending by underlying value;
    /// Choice pairs them with its labels by index and compares them to the entry's BoxedValue with
    /// object.Equals.
    /// </summary>
    private static object[] EnumValues<TEnum>() where TEnum : struct, Enum
    {
        Array values = Enum.GetValues(typeof(TEnum));
        object[] result = new object[values.Length];
        for (int i = 0; i < values.Length; i++)
            result[i] = values.GetValue(i);
        return result;
    }

    private void PageModes()
    {
        Card("Mod", () =>
        {
            Switch(P.Enabled, "Mod enabled", "Master switch. Off = every overlay, label, timer and tracker of this mod stops.");
        });
        Card("Styles", () =>
        {
            Choice(P.Style, "Info panel style", "Silver: game HUD look (map closed: one value; map open: full list). REPO Classic: the letters and colours of the game's upgrade list. Basic: plain white text.",
                EnumValues<HudStyle>(), new[] { "Silver", "REPO Classic", "Basic" });
            // These chips show as selected only when the entry's value equals one of these two
            // strings.
            Choice(P.CompactShows, "Money shows", "The map funds line (\"$X / p%\") of every style: the map's total value, or only what is still left to collect.",
                new object[] { "Map", "Remaining" }, new[] { "Map total", "Remaining" });
            Switch(P.BoxRarity, "Cosmetic box rarity", "With the map open (TAB): Cosmetic Boxes shows which they are (Common / Uncommon / Rare / Legendary) in their colours.");
        });
        // The reset button gets the same entries the page shows, so it resets only this page.
        ResetPageButton(P.Enabled, P.Style, P.CompactShows, P.BoxRarity);
    }

    private void PageTimer()
    {
        // off only dims the dependent rows through RowText; their controls still accept clicks.
        bool off = !P.ClockOn.Value;
        Card("Level speedrun timer", () =>
        {
            Switch(P.ClockOn, "Timer", "Starts when you get control, stops at level end, resets every level. Hidden in menus, on death and with the map open.");
            Choice(P.ClockLook, "Style", "Silver: game HUD look. REPO Classic: green CRT glow. Basic: plain white.",
                EnumValues<ClockStyle>(), new[] { "Silver", "REPO Classic", "Basic" }, off);
            SliderInt(P.ClockSize, "Size", "Text size of the timer.", "", off);
            SliderInt(P.ClockX, "Move left / right", "Positive moves it right.", " px", off);
            SliderInt(P.ClockY, "Move up / down", "Positive moves it up.", " px", off);
        });
        ResetPageButton(P.ClockOn, P.ClockLook, P.ClockSize, P.ClockX, P.ClockY);
    }

    private void PageTeammates()
    {
        bool worldOff = !P.MatesOn.Value;
        Card("Names in the world", () =>
        {
            Switch(P.MatesOn, "Teammate labels", "Always show teammates' names over their heads. Off = the game's own look-at names.");
            Switch(P.MatesAlive, "Living teammates", "A label on every living teammate.", worldOff);
            Switch(P.MatesAliveEdge, "Living, off-screen", "Off-screen living teammates show at the left / right screen edge.", worldOff);
            Switch(P.MatesDead, "Dead teammates", "A label where a dead teammate's head lies, so you can bring it back.", worldOff);
            Switch(P.MatesDeadEdge, "Dead, off-screen", "Off-screen dead teammates show at the screen edge.", worldOff);
            Switch(P.MatesMeters, "Distance", "Add the distance in meters to the labels and edge hints.", worldOff);
            SliderInt(P.MatesSize, "Size", "Label size up close; far-away labels get smaller.", "", worldOff);
        });
        // The counts row is dimmed when either its own section or the whole info panel is off, and
        // only the second case adds a note to the card.
        bool listOff = !P.ListOn.Value || !P.InfoOn.Value;
        Card("List in the info panel", () =>
        {
            Switch(P.ListOn, "Players section", "The players section in the bottom-right info (no names, only the counts).", !P.InfoOn.Value);
            Switch(P.ListCounts, "Player counts", "Dead / alive / total players at the bottom.", listOff);
        }, P.InfoOn.Value ? null : "The info panel is off (Info panel page).");
        ResetPageButton(P.MatesOn, P.MatesAlive, P.MatesAliveEdge, P.MatesDead, P.MatesDeadEdge, P.MatesMeters, P.MatesSize, P.ListOn, P.ListCounts);
    }

    private void PageCarts()
    {
        bool cartsOff = !P.CartsOn.Value;
        Card("Carts", () =>
        {
            Switch(P.CartsOn, "Cart labels", "A number on every cart in the world, so the team knows which one is meant.");
            Switch(P.CartsBig, "Standard carts", "Label the big carts.", cartsOff);
            Switch(P.CartsSmall, "Small carts", "Label the small carts.", cartsOff);
            Switch(P.CartsMeters, "Distance", "Add the distance in meters.", cartsOff);
            SliderInt(P.CartsSize, "Size", "Label size up close; far-away labels get smaller.", "", cartsOff);
        });
        bool vehOff = !P.RidesOn.Value;
        Card("Vehicles", () =>
        {
            Switch(P.RidesOn, "Vehicle labels", "A label on vehicles in the world.");
            Switch(P.RidesKart, "Scouts", "Label the scouts: you only drive them, no room for valuables.", vehOff);
            Switch(P.RidesCargo, "Haulers", "Label the haulers: they carry valuables.", vehOff);
            Switch(P.RidesMeters, "Distance", "Add the distance in meters.", vehOff);
            SliderInt(P.RidesSize, "Size", "Text size of vehicle labels.", "", vehOff);
        });
        bool truckOff = !P.TruckOn.Value;
        Card("Truck", () =>
        {
            Switch(P.TruckOn, "Truck marker", "Show where the truck is.");
            // Near the end only is dimmed while Whole round is on, matching the description that
            // Whole round wins.
            Switch(P.TruckNearEnd, "Near the end only", "Show it once at most one extraction point is left.", truckOff || P.TruckAlways.Value);
            Switch(P.TruckAlways, "Whole round", "Show it all round long (wins over the option above).", truckOff);
            // The warning shows only while the marker is on but neither option can make it appear.
            if (!truckOff && !P.TruckAlways.Value && !P.TruckNearEnd.Value)
                GUILayout.Label("Both options are off: the truck marker never shows.", _warn);
        });
        ResetPageButton(P.CartsOn, P.CartsBig, P.CartsSmall, P.CartsMeters, P.CartsSize, P.RidesOn, P.RidesKart, P.RidesCargo, P.RidesMeters, P.RidesSize, P.TruckOn, P.TruckNearEnd, P.TruckAlways);
    }

    private void PageInfo()
    {
        bool off = !P.InfoOn.Value;
        // Size and opacity rows are dimmed under the Silver style, since their descriptions limit
        // them to the other two styles.
        bool textMode = P.Style.Value != HudStyle.Silver;
        Card("Basics", () =>
        {
            Switch(P.InfoOn, "Info panel", "The info block in the bottom-right corner.");
            Switch(P.InfoGaps, "Space between sections", "A blank line between the sections.", off);
            SliderInt(P.InfoSize, "Text size", "REPO Classic and Basic style.", "", off || !textMode);
            SliderInt(P.InfoOpacity, "Text opacity", "REPO Classic and Basic style.", " %", off || !textMode);
            SliderFloat(P.InfoRefresh, "Refresh every", "Lower = more up to date, higher = lighter on the PC.", "0.0", " s", off);
            SliderInt(P.InfoX, "Move left / right", "Positive moves it left.", " px", off);
            SliderInt(P.InfoY, "Move up / down", "Positive moves it up.", " px", off);
        });
        bool monOff = off || !P.MonstersOn.Value;
        Card("Monsters", () =>
        {
            Switch(P.MonstersOn, "Monster section", "Monsters that are on the map right now.", off);
            Switch(P.MonstersPerType, "Per type", "How many of each monster.", monOff);
            Switch(P.MonstersTotal, "Total", "All living monsters together.", monOff);
            Switch(P.MonstersOnTop, "Monsters at the top", "Silver, map open: monsters at the top right, above the game's money and extraction counters; the rest below them.",
                monOff || P.Style.Value != HudStyle.Silver);
        });
        bool valOff = off || !P.ValuesOn.Value;
        Card("Value and run", () =>
        {
            Switch(P.ValuesOn, "Value section", "Money and progress of this level.", off);
            Switch(P.MapLeft, "Left on the map", "Map funds: still to collect (not in carts or at extraction points), or the map total (see Money shows).", valOff);
            Switch(P.Progress, "Extraction progress", "Adds \"/ p%\" after the map funds: % of the map's starting value in carts or at extraction points.", valOff);
            Switch(P.LevelLine, "Level", "Level number and name.", valOff);
            Switch(P.CosmeticBoxes, "Cosmetic boxes", "Cosmetic boxes (token machines, coin chests) in this level.", valOff);
            Switch(P.BigCartCount, "Standard cart count", "How many big carts the level has.", valOff);
            Switch(P.SmallCartCount, "Small cart count", "How many small carts the level has.", valOff);
            Switch(P.KartCount, "Scout count", "How many scouts the level has.", valOff);
            Switch(P.CargoCount, "Hauler count", "How many haulers the level has.", valOff);
        });
        ResetPageButton(P.InfoOn, P.InfoGaps, P.InfoSize, P.InfoOpacity, P.InfoRefresh, P.InfoX, P.InfoY, P.MonstersOn, P.MonstersPerType, P.MonstersTotal, P.MonstersOnTop,
            P.ValuesOn, P.MapLeft, P.Progress, P.LevelLine, P.CosmeticBoxes, P.BigCartCount, P.SmallCartCount, P.KartCount, P.CargoCount);
    }

    private void PagePanel()
    {
        Card("Panel", () =>
        {
            // The key row is built by hand: RowRect reserves a 190 px control area and the chip is
            // placed in its right part.
            Rect row = RowRect("Click, then press the new key. Esc cancels.", 190f, out float textWidth);
            bool hover = row.Contains(Event.current.mousePosition);
            if (Event.current.type == EventType.Repaint)
                RowText(row, "Open / close key", "Click, then press the new key. Esc cancels.", textWidth, hover, false);
            string shown = _rebinding ? "press a key..." : P.PanelKey.Value.ToString();
            // Clicking the chip switches waiting for a key on or off; the key itself is read in
            // OnGUI, which also ends the wait.
            if (Chip(new Rect(row.xMax - 188f, row.center.y - 15f, 180f, 30f), shown, _rebinding))
                _rebinding = !_rebinding;
            GUILayout.Space(3f);
            SliderFloat(P.PanelScale, "Size", "Size of this panel.", "0.00", "x");
            SliderFloat(P.PanelOpacity, "Background", "Opacity of this panel's background.", "0.00", "");
            Switch(P.PanelLocked, "Lock window size", "On: fixed size. Off: a corner at the bottom right lets you resize this panel.");
        });
        Card("Everything back to default", () =>
        {
            Hint("All settings of this mod go back to their defaults (the panel key and the window's position and size stay).");
            // Two-step reset: the first click arms confirmation for 4 s and changes the label and
            // colour; a second click within that time runs ResetAll.
            bool confirm = Time.unscaledTime < _confirmResetUntil;
            if (Button(confirm ? "Click again to confirm" : "Reset all settings", confirm ? _warnCol : _accent, 260f))
            {
                if (confirm)
                {
                    int count = ResetAll();
                    _confirmResetUntil = 0f;
                    Toast(count.ToString() + " setting(s) reset.");
                    // return only leaves the card's body lambda; Card still closes its group.
                    return;
                }
                _confirmResetUntil = Time.unscaledTime + 4f;
            }
        });
        Card("About", () =>
        {
            Hint(HudWorldPlugin.Name + "  v" + HudWorldPlugin.Version);
            Hint("Saved in BepInEx/config/" + HudWorldPlugin.Guid + ".cfg");
            Hint("The same settings are in the game's Mods menu (REPOConfig).");
        });
    }

    private void ResetPageButton(params ConfigEntryBase[] entries)
    {
        GUILayout.Space(4f);
        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        // The button is enabled only when at least one entry differs from its default.
        bool changed = false;
        foreach (ConfigEntryBase e in entries)
        {
            if (e != null && !object.Equals(e.BoxedValue, e.DefaultValue))
            {
                changed = true;
                break;
            }
        }
        bool wasEnabled = GUI.enabled;
        GUI.enabled = changed;
        // The non-short-circuit & makes Button run on every pass, so its layout rect is reserved
        // even when nothing changed and every event sees the same controls.
        if (Button("Reset this page", _alt, 170f) & changed)
        {
            int count = 0;
            foreach (ConfigEntryBase e in entries)
            {
                if (e != null && !object.Equals(e.BoxedValue, e.DefaultValue))
                {
                    Set(e, e.DefaultValue);
                    count++;
                }
            }
            Toast(count.ToString() + " setting(s) reset.");
        }
        GUI.enabled = wasEnabled;
        GUILayout.EndHorizontal();
    }

    // Resets every entry of the mod's config except the panel key, position, size and page,
    // and the text entries of the mod info section.
    private int ResetAll()
    {
        int count = 0;
        // Walks every entry of the plugin's ConfigFile, not only the entries shown on pages.
        foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in HudWorldPlugin.Self.Config)
        {
            ConfigEntryBase entry = pair.Value;
            if (entry == null || entry == P.PanelKey || entry == P.PanelX || entry == P.PanelY
                || entry == P.PanelTab || entry == P.PanelWidth || entry == P.PanelHeight)
                continue;
            // String entries in the "A.Mod Info" section are skipped as well; entries of other
            // types in that section are still reset.
            if (entry.SettingType == typeof(string) && pair.Key.Section == "A.Mod Info")
                continue;
            if (!object.Equals(entry.BoxedValue, entry.DefaultValue))
            {
                Set(entry, entry.DefaultValue);
                count++;
            }
        }
        return count;
    }

    // ---------- draw helpers ----------

    private static Texture2D RoundTexture(int r, Color c)
    {
        // A (2r+2)-pixel square whose alpha falls off with each pixel's distance from the inner
        // square [r, size-r]; inside it alpha is 1, and the +0.5 gives a one-pixel soft edge.
        // Example r = 2: size 6, and pixel (0,0) has centre (0.5, 0.5), nearest inner point (2,
        // 2), distance 2.12, alpha 0.38.
        int size = 2 * r + 2;
        // HideAndDontSave keeps the texture out of scenes and saving; EnsureStyles destroys the
        // window and card textures itself when it replaces them.
        Texture2D tex = new(size, size, TextureFormat.RGBA32, false)
        {
            hideFlags = HideFlags.HideAndDontSave,
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear
        };
        Color[] px = new Color[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float fx = x + 0.5f;
                float fy = y + 0.5f;
                float cx = Mathf.Clamp(fx, r, size - r);
                float cy = Mathf.Clamp(fy, r, size - r);
                float dist = Mathf.Sqrt((fx - cx) * (fx - cx) + (fy - cy) * (fy - cy));
                px[y * size + x] = new Color(c.r, c.g, c.b, c.a * Mathf.Clamp01(r - dist + 0.5f));
            }
        }
        tex.SetPixels(px);
        tex.Apply();
        return tex;
    }

    private static GUIStyle RoundStyle(int r)
    {
        // A cached style is reused only while its texture still exists; Unity's null check on the
        // background catches a destroyed texture, and the style is rebuilt.
        if (RoundStyles.TryGetValue(r, out GUIStyle st) && st != null && st.normal.background != null)
            return st;
        // A border equal to the radius makes the style draw nine-sliced: the corners stay round
        // and only the middle stretches.
        st = new GUIStyle { border = new RectOffset(r, r, r, r) };
        st.normal.background = RoundTexture(r, Color.white);
        RoundStyles[r] = st;
        return st;
    }

    private static void RFill(Rect rect, Color c, int radius)
    {
        // Draws only during Repaint, so callers can call it on every event without effect on
        // layout or input.
        if (Event.current.type != EventType.Repaint) return;
        // Radius is clamped to 2..half the shorter side so opposite corners never overlap;
        // example: a 26 px-high toggle track asked for 13 keeps 13, a 4 px-wide bar asked for 2
        // keeps 2.
        int r = Mathf.Clamp(radius, 2, Mathf.Max(2, Mathf.FloorToInt(Mathf.Min(rect.width, rect.height) / 2f)));
        Color prev = GUI.color;
        // Tints the white texture with c and multiplies by any alpha already set on GUI.color.
        GUI.color = new Color(c.r, c.g, c.b, c.a * prev.a);
        RoundStyle(r).Draw(rect, GUIContent.none, false, false, false, false);
        GUI.color = prev;
    }

    private static void ROutline(Rect rect, Color fill, Color line, int radius)
    {
        RFill(rect, line, radius);
        // The fill is inset 1.5 px on every side with a radius one smaller, so the line colour
        // shows as a 1.5 px rim.
        RFill(new Rect(rect.x + 1.5f, rect.y + 1.5f, rect.width - 3f, rect.height - 3f), fill, radius - 1);
    }

    private static void Fill(Rect r, Color c)
    {
        if (Event.current.type != EventType.Repaint) return;
        Color prev = GUI.color;
        GUI.color = c;
        // The white texture tinted through GUI.color gives a flat, square-cornered rect.
        GUI.DrawTexture(r, Texture2D.whiteTexture);
        GUI.color = prev;
    }

    private void EnsureStyles()
    {
        // Opacity is clamped to 0.4..1; styles and textures are rebuilt only on first use, when
        // this value changes, or when the window texture is gone.
        float opacity = Mathf.Clamp(P.PanelOpacity.Value, 0.4f, 1f);
        if (_win != null && Mathf.Approximately(_styleOpacity, opacity) && _tWin != null) return;
        _styleOpacity = opacity;
        _card = Color.Lerp(BgBase, Color.white, 0.055f);
        _row = Color.Lerp(BgBase, Color.white, 0.11f);
        _line = Color.Lerp(BgBase, _accent, 0.35f);
        // The previous textures are destroyed before new ones are made, so each rebuild does not
        // leave the old pair behind.
        if (_tWin != null) Destroy(_tWin);
        if (_tCard != null) Destroy(_tCard);
        // Only the window texture carries the opacity; cards are drawn opaque on top of it.
        _tWin = RoundTexture(22, new Color(BgBase.r, BgBase.g, BgBase.b, opacity));
        _tCard = RoundTexture(14, _card);
        // font stays null, so Make keeps the skin's label font.
        Font font = null;

        // The same texture is used for every window state so the window looks the same whether
        // focused or not; the title text is made clear because the header draws its own labels.
        _win = new GUIStyle(GUI.skin.window) { padding = new RectOffset(0, 0, 0, 0), border = new RectOffset(22, 22, 22, 22) };
        _win.normal.background = _tWin;
        _win.onNormal.background = _tWin;
        _win.focused.background = _tWin;
        _win.onFocused.background = _tWin;
        _win.normal.textColor = Color.clear;

        _cardSt = new GUIStyle { padding = new RectOffset(14, 14, 10, 12), margin = new RectOffset(0, 0, 5, 7), border = new RectOffset(14, 14, 14, 14) };
        _cardSt.normal.background = _tCard;

        _lbl = Make(font, 14, FontStyle.Bold, _text, TextAnchor.MiddleLeft, false);
        _desc = Make(font, 12, FontStyle.Normal, _dim, TextAnchor.UpperLeft, true);
        _hint = Make(font, 12, FontStyle.Normal, _dim, TextAnchor.UpperLeft, true);
        _warn = Make(font, 12, FontStyle.Bold, _warnCol, TextAnchor.UpperLeft, true);
        _title = Make(font, 22, FontStyle.Bold, _accent, TextAnchor.MiddleLeft, false);
        _small = Make(font, 12, FontStyle.Normal, _dim, TextAnchor.MiddleLeft, false);
        _smallRight = Make(font, 12, FontStyle.Bold, _dim, TextAnchor.MiddleRight, false);
        _cardTitle = Make(font, 14, FontStyle.Bold, Color.Lerp(_text, _accent, 0.45f), TextAnchor.MiddleLeft, false);
        _btnText = Make(font, 13, FontStyle.Bold, _text, TextAnchor.MiddleCenter, false);
        _navText = Make(font, 15, FontStyle.Bold, _text, TextAnchor.MiddleLeft, false);
        _value = Make(font, 14, FontStyle.Bold, _alt, TextAnchor.MiddleRight, false);
        _toastSt = Make(font, 13, FontStyle.Bold, Color.white, TextAnchor.MiddleCenter, false);
        _closeBtn = Make(null, 15, FontStyle.Bold, _dim, TextAnchor.MiddleCenter, false);
        _closeBtn.hover.textColor = _warnCol;
    }

    private static GUIStyle Make(Font font, int size, FontStyle fs, Color c, TextAnchor anchor, bool wrap)
    {
        // Copies the skin's label style; rich text is off so option text shows literally, and the
        // hover colour equals the normal one so labels do not change on hover.
        GUIStyle st = new(GUI.skin.label)
        {
            fontSize = size,
            fontStyle = fs,
            alignment = anchor,
            wordWrap = wrap,
            richText = false,
            clipping = TextClipping.Clip
        };
        if (font != null) st.font = font;
        st.normal.textColor = c;
        st.hover.textColor = c;
        return st;
    }

    private bool NavItem(string label, bool on)
    {
        // The item is drawn only in Repaint and an invisible button over the same rect catches the
        // click, so the look is fully custom.
        Rect r = GUILayoutUtility.GetRect(10f, 38f, GUILayout.ExpandWidth(true));
        bool hover = r.Contains(Event.current.mousePosition);
        if (Event.current.type == EventType.Repaint)
        {
            Rect bg = new(r.x, r.y + 2f, r.width, r.height - 4f);
            if (on)
            {
                RFill(bg, Color.Lerp(BgBase, _accent, 0.26f), 12);
                // The selected item also gets a 4 px accent bar near its left edge.
                RFill(new Rect(bg.x + 6f, bg.y + 9f, 4f, bg.height - 18f), _accent, 2);
            }
            else if (hover)
            {
                RFill(bg, new Color(1f, 1f, 1f, 0.07f), 12);
            }
            // The shared _navText colour is set for each item just before its label draws.
            _navText.normal.textColor = on ? _accent : _text;
            GUI.Label(new Rect(r.x + 18f, r.y, r.width - 22f, r.height), label, _navText);
        }
        return GUI.Button(r, GUIContent.none, GUIStyle.none);
    }

    private void Card(string title, Action body, string note = null)
    {
        GUILayout.BeginVertical(_cardSt);
        // Titles are shown upper-case using invariant casing.
        GUILayout.Label(title.ToUpperInvariant(), _cardTitle, GUILayout.Height(24f));
        if (!string.IsNullOrEmpty(note))
            GUILayout.Label(note, _hint);
        GUILayout.Space(4f);
        // The body runs inside the card's vertical group, so its rows take the card's padding and
        // margins.
        body();
        GUILayout.EndVertical();
    }

    private Rect RowRect(string desc, float controlWidth, out float textWidth)
    {
        // Text gets what is left of _rowWidth after the control area and 34 px of padding, never
        // less than 120 px.
        textWidth = Mathf.Max(120f, _rowWidth - controlWidth - 34f);
        float height = 34f;
        if (!string.IsNullOrEmpty(desc))
        {
            // Wrapped description heights are cached by rounded width and text because CalcHeight
            // would otherwise run for every row on every GUI event; since width is part of the
            // key, resizing adds entries, and the cache is emptied once it holds over 600.
            string key = Mathf.RoundToInt(textWidth).ToString() + "|" + desc;
            if (!_heightCache.TryGetValue(key, out float descHeight))
            {
                if (_heightCache.Count > 600) _heightCache.Clear();
                descHeight = _desc.CalcHeight(new GUIContent(desc), textWidth);
                _heightCache[key] = descHeight;
            }
            // Rows with a description are 26 px of title plus the wrapped text plus 6 px, at least
            // 48; example: a 30 px description gives a 62 px row, while rows without one stay 34
            // px.
            height = Mathf.Max(48f, 26f + descHeight + 6f);
        }
        return GUILayoutUtility.GetRect(10f, height, GUILayout.ExpandWidth(true));
    }

    private void RowText(Rect r, string title, string desc, float textWidth, bool hover, bool dim)
    {
        // Hover lightens the row background by 5 %.
        RFill(r, Color.Lerp(_row, Color.white, hover ? 0.05f : 0f), 11);
        Color prev = GUI.color;
        // dim halves the alpha of the title and description only; the background and the caller's
        // control are not dimmed.
        if (dim) GUI.color = new Color(prev.r, prev.g, prev.b, prev.a * 0.5f);
        GUI.Label(new Rect(r.x + 12f, r.y + (string.IsNullOrEmpty(desc) ? 6f : 5f), textWidth, 22f), title, _lbl);
        if (!string.IsNullOrEmpty(desc))
            GUI.Label(new Rect(r.x + 12f, r.y + 26f, textWidth, r.height - 28f), desc, _desc);
        GUI.color = prev;
    }

    private void Switch(ConfigEntry<bool> e, string title, string desc, bool dim = false)
    {
        if (e == null) return;
        Rect r = RowRect(desc, 70f, out float textWidth);
        bool hover = r.Contains(Event.current.mousePosition);
        bool on = e.Value;
        if (Event.current.type == EventType.Repaint)
        {
            RowText(r, title, desc, textWidth, hover, dim);
            // A 46 x 26 track at the row's right; the 22 px thumb sits at the right end when on
            // and at the left end when off.
            Rect track = new(r.xMax - 62f, r.center.y - 13f, 46f, 26f);
            RFill(track, on ? Color.Lerp(_row, _accent, 0.85f) : new Color(0.36f, 0.39f, 0.42f), 13);
            RFill(new Rect(on ? track.xMax - 24f : track.x + 2f, track.y + 2f, 22f, 22f), new Color(0.98f, 0.98f, 0.98f), 11);
        }
        // The whole row is one invisible button, so clicking anywhere on it flips the value.
        if (GUI.Button(r, GUIContent.none, GUIStyle.none))
            Set(e, !on);
        GUILayout.Space(3f);
    }

    private void Choice(ConfigEntryBase e, string title, string desc, object[] values, string[] labels, bool dim = false)
    {
        if (e == null) return;
        float total = 0f;
        float[] widths = new float[labels.Length];
        // Each chip is at least 64 px, or its text plus 22 px; total adds a 6 px gap per chip and
        // becomes the row's control width. Example: chips of 80, 120 and 64 give 282.
        for (int i = 0; i < labels.Length; i++)
        {
            widths[i] = Mathf.Max(64f, _btnText.CalcSize(new GUIContent(labels[i])).x + 22f);
            total += widths[i] + 6f;
        }
        Rect r = RowRect(desc, total, out float textWidth);
        bool hover = r.Contains(Event.current.mousePosition);
        if (Event.current.type == EventType.Repaint)
            RowText(r, title, desc, textWidth, hover, dim);
        float x = r.xMax - total - 8f;
        for (int i = 0; i < labels.Length; i++)
        {
            Rect chip = new(x, r.center.y - 14f, widths[i], 28f);
            // A chip shows as selected when the entry's boxed value equals its paired value;
            // values is indexed by label position, so it needs at least as many items as labels,
            // in the same order.
            if (Chip(chip, labels[i], object.Equals(e.BoxedValue, values[i])))
                Set(e, values[i]);
            x += widths[i] + 6f;
        }
        GUILayout.Space(3f);
    }

    private bool Chip(Rect r, string label, bool on)
    {
        bool hover = r.Contains(Event.current.mousePosition);
        if (Event.current.type == EventType.Repaint)
        {
            Color fill = on ? Color.Lerp(_row, _accent, 0.45f) : Color.Lerp(_row, Color.white, hover ? 0.1f : 0.02f);
            ROutline(r, fill, on ? _accent : _line, 14);
            _btnText.normal.textColor = on ? Color.white : _text;
            GUI.Label(r, label, _btnText);
        }
        return GUI.Button(r, GUIContent.none, GUIStyle.none);
    }

    private bool Button(string label, Color tone, float width)
    {
        // Fixed width x 32 px taken from the layout; the tone mixes into both the fill and the
        // outline, more strongly on hover.
        Rect r = GUILayoutUtility.GetRect(width, 32f, GUILayout.Width(width), GUILayout.Height(32f));
        bool hover = r.Contains(Event.current.mousePosition);
        if (Event.current.type == EventType.Repaint)
        {
            ROutline(r, Color.Lerp(_row, tone, hover ? 0.38f : 0.22f), Color.Lerp(_row, tone, 0.75f), 15);
            _btnText.normal.textColor = Color.Lerp(tone, Color.white, 0.35f);
            GUI.Label(r, label, _btnText);
        }
        return GUI.Button(r, GUIContent.none, GUIStyle.none);
    }

    private void SliderInt(ConfigEntry<int> e, string title, string desc, string unit = "", bool dim = false)
    {
        if (e == null) return;
        int min = 0;
        int max = 100;
        // The range comes from the entry's AcceptableValueRange; without one the slider spans
        // 0..100.
        if (e.Description.AcceptableValues is AcceptableValueRange<int> range)
        {
            min = range.MinValue;
            max = range.MaxValue;
        }
        // The knob value is rounded to the nearest integer and clamped, and only a different value
        // is written.
        int v = Mathf.Clamp(Mathf.RoundToInt(SliderRow(e, title, desc, e.Value, min, max, e.Value.ToString() + unit, dim)), min, max);
        if (v != e.Value) Set(e, v);
    }

    private void SliderFloat(ConfigEntry<float> e, string title, string desc, string fmt, string unit = "", bool dim = false)
    {
        if (e == null) return;
        float min = 0f;
        float max = 1f;
        if (e.Description.AcceptableValues is AcceptableValueRange<float> range)
        {
            min = range.MinValue;
            max = range.MaxValue;
        }
        // Step follows the display format: "0" steps by 1, "0.0" by 0.1, anything else by 0.05.
        // Example on a 0.75..2 range with the knob at 1.23: (1.23 - 0.75) / 0.05 = 9.6, rounded to
        // 10, so 1.25 is stored.
        float step = fmt == "0" ? 1f : fmt == "0.0" ? 0.1f : 0.05f;
        float knob = SliderRow(e, title, desc, e.Value, min, max, e.Value.ToString(fmt) + unit, dim);
        float v = Mathf.Clamp(min + Mathf.Round((knob - min) / step) * step, min, max);
        // Only a knob that moved writes back, so a value off the step (the 0.96 opacity default)
        // is not snapped on every pass; Approximately ignores tiny float differences.
        if (!Mathf.Approximately(knob, e.Value)) Set(e, v);
    }

    private float SliderRow(ConfigEntryBase e, string title, string desc, float value, float min, float max, string shown, bool dim)
    {
        // The knob takes 36 % of the row width within 150..230 px; the control area also reserves
        // 70 px for the value, 66 px for Reset and 16 px of gaps.
        float knobWidth = Mathf.Clamp(_rowWidth * 0.36f, 150f, 230f);
        Rect r = RowRect(desc, knobWidth + 70f + 66f + 16f, out float textWidth);
        bool hover = r.Contains(Event.current.mousePosition);
        if (Event.current.type == EventType.Repaint)
            RowText(r, title, desc, textWidth, hover, dim);
        // Controls are placed from right to left: Reset, then the value text, then the knob.
        float right = r.xMax - 8f;
        Rect reset = new(right - 66f, r.center.y - 14f, 66f, 28f);
        Rect valueRect = new(reset.x - 70f - 6f, r.center.y - 12f, 70f, 24f);
        Rect knob = new(valueRect.x - knobWidth - 6f, r.center.y - 15f, knobWidth, 30f);
        value = Knob(knob, value, min, max);
        if (Event.current.type == EventType.Repaint)
            GUI.Label(valueRect, shown, _value);
        bool isDefault = object.Equals(e.BoxedValue, e.DefaultValue);
        bool wasEnabled = GUI.enabled;
        GUI.enabled = !isDefault;
        // Reset is disabled while the entry is at its default; after a reset the default is
        // returned, so the caller sees the stored value and writes nothing more.
        if (Chip(reset, "Reset", false) && !isDefault)
        {
            Set(e, e.DefaultValue);
            value = Convert.ToSingle(e.DefaultValue);
        }
        GUI.enabled = wasEnabled;
        GUILayout.Space(3f);
        return value;
    }

    private float Knob(Rect r, float v, float min, float max)
    {
        // The control id lets the knob keep the mouse while dragged, even after the cursor leaves
        // its rect.
        int id = GUIUtility.GetControlID(FocusType.Passive);
        float x0 = r.x + 12f;
        float width = Mathf.Max(1f, r.width - 24f);
        Event e = Event.current;
        switch (e.GetTypeForControl(id))
        {
            case EventType.MouseDown:
                if (e.button == 0 && r.Contains(e.mousePosition))
                {
                    GUIUtility.hotControl = id;
                    // Mouse x is mapped across the track, which is inset 12 px on each side;
                    // example: a 224 px knob rect has a 200 px track, and a press 50 px into it on
                    // a 0..100 range gives 25.
                    v = Mathf.Lerp(min, max, Mathf.Clamp01((e.mousePosition.x - x0) / width));
                    e.Use();
                }
                break;
            case EventType.MouseDrag:
                if (GUIUtility.hotControl == id)
                {
                    v = Mathf.Lerp(min, max, Mathf.Clamp01((e.mousePosition.x - x0) / width));
                    e.Use();
                }
                break;
            case EventType.MouseUp:
                if (GUIUtility.hotControl == id)
                {
                    // Releasing frees the mouse; OnGUI only picks up a new PanelScale while
                    // hotControl is 0, so a scale change takes effect after the drag ends.
                    GUIUtility.hotControl = 0;
                    e.Use();
                }
                break;
            case EventType.Repaint:
            {
                // t is the filled fraction of the track; an empty range gives 0 instead of
                // dividing by zero.
                float t = Mathf.Approximately(max, min) ? 0f : Mathf.Clamp01((v - min) / (max - min));
                float cy = r.center.y;
                RFill(new Rect(x0, cy - 3f, width, 6f), Color.Lerp(_row, Color.white, 0.18f), 3);
                RFill(new Rect(x0, cy - 3f, Mathf.Max(6f, width * t), 6f), _accent, 3);
                // The thumb is 22 px, 23 px on hover and 24 px while dragged, with a dark shadow
                // drawn first, offset 1 px down.
                float size = GUIUtility.hotControl == id ? 24f : r.Contains(e.mousePosition) ? 23f : 22f;
                float px = x0 + width * t;
                RFill(new Rect(px - size / 2f - 1f, cy - size / 2f + 1f, size + 2f, size + 2f), new Color(0f, 0f, 0f, 0.3f), 13);
                RFill(new Rect(px - size / 2f, cy - size / 2f, size, size), Color.white, 12);
                break;
            }
        }
        return v;
    }

    private void Hint(string text)
    {
        // Hint rows are plain wrapped labels with 2 px of space below.
        GUILayout.Label(text, _hint);
        GUILayout.Space(2f);
    }
}
