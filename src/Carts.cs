using System;
using System.Collections.Generic;
using UnityEngine;

namespace HudWorld;

/// <summary>One cart's tag, in the order the numbers were handed out in.</summary>
internal sealed class CartTag
{
    public string Name;
    public int Number;
    public bool Small;

    /// <summary>
    /// A player has their hands on it right now: holding, pushing or pulling it.
    /// </summary>
    public bool Pushed;
    public float Distance;
    public int Meters;
    public string Color;
    public Vector3 LabelAt;

    /// <summary>
    /// The name and, when asked, the distance in metres, with no marks around them.
    /// </summary>
    public string Plain(bool meters) =>
        " " + Name + (meters ? " " + Meters + "m" : string.Empty);
}

/// <summary>Tags for the level's carts. Big and small carts are numbered in separate
/// sequences, by position, the first time they are seen in a level.</summary>
internal static class Carts
{
    /// <summary>
    /// Only renderers and colliders whose centres lie within 4 units horizontally of the cart count
    /// toward its bounds.
    /// </summary>
    private const float Reach = 4f;

    private static readonly Dictionary<int, int> BigNumbers = new Dictionary<int, int>();
    private static readonly Dictionary<int, int> SmallNumbers = new Dictionary<int, int>();

    /// <summary>Whether each cart is small, read once. Cleared with the numbers.</summary>
    private static readonly Dictionary<int, bool> SmallKind = new Dictionary<int, bool>();

    /// <summary>The cart's own components, resolved once; the cart reference identifies the
    /// object so a reused id cannot answer with another cart's parts.</summary>
    private struct Parts
    {
        public PhysGrabCart Cart;
        public PhysGrabObject Body;
        public ItemEquippable Equip;
    }

    private static readonly Dictionary<int, Parts> PartsOf = new Dictionary<int, Parts>();

    private static int _nextBig = 1;
    private static int _nextSmall = 1;
    /// <summary>
    /// -1 makes the first Build reset the numbering for whatever level is current.
    /// </summary>
    private static int _numbersLevel = -1;

    /// <summary>The labels as last built.</summary>
    private static readonly List<CartTag> Shown = new List<CartTag>();

    public static List<CartTag> Labels => Shown;

    /// <summary>Tags reused across builds, one per shown label.</summary>
    private static readonly List<CartTag> Pool = new List<CartTag>();

    /// <summary>
    /// Any change the registry reports about carts drops the labels, and the next tick rebuilds
    /// them.
    /// </summary>
    static Carts() => Registry.CartsChanged += Stale;

    private struct Lift
    {
        /// <summary>The measured offset, relative to the middle.</summary>
        public float Y;

        /// <summary>The time it was measured at.</summary>
        public float At;
    }

    /// <summary>
    /// How long a measured lift is kept before it is measured again.
    /// </summary>
    private const float LiftHold = 0.6f;

    /// <summary>Per cart instance.</summary>
    private static readonly Dictionary<int, Lift> Lifts = new Dictionary<int, Lift>();

    private static readonly List<PhysGrabCart> Picked = new List<PhysGrabCart>();

    /// <summary>
    /// While _fresh is false the next wanted tick rebuilds whatever the timer says.
    /// </summary>
    private static bool _fresh;
    private static float _since;

    /// <summary>Whether the cart is a small one, read once per cart and cached until the
    /// numbers are cleared.</summary>
    public static bool Small(PhysGrabCart c)
    {
        if (c == null) return false;
        int id = c.GetInstanceID();
        // The kind is read once, so a later change to isSmallCart goes unseen until the cache is
        // cleared.
        if (!SmallKind.TryGetValue(id, out bool small))
        {
            small = c.isSmallCart;
            SmallKind[id] = small;
        }
        return small;
    }

    /// <summary>
    /// Whether a cart still counts: it has not gone, and it is not small and back in its slot.
    /// </summary>
    public static bool Countable(PhysGrabCart c)
    {
        if (c == null || c.gameObject == null
            || !c.gameObject.scene.IsValid() || !c.gameObject.activeInHierarchy) return false;
        // Only small carts can be dropped for being stowed. A big cart counts whatever its item
        // state.
        return !Small(c) || !Stowed(c);
    }

    /// <summary>Counts the countable big and small carts of <see cref="World.CartList"/>.</summary>
    public static void Count(out int big, out int small)
    {
        big = 0;
        small = 0;
        foreach (PhysGrabCart cart in World.CartList())
        {
            if (cart == null || !Countable(cart)) continue;
            if (Small(cart)) small++; else big++;
        }
    }

    /// <summary>A cart is wanted while carts are on and its own kind is switched on.</summary>
    private static bool Wanted(PhysGrabCart c, Settings s)
    {
        if (!s.CartsOn.Value) return false;
        return Small(c) ? s.CartsSmall.Value : s.CartsBig.Value;
    }

    /// <summary>
    /// Rebuilds the labels every 0.15 seconds, and at once when they have gone stale. While
    /// not wanted the labels are dropped.
    /// </summary>
    public static void Tick(bool wanted, Settings s)
    {
        if (!wanted)
        {
            // Stale runs only when there is something to drop, not on every unwanted tick.
            if (_fresh || Shown.Count > 0 || _since > 0f) Stale();
            return;
        }

        _since += Time.deltaTime;
        // At 60 frames a second, 0.15 s means a rebuild about every 9 frames.
        if (_fresh && _since < 0.15f) return;
        _since = 0f;

        Build(s);
        _fresh = true;
    }

    /// <summary>Invalidates the built label set so the next tick rebuilds it from the current carts.</summary>
    public static void Stale()
    {
        _since = 0f;
        _fresh = false;
        Shown.Clear();
    }

    /// <summary>
    /// Drops what was kept for the last level: the numbers, the cart kinds, the lifts, the
    /// cached parts and the cached bounds.
    /// </summary>
    public static void Forget()
    {
        BigNumbers.Clear();
        SmallNumbers.Clear();
        SmallKind.Clear();
        Lifts.Clear();
        PartsOf.Clear();
        Bounds3.Forget();
        _nextBig = 1;
        _nextSmall = 1;
        _numbersLevel = -1;
    }

    private static void Build(Settings s)
    {
        Shown.Clear();
        // With no origin the labels stay empty, and Tick still marks them fresh, so the retry
        // waits one interval.
        if (!World.Origin(out Vector3 origin)) return;

        List<PhysGrabCart> carts = World.CartList();
        if (carts.Count == 0) return;

        int level = Session.LevelNumber;
        // The numbers restart at 1 for each new level even without Forget. Lifts and cached parts
        // are kept.
        if (level != _numbersLevel)
        {
            _numbersLevel = level;
            BigNumbers.Clear();
            SmallNumbers.Clear();
            SmallKind.Clear();
            _nextBig = 1;
            _nextSmall = 1;
        }

        Picked.Clear();
        foreach (PhysGrabCart cart in carts)
        {
            if (!Countable(cart) || !Wanted(cart, s)) continue;
            Picked.Add(cart);
        }

        // Big and small carts draw from separate counters, so both kinds can have a number 1.
        NumberNewOnes(false, BigNumbers, ref _nextBig);
        NumberNewOnes(true, SmallNumbers, ref _nextSmall);

        // The grabber list is fetched only when some cart will be labelled.
        List<PhysGrabber> grabbers = Picked.Count == 0 ? null : World.Grabbers();
        foreach (PhysGrabCart cart in Picked)
        {
            bool small = Small(cart);
            Vector3 middle = Middle(cart);
            float distance = Vector3.Distance(origin, middle);
            bool pushed = Moving(cart, grabbers);
            int number = Number(cart, small);

            while (Pool.Count <= Shown.Count) Pool.Add(new CartTag());
            CartTag tag = Pool[Shown.Count];
            tag.Number = number;
            tag.Small = small;
            // No space before the number, for example "Cart3" or "Small Cart2". Plain adds the
            // leading space.
            tag.Name = (small ? "Small Cart" : "Cart") + number;
            tag.Pushed = pushed;
            // Colours are hex digits with no leading '#'.
            tag.Color = pushed ? "44ff66" : "ffd84d";
            tag.Distance = distance;
            tag.Meters = Mathf.RoundToInt(distance);
            // The lift is the bottom of the bounds less the middle, so the label sits at the
            // cart's base height.
            tag.LabelAt = middle + Vector3.up * LabelLift(cart, middle);
            Shown.Add(tag);
        }

        // Sorted by kind and then number.
        Shown.Sort((a, b) =>
        {
            if (ReferenceEquals(a, b)) return 0;
            // false sorts before true, so big carts come first.
            int kind = a.Small.CompareTo(b.Small);
            return kind != 0 ? kind : a.Number.CompareTo(b.Number);
        });
    }

    /// <summary>Numbers every picked cart of one kind it has not seen before, ordered by
    /// position (x, then z, then id), so the numbering follows where the carts stand rather
    /// than which spawned first.</summary>
    private static void NumberNewOnes(bool small, Dictionary<int, int> numbers, ref int next)
    {
        // Example: new carts at x 2 and x -5 get the next two numbers in that order: -5 first,
        // then 2.
        List<KeyValuePair<int, Vector3>> place = new List<KeyValuePair<int, Vector3>>();
        foreach (PhysGrabCart cart in Picked)
        {
            if (cart == null || Small(cart) != small) continue;
            if (!numbers.ContainsKey(cart.GetInstanceID()))
                place.Add(new KeyValuePair<int, Vector3>(cart.GetInstanceID(), Middle(cart)));
        }
        // The id is the last tie-break, so equal positions still number the same way.
        place.Sort((a, b) =>
        {
            int byX = a.Value.x.CompareTo(b.Value.x);
            if (byX != 0) return byX;
            int byZ = a.Value.z.CompareTo(b.Value.z);
            return byZ != 0 ? byZ : a.Key.CompareTo(b.Key);
        });
        foreach (KeyValuePair<int, Vector3> entry in place)
        {
            numbers[entry.Key] = next++;
        }
    }

    private static int Number(PhysGrabCart c, bool small)
    {
        Dictionary<int, int> numbers = small ? SmallNumbers : BigNumbers;
        int id = c.GetInstanceID();
        if (!numbers.TryGetValue(id, out int n))
        {
            // NumberNewOnes has already numbered every picked cart. This only hands out a number
            // to a cart it did not see.
            n = small ? _nextSmall++ : _nextBig++;
            numbers[id] = n;
        }
        return n;
    }

    /// <summary>
    /// The cart's own physics body and equippable, cached by the cart's instance id and
    /// checked against the cart itself.
    /// </summary>
    private static Parts Of(PhysGrabCart c)
    {
        int id = c.GetInstanceID();
        // The reference check makes a reused id for another cart resolve its parts afresh.
        if (PartsOf.TryGetValue(id, out Parts parts) && parts.Cart == c) return parts;

        parts = new Parts
        {
            Cart = c,
            Body = c.physGrabObject != null ? c.physGrabObject : c.GetComponent<PhysGrabObject>(),
            Equip = c.itemEquippable != null ? c.itemEquippable : c.GetComponent<ItemEquippable>(),
        };
        PartsOf[id] = parts;
        return parts;
    }

    /// <summary>
    /// Away in the backpack. The cart's own item state is what decides it.
    /// </summary>
    private static bool Stowed(PhysGrabCart c)
    {
        ItemEquippable equip = Of(c).Equip;
        if (equip == null) return false;
        ItemEquippable.ItemState state = equip.currentState;
        // Transforming counts as stowed too, so a cart on its way into the backpack is not
        // labelled.
        return state == ItemEquippable.ItemState.Transforming
            || state == ItemEquippable.ItemState.InBackpack;
    }

    /// <summary>
    /// The middle of the cart's bounds, renderers first and colliders next, else the position
    /// of its body or of the cart.
    /// </summary>
    private static Vector3 Middle(PhysGrabCart c)
    {
        PhysGrabObject body = Of(c).Body;
        Vector3 at = body != null ? body.transform.position : c.transform.position;
        Component[] roots = { body, c };
        // Colliders are tried only when no renderer lies near.
        if (Bounds3.Around(roots, at, Reach, false, out Bounds box)) return box.center;
        if (Bounds3.Around(roots, at, Reach, true, out box)) return box.center;
        return at;
    }

    /// <summary>The offset from the middle to the bottom of the cart's bounds, measured again
    /// once the held one is older than <see cref="LiftHold"/>.</summary>
    private static float LabelLift(PhysGrabCart c, Vector3 middle)
    {
        int id = c.GetInstanceID();
        float now = Time.time;
        // A lift is reused for up to 0.6 s. The middle is fresh on every build, so the label still
        // follows the cart.
        if (Lifts.TryGetValue(id, out Lift held) && now - held.At <= LiftHold)
            return held.Y;

        Component body = Of(c).Body;
        Component[] roots = { c, body };

        float low = middle.y;
        if (Bounds3.Around(roots, middle, Reach, false, out Bounds box)
            || Bounds3.Around(roots, middle, Reach, true, out box))
            low = box.min.y;

        float lift = low - middle.y;

        Lifts[id] = new Lift { Y = lift, At = now };
        return lift;
    }

    /// <summary>
    /// A player holds the cart, it is being pushed or pulled, or a grabber has it.
    /// </summary>
    private static bool Moving(PhysGrabCart c, List<PhysGrabber> grabbers)
    {
        PhysGrabObject o = Of(c).Body;
        if (o == null) return false;

        // Only grabbers that are active and enabled count here.
        if (o.playerGrabbing != null)
            foreach (PhysGrabber g in o.playerGrabbing)
                if (Active(g)) return true;

        if (c.cartBeingPulled || c.currentState == PhysGrabCart.State.Pulling
            || c.currentState == PhysGrabCart.State.Pushing || o.grabbed) return true;

        // A last scan of all grabbers catches one holding this body that the body itself does not
        // list.
        if (grabbers != null)
            foreach (PhysGrabber g in grabbers)
                if (g != null && g.grabbedPhysGrabObject == o && (g.grabbed || g.isPushing || g.isPulling))
                    return true;

        return false;
    }

    private static bool Active(PhysGrabber g) =>
        g != null && g.isActiveAndEnabled;
}

/// <summary>Union of the renderers, and when asked the colliders, under some roots whose
/// centre lies within a horizontal reach of a point. The component lists are cached per root
/// object until forgotten.</summary>
internal static class Bounds3
{
    /// <summary>Renderers per root object.</summary>
    private static readonly Dictionary<int, Renderer[]> Looks = new Dictionary<int, Renderer[]>();

    /// <summary>Colliders per root object.</summary>
    private static readonly Dictionary<int, Collider[]> Shapes = new Dictionary<int, Collider[]>();

    public static void Forget()
    {
        Looks.Clear();
        Shapes.Clear();
    }

    /// <summary>
    /// The union of the enabled renderers, then the enabled colliders when asked, under the
    /// roots and near the point, each root object once. False when nothing was found.
    /// </summary>
    public static bool Around(Component[] roots, Vector3 near, float reach, bool withColliders,
        out Bounds result)
    {
        result = default;
        bool any = false;
        // The squared reach is compared with the squared distance, so no square root is needed: a
        // reach of 4 gives 16.
        float reach2 = reach * reach;

        Seen.Clear();
        foreach (Component root in roots)
        {
            if (root == null || root.gameObject == null
                || !root.gameObject.scene.IsValid()) continue;
            // A GameObject given twice, such as a body on the cart itself, is walked once.
            if (!Seen.Add(root.gameObject.GetInstanceID())) continue;

            foreach (Renderer look in LooksOf(root))
            {
                if (look == null || !look.enabled) continue;
                // Only horizontal distance is checked, and height is ignored.
                if (!Close(look.bounds, near, reach2)) continue;
                Grow(ref result, ref any, look.bounds);
            }

            if (!withColliders) continue;
            foreach (Collider box in ShapesOf(root))
            {
                if (box == null || !box.enabled) continue;
                if (!Close(box.bounds, near, reach2)) continue;
                Grow(ref result, ref any, box.bounds);
            }
        }
        Seen.Clear();

        return any;
    }

    /// <summary>Whether the bounds' centre lies within the horizontal reach of the point.</summary>
    private static bool Close(Bounds b, Vector3 p, float reach2)
    {
        float dx = b.center.x - p.x;
        float dz = b.center.z - p.z;
        return dx * dx + dz * dz <= reach2;
    }

    private static void Grow(ref Bounds b, ref bool any, Bounds add)
    {
        // The first bounds replace the default, so the world origin is never pulled into the
        // union.
        if (!any) { b = add; any = true; return; }
        b.Encapsulate(add);
    }

    private static Renderer[] LooksOf(Component root)
    {
        int id = root.gameObject.GetInstanceID();
        // Inactive children are left out at first lookup, and ones activated later are not seen
        // until Forget.
        if (!Looks.TryGetValue(id, out Renderer[] looks))
            Looks[id] = looks = root.GetComponentsInChildren<Renderer>(false)
                ?? Array.Empty<Renderer>();
        return looks;
    }

    private static Collider[] ShapesOf(Component root)
    {
        int id = root.gameObject.GetInstanceID();
        if (!Shapes.TryGetValue(id, out Collider[] shape))
            Shapes[id] = shape = root.GetComponentsInChildren<Collider>(false)
                ?? Array.Empty<Collider>();
        return shape;
    }

    /// <summary>Reused across calls so the walk does not allocate per label per tick.</summary>
    private static readonly HashSet<int> Seen = new HashSet<int>();
}
