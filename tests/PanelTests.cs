/*
 * Drives the settings panel as a player would, by parsing the screen dump into label rectangles
 * and aiming inputs at the labels' text. Clicks, key presses, drags and wheel scrolls are each
 * followed by one Host.Step, so the next dump already shows their effect. Each test starts the
 * plugin and changes settings through the panel or the mods-menu drawer. It then checks the values
 * in HudWorldPlugin.Options, the cursor and input timers, and the config file text. Every test
 * ends with Game.Stop so patches and objects do not carry into the next one.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HudWorld;
using UnityEngine;
using Xunit;

namespace Tests;

public class PanelTests
{
    /// <summary>
    /// Captures x and y (either may be negative), width, height and the rest of the line as the
    /// label text. Multiline makes ^ and $ match at each dump line, so only lines of exactly this
    /// shape count as labels.
    /// </summary>
    static readonly Regex LabelLine = new(@"^label \(x:(-?\d+), y:(-?\d+), w:(\d+), h:(\d+)\) (.*)$", RegexOptions.Multiline);

    // The labels of the last Repaint, read from the screen dump as a player reads the screen.
    static (Rect r, string text)[] Labels() => LabelLine.Matches(Host.Dump()).Select(m => (new Rect(
        float.Parse(m.Groups[1].Value), float.Parse(m.Groups[2].Value), float.Parse(m.Groups[3].Value), float.Parse(m.Groups[4].Value)),
        m.Groups[5].Value)).ToArray();

    /// <summary>
    /// Compares the whole text exactly, so a label reading "Panel key: F5" does not count as the
    /// label "F5".
    /// </summary>
    static bool Shown(string text) => Labels().Any(l => l.text == text);

    // The label with this text, the one nearest the given height when there are several.
    static Rect At(string text, float nearY = 0f) =>
        Labels().Where(l => l.text == text).OrderBy(l => Math.Abs(l.r.center.y - nearY)).First().r;

    /// <summary>
    /// Each input helper runs one frame after sending its input; assertions made right after a call
    /// rely on that frame having been drawn.
    /// </summary>
    static void Click(Vector2 at) { Host.Click(at); Host.Step(); }
    static void Click(string text, float nearY = 0f) => Click(At(text, nearY).center);
    static void Key(KeyCode key) { Host.Press(key); Host.Step(); }
    static void Drag(Vector2 from, Vector2 to) { Host.Drag(from, to); Host.Step(); }

    static Settings P => HudWorldPlugin.Options;
    /// <summary>
    /// The file is read again on every use, so an assertion sees what was last written to disk
    /// rather than the in-memory value; the save-delay checks depend on this.
    /// </summary>
    static string Cfg => File.ReadAllText(Game.ConfigPath);

    // Drags a slider's knob, found left of its value label, to dx pixels from the label.
    static void Slide(string value, float dx)
    {
        // The knob is taken to sit just left of its value label. The drag starts 10 px left of the
        // label's left edge and ends dx px from that edge at the same height, so a dx of 2000
        // pushes the knob past the slider's end.
        Rect v = At(value);
        Drag(new Vector2(v.x - 10f, v.center.y), new Vector2(v.x + dx, v.center.y));
    }

    [Fact]
    public void PanelKeyOpensItAnywhereAndAClickedSwitchIsSavedAfterTheDebounce()
    {
        var plugin = Game.Start();
        // The level's name is the assertion message, so a failure tells which level failed to open
        // or close the panel.
        foreach (Level level in new[] { GameSetup.MainMenu, GameSetup.LobbyMenu, GameSetup.Lobby, GameSetup.Shop })
        {
            RunManager.instance.ChangeLevel(level);
            Key(KeyCode.F2);
            Assert.True(Shown("HUD UI REPO WORLD") && Shown("This panel"), level.name);
            Key(KeyCode.F2);
            Assert.False(Shown("HUD UI REPO WORLD"), level.name);
        }
        // While loading, the player's input is left alone.
        Key(KeyCode.F2);
        // Between levels, opening the panel must leave InputDisableTimer at zero; the next F2
        // closes it again before the level loads.
        Assert.Equal(0f, PlayerController.instance.InputDisableTimer);
        Key(KeyCode.F2);

        Game.Level("Test Level", () => { });
        // The cursor starts locked inside a level, so the unlocked, visible cursor checked below
        // comes from opening the panel.
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Key(KeyCode.F2);
        foreach (string label in new[] { "HUD UI REPO WORLD", "Modes", "Level timer", "Teammates", "Carts & vehicles", "Info panel", "This panel", "Mod enabled", "Cosmetic box rarity" })
            Assert.True(Shown(label), label);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.True(Cursor.visible);
        // After a full second of frames with the panel open, both the player input timer and the
        // aiming timer are still above zero.
        Host.Run(1f);
        Assert.True(PlayerController.instance.InputDisableTimer > 0f);
        Assert.True(InputManager.instance.disableAimingTimer > 0f);

        // The switch flips in memory at once, but the file still holds true at 0.7 s and holds
        // false by 0.85 s, so the save happens after a delay between those two marks.
        Click("Cosmetic box rarity");
        Assert.False(P.BoxRarity.Value);
        Host.Run(0.7f);
        Assert.Contains("Cosmetic Box Rarity = true", Cfg);
        Host.Run(0.15f);
        Assert.Contains("Cosmetic Box Rarity = false", Cfg);

        // A style picked here shows in the HUD at once.
        Game.Refresh();
        // Game.Refresh draws the HUD under the old style first, so the missing Enemies label
        // before the click shows that only Basic produces it.
        Assert.DoesNotContain(Labels(), l => l.text.StartsWith("Enemies: 0"));
        Click("Basic");
        Assert.Equal(HudStyle.Basic, P.Style.Value);
        Assert.Contains(Labels(), l => l.text.StartsWith("Enemies: 0"));

        // Closing the panel must give the cursor back to the game: locked and hidden again.
        Key(KeyCode.F2);
        Assert.False(Shown("HUD UI REPO WORLD"));
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.False(Cursor.visible);
        Game.Stop(plugin);
    }

    [Fact]
    public void WithLegacyInputOffThePanelKeyComesThroughTheInputSystem()
    {
        var plugin = Game.Start();
        // With legacy input off, the F2 presses below can only reach the panel through the Input
        // System path.
        Host.LegacyInput = false;
        Key(KeyCode.F2);
        Assert.True(Shown("HUD UI REPO WORLD"));
        Key(KeyCode.F2);
        Assert.False(Shown("HUD UI REPO WORLD"));
        // Logged once in the session, whichever frame first found legacy input off.
        Assert.Single(BepInEx.Logging.Logger.Lines, l => l.Contains("using the new Input System"));

        // KeyCode names that differ on the Input System are mapped: Alpha1 is Digit1.
        P.PanelKey.Value = KeyCode.Alpha1;
        Key(KeyCode.Alpha1);
        Assert.True(Shown("HUD UI REPO WORLD"));
        Game.Stop(plugin);
    }

    // A mods menu draws the entry inside its own GUILayout area from OnGUI.
    sealed class ModsMenu : MonoBehaviour
    {
        /// <summary>
        /// The drawer is taken from the first tag of the Style entry's description, and the same
        /// drawer is later handed another entry through Entry.
        /// </summary>
        public ConfigEntryBase Entry = P.Style;
        public Action<ConfigEntryBase> Draw = ((ConfigurationManagerAttributes)P.Style.Description.Tags[0]).CustomDrawer;

        void OnGUI()
        {
            // The area makes layout positions relative to (100,100), as when a host menu calls the
            // drawer inside its own window.
            GUILayout.BeginArea(new Rect(100f, 100f, 400f, 300f));
            Draw(Entry);
            GUILayout.EndArea();
        }
    }

    [Fact]
    public void TheModsMenuDrawerStepsTheDisplayModeAndDrawsNothingForAnotherEntry()
    {
        var plugin = Game.Start();
        var menu = new GameObject("Mods Menu").AddComponent<ModsMenu>();
        Host.Step();
        Assert.True(Shown("Display Mode"));
        // The button shows the current style's name, and each click steps to the next style,
        // wrapping from Basic back to Silver.
        foreach (var (from, to) in new[] { ("Silver", HudStyle.RepoClassic), ("RepoClassic", HudStyle.Basic), ("Basic", HudStyle.Silver) })
        {
            Click(from);
            Assert.Equal(to, P.Style.Value);
        }

        // With the BoxRarity entry the dump holds no labels at all, so the drawer draws only for
        // the Style entry.
        menu.Entry = P.BoxRarity;
        Host.Step();
        Assert.Empty(Labels());
        Game.Stop(plugin);

        // A number naming no style, read from the file, shows as is; the next click gives the first style.
        Game.Edit("Display Mode", "7");
        plugin = Game.Start(Game.Folder);
        new GameObject("Mods Menu").AddComponent<ModsMenu>();
        Host.Step();
        Click("7");
        Assert.Equal(HudStyle.Silver, P.Style.Value);
        Game.Stop(plugin);
    }

    /// <summary>
    /// Opens the panel with F2 and clicks the tab with this text; the caller must stop the returned
    /// plugin.
    /// </summary>
    static HudWorldPlugin OpenOn(string page)
    {
        var plugin = Game.Start();
        Key(KeyCode.F2);
        Click(page);
        return plugin;
    }

    [Fact]
    public void TheWheelBringsARowBelowTheFoldIntoReach()
    {
        var plugin = OpenOn("Carts & vehicles");
        Assert.False(Shown("Whole round"));
        // Before the scroll the row is absent from the dump. A 40-unit wheel scroll over the
        // window brings it into view.
        Host.Scroll(new Vector2(600f, 400f), 40f);
        Host.Step();
        Click("Whole round");
        // 0.85 s covers the save delay seen in the first test, so the file holds the new value.
        Host.Run(0.85f);
        Assert.Contains("Show Always = true", Cfg);
        Game.Stop(plugin);
    }

    [Fact]
    public void AKeyPressAfterTheKeyChipRebindsThePanelKeyAndEscCancels()
    {
        var plugin = OpenOn("This panel");
        // Clicking the key chip starts capture mode, and the next key pressed becomes the panel
        // key. That key then shows on the chip and in the footer line.
        Click("F2");
        Assert.True(Shown("press a key..."));
        Key(KeyCode.F5);
        Assert.Equal(KeyCode.F5, P.PanelKey.Value);
        Assert.True(Shown("HUD UI REPO WORLD") && Shown("Panel key: F5") && Shown("F5"));
        Click("F5");
        // Esc during capture cancels and leaves F5 bound.
        Key(KeyCode.Escape);
        Assert.Equal(KeyCode.F5, P.PanelKey.Value);
        Assert.True(Shown("F5"));
        // F2 is no longer the panel key, so the panel stays open; only F5 closes it.
        Key(KeyCode.F2);
        Assert.True(Shown("HUD UI REPO WORLD"));
        Key(KeyCode.F5);
        Assert.False(Shown("HUD UI REPO WORLD"));
        Assert.Contains("Panel Key = F5", Cfg);
        Game.Stop(plugin);
    }

    [Fact]
    public void ResetAllTakesTwoClicksAndKeepsTheKeyTheWindowAndTheModInfo()
    {
        var plugin = Game.Start();
        // The key, the panel position, the tab and the mod info are expected to survive a full
        // reset, so the key and the mod name are given values other than their defaults first.
        P.PanelKey.Value = KeyCode.F6;
        P.Style.Value = HudStyle.Basic;
        P.ClockSize.Value = 40;
        var name = (ConfigEntry<string>)HudWorldPlugin.Self.Config["A.Mod Info", "Mod Name"];
        name.Value = "Renamed";
        Key(KeyCode.F6);
        Drag(At("HUD UI REPO WORLD").center, At("HUD UI REPO WORLD").center + new Vector2(40f, 20f));
        Click("This panel");
        // The first click only arms the button. After 4.1 s with no second click it shows its
        // normal text again, and Style is still Basic.
        Click("Reset all settings");
        Assert.True(Shown("Click again to confirm"));
        Assert.Equal(HudStyle.Basic, P.Style.Value);
        Host.Run(4.1f);
        Assert.True(Shown("Reset all settings"));
        Click("Reset all settings");
        // Arming and then confirming resets Style and ClockSize, the two settings counted in the
        // message.
        Click("Click again to confirm");
        Assert.Equal(HudStyle.Silver, P.Style.Value);
        Assert.Equal(24, P.ClockSize.Value);
        Assert.True(Shown("2 setting(s) reset."));
        Assert.True(Shown("Reset all settings"));
        Key(KeyCode.F6);
        // One tuple compares every kept value at once.
        Assert.Equal((KeyCode.F6, 100f, 80f, "Panel", "Renamed"), (P.PanelKey.Value, P.PanelX.Value, P.PanelY.Value, P.PanelTab.Value, name.Value));
        Assert.Contains("Panel X = 100", Cfg);
        Game.Stop(plugin);
    }

    [Fact]
    public void ResetThisPageResetsOnlyThatPage()
    {
        var plugin = Game.Start();
        P.Style.Value = HudStyle.Basic;
        P.BoxRarity.Value = false;
        P.ClockOn.Value = false;
        Key(KeyCode.F2);
        Click("Reset this page");
        // Style and BoxRarity are on the opening page and go back to their defaults; ClockOn is on
        // another page and stays false.
        Assert.Equal((HudStyle.Silver, true, false), (P.Style.Value, P.BoxRarity.Value, P.ClockOn.Value));
        Assert.True(Shown("2 setting(s) reset."));
        // The reset is not on disk yet; only after Host.Quit does the file hold Silver.
        Assert.Contains("Display Mode = Basic", Cfg);
        Host.Quit();
        Assert.Contains("Display Mode = Silver", Cfg);
        Game.Stop(plugin);
    }

    [Fact]
    public void SlidersClampStepAndResetToTheDefault()
    {
        var plugin = OpenOn("Level timer");
        // Dragging far past each end clamps the size to the range 12 to 48.
        Slide("24", 2000f);
        Assert.Equal(48, P.ClockSize.Value);
        Slide("48", -2000f);
        Assert.Equal(12, P.ClockSize.Value);
        // The click goes to the Reset button whose height is nearest the 12 label, so that row's
        // Reset is used and not another row's.
        Click("Reset", At("12").center.y);
        Assert.Equal(24, P.ClockSize.Value);

        Click("Info panel");
        // A 150 px drag left from 3.0 s must land inside 0.2 to 9.9 on a 0.1 step: v times 10
        // equals its rounding to three places, and the label shows v with one decimal.
        Slide("3.0 s", -150f);
        float v = P.InfoRefresh.Value;
        Assert.InRange(v, 0.2f, 9.9f);
        Assert.NotEqual(3f, v);
        Assert.Equal(Math.Round(v * 10f), v * 10f, 3);
        Assert.True(Shown(v.ToString("0.0") + " s"));
        Game.Stop(plugin);
    }

    [Fact]
    public void TheHoverGuardHidesTheGamesHoverOnlyOverTheOpenScaledWindow()
    {
        var plugin = Game.Start();
        // At scale 1.5 the title label is drawn at (123,105), size 540 by 51. The test treats
        // (1400,1000) as inside that scaled window and (1600,400) as outside it.
        P.PanelScale.Value = 1.5f;
        var menu = GameObject.Find("HUD Canvas").GetComponent<RectTransform>();
        Vector2 inside = new(1400f, 1000f), outside = new(1600f, 400f);
        Host.MoveMouse(inside);
        Host.Step();
        // With the panel closed the game's hover check answers true for the HUD canvas. It answers
        // false only while the panel is open and the mouse is over the window.
        Assert.True(SemiFunc.UIMouseHover(menu));
        Key(KeyCode.F2);
        Assert.Equal(new Rect(123f, 105f, 540f, 51f), At("HUD UI REPO WORLD"));
        Assert.False(SemiFunc.UIMouseHover(menu));
        Host.MoveMouse(outside);
        Host.Step();
        Assert.True(SemiFunc.UIMouseHover(menu));
        Host.MoveMouse(inside);
        Host.Step();
        Assert.False(SemiFunc.UIMouseHover(menu));
        Key(KeyCode.F2);
        Assert.True(SemiFunc.UIMouseHover(menu));
        Game.Stop(plugin);
    }

    [Fact]
    public void TheCornerGripResizesOnlyWhenUnlocked()
    {
        var plugin = OpenOn("This panel");
        // The grip is 12 px inside the bottom-right corner of a 960 by 660 window at (60,60). The
        // footer label sits 128 px left of the right edge, so its x shows the current width.
        Vector2 grip = new(60f + 960f - 12f, 60f + 660f - 12f), by = new(100f, 50f);
        Drag(grip, grip + by);
        // While the size is locked the drag changes nothing, and the footer stays at 60 + 960 -
        // 128.
        Assert.Equal("F2 = close", Labels().Single(l => l.r.x == 960f - 128f + 60f).text);
        Click("Lock window size");
        Assert.False(P.PanelLocked.Value);
        Drag(grip, grip + by);
        Assert.True(Shown("F2 = close") && At("F2 = close").x == 1060f - 128f + 60f);
        // Unlocked, the same drag by (100,50) gives 1060 by 710, and the footer moves with the new
        // edge.
        Assert.Equal((1060f, 710f), (P.PanelWidth.Value, P.PanelHeight.Value));
        Game.Stop(plugin);
    }
}
