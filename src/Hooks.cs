using System.Collections.Generic;
using HarmonyLib;

namespace HudWorld;

// Tells the idea about the game. It gets nothing of its own by looking; it is only told, here.
//
// Nearly all of it waits for the game to say when, and once a level is built we also ask the game
// what is in the world. The game telling us makes the answer change at the exact moment something
// changes, which is what makes this present rather than the value before it.
internal static class Hooks
{
    static Harmony? _harmony;

    // Only while this check is on. The game still makes the calls, but nothing here does any work,
    // so turning the check off pays for nothing rather than only hiding the answer.
    static bool On => HudWorldPlugin.Options == null || HudWorldPlugin.Options.Enabled.Value;

    // Patch by name, so every patch can be skipped on its own if the game has moved the method
    // since we wrote this.
    public static void Install()
    {
        // UnpatchSelf in Uninstall removes only the patches made under this id, so other patches
        // on the same game methods stay.
        _harmony = new Harmony(HudWorldPlugin.Guid + ".track");

        // Both the plain call and its RPC form are patched. InHaul is a set, so if both run for
        // one thing its key is held once and one removal drops it.
        After(typeof(ValuableObject), "AddToDollarHaulList", nameof(HaulIn));
        After(typeof(ValuableObject), "AddToDollarHaulListRPC", nameof(HaulIn));
        After(typeof(ValuableObject), "RemoveFromDollarHaulList", nameof(HaulOut));
        After(typeof(ValuableObject), "RemoveFromDollarHaulListRPC", nameof(HaulOut));

        After(typeof(ValuableObject), "DollarValueSetLogic", nameof(Priced));
        After(typeof(ValuableObject), "DollarValueSetRPC", nameof(PricedTo));
        After(typeof(PhysGrabObjectImpactDetector), "BreakRPC", nameof(Broke));
        After(typeof(PhysGrabObject), "DestroyPhysGrabObjectRPC", nameof(Destroyed));
        After(typeof(RoundDirector), "ExtractionCompleted", nameof(ExtractionDone));

        // Cleared before rooms are built, so every Awake and Start hook that fires during
        // generation lands in empty rosters instead of mixing with the last level.
        Before(typeof(LevelGenerator), "StartRoomGeneration", nameof(LevelStarting));
        // After generation the game's own lists are read once, to pick up anything a clear took
        // off the rosters.
        After(typeof(LevelGenerator), "GenerateDoneApply", nameof(LevelReady));

        After(typeof(ValuableObject), "Awake", nameof(ValuableAppeared));
        After(typeof(PhysGrabCart), "Start", nameof(CartAppeared));
        After(typeof(ItemVehicle), "Start", nameof(VehicleAppeared));
        After(typeof(PhysGrabber), "Start", nameof(GrabberAppeared));
        Before(typeof(PhysGrabber), "OnDestroy", nameof(GrabberGone));
        After(typeof(EnemyParent), "Awake", nameof(MonsterAppeared));
        After(typeof(ItemAttributes), "Start", nameof(ItemAppeared));
        Before(typeof(ItemAttributes), "OnDestroy", nameof(ItemGone));
        After(typeof(ValuableDiscoverCustom), "Awake", nameof(DiscoverableAppeared));
        After(typeof(CosmeticShopMachine), "Awake", nameof(MachineAppeared));
    }

    public static void Uninstall()
    {
        _harmony?.UnpatchSelf();
        _harmony = null;
    }

    static void After(System.Type type, string method, string hook) => Hook(type, method, hook, false);
    static void Before(System.Type type, string method, string hook) => Hook(type, method, hook, true);

    static void Hook(System.Type type, string method, string hook, bool before)
    {
        try
        {
            var original = AccessTools.Method(type, method);
            // The hook is found by name as well, so a hook name that matches nothing here is
            // skipped with the same warning.
            var replacement = AccessTools.Method(typeof(Hooks), hook);
            if (original is null || replacement is null)
            {
                HudWorldPlugin.Log.LogWarning($"Game method not found, skipped: {type.Name}.{method}");
                return;
            }
            var patch = new HarmonyMethod(replacement);
            _harmony!.Patch(original, before ? patch : null, before ? null : patch);
        }
        catch (System.Exception ex)
        {
            // A failed patch is only logged, so one broken hook never stops the rest from
            // installing.
            HudWorldPlugin.Log.LogWarning($"Could not hook {type.Name}.{method}: {ex.Message}");
        }
    }

    // ---- The round's money. ------------------------------------------------

    static void HaulIn(ValuableObject __instance)
    {
        if (__instance != null && On)
        {
            Registry.InHaul.Add(Registry.HaulKey(__instance));
        }
    }

    static void HaulOut(ValuableObject __instance)
    {
        if (__instance != null && On)
        {
            Registry.InHaul.Remove(Registry.HaulKey(__instance));
        }
    }

    static void Priced(ValuableObject __instance)
    {
        if (On && Session.SafeInRun)
        {
            Ledger.OnPriced(__instance);
        }
    }

    static void PricedTo(ValuableObject __instance, float value)
    {
        // Harmony fills value from the game method's parameter of the same name.
        if (On && Session.SafeInRun)
        {
            Ledger.OnPriced(__instance, value);
        }
    }

    // The game calls this when something is smashed, and looks at _loseValue the same way before
    // it takes anything. When it is false the smash costs nothing.
    static void Broke(float valueLost, PhysGrabObjectImpactDetector __instance, bool _loseValue)
    {
        // Harmony fills valueLost and _loseValue by parameter name, so they must keep the game
        // method's names.
        if (_loseValue && On && Session.SafeInRun)
        {
            Ledger.OnBroken(__instance == null ? null : __instance.GetComponent<ValuableObject>(), valueLost);
        }
    }

    static void Destroyed(PhysGrabObject __instance)
    {
        if (__instance == null || !On || !Session.SafeInRun)
        {
            return;
        }

        // Only valuables carry a ValuableObject; for any other grab object this is null and
        // DropValuable does nothing.
        var valuable = __instance.GetComponent<ValuableObject>();
        Ledger.OnGone(valuable);
        Registry.DropValuable(valuable);
    }

    // Someone put something in the truck. The game does not tell us which thing, so the
    // extractions are counted again and the round's takings rebuilt from what is in the world.
    static void ExtractionDone()
    {
        if (On && Session.SafeInRun)
        {
            World.RecountExtractions();
            Ledger.Rebuild(World.Valuables(true));
        }
    }

    // ---- A level is about to build, or has just finished. ------------------

    static void LevelStarting()
    {
        if (!On)
        {
            return;
        }

        Money.Reset();
        Carts.Forget();
        Carts.Stale();
        Vehicles.Stale();
        Monsters.Forget();
        Players.Forget();
        World.Forget();
        Registry.ClearAll();
        TextList.ForgetSize();
    }

    static void LevelReady()
    {
        if (!On)
        {
            return;
        }

        World.RecountExtractions();
        RefillFromScene();
        Ledger.Forget();
        Clock.Restart(Session.LevelNumber);
        Ledger.Rebuild(World.Valuables(true));
    }

    // Door-to-door lobby travel keeps the ordinary scene objects alive, but a register can still be
    // empty if a clear ran while that object was being enabled. Pull the game's own lists once here;
    // do not put bounded scans in the ordinary update path to compensate for a missed callback.
    static void RefillFromScene()
    {
        // Snapshot what the hooks have already registered, since these rosters are cleared below;
        // anything the game's lists lack is added back from here.
        var carts = new List<PhysGrabCart>(Registry.Carts.Items);
        var vehicles = new List<ItemVehicle>(Registry.Vehicles.Items);
        var items = new List<ItemAttributes>(Registry.Items.Items);
        var discoverables = new List<ValuableDiscoverCustom>(Registry.Discoverables.Items);
        var machines = new List<CosmeticShopMachine>(Registry.Machines.Items);

        // Valuables and monsters are not snapshotted: they are rebuilt only from the game's lists.
        Registry.Valuables.Clear();
        var valuables = ValuableDirector.instance != null ? ValuableDirector.instance.valuableList : null;
        if (valuables != null)
        {
            foreach (var valuable in valuables)
            {
                Registry.AddValuable(valuable);
            }
        }

        Registry.Carts.Clear();
        Registry.Vehicles.Clear();
        Registry.Monsters.Clear();
        var monsters = EnemyDirector.instance != null ? EnemyDirector.instance.enemiesSpawned : null;
        if (monsters != null)
        {
            foreach (var monster in monsters)
            {
                Registry.AddMonster(monster);
            }
        }

        Registry.Grabbers.Clear();
        var players = Players.All;
        if (players != null)
        {
            foreach (var player in players)
            {
                // A player without a grabber adds null, which Roster.Add refuses.
                Registry.Grabbers.Add(player == null ? null : player.physGrabber);
            }
        }

        // This also zeroes the prize counts and the verdict cache, so every container below is
        // counted from nothing.
        Registry.ClearPrizeSources();
        var spawned = ItemManager.instance != null ? ItemManager.instance.spawnedItems : null;
        if (spawned != null)
        {
            foreach (var item in spawned)
            {
                AddItemWithParts(item);
            }
        }
        // An item in both the spawned list and the snapshot is added once: Roster.Add refuses a
        // repeat, and only a new add counts a prize.
        foreach (var item in items)
        {
            AddItemWithParts(item);
        }
        foreach (var cart in carts)
        {
            Registry.AddCart(cart);
        }

        foreach (var vehicle in vehicles)
        {
            Registry.AddVehicle(vehicle);
        }

        var nodes = RoundDirector.instance != null ? RoundDirector.instance.cosmeticWorldObjects : null;
        if (nodes != null)
        {
            foreach (var node in nodes)
            {
                Registry.AddDiscoverable(node == null ? null : node.GetComponent<ValuableDiscoverCustom>());
            }
        }
        foreach (var discoverable in discoverables)
        {
            Registry.AddDiscoverable(discoverable);
        }
        // A null machine instance is refused by Roster.Add.
        Registry.AddMachine(CosmeticShopMachine.instance);
        foreach (var machine in machines)
        {
            Registry.AddMachine(machine);
        }
    }

    static void AddItemWithParts(ItemAttributes i)
    {
        // Carts and discoverables that sit on an item are registered with it, in case their own
        // hook was missed.
        Registry.AddItem(i);
        Registry.AddCart(i == null ? null : i.GetComponent<PhysGrabCart>());
        Registry.AddDiscoverable(i == null ? null : i.GetComponent<ValuableDiscoverCustom>());
    }

    // ---- Something appeared. Adding to a roster is all that happens here. ---

    static void ValuableAppeared(ValuableObject __instance)
    {
        if (__instance != null && On)
        {
            Registry.AddValuable(__instance);
        }
    }

    static void CartAppeared(PhysGrabCart __instance)
    {
        if (__instance != null && On)
        {
            Registry.AddCart(__instance);
        }
    }

    static void VehicleAppeared(ItemVehicle __instance)
    {
        if (__instance != null && On)
        {
            Registry.AddVehicle(__instance);
        }
    }

    static void GrabberAppeared(PhysGrabber __instance)
    {
        if (__instance != null && On)
        {
            Registry.Grabbers.Add(__instance);
        }
    }

    static void GrabberGone(PhysGrabber __instance)
    {
        // No On check here, so a grabber leaving while tracking is off still leaves the roster.
        if (__instance != null)
        {
            Registry.Grabbers.Remove(__instance);
        }
    }

    static void MonsterAppeared(EnemyParent __instance)
    {
        if (__instance != null && On)
        {
            Registry.AddMonster(__instance);
        }
    }

    static void ItemAppeared(ItemAttributes __instance)
    {
        if (__instance != null && On)
        {
            Registry.AddItem(__instance);
        }
    }

    static void ItemGone(ItemAttributes __instance)
    {
        // Runs even with tracking off; DropItem accepts null and destroyed items.
        Registry.DropItem(__instance);
    }

    static void DiscoverableAppeared(ValuableDiscoverCustom __instance)
    {
        if (__instance != null && On)
        {
            Registry.AddDiscoverable(__instance);
        }
    }

    static void MachineAppeared(CosmeticShopMachine __instance)
    {
        if (__instance != null && On)
        {
            Registry.AddMachine(__instance);
        }
    }
}
