/*
 * Declares every option of the mod as a BepInEx config entry and binds them all in the
 * constructor. Visible options go through Make, which attaches ConfigurationManagerAttributes with
 * category, display name, description, sort order and an optional custom drawer. Panel state goes
 * through Hidden, and read-only info rows go through Info, which rewrites its stored value on each
 * run. The constructor needs _file set first and PanelKey bound before the key info row. The
 * properties at the end turn raw entries into ready values and guard against unbound entries and
 * bad numbers.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace HudWorld
{
    // My catergory numbers are meaningless nonsense, just for sorting!
    // Order values decide in which order things are listed in the panel.
    internal sealed class Settings
    {
        /// <summary>
        /// Passed as the only tag of each entry bound through Hidden, where Make and Info pass an
        /// attributes object instead. The entry is still written to the config file.
        /// </summary>
        private const string HideFromModsMenu = "HideFromREPOConfig";

        public ConfigEntry<HudStyle> Style;
        public ConfigEntry<bool> BoxRarity;
        public ConfigEntry<string> CompactShows;
        public ConfigEntry<bool> Enabled;
        public ConfigEntry<bool> ClockOn;
        public ConfigEntry<ClockStyle> ClockLook;
        public ConfigEntry<int> ClockSize;
        public ConfigEntry<int> ClockX;
        public ConfigEntry<int> ClockY;
        public ConfigEntry<bool> MatesOn, MatesDead, MatesDeadEdge, MatesAlive, MatesAliveEdge, MatesMeters;
        public ConfigEntry<int> MatesSize;
        public ConfigEntry<bool> CartsOn, CartsSmall, CartsBig, CartsMeters;
        public ConfigEntry<int> CartsSize;
        public ConfigEntry<bool> RidesOn, RidesKart, RidesCargo, RidesMeters;
        public ConfigEntry<int> RidesSize;
        public ConfigEntry<bool> TruckOn, TruckNearEnd, TruckAlways;
        public ConfigEntry<bool> InfoOn;
        public ConfigEntry<bool> InfoGaps;
        public ConfigEntry<int> InfoSize;
        public ConfigEntry<int> InfoOpacity;
        public ConfigEntry<float> InfoRefresh;
        public ConfigEntry<int> InfoX;
        public ConfigEntry<int> InfoY;
        public ConfigEntry<bool> MonstersOn, MonstersPerType, MonstersTotal;
        public ConfigEntry<bool> MonstersOnTop;
        public ConfigEntry<bool> ValuesOn, CosmeticBoxes, KartCount, CargoCount, SmallCartCount, BigCartCount, Progress, MapLeft, LevelLine;
        public ConfigEntry<bool> ListOn, ListCounts;
        public ConfigEntry<KeyCode> PanelKey;
        public ConfigEntry<float> PanelScale;
        public ConfigEntry<float> PanelOpacity;
        public ConfigEntry<float> PanelX, PanelY;
        public ConfigEntry<string> PanelTab;
        public ConfigEntry<bool> PanelLocked;
        public ConfigEntry<float> PanelWidth, PanelHeight;

        /// <summary>
        /// Read-only info row that tells how to open the panel. KeyLine rebuilds its value whenever
        /// PanelKey changes.
        /// </summary>
        private ConfigEntry<string> _keyInfo;

        private readonly ConfigFile _file;

        public Settings(ConfigFile file, string modName, string version)
        {
            // Make, Hidden and Info all bind through _file, so this must be set before any of them
            // runs.
            _file = file;

            // Style gets CycleDrawer, so in the mods menu it shows as one button that steps
            // through the HudStyle values.
            Style = Make("0. Master Mode", "Display Mode", "Bottom-right uses Silver style by default. Can switch to REPO Classic or Basic style.",
                HudStyle.Silver, null, 952, CycleDrawer<HudStyle>());
            BoxRarity = Make("0. Master Mode", "Cosmetic Box Rarity", "With the map open (TAB) the Cosmetic Boxes line shows which boxes they are (Common / Uncommon / Rare / Legendary), each in its own colour.", true, null, 951);

            // Info rows are read-only. Passing the version here means the shown value matches the
            // running build even when the file holds another one.
            Info("Mod Name", modName, "Name of this mod.");
            Info("Mod Version", version, "Installed version of this mod.");

			// Each "order" exists purely so the blocks keep a sensible sequence;
			// the rows inside one block keep the order they are bound in.

			Enabled = Make("B.Global", "Mod Enabled",
				"Disable to turn off all features (HUD, teammate/cart distance, monster stats, value tracking, all Harmony patches).",
				true, null, 990);

			// Within a category a higher order is listed higher, so Enabled (990) comes before the
			// timer rows, which count down from 989 to 985.
			ClockOn = Make("B.Global", "Timer Enabled",
				"Toggle level timer on or off. Starts when loading finishes & character control is gained; stops when level ends; resets each level.",
				true, null, 989);
			ClockLook = Make("B.Global", "Timer Style Mode", "Select timer style mode: Silver (CRT style), REPO Classic (REPO green), Basic (Flat white).", ClockStyle.Silver, null, 988);
			// BepInEx clamps a value outside an AcceptableValueRange, so a hand-edited size of 100
			// is read back as 48.
			ClockSize = Make("B.Global", "Timer Font Size", "Font size of the level timer text.", 24, new AcceptableValueRange<int>(12, 48), 987);
			ClockX = Make("B.Global", "Timer Offset X (px)", "Horizontal offset of the level timer. Positive moves right, negative moves left.", 0, new AcceptableValueRange<int>(-1000, 1000), 986);
			ClockY = Make("B.Global", "Timer Offset Y (px)", "Vertical offset of the level timer. Positive moves up, negative moves down.", 0, new AcceptableValueRange<int>(-1000, 1000), 985);

			MatesOn = Make("C.Teammate Display", "Enabled",
				"Always show teammate names, distance and death status. Disable to fall back to the game's proximity-based name display.",
				true, null, 600);

			MatesDead = Make("C.Teammate Display", "Show Dead Teammates",
				"Show name and distance for dead teammates in the world.", true, null, 599);
			MatesDeadEdge = Make("C.Teammate Display", "Dead Teammate Edge Hint",
				"Show name and distance on left/right screen edges when a dead teammate is off-screen.", true, null, 598);
			MatesAlive = Make("C.Teammate Display", "Show Alive Teammates",
				"Show name and distance for alive teammates in the world.", true, null, 597);
			MatesAliveEdge = Make("C.Teammate Display", "Alive Teammate Edge Hint",
				"Show name and distance on left/right screen edges when an alive teammate is off-screen.", false, null, 596);
			MatesMeters = Make("C.Teammate Display", "Show Distance Meters",
				"Append distance in meters after teammate world labels and edge hints. Off by default.", false, null, 595);
			MatesSize = Make("C.Teammate Display", "Font Size",
				"Font size of teammate names. The game's native default is around 20; this value overrides it.",
				22, new AcceptableValueRange<int>(10, 60), 590);

			CartsOn = Make("D1.Cart Display", "Enabled",
				"Disable to hide all cart world labels.",
				true, null, 530);
			CartsSmall = Make("D1.Cart Display", "Show Cart Small",
				"Show index and distance on small carts.", true, null, 520);
			CartsBig = Make("D1.Cart Display", "Show Cart Standard",
				"Show index and distance on large carts.", true, null, 518);
			CartsMeters = Make("D1.Cart Display", "Show Distance Meters",
				"Append distance in meters after cart labels. Off by default.", false, null, 517);
			CartsSize = Make("D1.Cart Display", "Font Size",
				"Font size of cart labels. Used as the near-distance maximum; far-distance labels shrink by a percentage.",
				20, new AcceptableValueRange<int>(10, 36), 515);

			RidesOn = Make("D2.Vehicle Display", "Enabled",
				"Disable to hide all vehicle world labels.",
				true, null, 510);
			RidesKart = Make("D2.Vehicle Display", "Show Scout",
				"Show label and distance on scouts (the vehicles you only drive, no room for valuables).", true, null, 508);
			RidesCargo = Make("D2.Vehicle Display", "Show Hauler",
				"Show label and distance on haulers (the vehicles that carry valuables).", true, null, 506);
			RidesMeters = Make("D2.Vehicle Display", "Show Distance Meters",
				"Append distance in meters after vehicle labels. Off by default.", false, null, 504);
			RidesSize = Make("D2.Vehicle Display", "Font Size",
				"Font size of vehicle labels.", 20, new AcceptableValueRange<int>(10, 36), 502);

            TruckOn = Make("E. Truck Display", "Enabled",
				"Show truck location in the world.",
				true, null, 495);
			TruckNearEnd = Make("E. Truck Display", "Only Before Clear",
				"Only show truck location when remaining extraction points <= 1.",
				true, null, 490);
			TruckAlways = Make("E. Truck Display", "Show Always",
				"Show truck location throughout the entire round.", false, null, 485);

			InfoOn = Make("F1.Panel Basics", "Enabled",
				"Show extra info in the bottom-right corner.", true, null, 960);
			InfoGaps = Make("F1.Panel Basics", "Section Spacing",
				"Default on. Inserts a blank line between different info sections.", true, null, 955);
			InfoSize = Make("F1.Panel Basics", "Font Size", "Display font size.",
				22, new AcceptableValueRange<int>(10, 28), 950);
			InfoOpacity = Make("F1.Panel Basics", "Text Opacity %",
				"Controls overall opacity of both text mode and native UI mode. Default 70.", 70, new AcceptableValueRange<int>(1, 100), 949);
			// The range of 0.1 to 10 s matches the floor that RefreshSeconds applies again when
			// the value is read.
			InfoRefresh = Make("F1.Panel Basics", "Refresh Interval (s)", "How many seconds between display refreshes.",
				3.0f, new AcceptableValueRange<float>(0.1f, 10f), 940);
			InfoX = Make("F1.Panel Basics", "Offset X (px)", "Horizontal offset of the bottom-right info. Positive moves left, negative moves right.", 0,
			    new AcceptableValueRange<int>(-600, 600), 930);
			InfoY = Make("F1.Panel Basics", "Offset Y (px)", "Vertical offset of the bottom-right info. Positive moves up, negative moves down.", 0,
			    new AcceptableValueRange<int>(-600, 600), 920);

			MonstersOn = Make("F2.Monster Stats", "Enabled", "Disable to hide the monster stats section.", true, null, 800);
			MonstersPerType = Make("F2.Monster Stats", "Show Breakdown", "Show count per monster type.", true, null, 790);
			MonstersTotal = Make("F2.Monster Stats", "Show Total", "Show total alive monster count.", true, null, 780);
			MonstersOnTop = Make("F2.Monster Stats", "Map Panel Monsters On Top", "Silver style, map open: show the monster list at the top right, above the game's haul and extraction counters, and the other info below them. Off = one list.", true, null, 775);

			ValuesOn = Make("F3.Value Stats", "Enabled", "Disable to hide the value stats section.", true, null, 770);
			CosmeticBoxes = Make("F3.Value Stats", "Show Cosmetic Boxes", "Show the number of cosmetic boxes (token machines, coin chests, etc.) in the current level.", true, null, 769);
			KartCount = Make("F3.Value Stats", "Show Scout Count", "Show how many scouts (drive-only vehicles) the current level has.", false, null, 768);
			CargoCount = Make("F3.Value Stats", "Show Hauler Count", "Show how many haulers (vehicles that carry valuables) the current level has.", false, null, 767);
			SmallCartCount = Make("F3.Value Stats", "Show Cart Small Count", "Show small cart count for the current level in the bottom-right.", false, null, 766);
			BigCartCount = Make("F3.Value Stats", "Show Cart Standard Count", "Show large cart count for the current level in the bottom-right.", false, null, 765);
			Progress = Make("F3.Value Stats", "Show Extraction Progress", "Adds the extraction progress after the map funds (\"$X / p%\"): a percent of the map's initial total value. Items in extraction points or carts count as collected.", true, null, 760);
			MapLeft = Make("F3.Value Stats", "Show Map Remaining", "Shows the map funds: what is still left to collect (not in extraction points or carts), or the map's total (Closed Map Display).", true, null, 740);
			LevelLine = Make("F3.Value Stats", "Show Level", "Show current level number and name, below shop stock.", true, null, 710);

			ListOn = Make("F4.Teammate Info", "Enabled",
				"Disable to hide the bottom-right players section (dead / alive / total counts; names are never listed).",
				true, null, 670);
			ListCounts = Make("F4.Teammate Info", "Show Player Counts",
				"Show dead / alive / total player counts at the bottom of the teammate section.", true, null, 640);

			// Hidden from the mods menu, but still in the BepInEx file.
			PanelKey = Hidden("Panel Key", KeyCode.F2, "Key that opens / closes the HUD UI REPO WORLD settings panel (anywhere: main menu, lobby, shop, level).", null);
			// Panel entries are bound through Hidden into the "Z.Settings Panel" section. Scale
			// and opacity are clamped like the visible entries, while position, tab and lock take
			// any value.
			PanelScale = Hidden("Panel Scale", 1f, "Size of the settings panel (text and controls).", new AcceptableValueRange<float>(0.75f, 2f));
			PanelOpacity = Hidden("Panel Opacity", 0.96f, "Background opacity of the settings panel.", new AcceptableValueRange<float>(0.4f, 1f));
			PanelX = Hidden("Panel X", 60f, "Last position of the panel (left).", null);
			PanelY = Hidden("Panel Y", 60f, "Last position of the panel (top).", null);
			PanelTab = Hidden("Panel Tab", "Modes", "Last page that was open in the panel.", null);
            PanelLocked = Hidden("Lock Window Size", true, "On: the panel keeps its size (it can still be moved). Off: a corner at the bottom right lets you drag the panel to the size you want.", null);
            // The lower bounds keep the stored panel size from going below 500 x 350.
            PanelWidth = Hidden("Panel Width", 960f, "Remembered panel width (drag the corner grip).", new AcceptableValueRange<float>(500f, 8000f));
            PanelHeight = Hidden("Panel Height", 660f, "Remembered panel height (drag the corner grip).", new AcceptableValueRange<float>(350f, 6000f));

            // Bound after PanelKey because KeyLine reads PanelKey.Value. With the default F2 the
            // row reads "Press F2 anywhere".
            _keyInfo = Info("Settings Panel", KeyLine(), "Key that opens the in-game settings panel.");
            // Keeps the info row in step when the key is changed at runtime; for example, setting
            // it to None switches the row to the .cfg hint.
            PanelKey.SettingChanged += (_, _) => _keyInfo.Value = KeyLine();

			// With SaveOnConfigSet off, binding CompactShows does not write the file by itself.
			// The single Save below writes every bound entry, and then the caller's setting is put
			// back.
			bool saveOnSet = file.SaveOnConfigSet;
			file.SaveOnConfigSet = false;

			// Bound straight through the file instead of Make, so it carries no attributes or
			// order. The AcceptableValueList limits it to "Map" or "Remaining".
			CompactShows = file.Bind("0. Master Mode", "Closed Map Display", "Remaining",
                    new ConfigDescription("The map funds (Silver with the map closed, and the money line of every style): the map's total value or what is still left.", 
                        new AcceptableValueList<string>("Map", "Remaining")));
			file.Save();
			file.SaveOnConfigSet = saveOnSet;
        }

        /// <summary>
        /// True when the entry is not bound yet or holds "Remaining"; "Map" gives false.
        /// </summary>
        public bool CompactShowsRemaining => CompactShows == null || CompactShows.Value == "Remaining";

        /// <summary>
        /// Callers read the interval here so they never get a value below 0.1 s or one that is not
        /// finite.
        /// </summary>
        public float RefreshSeconds
        {
            get
            {
                // Falls back to 1.5 s when InfoRefresh is not bound.
                float seconds = InfoRefresh == null ? 1.5f : InfoRefresh.Value;
                // Mathf.Max(0.1f, x) returns x whenever 0.1f > x is false. That holds for NaN and
                // for +infinity, so both would pass through without this check.
                if (float.IsNaN(seconds) || float.IsInfinity(seconds))
                    return 0.1f;
                // Example: 0.05 gives 0.1, and 3 gives 3.
                return Mathf.Max(0.1f, seconds);
            }
        }

        /// <summary>
        /// An unbound entry gives 1, fully opaque. Otherwise the value is clamped to 1-100 and
        /// scaled, so 70 gives 0.7 and 0 gives 0.01.
        /// </summary>
        public float Opacity01 => (InfoOpacity?.Value is int opacity) ? Mathf.Clamp(opacity, 1, 100) / 100f : 1f;

        /// <summary>
        /// Labels are wanted only when the block's master switch is on and at least one kind is
        /// shown. For carts, CartsOn with both sizes off yields false.
        /// </summary>
        public bool CartLabelsWanted => CartsOn.Value && (CartsBig.Value || CartsSmall.Value);
        public bool RideLabelsWanted => RidesOn.Value && (RidesCargo.Value || RidesKart.Value);

        /// <summary>
        /// The key name comes from the KeyCode enum, so F2 gives "Press F2 anywhere". KeyCode.None
        /// is the only value that gives the .cfg hint.
        /// </summary>
        private string KeyLine() => PanelKey.Value != KeyCode.None
            ? "Press " + PanelKey.Value + " anywhere"
            : "No key set (see the .cfg file)";

        /// <summary>
        /// Bind returns the value already stored in the file if there is one, so defaultValue
        /// applies only to new keys. range may be null for no limit.
        /// </summary>
        private ConfigEntry<T> Make<T>(string section, string key, string description, T defaultValue,
            AcceptableValueBase range, int order, Action<ConfigEntryBase> drawer = null)
        {
            var attributes = new ConfigurationManagerAttributes
            {
                Category = section,
                DispName = key,
                Description = description,
                Order = order,
            };
            // CustomDrawer is set only when a drawer is passed, so every other entry keeps the
            // menu's default drawing.
            if (drawer != null)
                attributes.CustomDrawer = drawer;

            return _file.Bind(section, key, defaultValue, new ConfigDescription(description, range, attributes));
        }

        /// <summary>
        /// All hidden entries share one section name, so their keys must stay distinct from each
        /// other.
        /// </summary>
        private ConfigEntry<T> Hidden<T>(string key, T defaultValue, string description, AcceptableValueBase range) =>
            _file.Bind("Z.Settings Panel", key, defaultValue,
                new ConfigDescription(description, range, HideFromModsMenu));

        /// <summary>
        /// Binds a read-only row under "A.Mod Info" and returns it, so callers such as the key row
        /// can update it later.
        /// </summary>
        private ConfigEntry<string> Info(string key, string value, string description)
        {
            var attributes = new ConfigurationManagerAttributes
            {
                ReadOnly = true,
                Category = "A.Mod Info",
                DispName = key,
                Description = description,
            };

            var entry = _file.Bind("A.Mod Info", key, value,
                new ConfigDescription(description, null, attributes));

            // Bind returns whatever the file holds, so a stale stored value is overwritten here
            // with the current one. When the two match, nothing is set.
            if (entry.Value != value) entry.Value = value;
            return entry;
        }

        // One click per hit: the whole point of the panel is that this is quick.
        private static Action<ConfigEntryBase> CycleDrawer<T>() where T : struct, Enum => entry =>
        {
            // Entries of any other type draw nothing.
            if (entry is not ConfigEntry<T> typed) return;

            T[] all = (T[])Enum.GetValues(typeof(T));
            // IndexOf gives -1 when the value is not a declared member, so the next click lands on
            // the first member.
            int here = Array.IndexOf(all, typed.Value);

            GUILayout.BeginHorizontal();
            GUILayout.Label(entry.Definition.Key, GUILayout.ExpandWidth(true));
            // Each click steps to the next member and wraps around: with three members, index 2
            // goes to (2 + 1) % 3 = 0.
            if (GUILayout.Button(typed.Value.ToString(), GUILayout.Width(140f)))
                typed.Value = all[(here + 1) % all.Length];
            GUILayout.EndHorizontal();
        };
    }
}
