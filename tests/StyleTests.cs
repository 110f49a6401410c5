/*
 * Builds a level with two valuables, monsters and a truck, then checks how each HUD style draws.
 * Silver has its compact value line and open-map panels, and RepoClassic has its bottom-right list
 * lines. Texts are found by GameObject name or under the list overlay. Their on-screen ink bounds
 * are compared with the game's goal and haul counters. The map is toggled by holding Tab and then
 * running frames. Hauling the vase and completing an extraction drops the remaining value from
 * $4,500 to $3,000.
 */
using System.Linq;
using HudWorld;
using TMPro;
using UnityEngine;
using Xunit;

namespace Tests;

public class StyleTests
{
    static readonly string[] Kinds = { "Huntsman", "Bang", "Gnome", "Robe" };
    /// <summary>
    /// Set by the level setup inside Play and used by HaulVaseAndExtract, so that helper works only
    /// after Play.
    /// </summary>
    static ValuableObject _vase = null!;

    // A level with a vase (1500) and a clock (3000), one monster of each of the first kinds and a
    // truck with two extraction points.
    static HudWorldPlugin Play(int kinds = 4, HudStyle style = HudStyle.Silver)
    {
        var plugin = Game.Start();
        // The style is set before the level loads, so the first HUD frames already use it.
        HudWorldPlugin.Options.Style.Value = style;
        Game.Level("Headman Manor", () =>
        {
            _vase = GameSetup.Valuable("Valuable Vase", 1500f, new Vector3(1f, 0f, 6f));
            GameSetup.Valuable("Valuable Clock", 3000f, new Vector3(-2f, 0f, 9f));
            // kinds takes the first entries of Kinds, so 3 leaves out Robe.
            foreach (string kind in Kinds.Take(kinds)) GameSetup.Monster(kind, new Vector3(10f, 0f, 40f));
            GameSetup.Truck(new Vector3(6f, 0f, 34f), 2, 9000);
        });
        Game.Refresh();
        return plugin;
    }

    static void Map(bool up)
    {
        Host.Hold(KeyCode.Tab, up);
        // 0.3 s of frames after Tab goes down or up gives the map and the HUD time to switch.
        Host.Run(0.3f);
    }

    static void HaulVaseAndExtract()
    {
        // Hauling the 1500 vase out of 1500 + 3000 leaves 3000 remaining after the extraction.
        _vase.AddToDollarHaulList();
        RoundDirector.instance.ExtractionCompleted();
        Game.Refresh();
    }

    // An active text by object name, or null when it is not showing.
    static TMP_Text? Shown(string name) => GameObject.Find(name)?.GetComponent<TMP_Text>();

    // The text's ink on screen, bottom and top in pixels.
    static (float lo, float hi) Ink(TMP_Text t)
    {
        // textBounds is in the text's local space, so both corners are moved to world space before
        // their heights are compared.
        Bounds b = t.textBounds;
        return (t.rectTransform.TransformPoint(b.min).y, t.rectTransform.TransformPoint(b.max).y);
    }

    /// <summary>
    /// Empty texts are dropped, so a blanked line does not count; without the overlay object the
    /// result is an empty array, not null.
    /// </summary>
    static TMP_Text[] ListLines() =>
        GameObject.Find("HudUiRepoWorld.NativeOverlay")?.GetComponentsInChildren<TMP_Text>().Where(t => t.text.Length > 0).ToArray()
        ?? new TMP_Text[0];

    static string ListText() => string.Join("\n", ListLines().Select(t => t.text));

    [Fact]
    public void SilverShowsTheCompactValueWithTheMapClosedAndThePanelWithItOpen()
    {
        var plugin = Play();
        // Nothing is hauled yet, so the percentage is 0 and the remaining value is the full 1500 +
        // 3000.
        Assert.Equal("<color=#C9E9E6FF>0%</color>\n<size=76%><color=#C9E9E6DB>REMAINING</color></size>  <color=#C9E9E6FF>$4,500</color>",
            Shown("Compact Value Text")!.text);
        Assert.Equal("DEAD 0 | ALIVE 1", Shown("Player Count Text")!.text);
        Assert.Equal("HUD Canvas/Game Hud/Value HUD/Compact Value Text", Host.Path(Shown("Compact Value Text")!.transform));

        HaulVaseAndExtract();
        Assert.Contains("REMAINING</color></size>  <color=#C9E9E6FF>$3,000", Shown("Compact Value Text")!.text);

        Map(true);
        // With the map up, the compact line and the level text give way to the map panels.
        Assert.Null(Shown("Compact Value Text"));
        Assert.Null(Shown("Level"));
        TMP_Text monsters = Shown("Open Map Monsters Text")!, info = Shown("Open Map Text")!;
        Assert.Contains("HUNTSMAN</color></size>  <color=#C9E9E6FF>1</color>        <size=76%>", monsters.text);
        Assert.Contains("ENEMIES</color></size>  <color=#C9E9E6FF>4</color>", monsters.text);
        Assert.Contains("MAP REMAINING FUNDS</color></size>  <color=#C9E9E6FF>$3,000", info.text);
        // ENEMIES appears only in the monsters text while that text is shown.
        Assert.DoesNotContain("ENEMIES", info.text);
        // Monsters above the game's goal and haul counters, the rest below them.
        Assert.True(Ink(monsters).lo > Ink(Shown("Goal")!).hi);
        Assert.True(Ink(info).hi < Ink(Shown("Haul")!).lo);
        Assert.True(Ink(info).lo > Ink(Shown("Player Count Text")!).hi);

        // Counters low on the screen leave too little room under them: the rest goes under the
        // monsters instead.
        foreach (SemiUI counter in new SemiUI[] { GoalUI.instance, HaulUI.instance })
        {
            // Both the position and showPosition are lowered 300 px, so the counters are treated
            // as low on screen.
            counter.transform.localPosition += new Vector3(0f, -300f, 0f);
            counter.showPosition = counter.transform.localPosition;
        }
        Host.Run(0.5f);
        Assert.True(Ink(info).hi < Ink(monsters).lo);

        Map(false);
        Assert.NotNull(Shown("Compact Value Text"));
        Assert.Null(Shown("Open Map Text"));
        // The game's level text is left active but hidden.
        Assert.True(LevelUI.instance.gameObject.activeSelf && LevelUI.instance.isHidden);
        Game.Stop(plugin);
    }

    [Fact]
    public void SilverCompactFollowsItsSettingsAndHidesOnceTheGoalIsMetAndEveryExtractionDone()
    {
        var plugin = Play();
        HudWorldPlugin.Options.CompactShows.Value = "Map";
        HudWorldPlugin.Options.InfoY.Value = 40;
        Game.Refresh();
        TMP_Text compact = Shown("Compact Value Text")!;
        // With CompactShows set to Map, the line reads MAP instead of REMAINING.
        Assert.Contains("MAP</color></size>  <color=#C9E9E6FF>$4,500", compact.text);
        Assert.Equal(165f, compact.rectTransform.anchoredPosition.y);

        RoundDirector.instance.allExtractionPointsCompleted = true;
        Game.Refresh();
        Assert.NotNull(Shown("Compact Value Text"));
        // Extractions done alone keep the compact line. It hides only once the goal, set to 0
        // here, is met as well, and the player count goes with it.
        RoundDirector.instance.extractionHaulGoal = 0;
        Game.Refresh();
        Assert.Null(Shown("Compact Value Text"));
        Assert.Null(Shown("Player Count Text"));
        Game.Stop(plugin);
    }

    [Theory]
    [InlineData(3, 4)]
    [InlineData(4, 3)]
    public void MapPanelPairsMonsterKindsOnlyPastThree(int kinds, int rows)
    {
        var plugin = Play(kinds);
        MapToolController.instance.mapToggled = true;
        Host.Run(0.3f);
        // Rows counts the lines of the text: three kinds give four lines and four kinds give
        // three, so kinds are paired only past three.
        Assert.Equal(rows, Shown("Open Map Monsters Text")!.text.Split('\n').Length);

        // With MonstersOnTop off, the separate monsters text goes away and the ENEMIES line moves
        // into the info text.
        HudWorldPlugin.Options.MonstersOnTop.Value = false;
        Game.Refresh();
        Assert.Null(Shown("Open Map Monsters Text"));
        Assert.Contains("ENEMIES", Shown("Open Map Text")!.text);
        MapToolController.instance.mapToggled = false;
        Game.Stop(plugin);
    }

    [Fact]
    public void RepoClassicListsLinesInTheGameLookWithMonstersOnlyWhileTheMapIsUp()
    {
        var plugin = Play(style: HudStyle.RepoClassic);
        TMP_Text level = ListLines().Single(t => t.text.StartsWith("Level:"));
        // The line's colour matches the game's own stats text, and the line sits under the
        // plugin's overlay canvas.
        Assert.Equal("Level: <color=#FFD933FF>1 - Headman Manor</color>", level.text);
        Assert.Equal(StatsUI.instance.Text.color, level.color);
        Assert.Equal("HudUiRepoWorld.BasicOverlayCanvas/HudUiRepoWorld.NativeOverlay/" + level.name, Host.Path(level.transform));
        // The monster lines appear only while the map is up.
        Assert.DoesNotContain("Enemies", ListText());
        Assert.Contains("Map Remaining Funds: <color=#FFD933FF>$4,500 / 0%", ListText());

        Map(true);
        Assert.Contains("Enemies: <color=#FFD933FF>4</color>", ListText());
        Assert.Contains("Huntsman: <color=#FFD933FF>1</color>", ListText());
        // Bottom-right, one line above the other.
        float[] bottoms = ListLines().Select(t => Ink(t).lo).ToArray();
        // The bottoms are already in ascending order, so the list runs in screen order.
        Assert.Equal(bottoms.OrderBy(y => y), bottoms);
        // Every line's right ink edge falls between 1800 and 1920 px.
        Assert.True(ListLines().All(t => t.rectTransform.TransformPoint(t.textBounds.max).x is > 1800f and <= 1920f));

        Map(false);
        HaulVaseAndExtract();
        Assert.DoesNotContain("Enemies", ListText());
        Assert.Contains("Map Remaining Funds: <color=#FFD933FF>$3,000 / ", ListText());
        Game.Stop(plugin);
    }

    [Fact]
    public void RepoClassicCutsAnAllMonsterListWithoutTheMapAndShowsOnlyWithTheGameHud()
    {
        var plugin = Play(style: HudStyle.RepoClassic);
        // With values and the list off, nothing shows until the map brings the monster lines.
        HudWorldPlugin.Options.ValuesOn.Value = false;
        HudWorldPlugin.Options.ListOn.Value = false;
        Game.Refresh();
        Assert.Empty(ListLines());
        Map(true);
        Assert.Equal("Enemies: <color=#FFD933FF>4</color>", ListLines()[0].text);

        GameObject hud = GameHud.Root;
        // Turning the game's HUD root off removes the list within one frame, and turning it on
        // brings the list back.
        hud.SetActive(false);
        Host.Step();
        Assert.Empty(ListLines());
        hud.SetActive(true);
        Host.Step();
        Assert.NotEmpty(ListLines());
        Map(false);
        Game.Stop(plugin);
    }

    [Fact]
    public void RepoClassicFallsBackToGreenWithoutTheStatsTexts()
    {
        var plugin = Play(style: HudStyle.RepoClassic);
        // Without the stats text there is no colour to copy, so the line is plain text in the
        // green fallback with an underlay.
        Object.Destroy(StatsUI.instance.Text.gameObject);
        Game.Refresh();
        TMP_Text level = ListLines().Single(t => t.text.StartsWith("Level:"));
        Assert.Equal("Level: 1 - Headman Manor", level.text);
        Assert.Equal(new Color(0f, 1f, 0f, 0.7f), level.color);
        // With its dark underlay on.
        Assert.True(level.fontSharedMaterial.IsKeywordEnabled("UNDERLAY_ON"));
        Game.Stop(plugin);
    }

    [Fact]
    public void RepoClassicFitsItsSizeUnderTheCountersAndOnlyShrinksIt()
    {
        var plugin = Play(style: HudStyle.RepoClassic);
        HudWorldPlugin.Options.InfoSize.Value = 28;
        HudWorldPlugin.Options.InfoY.Value = 100;
        Game.Refresh();
        // The fitted size, taken with the map closed, is smaller than 40.
        float size = ListLines()[0].fontSize;
        Assert.True(size < 40f);
        // The longest list, with the monster lines, still ends under the counters.
        Map(true);
        Assert.True(ListLines().Max(t => Ink(t).hi) < Ink(Shown("Haul")!).lo);

        // Once the counters hide and the map closes, the size stays what it was, so the fit never
        // grows the text back.
        HaulUI.instance.hideTimer = GoalUI.instance.hideTimer = 1f;
        Map(false);
        Game.Refresh();
        Assert.Equal(size, ListLines()[0].fontSize);
        Game.Stop(plugin);
    }
}
