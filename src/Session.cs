using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace HudWorld
{
    /// <summary>
    /// Is the player playing a real round right now?
    /// A shop counts as play; a level or scene named like the menu or splash screen does not;
    /// otherwise the game's own state, the level-change log lines and the level's names decide.
    /// </summary>
    internal static class Session
    {
        /// <summary>
        /// A level, once seen, stays live for this long while the game's level globals are
        /// unset between levels.
        /// </summary>
        private const float GraceSeconds = 4f;

        private static bool _inRun; // evaluated once per frame
        private static bool _logSaysRun; // from the game's level-change log lines
        private static bool _wasLive; // owned by HudWorldPlugin.Frame

        // The level the player is on: levels completed plus one. 0 when it cannot be read.
        public static int LevelNumber
        {
            get
            {
                try
                {
                    // Two levels completed gives level 3. Any exception, for example with no run
                    // loaded, gives 0.
                    return SemiFunc.RunGetLevelsCompleted() + 1;
                }
                catch
                {
                    return 0;
                }
            }
        }

        public static bool InRun
        {
            get
            {
                // Decide does several lookups, so it runs at most once per frame. A change within
                // the frame shows on the next one.
                int frame = Time.frameCount;
                if (frame != _checkedFrame)
                {
                    _checkedFrame = frame;
                    _inRun = Decide();
                }
                return _inRun;
            }
        }
        /// <summary>
        /// frameCount never equals -1, so the first read always decides.
        /// </summary>
        private static int _checkedFrame = -1;

        // The last time a run was seen. Time.unscaledTime keeps ticking while the game is
        // paused, so a pause cannot stretch the grace.
        private static float _lastSeenRun = -100f;

        // Off, nothing renders.
        public static bool Live
        {
            get
            {
                // Last seen at 50.0 s: still live at 53.5 s, off after 54.0 s. This applies only
                // while WasLive holds, so the grace never starts a hud that was off.
                if (InRun) { _lastSeenRun = Time.unscaledTime; return true; }
                return _wasLive && Time.unscaledTime - _lastSeenRun <= GraceSeconds;
            }
        }

        /// <summary>
        /// Written only by the plugin's frame loop; Live reads it for the grace period.
        /// </summary>
        public static bool WasLive { get => _wasLive; set => _wasLive = value; }

        /// <summary>
        /// <see cref="InRun"/>, answering false instead of throwing.
        /// </summary>
        public static bool SafeInRun
        {
            get
            {
                try { return InRun; } catch { return false; }
            }
        }

        public static bool MapUp
        {
            get
            {
                bool up = false;
                MapToolController m = MapToolController.instance;
                if (m != null)
                {
                    up = m.mapToggled || m.Active;
                }
                // The map counts as up while its key is held, or while the map tool is toggled or
                // active.
                return SemiFunc.InputHold(InputKey.Map) | up;
            }
        }

        /// <summary>
        /// Reads one log line and keeps what a level-change line says about the new level.
        /// </summary>
        public static void ReadLogLine(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            // The marks are matched case-insensitively, and the first one found in the line
            // decides.
            foreach (string mark in new string[] { "Changed level to:", "updated level to:" })
            {
                int at = text.IndexOf(mark, StringComparison.OrdinalIgnoreCase);
                if (at < 0)
                {
                    continue;
                }
                // The level name is the text right after the mark.
                string name = text.Substring(at + mark.Length).Trim();
                _logSaysRun = PlayableName(name);
                return;
            }
        }

        private static bool Decide()
        {
            // A shop counts as a run, decided by the game, so it outranks every name.
            if (Try(() => SemiFunc.RunIsShop()))
            {
                return true;
            }

            // The level stays null without a RunManager, and the name checks below then skip it.
            Level level = RunManager.instance != null ? RunManager.instance.levelCurrent : null;

            // A level named like the menu or splash screen is never a run.
            if (level != null && (MenuName(level.name) || MenuName(level.NarrativeName)))
            {
                return false;
            }

            // Neither is the menu's own scene.
            if (Try(() => MenuName(SceneManager.GetActiveScene().name)))
            {
                return false;
            }

            // Any GameDirector instance counts as play, once the menu checks above have passed.
            if (GameDirector.instance != null)
            {
                return true;
            }

            if (Try(() => SemiFunc.RunIsLevel()))
            {
                return true;
            }

            // Stays set until another level-change line arrives.
            if (_logSaysRun)
            {
                return true;
            }

            // Last, a level whose names read as a run's is a run.
            return level != null && (PlayableName(level.name) || PlayableName(level.NarrativeName));
        }

        private static bool Try(Func<bool> check)
        {
            // Any exception from the check counts as "no".
            try { return check(); }
            catch { return false; }
        }

        /// <summary>The menu and the splash screen live in scenes named Menu and Splash.</summary>
        private static bool MenuName(string name)
        {
            // Substring match ignoring case, so any name containing "menu" or "splash" anywhere
            // counts.
            return !String.IsNullOrWhiteSpace(name) && (Has(name, "Menu") || Has(name, "Splash"));
        }

        // Shops, lobbies, rest areas, trucks and levels count as play; menu and splash do not.
        private static bool PlayableName(string name)
        {
            // The menu test runs first, so a name holding both a menu and a play word is not
            // playable.
            if (String.IsNullOrWhiteSpace(name) || MenuName(name))
            {
                return false;
            }
            return Has(name, "Level") || Has(name, "Shop") || Has(name, "Lobby") ||
                   Has(name, "Rest") || Has(name, "Truck");
        }

        private static bool Has(string text, string part)
        {
            return text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
