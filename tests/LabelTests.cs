/*
 * Drives the plugin through built levels and checks the world labels it draws for carts, vehicles,
 * the truck and teammates, reading them back from the host's text dump. Each test starts the game
 * with Game.Start, changes settings through the shared HudWorldPlugin.Options, builds a level with
 * Game.Level and a setup callback, advances time with Host.Run or Host.Step before reading, and
 * hands the plugin back to Game.Stop at the end. Labels are matched by their exact rich text, so
 * colour, name, number and distance are checked by one string, and geometry is checked against the
 * main camera's projection through GuiY.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using HudWorld;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace Tests;

public class LabelTests
{
    /// <summary>
    /// Settings are changed directly on this shared object; the change only shows in the dump after
    /// the next Host.Run or Host.Step.
    /// </summary>
    static Settings S => HudWorldPlugin.Options;

    // The rect of the coloured label drawn with this text on the last Repaint, or null.
    static Rect? At(string rich)
    {
        // Multiline anchors make the rich text the whole rest of one dump line, so a label with
        // extra text after it does not match; Regex.Escape is needed because texts such as "[Host]
        // Cy" hold regex metacharacters. x and y may be negative for a label partly off the left
        // or top, while w and h never carry a sign.
        var m = Regex.Match(Host.Dump(), @"^label \(x:(-?\d+), y:(-?\d+), w:(\d+), h:(\d+)\) " + Regex.Escape(rich) + "$", RegexOptions.Multiline);
        // Invariant culture keeps the minus sign parsing the same under any current culture.
        float F(int i) => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture);
        // F is only reached on a match; when several labels share the text, the first line wins.
        return m.Success ? new Rect(F(1), F(2), F(3), F(4)) : null;
    }

    static bool Shown(string rich) => At(rich) != null;

    // Within the rounding of the dump's whole pixels.
    static void Near(float want, float got) => Assert.InRange(got, want - 1.5f, want + 1.5f);

    // The GUI height of a world point through the main camera.
    static float GuiY(Vector3 world) => Screen.height - Camera.main.WorldToScreenPoint(world).y;

    /// <summary>
    /// A dead mate dies before any frame runs, so the first Host.Run already sees it dead.
    /// </summary>
    static PlayerAvatar Mate(string name, Vector3 at, int view, int colour, bool dead = false)
    {
        var p = PlayerAvatar.Spawn(name, false, at, view, colour);
        if (dead) p.PlayerDeath();
        return p;
    }

    [Fact]
    public void CartsAreNumberedPerKindByPositionWithDistanceGreenWhilePushed()
    {
        var plugin = Game.Start();
        S.CartsMeters.Value = true;
        PhysGrabCart pushed = null, far = null;
        // The expected meters fit the rounded horizontal distance from the origin: √(3²+8²) ≈ 8.54
        // gives "Cart1 9m", √(4²+15²) ≈ 15.52 gives "Cart2 16m", and after the move √(8²+15²) = 17
        // gives 17m.
        Game.Level("Headman Manor", () =>
        {
            far = GameSetup.Cart(false, new Vector3(4f, 0f, 15f));
            pushed = GameSetup.Cart(false, new Vector3(-3f, 0f, 8f));
            GameSetup.Cart(true, new Vector3(1.5f, 0f, 5f));
        });
        // Grabbing the cart is what turns its label from yellow #ffd84d to green #44ff66; 0.2 s of
        // frames then lets the labels refresh.
        Game.Me.physGrabber.Grab(pushed.physGrabObject);
        Host.Run(0.2f);
        Assert.True(Shown("<color=#44ff66> Cart1 9m</color>"));
        Assert.True(Shown("<color=#ffd84d> Cart2 16m</color>"));
        Assert.True(Shown("<color=#ffd84d> Small Cart1 5m</color>"));

        // Numbers hold where the carts go; each kind has its own switch.
        far.transform.position = new Vector3(-8f, 0f, 15f);
        // Turning off small carts hides only "Small Cart1"; the big cart's label is checked again
        // after its own switch goes off.
        S.CartsSmall.Value = false;
        Host.Run(0.2f);
        Assert.True(Shown("<color=#ffd84d> Cart2 17m</color>"));
        Assert.False(Shown("<color=#ffd84d> Small Cart1 5m</color>"));
        S.CartsBig.Value = false;
        S.CartsSmall.Value = true;
        Host.Run(0.2f);
        Assert.False(Shown("<color=#44ff66> Cart1 9m</color>"));
        Assert.True(Shown("<color=#ffd84d> Small Cart1 5m</color>"));
        Game.Stop(plugin);
    }

    [Fact]
    public void VehiclesShareOneCounterAndTurnGreenWhileASeatIsTaken()
    {
        var plugin = Game.Start();
        ItemVehicle hauler = null;
        Game.Level("Headman Manor", () =>
        {
            GameSetup.Vehicle(true, new Vector3(-6f, 0f, 18f));
            hauler = GameSetup.Vehicle(false, new Vector3(7f, 0f, 25f));
        });
        // Taking any seat, here index 1, counts as in use; Scout at z 18 and Hauler at z 25 draw
        // from one counter, giving 1 and 2.
        hauler.seats[1].seatedPlayer = Game.Me;
        Host.Run(0.2f);
        Assert.True(Shown("<color=#ffd84d>Scout1</color>"));
        Assert.True(Shown("<color=#44ff66>Hauler2</color>"));

        // The switch hides Scout1 only, and emptying the seat turns Hauler2 back to yellow in the
        // same run.
        S.RidesKart.Value = false;
        hauler.seats[1].seatedPlayer = null;
        Host.Run(0.2f);
        Assert.False(Shown("<color=#ffd84d>Scout1</color>"));
        Assert.True(Shown("<color=#ffd84d>Hauler2</color>"));
        Game.Stop(plugin);
    }

    [Fact]
    public void TruckShowsItsDistanceOnceOneExtractionIsLeft()
    {
        var plugin = Game.Start();
        Game.Level("Headman Manor", () => GameSetup.Truck(new Vector3(6f, 0f, 34f), 2, 9000));
        // With extractions still left, no truck label shows; one completed extraction and a single
        // frame are enough for it to appear, and √(6²+34²) ≈ 34.5 rounds to 35m.
        Assert.False(Shown("<color=#ffd84d>Truck 35m</color>"));
        RoundDirector.instance.ExtractionCompleted();
        Host.Step();
        Rect truck = At("<color=#ffd84d>Truck 35m</color>").Value;
        // Its box ends 6 px above the point 0.375 m over the truck.
        Near(GuiY(new Vector3(6f, 0.375f, 34f)), truck.yMax + 6f);
        Game.Stop(plugin);
    }

    [Fact]
    public void TeammatesShowNameColourDistanceAndADeadOneOffScreenAsAnEdgeHint()
    {
        var plugin = Game.Start();
        S.MatesMeters.Value = true;
        Game.Level("Headman Manor", () => { });
        Mate("Bo", new Vector3(-40f, 0f, 5f), 1002, 2, dead: true);
        Mate("Cy", new Vector3(3f, 0f, 12f), 1003, 3);
        Host.Run(0.2f);
        // √(3²+12²) ≈ 12.37 gives "Cy 12m"; its box ends 2 px above the point 1.95 m over the
        // mate's feet.
        Rect cy = At("<color=#4ce64c>Cy 12m</color>").Value;
        Near(GuiY(new Vector3(3f, 1.95f, 12f)), cy.yMax + 2f);
        Rect bo = At("<color=#ff0000>☠</color> <color=#3399ff>Bo 40m</color>").Value;
        // Bo at x −40 is far off the left edge, so it shows as an edge hint pinned 8 px in from
        // the left.
        Assert.Equal(8f, bo.x);
        Game.Stop(plugin);
    }

    [Fact]
    public void GameNamesAreMutedOnlyWhileTeammateLabelsAreOn()
    {
        var plugin = Game.Start();
        Game.Level("Headman Manor", () => { });
        Mate("Cy", new Vector3(3f, 0f, 12f), 1003, 3);
        Host.Run(0.2f);
        // While teammate labels are on, the game's own name text is emptied and faded to alpha 0;
        // with them off it carries the name again and the plugin draws nothing for Cy.
        Assert.Contains("text PlayerAvatar(Clone)/Player Name [no font, alpha 0.00] \n", Host.Dump());
        Assert.DoesNotContain("Player Name [no font] Cy", Host.Dump());

        S.MatesOn.Value = false;
        Host.Run(0.2f);
        Assert.Contains("text PlayerAvatar(Clone)/Player Name [no font] Cy\n", Host.Dump());
        Assert.False(Shown("<color=#4ce64c>Cy</color>"));
        Game.Stop(plugin);
    }

    [Fact]
    public void NumbersRestartEachLevelAndAStowedSmallCartIsLeftOut()
    {
        var plugin = Game.Start();
        Game.Level("Headman Manor", () =>
        {
            GameSetup.Cart(false, new Vector3(2f, 0f, 8f));
            GameSetup.Cart(false, new Vector3(-2f, 0f, 8f));
            GameSetup.Vehicle(false, new Vector3(0f, 0f, 20f));
        });
        // Cart2 proves the vehicle takes no cart number; in the next level a single big cart is
        // Cart1 again and the vehicle is Scout1, so all counters restart.
        Assert.True(Shown("<color=#ffd84d> Cart2</color>"));

        RunManager.instance.levelsCompleted = 1;
        PhysGrabCart stowed = null, going = null;
        Game.Level("Swiftbroom Academy", () =>
        {
            GameSetup.Cart(false, new Vector3(1f, 0f, 9f));
            stowed = GameSetup.Cart(true, new Vector3(-1f, 0f, 6f));
            going = GameSetup.Cart(true, new Vector3(1f, 0f, 6f));
            GameSetup.Vehicle(true, new Vector3(0f, 0f, 20f));
        });
        Assert.True(Shown("<color=#ffd84d> Cart1</color>"));
        Assert.False(Shown("<color=#ffd84d> Cart2</color>"));
        Assert.True(Shown("<color=#ffd84d>Scout1</color>"));
        // Both the backpack and the transforming state hide a small cart; when the second returns
        // to Idle it is still Small Cart2 although Small Cart1 stays hidden, so numbers are not
        // recounted over the visible carts.
        stowed.itemEquippable.currentState = ItemEquippable.ItemState.InBackpack;
        going.itemEquippable.currentState = ItemEquippable.ItemState.Transforming;
        Host.Run(0.2f);
        Assert.False(Shown("<color=#ffd84d> Small Cart1</color>"));
        Assert.False(Shown("<color=#ffd84d> Small Cart2</color>"));
        going.itemEquippable.currentState = ItemEquippable.ItemState.Idle;
        Host.Run(0.2f);
        Assert.True(Shown("<color=#ffd84d> Small Cart2</color>"));
        Game.Stop(plugin);
    }

    [Fact]
    public void PulledOrHeldByAGrabberTheBodyDoesNotListIsGreen()
    {
        var plugin = Game.Start();
        PhysGrabCart pulled = null, held = null;
        Game.Level("Headman Manor", () =>
        {
            pulled = GameSetup.Cart(false, new Vector3(-2f, 0f, 8f));
            held = GameSetup.Cart(false, new Vector3(2f, 0f, 8f));
        });
        // A cart counts as in use when it is pulling, or when a grabber holds and pushes it, set
        // here directly without Grab.
        pulled.currentState = PhysGrabCart.State.Pulling;
        Game.Me.physGrabber.grabbedPhysGrabObject = held.physGrabObject;
        Game.Me.physGrabber.isPushing = true;
        Host.Run(0.2f);
        Assert.True(Shown("<color=#44ff66> Cart1</color>"));
        Assert.True(Shown("<color=#44ff66> Cart2</color>"));

        // A teammate who held the cart has left; the body still lists its grabber.
        pulled.currentState = PhysGrabCart.State.Locked;
        var gone = Mate("Bo", new Vector3(-2f, 0f, 9f), 1002, 2);
        pulled.physGrabObject.playerGrabbing.Add(gone.physGrabber);
        // Object resolves to UnityEngine.Object, as System is not imported; after the destroy the
        // cart's label is yellow again, so a destroyed grabber left in the list does not count.
        Object.Destroy(gone.gameObject);
        Host.Run(0.2f);
        Assert.True(Shown("<color=#ffd84d> Cart1</color>"));
        Game.Stop(plugin);
    }

    [Fact]
    public void CartLabelSitsOnTheBoundsBottomAndSizesWithFontSizeAndDistance()
    {
        var plugin = Game.Start();
        PhysGrabCart near = null;
        Game.Level("Headman Manor", () =>
        {
            near = GameSetup.Cart(false, new Vector3(0f, 0f, 4f));
            GameSetup.Cart(false, new Vector3(0f, 0f, 30f));
        });
        Rect one = At("<color=#ffd84d> Cart1</color>").Value;
        // The cart at 4 m gets a taller label than the one at 30 m.
        Assert.True(one.height > At("<color=#ffd84d> Cart2</color>").Value.height);
        // The renderer's bottom is 0.1 m under the ground; without it, the collider's is 0.5 m.
        Near(GuiY(new Vector3(0f, -0.1f, 4f)), one.yMax + 6f);
        // With the renderer off, the label drops to the collider's bottom; the larger font size
        // must still give a taller label than before.
        near.GetComponent<MeshRenderer>().enabled = false;
        S.CartsSize.Value = 36;
        Host.Run(1f);
        Rect big = At("<color=#ffd84d> Cart1</color>").Value;
        Near(GuiY(new Vector3(0f, -0.5f, 4f)), big.yMax + 6f);
        Assert.True(big.height > one.height);
        Game.Stop(plugin);
    }

    [Fact]
    public void NoLabelBehindTheCameraOrPastTheScreensMargin()
    {
        var plugin = Game.Start();
        Game.Level("Headman Manor", () =>
        {
            GameSetup.Cart(false, new Vector3(10.6f, 0f, 10f)); // just past the right edge
            GameSetup.Cart(false, new Vector3(12f, 0f, 10f));   // past the 80 px margin
        });
        // A label whose centre is already past the right edge is still drawn while within the
        // margin.
        Assert.True(At("<color=#ffd84d> Cart1</color>").Value.center.x > Screen.width);
        Assert.False(Shown("<color=#ffd84d> Cart2</color>"));

        // Only the stored forward vector is turned to −z, which puts every cart behind the camera,
        // and none of them is labelled.
        Camera.main.transform.forward = new Vector3(0f, 0f, -1f);
        Host.Run(0.2f);
        Assert.False(Shown("<color=#ffd84d> Cart1</color>"));
        Game.Stop(plugin);
    }

    [Fact]
    public void EdgeHintsStackNearestFirstWithoutOverlapAndFollowTheirSwitches()
    {
        var plugin = Game.Start();
        Game.Level("Headman Manor", () => { });
        Mate("Bo", new Vector3(-40f, 0f, 5f), 1002, 2, dead: true);
        Mate("Di", new Vector3(-30f, 0f, 5f), 1004, 4, dead: true);
        Mate("Eve", new Vector3(0f, 0f, -20f), 1005, 5);
        Host.Run(0.2f);
        // Di at x −30 is nearer than Bo at −40, so it takes the first slot at x 8 and Bo stacks
        // below with at least a 2 px gap; Eve, alive and behind the camera, gets nothing while
        // alive hints are off.
        Rect di = At("<color=#ff0000>☠</color> <color=#ffd933>Di</color>").Value;
        Rect bo = At("<color=#ff0000>☠</color> <color=#3399ff>Bo</color>").Value;
        Assert.Equal(8f, di.x);
        Assert.True(bo.y >= di.yMax + 2f);
        Assert.False(Shown("<color=#cc4cff>Eve</color>"));

        // Behind the camera: an edge hint only, with the alive teammates' hints on.
        S.MatesAliveEdge.Value = true;
        S.MatesDeadEdge.Value = false;
        Host.Run(0.2f);
        Assert.False(Shown("<color=#ff0000>☠</color> <color=#3399ff>Bo</color>"));
        Assert.NotNull(At("<color=#cc4cff>Eve</color>"));

        // Rendered into a half-size texture, a teammate past the right edge's margin gets a hint
        // on that edge.
        Camera.main.targetTexture = new RenderTexture(960, 540, 24);
        Mate("Cy", new Vector3(12f, 0f, 10f), 1003, 3);
        Host.Run(0.2f);
        Assert.Equal(Screen.width - 8f, At("<color=#4ce64c>Cy</color>").Value.xMax, 1f);
        Game.Stop(plugin);
    }

    [Fact]
    public void NamesFallBackToNicknameThenTheGamesNameAndTheHostIsMarkedInARoom()
    {
        var plugin = Game.Start();
        Game.Level("Headman Manor", () => { });
        // Bo's empty playerName falls back to the nickname "Bobby"; Cy with both empty still reads
        // "Cy", the name given at spawn.
        var bo = Mate("Bo", new Vector3(-2f, 0f, 10f), 1002, 2);
        bo.playerName = "";
        bo.photonView.Owner.NickName = "Bobby";
        var cy = Mate("Cy", new Vector3(2f, 0f, 10f), 1003, 3);
        cy.playerName = "";
        cy.photonView.Owner.NickName = "";
        // The local player is made not to be master, so the host mark can only go to Cy.
        Game.Me.photonView.Owner.IsMasterClient = false;
        cy.photonView.Owner.IsMasterClient = true;
        Host.Run(0.2f);
        Assert.True(Shown("<color=#3399ff>Bobby</color>"));
        Assert.True(Shown("<color=#4ce64c>Cy</color>"));

        // The host mark only appears while in a room; the finally restores the static InRoom even
        // when an assert throws.
        PhotonNetwork.InRoom = true;
        try
        {
            Mate("Di", new Vector3(0f, 0f, 10f), 1004, 4);
            Host.Run(0.2f);
            Assert.True(Shown("<color=#4ce64c>[Host] Cy</color>"));
            Assert.True(Shown("<color=#3399ff>Bobby</color>"));
        }
        finally { PhotonNetwork.InRoom = false; }
        Game.Stop(plugin);
    }

    [Fact]
    public void WhileDeadDistancesComeFromTheSpectatedPlayerThenTheCameraAndTheOwnRemainsShow()
    {
        var plugin = Game.Start();
        S.MatesMeters.Value = true;
        Game.Level("Headman Manor", () => { });
        var cy = Mate("Cy", new Vector3(0f, 0f, 30f), 1003, 3);
        Mate("Bo", new Vector3(0f, 0f, 20f), 1002, 2, dead: true);
        // After the local death, distances come from the spectated Cy: Bo at z 20 is 10 m from Cy
        // at z 30, and the own remains near the origin, shown as Ada, are 30 m away. Once Cy dies
        // too, they come from the camera at z −10, and Bo is √(30²+1.6²) ≈ 30.04, shown as 30m.
        Camera.main.transform.position = new Vector3(0f, 1.6f, -10f);
        Game.Me.PlayerDeath();
        Host.Run(0.2f);
        Assert.True(Shown("<color=#ff0000>☠</color> <color=#3399ff>Bo 10m</color>"));
        Assert.True(Shown("<color=#ff0000>☠</color> <color=#ff3333>Ada 30m</color>"));

        cy.PlayerDeath();
        Host.Run(0.2f);
        Assert.True(Shown("<color=#ff0000>☠</color> <color=#3399ff>Bo 30m</color>"));
        Game.Stop(plugin);
    }

    [Fact]
    public void TruckAlwaysOrNeverAndOnlyInALevel()
    {
        var plugin = Game.Start();
        Game.Level("Headman Manor", () => GameSetup.Truck(new Vector3(0f, 0f, 20f), 2, 9000));
        // TruckAlways shows the truck from the first frame; with both switches off even a
        // completed extraction keeps it hidden, and in the shop level no label shows although
        // TruckAlways is on again.
        S.TruckAlways.Value = true;
        Host.Step();
        Assert.True(Shown("<color=#ffd84d>Truck 20m</color>"));

        S.TruckAlways.Value = false;
        S.TruckNearEnd.Value = false;
        RoundDirector.instance.ExtractionCompleted();
        Host.Step();
        Assert.False(Shown("<color=#ffd84d>Truck 20m</color>"));

        S.TruckAlways.Value = true;
        RunManager.instance.ChangeLevel(GameSetup.Shop);
        LevelGenerator.Instance.Generate(() => GameSetup.Truck(new Vector3(0f, 0f, 20f), 1, 0));
        Host.Run(0.2f);
        Assert.False(Shown("<color=#ffd84d>Truck 20m</color>"));
        Game.Stop(plugin);
    }
}
