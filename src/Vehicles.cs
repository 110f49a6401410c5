/*
 * Builds on-screen tags for rideable vehicles held by the registry, and counts them. Tick runs
 * each frame: when tags are not wanted it clears them through Stale, and otherwise it rebuilds at
 * most every 0.15 s. Build measures each vehicle's distance from World.Origin and gives it a
 * number on first sight, stored by instance id. Those numbers reset when the level number changes
 * or when the registry sweep returns true. Tag objects come from a growing pool and are reused
 * across builds, so the list from Labels is overwritten on every rebuild.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HudWorld
{
    // Ride tags: role and number ("Scout1", "Hauler2") with the distance,
    // number assigned per level in order of first sight. One cheap transform
    // read per tagged vehicle. A stop clears the shown tags; a level change
    // or registry sweep forgets assigned numbers.
    internal sealed class RideTag
    {
        public string Name;
        public float Distance;
        public int Meters;
        public string Color; // occupied green, empty yellow
        public Vector3 LabelAt; // half a metre below the vehicle's pivot

        public string Plain(bool meters)
        {
            return Name + (meters ? " " + Meters + "m" : string.Empty);
        }
    }

    internal static class Vehicles
    {
        /// <summary>
        /// Maps a vehicle's instance id to its number; _next is the next number to hand out and
        /// _numbersLevel is the level those numbers belong to.
        /// </summary>
        private static readonly Dictionary<int, int> Numbers = new Dictionary<int, int>();
        private static int _next = 1;
        private static int _numbersLevel = -1;
        private static readonly List<RideTag> Shown = new List<RideTag>();
        private static readonly List<RideTag> Pool = new List<RideTag>();
        /// <summary>
        /// _fresh means Shown holds a recent build; _since adds up the seconds since that build.
        /// </summary>
        private static bool _fresh;
        private static float _since;

        public static List<RideTag> Labels { get { return Shown; } }

        static Vehicles()
        {
            // A registry change marks the tags stale, so the next wanted Tick rebuilds at once
            // instead of waiting out the 0.15 s.
            Registry.VehiclesChanged += Stale;
        }

        /// <summary>
        /// Ignores the ride settings: every active vehicle counts, split by the racing flag.
        /// </summary>
        public static void Count(out int karts, out int cargo)
        {
            karts = 0;
            cargo = 0;
            foreach (ItemVehicle v in Registry.Vehicles.Items)
            {
                if (v == null || v.gameObject == null || !v.gameObject.activeInHierarchy)
                {
                    continue;
                }
                if (v.isRacingVehicle) karts++; else cargo++;
            }
        }

        public static void Tick(bool wanted, Settings s)
        {
            if (!wanted)
            {
                // Clears only when there is something shown or pending.
                if (_fresh || Shown.Count > 0 || _since > 0f)
                {
                    Stale(); // keep _next: the per-level numbers hold
                }
                return;
            }
            if (Registry.Vehicles.Sweep(false))
            {
                Numbers.Clear();
                _next = 1;
                _fresh = false;
            }
            // At 60 fps deltaTime is about 0.0167 s, so a rebuild lands roughly every ninth frame.
            _since += Time.deltaTime;
            // Positions refresh at most every 0.15s.
            if (_fresh && _since < 0.15f)
            {
                return;
            }
            _since = 0f;
            Build(s);
            _fresh = true;
        }

        public static void Stale()
        {
            _since = 0f;
            _fresh = false;
            Shown.Clear();
        }

        private static void Build(Settings s)
        {
            Shown.Clear();
            Vector3 origin;
            // With no origin, Shown stays empty, yet Tick still marks it fresh, so nothing is
            // retried for 0.15 s.
            if (!World.Origin(out origin))
            {
                return;
            }
            int level = Session.LevelNumber;
            if (level != _numbersLevel)
            {
                _numbersLevel = level;
                Numbers.Clear();
                _next = 1;
            }
            foreach (ItemVehicle v in Registry.Vehicles.Items)
            {
                if (!Wanted(v, s))
                {
                    continue;
                }
                bool racer = v.isRacingVehicle;
                Vector3 at = v.transform.position;
                float distance = (origin - at).magnitude;
                int id = v.GetInstanceID();
                int number;
                if (!Numbers.TryGetValue(id, out number))
                {
                    // One counter serves both kinds, so numbers never repeat within a level: a
                    // kart seen first becomes Scout1 and a cargo vehicle seen next becomes
                    // Hauler2.
                    number = _next++;
                    Numbers[id] = number;
                }
                while (Pool.Count <= Shown.Count)
                {
                    Pool.Add(new RideTag());
                }
                RideTag tag = Pool[Shown.Count];
                tag.Name = (racer ? "Scout" : "Hauler") + number;
                tag.Distance = distance;
                tag.Meters = Mathf.RoundToInt(distance);
                tag.Color = Occupied(v) ? "44ff66" : "ffd84d";
                tag.LabelAt = at + Vector3.up * -0.5f;
                Shown.Add(tag);
            }
        }

        private static bool Wanted(ItemVehicle v, Settings s)
        {
            // RidesOn gates every vehicle, and the kart and cargo settings then filter by kind.
            if (v == null || v.gameObject == null || !v.gameObject.activeInHierarchy || !s.RidesOn.Value)
            {
                return false;
            }
            return v.isRacingVehicle ? s.RidesKart.Value : s.RidesCargo.Value;
        }

        private static bool Occupied(ItemVehicle v)
        {
            // A single seat with a seated player marks the vehicle occupied; a missing seat array
            // counts as empty.
            ItemVehicle.VehicleSeat[] seats = v.seats;
            if (seats == null)
            {
                return false;
            }
            foreach (ItemVehicle.VehicleSeat seat in seats)
            {
                if (seat != null && seat.seatedPlayer != null)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
