using System;
using System.Collections.Generic;
using UnityEngine;

namespace HudWorld;

// What is in the world at all, and what the round has carried.
//
// These are kept by the game handing them to us. Nothing walks the level looking: the game's own
// lists of the things it has already placed are the one outside thing that is read, once when
// the level is done.
//
// A level object leaving without telling any hook would otherwise be missed, so the lists are not
// trusted to remember on their own: see Departure.
internal static class Registry
{
    public static readonly Roster<ValuableObject> Valuables = new();
    public static readonly Roster<PhysGrabCart> Carts = new();
    public static readonly Roster<ItemVehicle> Vehicles = new();
    public static readonly Roster<Enemy> Monsters = new();
    public static readonly Roster<PhysGrabber> Grabbers = new();
    public static readonly Roster<ItemAttributes> Items = new();
    public static readonly Roster<ItemAttributes> PrizeItems = new();
    public static readonly Roster<ValuableDiscoverCustom> Discoverables = new();
    public static readonly Roster<CosmeticShopMachine> Machines = new();

    // Things seen arriving or leaving individually.
    public static event Action? CartsChanged;
    public static event Action? VehiclesChanged;
    public static event Action<Enemy>? MonsterGone;

    // Things the round has already handed over. They are kept by the id the game's network gave
    // them, or by the object's own id when it has none.
    public static readonly HashSet<int> InHaul = new();

    public static int HaulKey(ValuableObject v)
    {
        // v must be a live reference. A ViewID of 0 means no network id: a view with id 1001 keys
        // as 1001, one with id 0 falls back to the instance id.
        var view = v.photonView;
        return view != null && view.ViewID != 0 ? view.ViewID : v.GetInstanceID();
    }

    public static void AddValuable(ValuableObject v)
    {
        if (Valuables.Add(v))
        {
            Departure.Watch(v, w => w.Valuable = v);
        }
    }

    public static void DropValuable(ValuableObject? v)
    {
        // is null catches only a missing reference. A destroyed object gets past it, so its roster
        // entry, held by reference, is still removed.
        if (v is null)
        {
            return;
        }
        Valuables.Remove(v);
        // A destroyed one can no longer be asked for its key.
        if (v != null)
        {
            InHaul.Remove(HaulKey(v));
        }
    }

    public static void AddCart(PhysGrabCart c)
    {
        if (Carts.Add(c))
        {
            Departure.Watch(c, w => w.Cart = c);
            // Fires only on a real change: a repeat add returns false and raises nothing.
            CartsChanged?.Invoke();
        }
    }

    public static void DropCart(PhysGrabCart? c)
    {
        if (c is not null && Carts.Remove(c))
        {
            CartsChanged?.Invoke();
        }
    }

    public static void AddVehicle(ItemVehicle v)
    {
        if (Vehicles.Add(v))
        {
            Departure.Watch(v, w => w.Vehicle = v);
            VehiclesChanged?.Invoke();
        }
    }

    public static void DropVehicle(ItemVehicle? v)
    {
        if (v is not null && Vehicles.Remove(v))
        {
            VehiclesChanged?.Invoke();
        }
    }

    // EnemyParent is what the level spawns, and it generally holds its own Enemy through a field,
    // which is why the field is tried before walking down through its children.
    public static void AddMonster(EnemyParent parent)
    {
        if (parent == null)
        {
            return;
        }
        // If neither finds an Enemy, Monsters.Add refuses the null and nothing is watched.
        var enemy = parent.Enemy != null ? parent.Enemy : parent.GetComponentInChildren<Enemy>(true);
        if (Monsters.Add(enemy))
        {
            Departure.Watch(enemy, w => w.Monster = enemy);
        }
    }

    public static void DropMonster(Enemy? e)
    {
        if (e is not null && Monsters.Remove(e))
        {
            MonsterGone?.Invoke(e);
        }
    }

    public static void AddItem(ItemAttributes item)
    {
        // A repeat add returns here, so a prize item is never counted in twice.
        if (!Items.Add(item))
        {
            return;
        }
        if (IsPrize(item) && PrizeItems.Add(item))
        {
            CountIn(item);
        }
    }

    public static void DropItem(ItemAttributes? item)
    {
        if (item is null)
        {
            return;
        }
        Items.Remove(item);
        if (PrizeItems.Remove(item))
        {
            CountOut(item);
        }
        // The parts that sit on the item go with it, while it can still be asked for them.
        if (item == null)
        {
            return;
        }
        DropValuable(item.GetComponent<ValuableObject>());
        DropCart(item.GetComponent<PhysGrabCart>());
        DropDiscoverable(item.GetComponent<ValuableDiscoverCustom>());
        // Dropping the verdict keeps the cache from holding every item the level ever had.
        PrizeVerdict.Remove(item.GetInstanceID());
    }

    public static void AddDiscoverable(ValuableDiscoverCustom d)
    {
        if (Discoverables.Add(d))
        {
            Departure.Watch(d, w => w.Discoverable = d);
            CountIn(d);
        }
    }

    public static void DropDiscoverable(ValuableDiscoverCustom? d)
    {
        if (d is not null && Discoverables.Remove(d))
        {
            CountOut(d);
        }
    }

    public static void AddMachine(CosmeticShopMachine m)
    {
        if (Machines.Add(m))
        {
            Departure.Watch(m, w => w.Machine = m);
            CountIn(m);
        }
    }

    public static void DropMachine(CosmeticShopMachine? m)
    {
        if (m is not null && Machines.Remove(m))
        {
            CountOut(m);
        }
    }

    // ---- How many reward containers are visible somewhere in the level. ----
    //
    // This is deliberately count-only. The game's own prize rarities, common processor paths,
    // recyclers, cooldown/debug machines and opening animation are not reimplemented here.

    static readonly Dictionary<int, int> PrizeRefs = new();
    /// <summary>
    /// -1 means never counted, so the next read of PrizeBoxes sweeps at once.
    /// </summary>
    static float _prizeCountedAt = -1f;

    // Whether an item is a prize, decided once per item so later callbacks only pay for a lookup.
    static readonly Dictionary<int, bool> PrizeVerdict = new();

    public static int PrizeBoxes
    {
        get
        {
            var now = Time.time;
            // Throttled by Time.time, which stops while paused, so a paused game keeps getting the
            // last count.
            if (_prizeCountedAt >= 0f && now - _prizeCountedAt < 1f)
            {
                return _prizeObjects;
            }
            _prizeCountedAt = now;

            // Spawn/Destroy events keep counts exact. The sweep, at most once a second, repairs
            // for members that died without a callback and changes nothing if all is clean.
            if (Machines.Sweep() | Discoverables.Sweep() | PrizeItems.Sweep())
            {
                // All three rosters were swept, since | does not short-circuit. Any removal
                // rebuilds the counts from scratch, which also drops members now inactive or
                // outside a valid scene.
                PrizeRefs.Clear();
                _prizeObjects = 0;
                foreach (var node in Machines.Items)
                {
                    CountIn(node);
                }
                foreach (var node in Discoverables.Items)
                {
                    CountIn(node);
                }
                foreach (var node in PrizeItems.Items)
                {
                    CountIn(node);
                }
            }

            return _prizeObjects;
        }
    }

    public static void PrizeRarities(int[] counts)
    {
        // counts needs at least five slots: 0 to 3 are rarity tiers and 4 takes anything else.
        Array.Clear(counts, 0, counts.Length);
        // Read only for its sweep, at most once a second, which drops destroyed members before the
        // tally.
        _ = PrizeBoxes;

        // A GameObject listed in several rosters is tallied once, as PrizeBoxes counts it once.
        RaritySeen.Clear();
        foreach (var o in Discoverables.Items)
        {
            Rarity(o, counts);
        }
        foreach (var o in Machines.Items)
        {
            Rarity(o, counts);
        }
        foreach (var o in PrizeItems.Items)
        {
            Rarity(o, counts);
        }
    }

    static void Rarity(Component? c, int[] counts)
    {
        if (c == null || c.gameObject == null)
        {
            return;
        }
        var o = c.gameObject;
        if (!o.scene.IsValid() || !o.activeInHierarchy || !RaritySeen.Add(o.GetInstanceID()))
        {
            return;
        }

        var cosmetic = o.GetComponent<CosmeticWorldObject>();
        if (cosmetic == null)
        {
            cosmetic = o.GetComponentInParent<CosmeticWorldObject>();
        }
        var tier = cosmetic != null ? (int)cosmetic.rarity : 4;
        // Example: rarity 2 adds to counts[2]; a tier of 7, or no CosmeticWorldObject at all, adds
        // to counts[4].
        counts[tier is >= 0 and < 4 ? tier : 4]++;
    }

    static readonly HashSet<int> RaritySeen = new();

    // An item counts as a prize only when its names hold a word from each list, so a prop that
    // merely mentions one of them is not counted.
    static readonly string[] PrizeWords = { "token", "coin", "prize", "reward", "lottery", "gacha", "capsule", "loot" };
    static readonly string[] BoxWords = { "chest", "crate", "box", "case", "cache", "machine", "dispenser", "vendor", "shop" };

    static bool IsPrize(ItemAttributes item)
    {
        if (item == null)
        {
            return false;
        }
        var key = item.GetInstanceID();
        if (PrizeVerdict.TryGetValue(key, out var cached))
        {
            return cached;
        }
        // ValuableObject is for things someone could take. We do not count money.
        var verdict = item.GetComponent<ValuableObject>() == null && Mentions(SearchText(item));
        // Cached by instance id; renaming the item later does not change the verdict.
        PrizeVerdict[key] = verdict;
        return verdict;
    }

    static bool Mentions(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        // Substring match on lower-cased text, and the two words may come from different names: an
        // item named "gacha machine" counts, one named only "coin" does not.
        return Array.Exists(PrizeWords, w => text.Contains(w)) && Array.Exists(BoxWords, w => text.Contains(w));
    }

    static int _prizeObjects;

    static string SearchText(ItemAttributes item)
    {
        var text = new System.Text.StringBuilder();
        // The enum name of itemType is searched too. Blank names are skipped and the rest joined
        // by spaces, so no word can span two names.
        foreach (var value in new[]
        {
            item.itemType.ToString(),
            item.itemTag,
            item.itemAssetName,
            item.promptName,
            item.itemName,
            item.instanceName,
            item.gameObject != null ? item.gameObject.name : null,
        })
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }
            if (text.Length > 0)
            {
                text.Append(' ');
            }
            text.Append(value.Trim().ToLowerInvariant());
        }
        return text.ToString();
    }

    static void CountIn(Component? c)
    {
        if (c == null || c.gameObject == null)
        {
            return;
        }
        var o = c.gameObject;
        // Inactive objects, and ones outside a valid scene, are never counted.
        if (!o.scene.IsValid() || !o.activeInHierarchy)
        {
            return;
        }
        // PrizeRefs counts the parts on one GameObject, _prizeObjects the distinct GameObjects. A
        // GameObject with a discoverable and a prize item holds 2 refs and adds 1 box.
        var key = o.GetInstanceID();
        PrizeRefs.TryGetValue(key, out var prior);
        PrizeRefs[key] = prior + 1;
        if (prior == 0)
        {
            _prizeObjects++;
        }
    }

    static void CountOut(Component? c)
    {
        // Unlike CountIn, being active is not checked, so something counted while active is still
        // taken off after being hidden.
        if (c == null || c.gameObject == null || !c.gameObject.scene.IsValid())
        {
            return;
        }
        var key = c.gameObject.GetInstanceID();
        if (PrizeRefs.TryGetValue(key, out var refs))
        {
            // Only the last part takes the box away; Math.Max keeps the total from going below
            // zero.
            if (refs <= 1)
            {
                PrizeRefs.Remove(key);
                _prizeObjects = Math.Max(0, _prizeObjects - 1);
            }
            else
            {
                PrizeRefs[key] = refs - 1;
            }
        }
    }

    public static void ClearAll()
    {
        Valuables.Clear();
        Carts.Clear();
        Vehicles.Clear();
        Monsters.Clear();
        Grabbers.Clear();
        ClearPrizeSources();
        AllowSweeps();
    }

    public static void ForgetPrizeVerdicts()
    {
        // Only the verdict cache; PrizeRefs is kept up by the lifecycle callbacks and the repair above.
        PrizeVerdict.Clear();
    }

    // The first count after a level begins is always complete.
    public static void AllowSweeps()
    {
        Valuables.AllowSweepNow();
        Carts.AllowSweepNow();
        Vehicles.AllowSweepNow();
        Monsters.AllowSweepNow();
        Grabbers.AllowSweepNow();
        PrizeItems.AllowSweepNow();
        Discoverables.AllowSweepNow();
        Machines.AllowSweepNow();
    }

    public static void ClearPrizeSources()
    {
        Items.Clear();
        PrizeItems.Clear();
        Discoverables.Clear();
        Machines.Clear();
        PrizeRefs.Clear();
        _prizeObjects = 0;
        _prizeCountedAt = -1f;
        PrizeVerdict.Clear();
    }
}

// One of the things the game keeps, with the ways we ask it which of them are still there.
//
// Unity answers with an empty reference when the thing it was referring to has gone, rather than
// forgetting it, which is why holding on to what the game scripts hand us is not safe. Counting
// the list therefore takes more than asking it how long it is, and this is the only place in the
// project that has to know that, so the question is asked the same way everywhere.
internal sealed class Roster<T> where T : UnityEngine.Object
{
    public List<T> Items => _items;
    public int Count => _items.Count;

    // Unity's own equality calls every destroyed object equal to null and so to each other.
    // Comparing by reference keeps each one its own.
    readonly List<T> _items = new();
    /// <summary>
    /// The list keeps arrival order; the set makes Add and Contains constant time and refuses
    /// repeats.
    /// </summary>
    readonly HashSet<T> _index = new(new SameObject());

    sealed class SameObject : IEqualityComparer<T>
    {
        public bool Equals(T? a, T? b) => ReferenceEquals(a, b);
        /// <summary>
        /// Identity hash, to agree with ReferenceEquals rather than any hash the object type
        /// defines.
        /// </summary>
        public int GetHashCode(T obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
    }

    public bool Add(T item)
    {
        // == null is Unity's check here, so a destroyed object is refused as well as a missing
        // one.
        if (item == null || !_index.Add(item))
        {
            return false;
        }
        _items.Add(item);
        return true;
    }

    public bool Remove(T item)
    {
        // is null, unlike Add, so a destroyed member can still be removed by reference.
        if (item is null)
        {
            return false;
        }
        var hadIt = _index.Remove(item);
        return _items.Remove(item) || hadIt;
    }
    public bool Contains(T item) => item is not null && _index.Contains(item);

    public void Clear()
    {
        _items.Clear();
        _index.Clear();
    }

    // Dropping them is the same question as counting them: which ones are gone. Doing that at most
    // every half second keeps the answer close while nothing is changing, without rebuilding a
    // list that was already right.
    const float SweepEvery = 0.5f;
    float _nextSweep;

    // Lets the next sweep run at once.
    public void AllowSweepNow() => _nextSweep = 0f;

    public bool Sweep(bool now = false)
    {
        // unscaledTime, not time: time stops while the game is paused, so a pause would stop the
        // sweep from running.
        var t = Time.unscaledTime;
        if (!now && t < _nextSweep)
        {
            return false;
        }
        // The next time is set before looking, so a clean sweep waits too: after a sweep at 10.0
        // s, any call before 10.5 s returns false unless now is true.
        _nextSweep = t + SweepEvery;

        var before = _items.Count;
        _items.RemoveAll(static x => x == null);
        // True only when something was removed; PrizeBoxes rebuilds its counts on that.
        if (_items.Count == before)
        {
            return false;
        }
        // Rebuilt so the set drops the removed members along with the list.
        _index.Clear();
        foreach (var x in _items)
        {
            _index.Add(x);
        }
        return true;
    }
}

// Whether one of the round's things has been handed in, is on the round's haul list, or sits in
// a cart.
//
// Every key here is the thing itself, compared by reference, for the reason the Registry's rosters
// give. Registry's HaulKey is the one place a number is used instead.
internal static class Haul
{
    // What the round's own haul list holds, with the objects each entry belongs to.
    static readonly HashSet<object> HaulList = new(ByReference.Instance);

    // Every part of every cart, so being in one is answered without walking the carts each time.
    static readonly HashSet<object> InCarts = new(ByReference.Instance);

    sealed class ByReference : IEqualityComparer<object>
    {
        public static readonly ByReference Instance = new();
        public bool Equals(object? a, object? b) => ReferenceEquals(a, b);
        public int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
    }

    public static void ReadHaulList()
    {
        // Cleared first, so with no RoundDirector every Listed answer is false.
        HaulList.Clear();
        // Read off the round's own list of what it is carrying.
        var carrying = RoundDirector.instance != null ? RoundDirector.instance.dollarHaulList : null;
        if (carrying is null)
        {
            return;
        }
        foreach (var g in carrying)
        {
            if (g != null)
            {
                Remember(HaulList, g);
            }
        }
    }

    // A thing's own part and its GameObject are two objects, and which one a list keeps differs
    // between the lists, so both are remembered.
    static void Remember(HashSet<object> set, object o)
    {
        set.Add(o);
        var owner = o as GameObject ?? (o as Component)?.gameObject;
        if (owner != null)
        {
            set.Add(owner);
        }
    }

    // By the thing itself rather than its network number, unlike Registry.HaulKey: one kept by
    // number is kept by another thing's number whenever the game reuses one.
    public static void ReadCarts()
    {
        // Rebuilt from scratch on each read, from both of each cart's lists.
        InCarts.Clear();
        foreach (var cart in World.CartList())
        {
            if (cart == null)
            {
                continue;
            }
            var loaded = cart.itemsInCart;
            if (loaded is not null)
            {
                foreach (var o in loaded)
                {
                    if (o is not null)
                    {
                        Remember(InCarts, o);
                    }
                }
            }
            // This list holds wrappers; their grab objects are what is remembered.
            var inside = cart.physGrabInCart != null ? cart.physGrabInCart.inCartObjects : null;
            if (inside is not null)
            {
                foreach (var co in inside)
                {
                    if (co?.physGrabObject != null)
                    {
                        Remember(InCarts, co.physGrabObject);
                    }
                }
            }
        }
    }

    public static bool Listed(ValuableObject v) => Find(HaulList, v);

    // Marked by the haul hooks, or on the round's own list.
    public static bool HandedIn(ValuableObject v) => Registry.InHaul.Contains(Registry.HaulKey(v)) || Listed(v);

    public static bool InCart(ValuableObject v) => Find(InCarts, v);

    // The thing may be held in the set as itself, its GameObject, its grab object or that one's
    // GameObject, so each is tried.
    static bool Find(HashSet<object> set, ValuableObject v)
    {
        if (v == null || set.Count == 0)
        {
            return false;
        }
        if (set.Contains(v) || (v.gameObject != null && set.Contains(v.gameObject)))
        {
            return true;
        }
        var p = v.physGrabObject;
        // is null rather than Unity's check, so a destroyed grab object can still match by
        // reference; only its GameObject is out of reach.
        if (p is null)
        {
            return false;
        }
        if (set.Contains(p))
        {
            return true;
        }
        var g = p != null ? p.gameObject : null;
        return g != null && set.Contains(g);
    }
}
