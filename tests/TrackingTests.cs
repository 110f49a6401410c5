/*
 * Tests how the HUD decides it is inside a run, how it tracks the level's valuables and the value
 * held in the ledger, what text the info list shows, and how the Basic style draws that list. Each
 * test calls Game.Start first, and most then build a level through Game.Level, which takes a
 * callback that places objects. Game.Refresh or Host.Step then lets the plugin react before the
 * asserts read Session, Registry, the ledger, InfoText or Host.Dump.
 */
using System.Linq;
using HudWorld;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;
using Xunit;

namespace Tests;

// Run detection, level tracking, the info list's content and the Basic list.
public class TrackingTests
{
    /// <summary>
    /// Places a point on the ground plane (y is 0), so only x and z vary between the objects a test
    /// places.
    /// </summary>
    static Vector3 At(float x, float z) => new Vector3(x, 0f, z);

    /// <summary>
    /// Returns the map total that Ledger.Read computes over World.Valuables(true) and discards its
    /// second output.
    /// </summary>
    static float Map()
    {
        Ledger.Read(World.Valuables(true), out float map, out _);
        return map;
    }

    /// <summary>
    /// Same read as Map, but keeps the second output, the level's start value.
    /// </summary>
    static float Start()
    {
        Ledger.Read(World.Valuables(true), out _, out float start);
        return start;
    }

    [Fact]
    public void TheHudLivesInALevelOrShopAndKeepsAGraceAfterIt()
    {
        Game.Start();
        Assert.False(Session.Live);
        Assert.DoesNotContain("ALIVE", Host.Dump());

        // An empty level is enough to make the session live and show the player count; no objects
        // are needed.
        Game.Level("Arctic", () => { });
        Assert.True(Session.Live);
        Assert.Contains("DEAD 0 | ALIVE 1", Host.Dump());
        RunManager.instance.ChangeLevel(GameSetup.Shop);
        Host.Step();
        Assert.True(Session.InRun);

        RunManager.instance.ChangeLevel(GameSetup.MainMenu);
        // After 3.5 seconds in the main menu the run has ended but the HUD is still live; 0.6
        // seconds later it is not, so the grace period runs out between 3.5 and 4.1 seconds.
        Host.Run(3.5f);
        Assert.False(Session.InRun);
        Assert.True(Session.Live);
        Host.Run(0.6f);
        Assert.False(Session.Live);

        // Going to the splash screen afterwards must not bring the HUD back.
        RunManager.instance.ChangeLevel(GameSetup.Level("Splash Screen"));
        Host.Step();
        Assert.False(Session.Live);
    }

    [Fact]
    public void TheGamesLevelChangeLinesCountWhenNothingElseTells()
    {
        Game.Start();
        // Clearing both the director and the current level leaves the game's log lines as the only
        // way to tell a level change.
        GameDirector.instance = null;
        RunManager.instance.levelCurrent = null;
        Debug.Log("Changed level to: Level - Arctic");
        Host.Step();
        Assert.True(Session.InRun);
        Debug.Log("Changed level to: Main Menu");
        Host.Step();
        Assert.False(Session.InRun);
    }

    [Fact]
    public void TheHooksKeepTheRostersAndTheLedger()
    {
        Game.Start();
        ValuableObject sold = null!, kept = null!;
        PhysGrabCart cart = null!;
        Game.Level("Arctic", () =>
        {
            sold = GameSetup.Valuable("Valuable Vase", 1000f, At(1f, 5f));
            kept = GameSetup.Valuable("Valuable Clock", 2000f, At(2f, 5f));
            cart = GameSetup.Cart(false, At(0f, 4f));
            GameSetup.Vehicle(true, At(3f, 9f));
            GameSetup.Monster("Gnome", At(9f, 20f));
            GameSetup.Machine(At(0f, 30f));
            GameSetup.Truck(At(0f, -10f), 2, 3000);
        });
        Assert.Equal(2, Registry.Valuables.Count);
        Assert.Single(Registry.Carts.Items);
        Assert.Single(Registry.Vehicles.Items);
        Assert.Single(Registry.Monsters.Items);
        Assert.Single(Registry.Machines.Items);
        Assert.Equal(Game.Me.physGrabber, Registry.Grabbers.Items.Single());
        Assert.Equal(3000f, Map());

        // Worked total: 1000 + 2000 = 3000; the break with value 500 takes it to 2500, and the
        // vase still counts while handed in.
        kept.GetComponent<PhysGrabObjectImpactDetector>().BreakRPC(500f, Vector3.zero, 1, true);
        sold.AddToDollarHaulList();
        cart.Load(kept.physGrabObject);
        Haul.ReadCarts();
        Assert.Equal(2500f, Map());
        Assert.True(Haul.HandedIn(sold));
        Assert.True(Haul.InCart(kept));

        // Completing an extraction drops the handed-in vase from the roster and the ledger (2500 −
        // 1000 = 1500), and ExtractionsLeft falls to 1.
        RoundDirector.instance.ExtractionCompleted();
        Host.Step();
        Assert.Equal(kept, Registry.Valuables.Items.Single());
        Assert.Empty(Registry.InHaul);
        Assert.Equal(1, World.ExtractionsLeft);
        Assert.Equal(1500f, Map());

        // A new level empties the rosters left from the previous one.
        Game.Level("Second", () => { });
        Assert.Empty(Registry.Valuables.Items);
        Assert.Empty(Registry.Carts.Items);
    }

    [Fact]
    public void ABreakCostsOnlyWhenItLosesValueAndADestroyedOneLeavesTheBook()
    {
        Game.Start();
        ValuableObject a = null!, b = null!;
        Game.Level("Arctic", () =>
        {
            a = GameSetup.Valuable("Valuable Vase", 1000f, At(1f, 5f));
            b = GameSetup.Valuable("Valuable Clock", 2000f, At(2f, 5f));
        });
        // This break leaves the map total at 3000, while the next call removes the vase, leaving
        // only the clock's 2000.
        a.GetComponent<PhysGrabObjectImpactDetector>().BreakRPC(400f, Vector3.zero, 1, false);
        Assert.Equal(3000f, Map());
        a.GetComponent<PhysGrabObjectImpactDetector>().BreakRPC(1000f, Vector3.zero, 3, true);
        Host.Step();
        Assert.Equal(b, Registry.Valuables.Items.Single());
        Assert.Equal(2000f, Map());
        // Within the level the start value only rises.
        Assert.Equal(3000f, Start());
    }

    static void AllCounts()
    {
        var s = HudWorldPlugin.Options;
        // Chained assignment turns on all four vehicle and cart counts, so those lines appear in
        // the info list.
        s.KartCount.Value = s.CargoCount.Value = s.SmallCartCount.Value = s.BigCartCount.Value = true;
    }

    [Fact]
    public void TheInfoListCountsTheLevel()
    {
        Game.Start();
        AllCounts();
        var english = new Locale("en");
        var german = new Locale("de");
        // German is the selected locale, yet the list shows the English name, so enemy names come
        // from the English table.
        LocalizationSettings.AvailableLocales.Locales.AddRange(new[] { german, english });
        LocalizationSettings.SelectedLocale = german;
        var en = new StringTable(english, "Enemies");
        en.AddEntry("duck", "Apex Predator");
        var de = new StringTable(german, "Enemies");
        de.AddEntry("duck", "Spitzenräuber");
        LocalizationSettings.StringDatabase.AddTable(en);
        LocalizationSettings.StringDatabase.AddTable(de);

        Game.Level("Arctic", () =>
        {
            GameSetup.Valuable("Valuable Vase", 1000f, At(1f, 5f));
            GameSetup.Valuable("Valuable Clock", 2000f, At(2f, 5f));
            GameSetup.Cart(false, At(0f, 4f));
            GameSetup.Cart(false, At(4f, 4f));
            GameSetup.Cart(true, At(-4f, 4f));
            // This small cart is in a backpack and is left out, so Small Cart reads 1 although two
            // were placed.
            GameSetup.Cart(true, At(-6f, 4f)).gameObject.GetComponent<ItemEquippable>().currentState = ItemEquippable.ItemState.InBackpack;
            GameSetup.Vehicle(true, At(3f, 9f));
            GameSetup.Vehicle(false, At(6f, 9f));
            GameSetup.Monster("Gnome", At(9f, 20f));
            GameSetup.Monster("Bang", At(9f, 21f));
            GameSetup.Monster("Bang", At(9f, 22f));
            var duck = GameSetup.Monster("", At(9f, 23f));
            duck.enemyNameLocalized = new LocalizedAsset { stringReference = new LocalizedString("Enemies", "duck") };
            GameSetup.Machine(At(0f, 30f));
            GameSetup.Discoverable(CosmeticWorldObject.Rarity.Rare, At(2f, 30f));
            // A "Token Chest" under the level parent adds to the cosmetic box count; three boxes
            // are counted in all.
            var prize = new GameObject("Token Chest", typeof(ItemAttributes));
            prize.transform.SetParent(LevelGenerator.Instance.LevelParent.transform);
        });
        Game.Refresh();
        Assert.Equal("Apex Predator: 1\nBang: 2\nGnome: 1\nEnemies: 4\n\nSmall Cart: 1\nCart: 2\nScout: 1\nHauler: 1\n" +
                     "Cosmetic Boxes: 3\nMap Remaining Funds: $3,000 / 0%\nLevel: 1 - Arctic\n\nPlayers: Dead 0 | Alive 1 | Total 1",
            InfoText.Text);

        // Holding Tab adds a line that splits the boxes by rarity with coloured tags.
        Host.Hold(KeyCode.Tab, true);
        Host.Step();
        Assert.Contains("\n<color=#BFBFBF>1 Common</color> / <color=#4080FF>1 Rare</color> / <color=#FFFFFF>1 Other</color>\n", InfoText.Text);
        Host.Hold(KeyCode.Tab, false);
        // Clearing the locales keeps this test's languages from reaching other tests.
        LocalizationSettings.AvailableLocales.Locales.Clear();
    }

    [Fact]
    public void SharedHaulKeysAndPrizePartsCountOnceAndEmptySectionsGo()
    {
        Game.Start();
        Game.Level("Arctic", () =>
        {
            var a = GameSetup.Valuable("Valuable Vase", 1000f, At(1f, 5f));
            var b = GameSetup.Valuable("Valuable Vase Half", 1000f, At(1f, 6f));
            // Two valuables sharing a view ID count once, so the funds read $1,000 rather than
            // $2,000.
            b.GetComponent<Photon.Pun.PhotonView>().ViewID = a.GetComponent<Photon.Pun.PhotonView>().ViewID;
            var box = GameSetup.Discoverable(CosmeticWorldObject.Rarity.Common, At(2f, 30f));
            // A box that also carries ItemAttributes is counted once, not twice.
            box.gameObject.AddComponent<ItemAttributes>().itemName = "Prize Crate";
        });
        Game.Refresh();
        Assert.Contains("Cosmetic Boxes: 1\nMap Remaining Funds: $1,000 / 0%", InfoText.Text);

        // With values and monsters off, their sections vanish with no blank lines, leaving only
        // the player line.
        HudWorldPlugin.Options.ValuesOn.Value = false;
        HudWorldPlugin.Options.MonstersOn.Value = false;
        Game.Refresh();
        Assert.Equal("Players: Dead 0 | Alive 1 | Total 1", InfoText.Text);
    }

    [Fact]
    public void MonsterNamesAreCleanedAndRanked()
    {
        // Clean strips "Enemy" prefixes, "(Clone)" and trailing part words, splits joined words,
        // and leaves plain names as they are.
        Assert.Equal("Duck", MonsterNames.Clean("Enemy - Duck(Clone)"));
        Assert.Equal("Head Man", MonsterNames.Clean("EnemyHeadMan Eye Idle"));
        Assert.Equal("Eyeball", MonsterNames.Clean("Eyeball Visuals"));
        Assert.Equal("Float", MonsterNames.Clean("Float"));

        Game.Start();
        Game.Level("Arctic", () =>
        {
            // The expected order is neither the placement order nor alphabetical, so the listed
            // order comes from the ranking.
            foreach (var name in new[] { "Zed", "Runner", "Alpha", "Bang" })
                GameSetup.Monster(name, At(9f, 20f));
        });
        Game.Refresh();
        Assert.StartsWith("Bang: 1\nRunner: 1\nAlpha: 1\nZed: 1\nEnemies: 4\n", InfoText.Text);
    }

    [Fact]
    public void TheBasicListIsDrawnBottomRightWithItsShadow()
    {
        Game.Start();
        var s = HudWorldPlugin.Options;
        s.Style.Value = HudStyle.Basic;
        s.InfoX.Value = 100;
        Game.Level("Arctic", () => GameSetup.Monster("Gnome", At(9f, 20f)));
        Game.Refresh();
        // The Basic style draws the same text twice; the shadow comes first in the dump, one pixel
        // to the right of the label.
        var lines = Host.Dump().Split('\n').Where(l => l.Contains("Enemies: 1")).ToArray();
        Assert.Equal(2, lines.Length);
        // 430 wide (per-type monsters), 12 px from the right and moved 100 px left; the shadow 1 px lower right.
        Assert.StartsWith("label (x:1379, y:", lines[0]);
        Assert.StartsWith("label (x:1378, y:", lines[1]);
        // The Basic style shows no "Value HUD" heading.
        Assert.DoesNotContain("Value HUD", Host.Dump());
    }
}
