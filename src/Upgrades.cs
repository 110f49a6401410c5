/*
 * Hides or restores the game's stats window and, in the non-native list styles, draws the player's
 * upgrade list in a separate transparent text panel. Harmony postfixes on the window's Start and
 * Fetch methods call ApplyToWindow, which snapshots and hides the window's own text, or puts back
 * that snapshot in Native style. Tick, called from outside with the settings, builds the panel on
 * demand, chooses its parent, font, material and rectangle, and recomposes the text only when the
 * upgrade fingerprint, the dirty flag or the style has changed. DropPanel and DropCanvas clear the
 * cached objects so that the next Tick rebuilds them.
 */
using System.Text;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace HudWorld
{
    internal static class Upgrades
    {
        /// <summary>
        /// Every path reads the list style through this property, and as written it returns Native:
        /// Tick then hides the panel and ApplyToWindow restores the window.
        /// </summary>
        public static UpgradeListStyle Mode => UpgradeListStyle.Native;

        private static GameObject _box;
        private static TextMeshProUGUI _text;
        private static Image _debugBox;
        private static Canvas _ownCanvas;
        private static Material _classicLook;
        private static Material _silverLook;
        /// <summary>
        /// Null until the first Compose, so the first Tick that reaches the rebuild check always
        /// composes.
        /// </summary>
        private static UpgradeListStyle? _builtFor;
        /// <summary>
        /// Snapshot of the upgrade dictionary at the last Compose, which Tick compares against a
        /// fresh Fingerprint() to decide whether to rebuild.
        /// </summary>
        private static string _fingerprint = string.Empty;
        private static string _built = string.Empty;
        /// <summary>
        /// Starts true so that the first Tick composes even if the fingerprint happens to match.
        /// </summary>
        private static bool _dirty = true;
        /// <summary>
        /// Last rectangle that MirrorWindow got, in the private canvas's local space, reused when a
        /// later mirror attempt fails so the panel does not jump to FixedRight.
        /// </summary>
        private static Rect? _lastMirror;
        /// <summary>
        /// The four saved flags belong only to this window instance, and _saved false means no
        /// snapshot is held.
        /// </summary>
        private static StatsUI _savedFor;
        private static bool _saved;
        /// <summary>
        /// These default to true, matching the values ApplyToWindow restores when it holds no
        /// snapshot for the window.
        /// </summary>
        private static bool _savedText = true;
        private static bool _savedNumbers = true;
        private static bool _savedHeader;
        private static bool _savedScanline;

        /// <summary>
        /// Looks up both methods by name, and a method that isn't found is simply not patched.
        /// </summary>
        public static void Install(Harmony h)
        {
            var open = AccessTools.Method(typeof(StatsUI), "Start");
            var fetch = AccessTools.Method(typeof(StatsUI), "Fetch");
            if (open != null)
                h.Patch(open, postfix: new HarmonyMethod(typeof(Upgrades), nameof(WindowStarted)));
            if (fetch != null)
                h.Patch(fetch, postfix: new HarmonyMethod(typeof(Upgrades), nameof(WindowFetched)));
        }

        /// <summary>
        /// Start postfix: applies the current style to a window as soon as it starts, but only
        /// after the plugin's Options exist.
        /// </summary>
        private static void WindowStarted(StatsUI __instance)
        {
            if (HudWorldPlugin.Options != null) ApplyToWindow(Mode, __instance);
        }

        /// <summary>
        /// Fetch postfix: hides the window again in non-native styles and marks the text for
        /// recomposition when the upgrades changed.
        /// </summary>
        private static void WindowFetched(StatsUI __instance)
        {
            if (HudWorldPlugin.Options == null) return;
            var mode = Mode;
            if (mode != UpgradeListStyle.Native) ApplyToWindow(mode, __instance);
            // Only ever sets the flag and never clears it; only Tick clears it after composing.
            if (_dirty || !string.Equals(Fingerprint(), _fingerprint, System.StringComparison.Ordinal))
                _dirty = true;
        }

        /// <summary>
        /// Passes null for mapUp so that Tick falls back to Session.MapUp; any exception is logged
        /// at debug level and swallowed.
        /// </summary>
        public static void Reapply()
        {
            try
            {
                if (StatsUI.instance != null)
                    ApplyToWindow(Mode, StatsUI.instance);
                Tick(HudWorldPlugin.Options, null);
            }
            catch (System.Exception e)
            {
                HudWorldPlugin.Log?.LogDebug($"Upgrade window refresh skipped: {e.Message}");
            }
        }

        /// <summary>
        /// In a non-native style it hides the window's text, numbers, header and scanline; in
        /// Native it restores them.
        /// </summary>
        public static void ApplyToWindow(UpgradeListStyle mode, StatsUI w)
        {
            if (w == null) return;
            if (mode != UpgradeListStyle.Native)
            {
                // Captures a snapshot once per window before the first hide. If a different window
                // instance shows up, its own state is captured, so a stale snapshot is never
                // applied to it.
                if (!_saved || _savedFor != w)
                {
                    _savedText = w.Text != null && w.Text.enabled;
                    _savedNumbers = w.textNumbers != null && w.textNumbers.gameObject.activeSelf;
                    _savedHeader = w.upgradesHeader != null && w.upgradesHeader.enabled;
                    _savedScanline = w.scanlineObject != null && w.scanlineObject.activeSelf;
                    _saved = true;
                    _savedFor = w;
                }
                // Hiding is repeated on every call, and each component is written only when its
                // state differs.
                if (w.Text != null && w.Text.enabled) w.Text.enabled = false;
                if (w.textNumbers != null && w.textNumbers.gameObject.activeSelf)
                    w.textNumbers.gameObject.SetActive(false);
                if (w.upgradesHeader != null && w.upgradesHeader.enabled) w.upgradesHeader.enabled = false;
                if (w.scanlineObject != null && w.scanlineObject.activeSelf) w.scanlineObject.SetActive(false);
                return;
            }

            // Without a snapshot for this window everything is turned back on. For example, a
            // window not seen before comes back with text, numbers, header and scanline all
            // showing.
            bool have = _saved && _savedFor == w;
            bool sText = have ? _savedText : true;
            bool sNumbers = have ? _savedNumbers : true;
            bool sHeader = have ? _savedHeader : true;
            bool sScanline = have ? _savedScanline : true;
            if (w.Text != null && w.Text.enabled != sText) w.Text.enabled = sText;
            if (w.textNumbers != null && w.textNumbers.gameObject.activeSelf != sNumbers)
                w.textNumbers.gameObject.SetActive(sNumbers);
            if (w.upgradesHeader != null && w.upgradesHeader.enabled != sHeader) w.upgradesHeader.enabled = sHeader;
            if (w.scanlineObject != null && w.scanlineObject.activeSelf != sScanline)
                w.scanlineObject.SetActive(sScanline);
            // Clearing the flag makes the next hide take a fresh snapshot rather than reuse this
            // one.
            _saved = false;
        }

        /// <summary>
        /// A null mapUp means Session.MapUp decides; the panel shows only while the map is up or
        /// the stats window's timer is running.
        /// </summary>
        public static void Tick(Settings s, bool? mapUp)
        {
            // Native leaves the game's own window as the only list, so nothing of ours stays up.
            var mode = Mode;
            if (s == null || mode == UpgradeListStyle.Native)
            {
                Show(false);
                return;
            }

            if (!(mapUp ?? Session.MapUp) && !WindowShowing())
            { Show(false); return; }
            Build();
            DebugBox(s);
            // Build may leave the panel missing, and then this call does nothing more.
            if (_box == null || _text == null) return;

            // Matching the game's own readout gives identical letterforms and metrics.
            var source = FontSource();
            // The font is copied from the game's label on every call so it follows that label; the
            // fallback font is used only when the panel has no font yet.
            if (source != null && source.font != null) _text.font = source.font;
            else if (_text.font == null) _text.font = FallbackFont();

            if (_text.font != null)
            {
                // The base material comes from the source label when it has one, otherwise from
                // the font asset's own material.
                var baseMat = source != null && source.fontSharedMaterial != null
                    ? source.fontSharedMaterial : _text.font.material;
                // RepoClassic gets the cached glow material, green text and wide letter spacing;
                // any other non-native style gets the silver material with white text.
                if (mode == UpgradeListStyle.RepoClassic)
                {
                    var look = ClassicLook(baseMat);
                    if (look != null && _text.fontSharedMaterial != look) _text.fontSharedMaterial = look;
                    _text.color = new Color(0.00f, 1.00f, 0.00f, 1f);
                    _text.fontStyle = FontStyles.Normal;
                    _text.fontWeight = FontWeight.Regular;
                    _text.characterSpacing = 6f;
                }
                else
                {
                    var look = SilverLook(baseMat);
                    if (look != null && _text.fontSharedMaterial != look) _text.fontSharedMaterial = look;
                    _text.color = Color.white;
                    _text.fontStyle = FontStyles.Normal;
                    _text.characterSpacing = 0f;
                }
            }

            var parent = ParentFor();
            var ownCanvas = OwnCanvas();
            // OwnCanvas creates the private canvas on first call, and the panel counts as hosted
            // on a game canvas whenever ParentFor returned any other transform.
            bool hostedOnGameCanvas = parent != ownCanvas.transform;
            if (_box.transform.parent != parent && parent != null)
                _box.transform.SetParent(parent, false);

            // The small size suits the game's HUD canvas; 40 and -15 suit the private canvas,
            // which is scaled against 1920x1080.
            _text.fontSize = hostedOnGameCanvas ? 16f : 40f;
            _text.lineSpacing = hostedOnGameCanvas ? -6f : -15f;
            var rt = _box.GetComponent<RectTransform>();
            // Stretches the panel over the full height along the left edge: it runs 15 to 350
            // units from the left, with its top 105 below the parent's top and its bottom 15 below
            // the parent's bottom.
            if (hostedOnGameCanvas)
            {
                rt.anchorMin = new Vector2(0f, 0f);
                rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0f, 0.5f);
                rt.offsetMin = new Vector2(15f, -15f);
                rt.offsetMax = new Vector2(350f, -105f);
                rt.localScale = Vector3.one;
            }
            else
            {
                var canvasRect = ownCanvas.GetComponent<RectTransform>();
                // Order of preference: the window's current rectangle, then the last one mirrored,
                // then the fixed right-hand slot.
                if (MirrorWindow(canvasRect, out var win))
                {
                    _lastMirror = win;
                    Mirror(rt, canvasRect, win);
                }
                else if (_lastMirror != null) Mirror(rt, canvasRect, _lastMirror.Value);
                else FixedRight(rt, s);
            }

            var fp = Fingerprint();
            // Composes and calls SetText only on a change, so an unchanged list costs one
            // fingerprint string per call.
            if (_dirty || fp != _fingerprint || _builtFor != mode)
            {
                _built = Compose(mode);
                _fingerprint = fp;
                _builtFor = mode;
                _dirty = false;
                _text.SetText(_built);
            }
            // Shown only after layout and text are set, so it never appears with stale content.
            if (!_box.activeSelf) _box.SetActive(true);
        }

        // The block is transparent: the glow on the text is the whole look.
        public static void DebugBox(Settings s)
        {
            // Makes no change when there is no Image or no settings.
            if (_debugBox == null || s == null) return;
            _debugBox.color = Color.clear;
            _debugBox.enabled = false;
        }

        /// <summary>
        /// Destroys the panel but keeps the private canvas; the cached materials are cleared so
        /// they are rebuilt from the next base material.
        /// </summary>
        public static void DropPanel()
        {
            if (_box != null) Object.Destroy(_box);
            _box = null; _text = null; _debugBox = null; _lastMirror = null;
            _classicLook = null; _silverLook = null;
        }

        /// <summary>
        /// Clears the stored text and fingerprint that Tick compares against in its rebuild check.
        /// </summary>
        public static void ResetText()
        {
            _built = string.Empty;
            _fingerprint = string.Empty;
        }

        public static void DropCanvas()
        {
            // Destroying the canvas object also destroys any children placed under it. The panel
            // references are cleared either way so Build starts fresh.
            if (_ownCanvas != null) Object.Destroy(_ownCanvas.gameObject);
            _ownCanvas = null;
            _box = null; _text = null; _debugBox = null; _lastMirror = null;
            _classicLook = null; _silverLook = null;
        }

        private static void Show(bool on)
        {
            if (_box != null && _box.activeSelf != on) _box.SetActive(on);
        }

        private static bool WindowShowing()
        {
            // Any exception while reading the window counts as not showing.
            try { return StatsUI.instance != null && StatsUI.instance.showStatsTimer > 0f; }
            catch { return false; }
        }

        /// <summary>
        /// Prefers the local player's upgrades, fetched from StatsManager by Steam ID, and
        /// otherwise the window's own dictionary. The game's dictionaries are returned as they are,
        /// and a new empty one is returned when neither has entries.
        /// </summary>
        private static Dictionary<string, int> Source()
        {
            if (StatsManager.instance != null)
            {
                string id = PlayerController.instance != null ? PlayerController.instance.playerSteamID : null;
                if (!string.IsNullOrEmpty(id))
                {
                    var mine = StatsManager.instance.FetchPlayerUpgrades(id);
                    if (mine != null && mine.Count > 0) return mine;
                }
            }
            if (StatsUI.instance != null && StatsUI.instance.playerUpgrades != null
                && StatsUI.instance.playerUpgrades.Count > 0)
                return StatsUI.instance.playerUpgrades;
            return new Dictionary<string, int>();
        }

        /// <summary>
        /// Follows the dictionary's enumeration order: {A:1, B:2} gives "A:1;B:2;". Any level
        /// change alters the string and triggers a rebuild.
        /// </summary>
        private static string Fingerprint()
        {
            var sb = new StringBuilder();
            foreach (var kv in Source())
                sb.Append(kv.Key).Append(':').Append(kv.Value).Append(';');
            return sb.ToString();
        }

        // The window's own list, moved down here: heading, then one name and level row per
        // upgrade, sorted by display name.
        private static string Compose(UpgradeListStyle mode)
        {
            try
            {
                var ups = Source();
                bool classic = mode == UpgradeListStyle.RepoClassic;
                // RepoClassic uses a fixed heading colour; other styles take GameHud's label
                // colour as hex.
                string label = classic ? "00FF00" : GameHud.Hex(GameHud.Label);
                var sb = new StringBuilder();

                if (ups.Count(kv => kv.Value > 0) == 0)
                {
                    sb.AppendLine($"<size=76%><color=#{label}>NO UPGRADES</color></size>");
                }
                else
                {
                    sb.AppendLine($"<size=76%><color=#{label}>UPGRADES</color></size>");
                    // Keys are sorted by display name ignoring case, so rows follow the names
                    // shown rather than the internal keys.
                    var names = ups.Keys.ToList();
                    names.Sort((a, b) => string.Compare(
                        StatsUI.GetUpgradeDisplayName(a), StatsUI.GetUpgradeDisplayName(b),
                        System.StringComparison.OrdinalIgnoreCase));
                    foreach (var k in names)
                    {
                        int v = ups[k];
                        // Entries at level zero or below are left out even in the non-empty list.
                        if (v <= 0) continue;
                        string name = StatsUI.GetUpgradeDisplayName(k);
                        sb.AppendLine(classic
                            ? $"<color=#00FF00>{name}</color> <color=#00FF00>{v}</color>"
                            : GameHud.Pair(name, v.ToString()));
                    }
                }

                // Removes the trailing '\n' that AppendLine leaves after the last row.
                return sb.ToString().TrimEnd('\n');
            }
            catch (System.Exception e)
            {
                // On failure it logs and returns empty text, and Tick still stores the
                // fingerprint.
                HudWorldPlugin.Log.LogError("[Upgrade UI] Exception during text build:\n" + e);
                return string.Empty;
            }
        }

        private static void Build()
        {
            // Makes no change while both the panel and its text exist.
            if (_text != null && _box != null) return;
            var parent = ParentFor();
            if (parent == null) return;
            // Removes a leftover panel whose text reference was lost before making a new one.
            if (_box != null) Object.Destroy(_box);

            // A transparent panel in the right slot, with the text as its only content.
            _box = new GameObject("HudUiRepoWorld_UpgradesContainer", typeof(RectTransform));
            _box.transform.SetParent(parent, false);
            // The CanvasGroup is non-interactive and blocks no raycasts, so the panel never takes
            // clicks from the game's UI.
            var group = _box.AddComponent<CanvasGroup>();
            group.alpha = 1f;
            group.interactable = false;
            group.blocksRaycasts = false;
            FixedRight(_box.GetComponent<RectTransform>(), HudWorldPlugin.Options);

            // The Image is created only for DebugBox, which immediately makes it clear and
            // disables it.
            _debugBox = _box.AddComponent<Image>();
            DebugBox(HudWorldPlugin.Options);

            var textGo = new GameObject("HudUiRepoWorld_UpgradesText", typeof(RectTransform));
            textGo.transform.SetParent(_box.transform, false);
            _text = textGo.AddComponent<TextMeshProUGUI>();
            var src = FontSource();
            if (src != null && src.font != null)
            {
                _text.font = src.font;
                _text.fontSharedMaterial = src.fontSharedMaterial;
            }
            else
            {
                var fa = FallbackFont();
                if (fa != null) { _text.font = fa; _text.fontSharedMaterial = fa.material; }
            }
            _text.color = GameHud.Value;
            _text.fontSize = 40f;
            // No wrapping and overflow mode mean long names run past the panel instead of breaking
            // or being clipped.
            _text.enableWordWrapping = false;
            _text.alignment = TextAlignmentOptions.TopLeft;
            _text.horizontalAlignment = HorizontalAlignmentOptions.Left;
            _text.verticalAlignment = VerticalAlignmentOptions.Top;
            _text.overflowMode = TextOverflowModes.Overflow;
            _text.raycastTarget = false;
            _text.richText = true;
            _text.lineSpacing = -15f;
            // The text fills the panel, inset 10 units horizontally and 8 vertically.
            var rt = _text.rectTransform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = new Vector2(10f, 8f);
            rt.offsetMax = new Vector2(-10f, -8f);
            rt.localScale = Vector3.one;
        }

        // Prefers the HUD roots, then the stats window's parent, the game's HUD canvas and the
        // goal readout's parent; only if all are gone does the block stand alone on a private canvas.
        private static Transform ParentFor()
        {
            // Either HUD root is taken first, so while one exists the panel is hosted on a game
            // canvas.
            var gh = GameHud.Root;
            if (gh != null) return gh.transform;
            if (SilverHud.Root != null) return SilverHud.Root.transform;
            if (StatsUI.instance != null && StatsUI.instance.transform.parent != null)
                return StatsUI.instance.transform.parent;
            if (HUDCanvas.instance != null) return HUDCanvas.instance.transform;
            if (GoalUI.instance != null && GoalUI.instance.transform.parent != null)
                return GoalUI.instance.transform.parent;
            return OwnCanvas().transform;
        }

        /// <summary>
        /// Built lazily and kept across scene loads; the sorting order of 30000 places it above
        /// overlay canvases with lower orders.
        /// </summary>
        private static Canvas OwnCanvas()
        {
            if (_ownCanvas != null) return _ownCanvas;
            var go = new GameObject("HudUiRepoWorld.UpgradesOverlayCanvas",
                typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            Object.DontDestroyOnLoad(go);
            _ownCanvas = go.GetComponent<Canvas>();
            _ownCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _ownCanvas.sortingOrder = 30000;
            var scaler = go.GetComponent<CanvasScaler>();
            // Scales against 1920x1080, weighting width and height equally.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;
            return _ownCanvas;
        }

        /// <summary>
        /// Anchors to the right edge at full height and shifts by the InfoX setting. With a scale
        /// factor of 1 and InfoX 0, offsetMin is (-1860, -260) and offsetMax is (-1520, -380),
        /// giving a width of 340.
        /// </summary>
        private static void FixedRight(RectTransform r, Settings s)
        {
            if (r == null) return;
            float x = s != null ? s.InfoX.Value : 0f;
            r.anchorMin = new Vector2(1f, 0f);
            r.anchorMax = new Vector2(1f, 1f);
            r.pivot = new Vector2(1f, 0.5f);
            // The nudges are divided by the private canvas's scale factor, clamped away from zero:
            // a factor of 2 gives -455 and -150.
            float sf = _ownCanvas != null ? Mathf.Max(0.0001f, _ownCanvas.scaleFactor) : 1f;
            float nudgeX = -910f / sf;
            float nudgeY = -300f / sf;
            r.offsetMin = new Vector2(-950f + x + nudgeX, 40f + nudgeY);
            r.offsetMax = new Vector2(-610f + x + nudgeX, -80f + nudgeY);
            r.localScale = Vector3.one;
        }

        // Take the corners of the window as the game itself draws it and carry them into our
        // canvas, shifted by a fixed screen offset.
        private static bool MirrorWindow(RectTransform canvasRect, out Rect local)
        {
            // On any false return, local stays default and the caller falls back.
            local = default;
            var w = StatsUI.instance;
            var root = w != null ? w.transform as RectTransform : null;
            if (root == null) return false;
            var c = new Vector3[4];
            root.GetWorldCorners(c);   // bottom-left, top-left, top-right, bottom-right
            var lo = c[0];
            var hi = c[2];
            // The header and body animate to different sizes, so the parent alone clips.
            var stats = root.Find("StatsNumbers") as RectTransform;
            if (stats != null)
            {
                stats.GetWorldCorners(c);
                lo = Vector3.Min(lo, c[0]);
                hi = Vector3.Max(hi, c[2]);
            }

            // The corners are in world space, so they are projected through the camera that
            // renders the window's canvas.
            var cam = CameraOf(w.GetComponentInParent<Canvas>());
            Vector2 a, b;
            if (cam != null)
            {
                var p0 = cam.WorldToScreenPoint(lo);
                var p1 = cam.WorldToScreenPoint(hi);
                // A z of zero or below means a corner is at or behind the camera, where the
                // projection is meaningless.
                if (p0.z <= 0f || p1.z <= 0f) return false;
                a = new Vector2(Mathf.Min(p0.x, p1.x), Mathf.Min(p0.y, p1.y));
                b = new Vector2(Mathf.Max(p0.x, p1.x), Mathf.Max(p0.y, p1.y));
            }
            else
            {
                // Overlay window canvas: corners come back in screen units already.
                a = new Vector2(Mathf.Min(lo.x, hi.x), Mathf.Min(lo.y, hi.y));
                b = new Vector2(Mathf.Max(lo.x, hi.x), Mathf.Max(lo.y, hi.y));
            }
            if (b.x - a.x < 30f || b.y - a.y < 30f) return false;   // implausible, draw is failing

            // Skip a window whose centre lies well off screen.
            var mid = (a + b) * 0.5f;
            if (mid.x < -100f || mid.x > Screen.width + 100f
                || mid.y < -100f || mid.y > Screen.height + 100f)
                return false;

            // The same fixed offset FixedRight applies, here in screen pixels before the
            // conversion to canvas space.
            var lift = new Vector2(-910f, -300f);
            // The null camera is right for the private overlay canvas, whose screen and canvas
            // conversion needs no camera.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, a + lift, null, out var l0)
                || !RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, b + lift, null, out var l1))
                return false;
            local = Rect.MinMaxRect(l0.x, l0.y, l1.x, l1.y);
            return true;
        }

        /// <summary>
        /// Null means an overlay canvas, whose corners are already screen coordinates. Otherwise it
        /// picks the canvas's own active camera, then Camera.main if it renders the canvas's layer,
        /// then the first active camera that does, and finally Camera.main.
        /// </summary>
        private static Camera CameraOf(Canvas canvas)
        {
            if (canvas == null) return Camera.main;
            if (canvas.renderMode == RenderMode.ScreenSpaceOverlay) return null;
            if (canvas.worldCamera != null && canvas.worldCamera.isActiveAndEnabled) return canvas.worldCamera;
            int layerBit = 1 << canvas.gameObject.layer;
            var main = Camera.main;
            Camera first = null;
            foreach (var cam in Camera.allCameras)
            {
                if (cam == null || !cam.isActiveAndEnabled || (cam.cullingMask & layerBit) == 0) continue;
                if (cam == main) return cam;
                first = first ?? cam;
            }
            return first ?? main;
        }

        /// <summary>
        /// With stretch anchors the offsets are distances from the canvas edges: a canvas xMin of
        /// -960 and a local xMin of -500 give offsetMin.x of 460.
        /// </summary>
        private static void Mirror(RectTransform r, RectTransform canvasRect, Rect local)
        {
            var cr = canvasRect.rect;
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            r.pivot = new Vector2(0.5f, 0.5f);
            r.offsetMin = new Vector2(local.xMin - cr.xMin, local.yMin - cr.yMin);
            r.offsetMax = new Vector2(local.xMax - cr.xMax, local.yMax - cr.yMax);
            r.localScale = Vector3.one;
        }

        /// <summary>
        /// Order: the map's info label, the stats window's text, any text under the goal or haul UI
        /// or the "Tax Haul" object, and finally any TMP_Text in the scene, inactive ones included.
        /// </summary>
        private static TMP_Text FontSource()
        {
            var label = MapPanel.InfoLabel;
            if (label != null) return label;
            if (StatsUI.instance != null && StatsUI.instance.Text != null) return StatsUI.instance.Text;
            foreach (Component c in new Component[] { GoalUI.instance, HaulUI.instance })
            {
                if (c != null && c.GetComponentInChildren<TMP_Text>(true) is TMP_Text f) return f;
            }
            var tax = GameObject.Find("Tax Haul");
            if (tax != null && tax.GetComponentInChildren<TMP_Text>(true) is TMP_Text tf) return tf;
            return Object.FindObjectOfType<TMP_Text>(true);
        }

        private static TMP_FontAsset FallbackFont()
        {
            // Exceptions are swallowed so that a missing TMP settings asset leads on to the
            // resource search.
            try { if (TMP_Settings.defaultFontAsset != null) return TMP_Settings.defaultFontAsset; }
            catch { }
            try
            {
                var all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                return all != null && all.Length > 0 ? all[0] : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Reuses the cached material while its atlas texture matches the base; a different atlas
        /// yields a new copy with underlay and glow turned on.
        /// </summary>
        private static Material ClassicLook(Material from)
        {
            if (from == null) return null;
            if (_classicLook != null && _classicLook.mainTexture == from.mainTexture) return _classicLook;
            var m = new Material(from)
            {
                name = "HudUiRepoWorld_ClassicUpgradesMaterial",
            };
            m.EnableKeyword("UNDERLAY_ON");
            m.EnableKeyword("GLOW_ON");
            GameHud.SetFloat(m, ShaderUtilities.ID_FaceDilate, 0f);
            GameHud.SetFloat(m, ShaderUtilities.ID_OutlineWidth, 0f);
            GameHud.SetColor(m, ShaderUtilities.ID_UnderlayColor, new Color(0f, 0.85f, 0.25f, 0.8f));
            GameHud.SetFloat(m, ShaderUtilities.ID_UnderlayOffsetX, 0.12f);
            GameHud.SetFloat(m, ShaderUtilities.ID_UnderlayOffsetY, -0.12f);
            GameHud.SetFloat(m, ShaderUtilities.ID_UnderlayDilate, 0f);
            GameHud.SetFloat(m, ShaderUtilities.ID_UnderlaySoftness, 0.15f);
            GameHud.SetColor(m, ShaderUtilities.ID_GlowColor, new Color(0f, 1f, 0.25f, 0.5f));
            GameHud.SetFloat(m, ShaderUtilities.ID_GlowPower, 0.3f);
            GameHud.SetFloat(m, ShaderUtilities.ID_GlowOuter, 0.25f);
            _classicLook = m;
            return m;
        }

        /// <summary>
        /// Cached on the same atlas-texture test as ClassicLook; the shadow itself comes from
        /// GameHud.Shadowed.
        /// </summary>
        private static Material SilverLook(Material from)
        {
            if (from == null) return null;
            if (_silverLook != null && _silverLook.mainTexture == from.mainTexture) return _silverLook;
            _silverLook = GameHud.Shadowed(from, 0.2f, 0.16f);
            _silverLook.name = "HudUiRepoWorld_SilverUpgradesMaterial";
            return _silverLook;
        }
    }
}
