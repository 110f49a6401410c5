/*
 * Checks the level timer, the game's upgrade window and the master switch. Timer finds the timer
 * text under either of its two object names. Shown pulls the two-digit time groups out of it, or
 * gives null when no timer exists, so tests can assert hiding and showing. Hud keeps only the dump
 * lines made by the plugin, so an empty string means the plugin drew nothing. Play starts the
 * plugin, fresh or from an existing config folder, and loads a level with a cart and a truck.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using HudWorld;
using TMPro;
using UnityEngine;
using Xunit;

namespace Tests;

// The level timer, the game's upgrade window and the master switch.
public class TimerTests
{
    static GameDirector Director => GameDirector.instance;

    // The timer text on screen, in whichever look, or null while none is shown.
    static TextMeshProUGUI? Timer() =>
        (GameObject.Find("HudUiRepoWorld Timer Text Native") ?? GameObject.Find("HudUiRepoWorld Timer Text Basic"))
        ?.GetComponent<TextMeshProUGUI>();

    /// <summary>
    /// Colour tags around the digits are skipped: 3 s reads 00:03 and 3600 s reads 01:00:00.
    /// </summary>
    static string? Shown() => Timer() is { } t ? Regex.Match(t.text, @"\d\d(:\d\d)+").Value : null;

    // What the plug-in shows: its labels and its texts.
    static string Hud() => string.Join("\n", Host.Dump().Split('\n')
        .Where(l => l.StartsWith("label") || l.Contains("HudUiRepoWorld") || l.Contains("Value HUD")));

    static HudWorldPlugin Play(string? folder = null)
    {
        var plugin = Game.Start(folder);
        Game.Level("Headman Manor", () =>
        {
            GameSetup.Cart(false, new Vector3(0f, 0f, 6f));
            GameSetup.Truck(new Vector3(0f, 0f, 30f), 2, 9000);
        });
        return plugin;
    }


    [Fact]
    public void TimerCountsTheLevelAndStopsAtItsEnd()
    {
        var plugin = Play();
        Host.Run(3f);
        Assert.Equal("00:03", Shown());
        Assert.Equal("HUD Canvas/Game Hud/HudUiRepoWorld Timer Text Native", Host.Path(Timer()!.transform));

        // After the level is completed, two more seconds leave the timer at 00:03.
        Director.LevelCompleted = true;
        Host.Run(2f);
        Assert.Equal("00:03", Shown());
        Game.Stop(plugin);
    }

    [Fact]
    public void EachTimerStyleFromTheSettingsFileHasItsLook()
    {
        // One start and stop writes a config to edit; each pass then edits it and restarts from
        // the same folder.
        Game.Stop(Game.Start());
        string folder = Game.Folder;
        foreach (string style in new[] { "Silver", "RepoClassic", "Basic" })
        {
            Game.Edit("Timer Style Mode", style);
            Game.Edit("Timer Font Size", "40");
            Game.Edit("Timer Offset X (px)", "100");
            Game.Edit("Timer Offset Y (px)", "-20");
            // The Basic font is made once per game process; each start here is a new process.
            typeof(BasicLook).GetField("_tried", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
            int before = BepInEx.Logging.Logger.Lines.Count;
            var plugin = Play(folder);
            var haul = GameHud.HaulText;
            Host.Run(1f);
            var t = Timer()!;
            Assert.Equal("00:01", Shown());
            var m = t.fontSharedMaterial;
            // Basic draws on its own canvas with the bundled font, and the font file must be as
            // long as the embedded resource. Its size and offset come out as 43 and (95,-35) from
            // the edited 40 and (100,-20).
            if (style == "Basic")
            {
                Assert.Same(BasicLook.Canvas.transform, t.transform.parent);
                Assert.Equal("NotoSansBold_BasicAsset", t.font.name);
                using var ttf = typeof(HudWorldPlugin).Assembly.GetManifestResourceStream("HudUiRepoWorld.Resources.NotoSansBold.ttf")!;
                Assert.Equal(ttf.Length, new FileInfo(t.font.sourceFontFile.Data).Length);
                Assert.Contains(BepInEx.Logging.Logger.Lines.Skip(before), l => l.Contains("failed to resolve dynamic basic font"));
                Assert.Equal(43f, t.fontSize);
                Assert.Equal(new Vector2(95f, -35f), t.rectTransform.anchoredPosition);
            }
            else
            {
                Assert.Same(GameHud.Root.transform, t.transform.parent);
                Assert.Same(haul.font, t.font);
                // The timer gets its own material, so changing its underlay leaves the haul text
                // untouched, while the shader stays the same.
                Assert.NotSame(haul.fontSharedMaterial, m);
                Assert.Same(haul.fontSharedMaterial.shader, m.shader);
                Assert.Equal(0.24f, m.GetFloat(ShaderUtilities.ID_UnderlayDilate));
                Assert.Equal(style == "Silver" ? new Color(0f, 0f, 0f, 0.72f) : new Color(0f, 0.35f, 0.08f, 0.72f),
                    m.GetColor(ShaderUtilities.ID_UnderlayColor));
                Assert.Contains(style == "Silver" ? "#C9E9E6FF" : "#00FF00", t.text);
                Assert.Equal(25f, t.fontSize);
                Assert.Equal(new Vector2(95f, -5f), t.rectTransform.anchoredPosition);
            }
            Game.Stop(plugin);
        }
    }

    [Fact]
    public void TimerWaitsForControl()
    {
        var plugin = Game.Start();
        // The timer holds at zero while the game disables input, and again while the player is
        // disabled.
        Director.DisableInput = true;
        Game.Level("Headman Manor", () => { });
        Host.Run(1f);
        Assert.Equal("00:00", Shown());

        Director.DisableInput = false;
        Game.Me.isDisabled = true;
        Host.Run(1f);
        Assert.Equal("00:00", Shown());

        Game.Me.isDisabled = false;
        Host.Run(1.5f);
        Assert.Equal("00:01", Shown());
        Game.Stop(plugin);
    }

    [Fact]
    public void TimerStopsForGoodAtAnEndState()
    {
        var plugin = Play();
        Host.Run(2f);
        // The death state stops the timer, and it does not resume when the state goes back to
        // Main.
        Director.currentState = GameDirector.gameState.Death;
        Host.Run(2f);
        Director.currentState = GameDirector.gameState.Main;
        Host.Run(2f);
        Assert.Equal("00:02", Shown());
        Game.Stop(plugin);
    }

    [Fact]
    public void TimerRestartsAtZeroOnTheNextLevel()
    {
        var plugin = Play();
        Host.Run(3f);
        Director.LevelCompleted = true;
        // One frame lets the completion register before the shop, which shows no timer; the next
        // level starts from 00:00.
        Host.Step();
        RunManager.instance.ChangeLevel(GameSetup.Shop);
        Host.Run(1f);
        Assert.Null(Shown());

        Game.Level("Swiftbroom Academy", () => { });
        Assert.Equal("00:00", Shown());
        Host.Run(2f);
        Assert.Equal("00:02", Shown());
        Game.Stop(plugin);
    }

    [Fact]
    public void TimerHidesOutOfPlayInMenusAndWithTheMap()
    {
        var plugin = Play();
        // Each pair hides the timer and then restores play; every pass first runs 0.5 s to see the
        // timer shown again.
        var hiders = new (System.Action Hide, System.Action Back)[]
        {
            (() => Host.Hold(KeyCode.Tab, true), () => Host.Hold(KeyCode.Tab, false)),
            (() => MenuManager.instance.currentMenuState = 0, () => MenuManager.instance.currentMenuState = 1),
            (() => Director.currentState = GameDirector.gameState.Load, () => Director.currentState = GameDirector.gameState.Main),
            (() => Director.currentState = GameDirector.gameState.Unload, () => Director.currentState = GameDirector.gameState.Main),
            (() => RunManager.instance.ChangeLevel(GameSetup.Lobby), () => RunManager.instance.ChangeLevel(GameSetup.Level("Headman Manor"))),
            (() => RunManager.instance.ChangeLevel(GameSetup.MainMenu), () => RunManager.instance.ChangeLevel(GameSetup.Level("Headman Manor"))),
        };
        foreach (var (hide, back) in hiders)
        {
            Host.Run(0.5f);
            Assert.NotNull(Shown());
            hide();
            Host.Run(0.5f);
            Assert.Null(Shown());
            back();
        }
        Game.Stop(plugin);
    }

    [Fact]
    public void TimerReadsMinutesThenHours()
    {
        var plugin = Play();
        // A single 3599 s frame shows minutes and seconds; one more second switches the format to
        // hours.
        Host.Step(3599f);
        Assert.Equal("59:59", Shown());
        Host.Step(1f);
        Assert.Equal("01:00:00", Shown());
        Game.Stop(plugin);
    }

    [Fact]
    public void UpgradeWindowStaysTheGamesOwn()
    {
        var plugin = Game.Start();
        // With two health upgrades the game's window shows HEALTH with all its parts, and the
        // plugin adds no container of its own.
        StatsManager.instance.playerUpgrades[PlayerController.instance.playerSteamID] = new() { ["playerUpgradeHealth"] = 2 };
        StatsUI.instance.Fetch();
        Game.Level("Headman Manor", () => { });
        var w = StatsUI.instance;
        Assert.Equal("HEALTH", w.Text.text);
        Assert.True(w.Text.isActiveAndEnabled && w.textNumbers.isActiveAndEnabled && w.upgradesHeader.isActiveAndEnabled && w.scanlineObject.activeInHierarchy);
        Assert.Null(GameObject.Find("HudUiRepoWorld_UpgradesContainer"));
        Game.Stop(plugin);
    }

    static void HideParts(StatsUI w)
    {
        // Each part is turned off the same way PartsBack reads it back: text components through
        // enabled, and objects through activeSelf.
        w.Text.enabled = false;
        w.textNumbers.gameObject.SetActive(false);
        w.upgradesHeader.enabled = false;
        w.scanlineObject.SetActive(false);
    }

    static bool PartsBack(StatsUI w) =>
        w.Text.enabled && w.textNumbers.gameObject.activeSelf && w.upgradesHeader.enabled && w.scanlineObject.activeSelf;

    [Fact]
    public void UpgradeWindowPartsComeBackOnStartAndOnTheMasterSwitch()
    {
        var plugin = Game.Start();
        var w = StatsUI.instance;
        foreach (bool on in new[] { false, true })
        {
            HideParts(w);
            // Either value of the master switch restores the parts, so the change of setting alone
            // brings them back.
            HudWorldPlugin.Options.Enabled.Value = on;
            Assert.True(PartsBack(w));
        }

        // A window made after start gets its parts back within one frame, through the patch on
        // StatsUI.Start.
        var window = new GameObject("Stats 2", typeof(RectTransform)).AddComponent<StatsUI>();
        window.Text = new GameObject("Stats Text").AddComponent<TextMeshProUGUI>();
        window.textNumbers = new GameObject("StatsNumbers").AddComponent<TextMeshProUGUI>();
        window.upgradesHeader = new GameObject("Header").AddComponent<TextMeshProUGUI>();
        window.scanlineObject = new GameObject("Scanline");
        HideParts(window);
        Host.Step();
        Assert.True(PartsBack(window));
        Game.Stop(plugin);
    }

    [Fact]
    public void MasterSwitchClearsOnceAndRebuilds()
    {
        var plugin = Play();
        Host.Run(1f);
        Assert.Contains("Cart1", Hud());
        Assert.Contains("Timer Text", Hud());

        HudWorldPlugin.Options.Enabled.Value = false;
        Host.Step();
        Assert.Equal("", Hud());
        // Cleared on this frame only: the next ones find nothing to clear.
        Assert.False(Session.WasLive);
        var vase = GameSetup.Valuable("Valuable Vase", 1500f, new Vector3(1f, 0f, 6f));
        vase.AddToDollarHaulList();
        Host.Run(1f);
        Assert.Equal("", Hud());
        Assert.DoesNotContain(Registry.HaulKey(vase), Registry.InHaul);

        // Turning the switch back on rebuilds the cart label and the timer within one frame.
        HudWorldPlugin.Options.Enabled.Value = true;
        Host.Step();
        Assert.Contains("Cart1", Hud());
        Assert.Contains("Timer Text", Hud());
        Game.Stop(plugin);
    }

    [Fact]
    public void AFailingFrameResetsTheHudAndIsLoggedOnce()
    {
        var plugin = Play();
        Host.Run(1f);
        var run = RunManager.instance;
        int before = BepInEx.Logging.Logger.Lines.Count;
        // The game without its run manager: SemiFunc's level checks throw inside the frame.
        foreach (int _ in new[] { 1, 2 })
        {
            // Without the run manager the frame throws, so the timer is cleared until the manager
            // returns; the error is logged once over both passes.
            RunManager.instance = null;
            Host.Run(0.5f);
            Assert.DoesNotContain("Timer Text", Hud());
            RunManager.instance = run;
            Host.Run(0.5f);
            Assert.Contains("Timer Text", Hud());
        }
        Assert.Single(BepInEx.Logging.Logger.Lines.Skip(before), l => l.Contains("update skipped after an error: NullReferenceException"));
        Game.Stop(plugin);
    }

    [Fact]
    public void StopRemovesEveryPatchAndWhatThePluginMade()
    {
        var plugin = Play();
        Host.Run(1f);
        Game.Stop(plugin);
        // A frame after stopping, nothing the plugin made is left, and the three patched methods
        // have no owners.
        Host.Step();
        Assert.Equal("", Hud());
        Assert.Null(GameObject.Find("HudUiRepoWorld.BasicOverlayCanvas"));
        foreach (var (type, method) in new[] { (typeof(StatsUI), "Start"), (typeof(StatsUI), "Fetch"), (typeof(RoundDirector), "Update") })
            Assert.Empty(Harmony.GetPatchInfo(AccessTools.Method(type, method))?.Owners.ToArray() ?? new string[0]);
    }
}
