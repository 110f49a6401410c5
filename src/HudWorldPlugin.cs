using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace HudWorld
{
    // The plugin entry: installs the hooks and patches and drives the hud every frame.
    [BepInPlugin(Guid, Name, Version)]
    public sealed class HudWorldPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// These match the BepInPlugin attribute; the Harmony id and the settings header are built
        /// from them.
        /// </summary>
        public const string Guid = "Sytelin.HudUiRepoWorld";
        public const string Name = "HUD UI REPO WORLD";
        public const string Version = "1.3.0";

        internal static BepInEx.Logging.ManualLogSource Log;
        internal static Settings Options;

        // The live copy of the plugin component, for code that runs outside the instance.
        internal static HudWorldPlugin Self;

        // The hud's own Harmony instance, with its own id.
        private Harmony _hud;
        private float _sinceRefresh;
        private bool _errorLogged;

        private void Awake()
        {
            // Keep the plugin object alive and hidden across scene loads.
            transform.parent = null;
            gameObject.hideFlags = HideFlags.HideAndDontSave;
            // DontDestroyOnLoad only keeps root objects, so the parent must be cleared first.
            DontDestroyOnLoad(gameObject);

            Self = this;
            Log = Logger;
            // The game's log lines tell when the level changes.
            Application.logMessageReceived += OnLogLine;

            // Must be created before the hooks, patches and panel below, since they read Options.
            Options = new Settings(Config, Name, Version);

            Hooks.Install();
            NameMute.Install();

            // Toggling the hud on or off reapplies the upgrade badges at once instead of on the
            // next tick.
            Options.Enabled.SettingChanged += (s, e) => Upgrades.Reapply();

            // A separate id lets UnpatchSelf in OnDestroy remove only these patches.
            _hud = new Harmony(Guid + ".hud");

            // Per-frame work rides the game's own RoundDirector.Update.
            MethodInfo update = AccessTools.Method(typeof(RoundDirector), "Update");
            // If the method is not found, SilverHud never ticks, but the rest of the hud still
            // runs from Update.
            if (update != null)
            {
                _hud.Patch(update,
                    postfix: new HarmonyMethod(typeof(HudWorldPlugin), nameof(AfterRoundUpdate)));
            }

            Upgrades.Install(_hud);

            // The settings panel.
            this.gameObject.AddComponent<SettingsPanel>();

            Log.LogInfo(Name + " " + Version + " loaded. Settings panel: " +
                        Options.PanelKey.Value + ".");
        }

        // Static postfix on RoundDirector.Update.
        private static void AfterRoundUpdate()
        {
            SilverHud.Tick(Options);
        }

        private void OnLogLine(string text, string stack, LogType type)
        {
            // Every log line in the game passes through here, so ReadLogLine must stay cheap.
            Session.ReadLogLine(text);
        }

        /// <summary>
        /// Runs the per-frame work; on an error the shown hud is reset and the first error
        /// is logged once.
        /// </summary>
        private void Update()
        {
            try
            {
                Frame();
            }
            catch (Exception ex)
            {
                // The hud is reset on every failing frame, but only the first error is logged;
                // later ones stay silent.
                ResetShown();
                if (!_errorLogged)
                {
                    _errorLogged = true;
                    Log.LogWarning(Name + " update skipped after an error: " +
                                   ex.GetType().Name + ": " + ex.Message);
                }
            }
        }

        private bool _listMapUp;

        private void Frame()
        {
            Settings options = Options;

            bool live = Session.Live;
            if (!options.Enabled.Value || !live)
            {
                // WasLive makes the reset run once, on the first frame after play stops, not every
                // idle frame.
                if (Session.WasLive)
                {
                    Session.WasLive = false;
                    Money.Reset();
                    ResetShown();
                }
                return;
            }
            // Session.Live's grace period only applies while this stays true.
            Session.WasLive = true;

            Upgrades.Tick(options, null);

            Clock.Tick(options);

            _sinceRefresh += Time.deltaTime;
            Carts.Tick(Markers.CartsWanted(options), options);
            Vehicles.Tick(Markers.RidesWanted(options), options);

            // The classic list is shown only with the info list on in the classic style.
            bool useClassic = options.InfoOn.Value && options.Style.Value == HudStyle.RepoClassic;

            // A map transition must rebuild at once instead of waiting for the next refresh.
            bool mapUp = Session.MapUp;
            if (mapUp != _listMapUp)
            {
                _listMapUp = mapUp;
                // float.MaxValue always meets RefreshSeconds, so the rebuild happens this same
                // frame.
                _sinceRefresh = float.MaxValue;
            }

            // Used as ListText's map flag: monster lines are kept only with the map up.
            bool classicMapUp = useClassic && mapUp;
            if (_sinceRefresh >= options.RefreshSeconds)
            {
                // Reset to zero rather than reduced, so a long frame causes one rebuild, not a
                // burst of catch-up rebuilds.
                _sinceRefresh = 0f;
                InfoText.Rebuild(options);

                if (useClassic)
                {
                    TextList.Refresh(options, ListText(classicMapUp), InfoText.Text);
                }
            }

            // Runs every frame, not just on refresh; ListText's cache keeps this cheap between
            // rebuilds.
            TextList.Show(useClassic && !string.IsNullOrWhiteSpace(ListText(classicMapUp)));
        }

        // The compact list, cut by its own rule before it renders.
        private static string _cutFrom, _cutText;

        // Without the map the leading monster lines (and the blank lines after them) are cut.
        // Recomputed only when the source string changes.
        private static string ListText(bool mapUp)
        {
            string full = InfoText.Text ?? string.Empty;
            int monsters = InfoText.MonsterLines;

            if (mapUp || monsters <= 0 || full.Length == 0)
            {
                return full;
            }
            // Reference comparison: the cache hits only for the same string instance, and a new
            // but equal string is cut again.
            if ((object)full == _cutFrom)
            {
                return _cutText;
            }

            string[] lines = full.Split('\n');
            // Clamped in case MonsterLines exceeds the line count. With "M1\nM2\n\nCart" and 2
            // monster lines, from becomes 2, skips the blank to 3, and the result is "Cart".
            int from = Mathf.Min(monsters, lines.Length);
            while (from < lines.Length && string.IsNullOrWhiteSpace(lines[from]))
            {
                from++;
            }

            _cutFrom = full;
            // Cutting everything gives an empty string, which hides the list in Frame.
            _cutText = from >= lines.Length
                ? string.Empty
                : string.Join("\n", lines, from, lines.Length - from);
            return _cutText;
        }

        /// <summary>
        /// Forget every marker so the next run starts clean.
        /// </summary>
        private static void ResetShown()
        {
            InfoText.Clear();
            Monsters.Forget();
            Players.ForgetShown();
            Registry.ForgetPrizeVerdicts();
            Registry.AllowSweeps();
            Carts.Forget();
            Carts.Stale();
            Vehicles.Stale();
            Clock.Drop();
            TextList.Show(false);
        }

        /// <summary>
        /// Draws the markers.
        /// </summary>
        private void OnGUI()
        {
            // OnGUI can run several times per frame, once per GUI event, so Markers.Draw may be
            // called more than once per frame.
            if (Options != null)
            {
                Markers.Draw(Options);
            }
        }

        /// <summary>
        /// Removes the hooks and patches and destroys what this plugin created.
        /// </summary>
        private void OnDestroy()
        {
            // Logging events outlive this object, so the handler must be removed or it would keep
            // being called.
            Application.logMessageReceived -= OnLogLine;
            // Cleared only if Self still points here, so another live instance is not dropped.
            if (Self == this)
            {
                Self = null;
            }

            Ledger.Forget();

            Hooks.Uninstall();
            NameMute.Uninstall();
            _hud?.UnpatchSelf();

            Registry.InHaul.Clear();
            TextList.Destroy();
            BasicLook.Destroy();
            Upgrades.DropCanvas();
            // The timer and the value HUD sit under the game's own HUD, so they go by hand.
            Clock.Drop();
            if (SilverHud.Root != null) Destroy(SilverHud.Root);
        }
    }
}
