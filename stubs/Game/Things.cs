// Stand-in for the game's things in a level: valuables with their prices, grab objects, carts,
// vehicles, items, monsters and cosmetic boxes, with the directors that list them. Each hooked
// method is real, does its plain job, and is called by the game stand-in when the game would.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;
    public List<ValuableObject> valuableList = new List<ValuableObject>();

    private void Awake() => instance = this;
}

public class ValuableObject : MonoBehaviour
{
    /// <summary>The price the level rolls for it; set when it is placed.</summary>
    public float dollarValueBase = 1000f;
    public float dollarValueOriginal;
    public float dollarValueCurrent;
    public bool dollarValueSet;
    public PhotonView photonView;
    public PhysGrabObject physGrabObject;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        physGrabObject = GetComponent<PhysGrabObject>();
        if (ValuableDirector.instance != null) ValuableDirector.instance.valuableList.Add(this);
    }

    private void Start() => DollarValueSetLogic();

    private void OnDestroy()
    {
        if (ValuableDirector.instance != null) ValuableDirector.instance.valuableList.Remove(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DollarValueSetLogic()
    {
        dollarValueOriginal = Mathf.Round(dollarValueBase);
        dollarValueCurrent = dollarValueOriginal;
        dollarValueSet = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DollarValueSetRPC(float value)
    {
        dollarValueOriginal = value;
        dollarValueCurrent = value;
        dollarValueSet = true;
    }

    // Put in an extraction point: the round lists it for the haul.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddToDollarHaulList() => AddToDollarHaulListRPC();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddToDollarHaulListRPC()
    {
        var list = RoundDirector.instance.dollarHaulList;
        if (!list.Contains(gameObject)) list.Add(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveFromDollarHaulList() => RemoveFromDollarHaulListRPC();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveFromDollarHaulListRPC() => RoundDirector.instance.dollarHaulList.Remove(gameObject);
}

public class PhysGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public bool grabbed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyPhysGrabObjectRPC() => Destroy(gameObject);
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    /// <summary>A hit broke it: a valuable loses <paramref name="valueLost"/> when the break costs.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BreakRPC(float valueLost, Vector3 _contactPoint, int breakLevel, bool _loseValue)
    {
        var valuable = GetComponent<ValuableObject>();
        if (!_loseValue || valuable == null) return;
        valuable.dollarValueCurrent = Mathf.Max(0f, valuable.dollarValueCurrent - valueLost);
        if (valuable.dollarValueCurrent <= 0f) GetComponent<PhysGrabObject>()?.DestroyPhysGrabObjectRPC();
    }
}

public class PhysGrabber : MonoBehaviour
{
    public PhysGrabObject grabbedPhysGrabObject;
    public bool grabbed, isPushing, isPulling;
    public PlayerAvatar playerAvatar;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => playerAvatar = GetComponentInParent<PlayerAvatar>();

    /// <summary>Stand-in API: the player takes hold of a grab object, or lets go with null.</summary>
    public void Grab(PhysGrabObject target)
    {
        if (grabbedPhysGrabObject != null)
        {
            grabbedPhysGrabObject.playerGrabbing.Remove(this);
            grabbedPhysGrabObject.grabbed = grabbedPhysGrabObject.playerGrabbing.Count > 0;
        }
        grabbedPhysGrabObject = target;
        grabbed = target != null;
        if (target != null)
        {
            target.playerGrabbing.Add(this);
            target.grabbed = true;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() => Grab(null);
}

public class PhysGrabInCart : MonoBehaviour
{
    public class CartObject
    {
        public PhysGrabObject physGrabObject;
    }

    public List<CartObject> inCartObjects = new List<CartObject>();
}

public class ItemEquippable : MonoBehaviour
{
    public enum ItemState { Idle, Equipping, Transforming, InBackpack, Unequipping }
    public ItemState currentState;
}

public class PhysGrabCart : MonoBehaviour
{
    public enum State { Locked, Dragged, Pushing, Pulling }

    public bool isSmallCart;
    public State currentState;
    public bool cartBeingPulled;
    public List<PhysGrabObject> itemsInCart = new List<PhysGrabObject>();
    public PhysGrabInCart physGrabInCart;
    public PhysGrabObject physGrabObject;
    public ItemEquippable itemEquippable;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        itemEquippable = GetComponent<ItemEquippable>();
        physGrabInCart = GetComponentInChildren<PhysGrabInCart>();
    }

    /// <summary>Stand-in API: something is put in the cart.</summary>
    public void Load(PhysGrabObject thing)
    {
        itemsInCart.Add(thing);
        physGrabInCart?.inCartObjects.Add(new PhysGrabInCart.CartObject { physGrabObject = thing });
    }
}

public class ItemVehicle : MonoBehaviour
{
    public class VehicleSeat
    {
        public PlayerAvatar seatedPlayer;
    }

    public bool isRacingVehicle;
    public VehicleSeat[] seats;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => seats ??= new[] { new VehicleSeat(), new VehicleSeat() };
}

public enum ItemType { item_upgrade, drone, orb, cart, tool, tracker, grenade, vehicle, health_pack, power_crystal }

public class ItemManager : MonoBehaviour
{
    public static ItemManager instance;
    public List<ItemAttributes> spawnedItems = new List<ItemAttributes>();

    private void Awake() => instance = this;
}

public class ItemAttributes : MonoBehaviour
{
    public ItemType itemType;
    public string itemTag = string.Empty;
    public string itemAssetName = string.Empty;
    public string promptName = string.Empty;
    public string itemName = string.Empty;
    public string instanceName = string.Empty;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (ItemManager.instance != null && !ItemManager.instance.spawnedItems.Contains(this)) ItemManager.instance.spawnedItems.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (ItemManager.instance != null) ItemManager.instance.spawnedItems.Remove(this);
    }
}

public enum EnemyType { VeryLight, Light, Medium, Heavy, VeryHeavy }

public class EnemyHealth : MonoBehaviour
{
    public bool dead;
}

public class Enemy : MonoBehaviour
{
    public EnemyType Type;
    public EnemyParent EnemyParent;
    public EnemyHealth Health;

    private void Awake()
    {
        EnemyParent = GetComponentInParent<EnemyParent>();
        Health = GetComponent<EnemyHealth>();
    }
}

/// <summary>A name the game keeps in its string tables.</summary>
public class LocalizedAsset : ScriptableObject
{
    public UnityEngine.Localization.LocalizedString stringReference;

    public string GetLocalizedString(UnityEngine.Localization.Locale locale) =>
        UnityEngine.Localization.Settings.LocalizationSettings.StringDatabase.GetLocalizedString(
            stringReference.TableReference, stringReference.TableEntryReference, locale);
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();

    private void Awake() => instance = this;
}

public class EnemyParent : MonoBehaviour
{
    public string enemyName = string.Empty;
    public LocalizedAsset enemyNameLocalized;
    public Enemy Enemy;
    public bool Spawned = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        Enemy = GetComponentInChildren<Enemy>(true);
        if (Enemy != null) Enemy.EnemyParent = this;
        if (EnemyDirector.instance != null) EnemyDirector.instance.enemiesSpawned.Add(this);
    }

    private void OnDestroy()
    {
        if (EnemyDirector.instance != null) EnemyDirector.instance.enemiesSpawned.Remove(this);
    }
}

public class ValuableDiscoverCustom : MonoBehaviour
{
    public bool discovered;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => discovered = false;
}

public class CosmeticWorldObject : MonoBehaviour
{
    public enum Rarity { Common, Uncommon, Rare, UltraRare }
    public Rarity rarity;

    private void Awake()
    {
        if (RoundDirector.instance != null) RoundDirector.instance.cosmeticWorldObjects.Add(this);
    }

    private void OnDestroy()
    {
        if (RoundDirector.instance != null) RoundDirector.instance.cosmeticWorldObjects.Remove(this);
    }
}

public class CosmeticShopMachine : MonoBehaviour
{
    public static CosmeticShopMachine instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;
}
