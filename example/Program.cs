// The host's part: the game starts, BepInEx's chainloader loads the plug-in, a sample level is
// played, and what the screen shows is printed at each step. Run it from the game folder: the
// settings file is BepInEx/config/Sytelin.HudUiRepoWorld.cfg there.
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

GameSetup.Start();
StatsManager.instance.playerUpgrades[PlayerController.instance.playerSteamID] = new() { ["playerUpgradeHealth"] = 2, ["playerUpgradeSprint"] = 1 };
Chainloader.Start(Assembly.Load("HudUiRepoWorld"));
Host.Run(0.5f);

PlayerAvatar me = PlayerAvatar.Spawn("Ada", true, new Vector3(0f, 0f, 0f), 1001, 1);
PlayerAvatar.Spawn("Bo", false, new Vector3(-40f, 0f, 5f), 1002, 2).PlayerDeath();
PlayerAvatar.Spawn("Cy", false, new Vector3(3f, 0f, 12f), 1003, 3);
Camera.main.transform.position = new Vector3(0f, 1.6f, 0f);

ValuableObject vase = null, clock = null;
PhysGrabCart pushed = null;
ItemVehicle hauler = null;
RunManager.instance.ChangeLevel(GameSetup.Level("Headman Manor"));
LevelGenerator.Instance.Generate(() =>
{
    vase = GameSetup.Valuable("Valuable Vase", 1500f, new Vector3(1f, 0f, 6f));
    clock = GameSetup.Valuable("Valuable Clock", 3000f, new Vector3(-2f, 0f, 9f));
    GameSetup.Valuable("Valuable Piano", 8000f, new Vector3(5f, 0f, 20f));
    pushed = GameSetup.Cart(false, new Vector3(-3f, 0f, 8f));
    GameSetup.Cart(false, new Vector3(4f, 0f, 15f));
    GameSetup.Cart(true, new Vector3(1.5f, 0f, 5f));
    GameSetup.Vehicle(true, new Vector3(-6f, 0f, 18f));
    hauler = GameSetup.Vehicle(false, new Vector3(7f, 0f, 25f));
    GameSetup.Monster("Huntsman", new Vector3(10f, 0f, 40f));
    GameSetup.Monster("Bang", new Vector3(12f, 0f, 42f));
    GameSetup.Monster("Bang", new Vector3(13f, 0f, 42f));
    GameSetup.Monster("Gnome", new Vector3(-9f, 0f, 30f));
    GameSetup.Machine(new Vector3(0f, 0f, 30f));
    GameSetup.Discoverable(CosmeticWorldObject.Rarity.Rare, new Vector3(2f, 0f, 32f));
    GameSetup.Truck(new Vector3(6f, 0f, 34f), 2, 9000);
});
Host.Run(0.2f);
me.physGrabber.Grab(pushed.physGrabObject);
hauler.seats[0].seatedPlayer = me;
Host.Run(3.5f);
Show("In the level, map closed");

Host.Hold(KeyCode.Tab, true);
Host.Run(0.5f);
Show("Map key held");
Host.Hold(KeyCode.Tab, false);

clock.GetComponent<PhysGrabObjectImpactDetector>().BreakRPC(500f, clock.transform.position, 1, true);
vase.AddToDollarHaulList();
RoundDirector.instance.ExtractionCompleted();
Host.Run(3.5f);
Show("A valuable broken, one hauled and an extraction completed");

Host.Press(KeyCode.F2);
Host.Step();
Show("F2 pressed");

Host.Press(KeyCode.F2);
GameDirector.instance.LevelCompleted = true;
Host.Run(2f);
Show("F2 pressed again, the level completed two seconds ago");

static void Show(string step)
{
    Console.WriteLine();
    Console.WriteLine("== " + step + " ==");
    Console.Write(Host.Dump());
}
