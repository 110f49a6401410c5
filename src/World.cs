using System.Collections.Generic;
using UnityEngine;

namespace HudWorld;

// What the rest of the hud asks of the level: the rosters with the destroyed swept out, where the
// local player measures from, which camera draws the labels, and the truck with the extractions
// still to do.
internal static class World
{
    /// <summary>Vector3.zero while the level has not said where its truck is.</summary>
    public static Vector3 Truck { get; private set; }

    public static int ExtractionsLeft { get; private set; }

    // `now` sweeps past the half-second throttle.
    public static List<ValuableObject> Valuables(bool now)
    {
        Registry.Valuables.Sweep(now);
        return Registry.Valuables.Items;
    }

    public static List<PhysGrabCart> CartList()
    {
        Registry.Carts.Sweep();
        return Registry.Carts.Items;
    }

    public static List<PhysGrabber> Grabbers()
    {
        Registry.Grabbers.Sweep();
        return Registry.Grabbers.Items;
    }

    // False without a local avatar.
    public static bool Origin(out Vector3 origin)
    {
        var me = Players.Me;
        origin = me == null ? Vector3.zero : Players.Origin(me, Players.Alive(me));
        return me != null;
    }

    public static Camera LabelCamera()
    {
        if (Camera.main != null)
        {
            return Camera.main;
        }
        return SpectateCamera.instance != null ? SpectateCamera.instance.MainCamera : null;
    }

    public static void RecountExtractions()
    {
        var round = RoundDirector.instance;
        ExtractionsLeft = round == null ? 0 : Mathf.Max(0, round.extractionPoints - round.extractionPointsCompleted);
        var level = LevelGenerator.Instance;
        Truck = level != null && level.LevelPathTruck != null ? level.LevelPathTruck.transform.position : Vector3.zero;
    }

    public static void Forget()
    {
        Truck = Vector3.zero;
        ExtractionsLeft = 0;
    }
}
