using UnityEngine;

namespace HudWorld;

// Tells us the moment the game lets a tracked thing go.
//
// This runs beside it, not inside its class (see Registry), so most things end without ever
// telling us. So we ask one more: the thing itself, which gets this component attached and
// takes its name off the lists when it is destroyed.
internal sealed class Departure : MonoBehaviour
{
    public ValuableObject Valuable;
    public PhysGrabCart Cart;
    public ItemVehicle Vehicle;
    public Enemy Monster;
    public ValuableDiscoverCustom Discoverable;
    public CosmeticShopMachine Machine;

    // Give the thing a tap on its way out, and let `note` say what it is watching. If the tap
    // could not be put there, nothing is noted and the thing stays listed until the next start.
    public static void Watch(Component on, System.Action<Departure> note)
    {
        if (on == null || on.gameObject == null)
        {
            return;
        }

        var tap = on.GetComponent<Departure>();
        // Reuse a tap already on the object, so a thing in several rosters gets one component with
        // several fields set rather than one per roster.
        if (!tap)
        {
            try
            {
                tap = on.gameObject.AddComponent<Departure>();
            }
            catch
            {
                return;
            }
        }
        if (tap)
        {
            note(tap);
        }
    }

    void OnDestroy()
    {
        // Fields never set stay null and each Drop ignores a null, so only the rosters this thing
        // joined are touched.
        Registry.DropValuable(Valuable);
        Registry.DropCart(Cart);
        Registry.DropMonster(Monster);
        Registry.DropDiscoverable(Discoverable);
        Registry.DropMachine(Machine);
        Registry.DropVehicle(Vehicle);
    }
}
