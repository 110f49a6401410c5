/*
 * Draws a replacement value HUD during a level: a two-line readout of haul percent and remaining
 * or map value, a dead/alive player count, and, while the map is up, a panel handled by MapPanel.
 * Tick drives everything. It builds the objects lazily using the font of the game's "Tax Haul"
 * text, takes a Snapshot of round values, then switches between the compact readout and the map
 * panel. While the map is down, the game's LevelUI stays active but shrunk to zero scale. The last
 * snapshot and the last written strings keep text from being reset when nothing changed, and Hide
 * or Forget put the game UI back or drop destroyed references.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TMPro;

namespace HudWorld
{
    internal static class SilverHud
    {
        /// <summary>
        /// Parent of all objects built here; Unity's destroyed-object null check on it makes Build
        /// start over.
        /// </summary>
        private static GameObject _root;
        private static TextMeshProUGUI _compact;
        private static TextMeshProUGUI _players;
        /// <summary>
        /// Snapshot from the last full Tick; _hasLast false makes the next Tick treat everything as
        /// changed.
        /// </summary>
        private static Snapshot _last;
        private static bool _hasLast;

        public static GameObject Root { get { return _root; } }

        public static void Tick(Settings s)
        {
            // Any failed condition hides the HUD, and Upgrades still gets a null map state.
            if (s == null || !s.Enabled.Value || !SemiFunc.RunIsLevel()
                || RoundDirector.instance == null || s.Style.Value != HudStyle.Silver)
            {
                Hide();
                Upgrades.Tick(s, null);
                return;
            }

            // Build fails until the game HUD and the "Tax Haul" template exist, so nothing is
            // shown before then.
            if (!Build()) return;

            Snapshot now = Take(s);
            if (!now.Compact && !now.Panel)
            {
                Hide();
                return;
            }

            bool map = now.MapUp;
            LevelUI level = LevelUI.instance;
            if (level != null)
            {
                // The LevelUI is active while the map is down and inactive while it is up; when it
                // is reactivated it is shrunk first so it never reappears visibly.
                if (!map && !level.gameObject.activeSelf) Tuck(level);
                level.gameObject.SetActive(!map);
            }

            if (_compact == null || _players == null || !MapPanel.Ready) return;

            MapPanel.Show(map);
            _compact.gameObject.SetActive(!map);

            // Compared before _last is overwritten at the end of Tick.
            bool changed = !_hasLast || !now.Same(_last);
            if (map) MapPanel.Update(s);
            else if (changed || !_compact.gameObject.activeSelf)
            {
                Place(_compact.rectTransform, CompactAt(s), new Vector2(1f, 0f), new Vector2(1f, 1f));
                // For example, Percent 42.25 and Primary 12345.6 give "42.3%" and "$12,346" under
                // a culture with comma grouping.
                string compactText = "<color=#" + GameHud.Hex(GameHud.Value) + ">" + now.Percent.ToString("0.#")
                                     + "%</color>\n" + GameHud.Pair(now.Remaining ? "Remaining" : "Map", "$" + now.Primary.ToString("N0"));
                // SetText is called only when the string differs from what was last written.
                if (!string.Equals(_compactShown, compactText)) { _compact.SetText(compactText); _compactShown = compactText; }
            }

            Upgrades.Tick(s, map);
            // For example, one dead and three alive gives "DEAD 1 | ALIVE 3".
            string playersText = "DEAD " + now.Dead + " | ALIVE " + now.Alive;
            if (!string.Equals(_playersShown, playersText)) { _players.SetText(playersText); _playersShown = playersText; }
            _players.gameObject.SetActive(true);
            if (_root != null) _root.SetActive(true);

            _last = now;
            _hasLast = true;
        }

        /// <summary>
        /// Offset from the bottom-right anchor: the default (-10, 125) plus user offsets, so InfoX
        /// 5 and InfoY -20 give (-5, 105).
        /// </summary>
        public static Vector2 CompactAt(Settings s)
        {
            return new Vector2(-10f + s.InfoX.Value, 125f + s.InfoY.Value);
        }

        public static void Hide()
        {
            LevelUI level = LevelUI.instance;
            // Restores a hidden LevelUI in the same shrunk state Tick leaves it in.
            if (level != null && !level.gameObject.activeSelf) { Tuck(level); level.gameObject.SetActive(true); }
            if (_root != null) _root.SetActive(false);
            else Forget();
            _hasLast = false;
        }

        /// <summary>
        /// Zero scale plus isHidden keeps the game's level UI invisible even while its object is
        /// active.
        /// </summary>
        private static void Tuck(LevelUI level)
        {
            level.isHidden = true;
            if (level.transformOffset != null) level.transformOffset.localScale = Vector3.zero;
        }

        /// <summary>
        /// Clearing the cached strings forces every text to be rewritten once the objects are
        /// rebuilt.
        /// </summary>
        private static void Forget()
        {
            _root = null; _compact = null; _players = null;
            MapPanel.Forget();
            Upgrades.DropPanel();
            _hasLast = false;
            _compactShown = string.Empty; _playersShown = string.Empty;
            MapPanel.ResetText(); Upgrades.ResetText();
        }

        private static bool Build()
        {
            // Unity's bool conversion is false for destroyed objects, so one missing piece
            // rebuilds the whole HUD.
            if (_root && _compact && _players && MapPanel.Ready) return true;
            Forget();

            GameObject hud = GameHud.Root;
            GameObject source = GameObject.Find("Tax Haul");
            if (hud == null || source == null) return false;
            TMP_Text template = source.GetComponent<TMP_Text>();
            if (template == null) return false;

            _root = new GameObject("Value HUD", typeof(RectTransform));
            // Built inactive; Tick activates it only after the texts are filled.
            _root.SetActive(false);
            _root.transform.SetParent(hud.transform, false);
            Fill(_root.GetComponent<RectTransform>());

            _compact = NewText("Compact Value Text", template, _root.transform,
                TextAlignmentOptions.TopRight, 0.24f, 0.18f);
            // Default spot, replaced by CompactAt when options are loaded and again on each
            // redraw.
            Place(_compact.rectTransform, new Vector2(-10f, 125f),
                new Vector2(1f, 0f), new Vector2(1f, 1f));
            _compact.rectTransform.sizeDelta = new Vector2(220f, 56f);
            _compact.fontSize = 21f; _compact.lineSpacing = -10f;

            _players = NewText("Player Count Text", template, _root.transform,
                TextAlignmentOptions.BottomRight, 0.24f, 0.18f);
            // Pinned to the bottom-right corner, 25 units in from the right edge.
            Place(_players.rectTransform, new Vector2(-25f, 0f), new Vector2(1f, 0f), new Vector2(1f, 0f));
            _players.rectTransform.sizeDelta = new Vector2(300f, 40f);
            _players.fontSize = 20f;

            MapPanel.Build(_root.transform, template);
            if (HudWorldPlugin.Options != null)
                Place(_compact.rectTransform, CompactAt(HudWorldPlugin.Options), new Vector2(1f, 0f), new Vector2(1f, 1f));
            return true;
        }

        // Local y, in the given box, of the top of the player count text's ink bounds; NaN when unavailable.
        public static float PlayersTopIn(RectTransform box)
        {
            try
            {
                if (_players == null || box == null || !_players.gameObject.activeInHierarchy
                    || string.IsNullOrEmpty(_players.text)) return float.NaN;
                Bounds b = _players.textBounds;
                if (b.size.y <= 0.01f) return float.NaN;
                // The top-centre of the ink bounds is in the text's local space, so it goes to
                // world space and then into the box's space.
                Vector3 topWorld = _players.rectTransform.TransformPoint(new Vector3(b.center.x, b.max.y, b.center.z));
                return box.InverseTransformPoint(topWorld).y;
            }
            catch { return float.NaN; }
        }

        /// <summary>
        /// Copies the template's font, gives it a shadowed material, and maps only TopRight and
        /// BottomRight to right alignment; anything else aligns left, and only BottomRight aligns
        /// to the bottom.
        /// </summary>
        public static TextMeshProUGUI NewText(string name, TMP_Text haul, Transform parent, TextAlignmentOptions align, float dilate, float softness)
        {
            GameObject obj = new GameObject(name, typeof(RectTransform));
            obj.transform.SetParent(parent, false);
            TextMeshProUGUI text = obj.AddComponent<TextMeshProUGUI>();
            text.font = haul.font;
            text.fontSharedMaterial = GameHud.Shadowed(haul.fontSharedMaterial, dilate, softness);
            text.color = GameHud.Value;
            text.fontSize = 16f;
            text.enableWordWrapping = false;
            text.alignment = align;
            text.horizontalAlignment = align == TextAlignmentOptions.TopRight || align == TextAlignmentOptions.BottomRight
                ? HorizontalAlignmentOptions.Right : HorizontalAlignmentOptions.Left;
            text.verticalAlignment = align == TextAlignmentOptions.BottomRight ? VerticalAlignmentOptions.Bottom
                : VerticalAlignmentOptions.Top;
            text.overflowMode = TextOverflowModes.Overflow;
            // Not a raycast target, so the text never blocks pointer input.
            text.raycastTarget = false;
            text.richText = true;
            text.lineSpacing = -6f;
            return text;
        }

        public static void Fill(RectTransform r)
        {
            // Stretches the rect to fill its parent exactly.
            r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.pivot = new Vector2(0.5f, 0.5f);
            r.anchoredPosition = Vector2.zero; r.offsetMin = Vector2.zero; r.offsetMax = Vector2.zero;
        }

        private static void Place(RectTransform r, Vector2 at, Vector2 anchor, Vector2 pivot)
        {
            // Both anchors collapse to one point, so the position is an offset from it; pivot (1,
            // 1) puts that offset at the rect's top-right corner.
            r.anchorMin = anchor; r.anchorMax = anchor; r.pivot = pivot; r.anchoredPosition = at;
        }

        private struct Snapshot
        {
            public bool Show, Compact, Panel, MapUp, Remaining;
            public float Map, Left, Percent;
            public int Collected, Collectible, Alive, Dead, Total;
            public float Primary { get { return Remaining ? Left : Map; } }

            public bool Same(Snapshot o)
            {
                // Floats match within 0.01, so tiny value drift does not count as a change.
                return Show == o.Show && Compact == o.Compact && Panel == o.Panel && MapUp == o.MapUp && Remaining == o.Remaining
                    && Math.Abs(Map - o.Map) < 0.01f && Math.Abs(Left - o.Left) < 0.01f && Math.Abs(Percent - o.Percent) < 0.01f
                    && Collected == o.Collected && Collectible == o.Collectible
                    && Alive == o.Alive && Dead == o.Dead && Total == o.Total;
            }
        }

        private static Snapshot Take(Settings s)
        {
            // MapUp and Remaining are set even outside a level; Compact and Panel stay false
            // there, which makes Tick hide.
            Snapshot v = new Snapshot { MapUp = Session.MapUp, Remaining = s.CompactShowsRemaining };
            RoundDirector d = RoundDirector.instance;
            if (!SemiFunc.RunIsLevel() || d == null) return v;

            List<ValuableObject> valuables = World.Valuables(true);
            float map, start;
            Ledger.Read(valuables, out map, out start);
            v.Map = map;
            Haul.ReadHaulList();
            Haul.ReadCarts();
            HashSet<int> counted = new HashSet<int>();
            foreach (ValuableObject it in valuables)
            {
                // Unpriced items and repeats of an already counted HaulKey are skipped, so each
                // haul item counts once.
                if (it == null || !Ledger.Priced(it) || !counted.Add(Registry.HaulKey(it))) continue;
                v.Collectible++;
                // Items handed in or in a cart count as collected; the rest add their current
                // value to Left, so items worth 100, 200 and 300 with the 200 in a cart give 3
                // collectible, 1 collected and 400 left.
                if (Haul.HandedIn(it) || Haul.InCart(it)) v.Collected++;
                else v.Left += Ledger.Now(it);
            }

            v.Percent = Progression.Percent(valuables, map, start, out _, out _);

            Players.Counts(out v.Total, out v.Alive, out v.Dead);

            // Shown while a haul goal is set or some extraction point is still open.
            v.Show = d.extractionHaulGoal != 0 || !d.allExtractionPointsCompleted;
            // The compact readout needs InfoOn and the map down; the panel is shown exactly when
            // the map is up.
            if (v.Show) { v.Compact = s.InfoOn.Value && !v.MapUp; v.Panel = v.MapUp; }
            return v;
        }

        /// <summary>
        /// Last strings written to each text, compared before SetText and cleared by Forget.
        /// </summary>
        private static string _compactShown = string.Empty;
        private static string _playersShown = string.Empty;
    }
}
