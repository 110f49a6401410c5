using System;
using System.Collections.Generic;
using UnityEngine.Localization;

namespace HudWorld
{
    // Live monster tally (local only). Keeps only enemies that still read as
    // real (non-null, scene-valid GameObject, not dead, spawn held) and can
    // break the count down per type. Per-instance names and ranks are cached
    // and dropped when the monster leaves or the registry sweeps it away.
    // Aliases collapse variant spellings to one readable name for ranking;
    // a type without a rank sorts after the ranked ones, alphabetically,
    // and still counts toward the total, so nothing hides.
    internal static class Monsters
    {
        // Display order by canonical type name; aliases fold a few variant
        // spellings in by canonical name.
        private static readonly Dictionary<string, int> Rank = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["Apex Predator"] = 10, ["Bang"] = 11, ["Gnome"] = 12, ["Peeper"] = 13,
            ["Shadow Child"] = 14, ["Spewer"] = 15, ["Tick"] = 16,
            ["Bella"] = 17, ["Birthday Boy"] = 18, ["Elsa"] = 19, ["Animal"] = 20,
            ["Bowtie"] = 21, ["Head Grabber"] = 22, ["Heart Hugger"] = 23,
            ["Mentalist"] = 24, ["Oogly"] = 25, ["Rugrat"] = 26, ["Upscream"] = 27,
            ["Head"] = 30, ["Hidden"] = 31, ["Hunter"] = 32, ["Loom"] = 33,
            ["Reaper"] = 34, ["Robe"] = 35, ["Slow Mouth"] = 36, ["Slow Walker"] = 37, ["Trudge"] = 38,
            ["Cleanup Crew"] = 39,
            ["Beamer"] = 40, ["Gambit"] = 41,
        };
        /// <summary>
        /// Sits above every value in Rank (highest is 41), so unranked types sort after all ranked
        /// ones and fall back to the alphabetical tiebreak.
        /// </summary>
        private const int NoRank = 999;
        /// <summary>
        /// Applied top to bottom, each pair replacing every case-insensitive hit, so later pairs
        /// see the output of earlier ones. Example: "Enemy Runner(Clone)" loses "(Clone)", then
        /// "Enemy ", then "Runner" becomes "Reaper", rank 34. No search string may be empty, or
        /// SwapAll never advances.
        /// </summary>
        private static readonly string[][] Aliases =
        {
            new[] { "Enemy ", "" },
            new[] { "Peeper Ceiling Eye", "Peeper" }, new[] { "Headgrab", "Head Grabber" },
            new[] { "Headman", "Head" }, new[] { "Bomb Thrower", "Cleanup Crew" },
            new[] { "Banger", "Bang" }, new[] { "Runner", "Reaper" },
            new[] { "Clown", "Beamer" }, new[] { "Chef", "Cleanup Crew" },
            new[] { "Frog", "Cleanup Crew" }, new[] { "Tumbler", "Cleanup Crew" },
            new[] { "Huntsman", "Hunter" },
        };

        /// <summary>
        /// Keyed by Unity instance ID. Entries leave on MonsterGone or in DropMissing, so IDs the
        /// registry no longer holds do not pile up.
        /// </summary>
        private static readonly Dictionary<int, string> NameOf = new Dictionary<int, string>();
        private static readonly Dictionary<int, int> RankOf = new Dictionary<int, int>();
        /// <summary>
        /// Keyed by the exact raw sort name (case-sensitive), so every instance of a type shares
        /// one lookup. Only Forget clears it.
        /// </summary>
        private static readonly Dictionary<string, int> RankOfRaw = new Dictionary<string, int>();
        private static readonly List<Enemy> Counted = new List<Enemy>();
        private static readonly Dictionary<string, int> PerType = new Dictionary<string, int>();
        private static readonly Dictionary<string, int> TypeRank = new Dictionary<string, int>();
        private static readonly List<KeyValuePair<string, int>> Ordered = new List<KeyValuePair<string, int>>();

        static Monsters()
        {
            // Subscribed once, on first use of the class, so per-instance entries drop as soon as
            // the registry reports a monster gone.
            Registry.MonsterGone += gone =>
            {
                int id = gone.GetInstanceID();
                NameOf.Remove(id);
                RankOf.Remove(id);
            };
        }

        /// <summary>
        /// The same list object on every call, emptied and refilled by each Survey. Callers read
        /// it, not keep it.
        /// </summary>
        public static List<KeyValuePair<string, int>> Breakdown { get { return Ordered; } }
        public static int Total { get { return Counted.Count; } }

        public static void Survey(bool needed, bool perType)
        {
            // Cleared before the needed check, so a skipped survey leaves Total at 0 and Breakdown
            // empty rather than stale.
            Counted.Clear();
            PerType.Clear();
            TypeRank.Clear();
            Ordered.Clear();

            if (!needed)
            {
                return;
            }

            // After a registry sweep, cached names and ranks for instances it dropped are removed
            // too.
            if (Registry.Monsters.Sweep(false))
            {
                DropMissing();
            }

            foreach (Enemy enemy in Registry.Monsters.Items)
            {
                if (Countable(enemy))
                {
                    Counted.Add(enemy);
                }
            }

            if (!perType)
            {
                return;
            }

            foreach (Enemy enemy in Counted)
            {
                string name = Name(enemy);
                // A blank name only leaves the per-type breakdown; the monster is still in Total.
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                int seen;
                PerType.TryGetValue(name, out seen);
                PerType[name] = seen + 1;

                // Display name and rank come from different sources, so several instances can
                // share a name with different ranks. The lowest rank wins for the row.
                int rank = RankFor(enemy);
                int best;
                if (!TypeRank.TryGetValue(name, out best) || rank < best)
                {
                    TypeRank[name] = rank;
                }
            }

            // Sorted by rank, then ordinal name. Example: Bang (11) before Tick (16); two unranked
            // names at 999 read "Alpha" before "Zed".
            Ordered.AddRange(PerType);
            Ordered.Sort(delegate(KeyValuePair<string, int> a, KeyValuePair<string, int> b)
            {
                int ra;
                int rnA = TypeRank.TryGetValue(a.Key, out ra) ? ra : int.MaxValue;
                int rb;
                int rnB = TypeRank.TryGetValue(b.Key, out rb) ? rb : int.MaxValue;
                int cmp = rnA.CompareTo(rnB);
                return cmp != 0 ? cmp : string.CompareOrdinal(a.Key, b.Key);
            });
        }

        /// <summary>
        /// Drops the caches only; the last survey's counts stay until the next Survey.
        /// </summary>
        public static void Forget()
        {
            NameOf.Clear();
            RankOf.Clear();
            RankOfRaw.Clear();
        }

        // False when the GameObject is gone or outside a valid scene, when
        // the monster is dead, or when its parent has not spawned it.
        private static bool Countable(Enemy e)
        {
            // Unity's overloaded == also treats destroyed objects as null here.
            if (e == null || e.gameObject == null || !e.gameObject.scene.IsValid())
            {
                return false;
            }
            if (e.Health != null && e.Health.dead)
            {
                return false;
            }
            // An enemy with no parent has no spawn state to check and counts.
            return e.EnemyParent == null || e.EnemyParent.Spawned;
        }

        private static string Name(Enemy e)
        {
            int id = e.GetInstanceID();
            string cached;
            if (NameOf.TryGetValue(id, out cached))
            {
                return cached;
            }

            string name;
            string raw;
            if (e.EnemyParent != null && GameName(e.EnemyParent, out raw))
            {
                name = MonsterNames.Clean(raw);
            }
            else if (!string.IsNullOrWhiteSpace(e.Type.ToString()))
            {
                name = MonsterNames.Clean(e.Type.ToString().Trim());
            }
            else if (!string.IsNullOrWhiteSpace(e.name))
            {
                name = MonsterNames.Clean(e.name.Replace("(Clone)", string.Empty).Trim());
            }
            else
            {
                name = "Unknown Enemy";
            }

            // Cached even when it fell back to "Unknown Enemy", so an instance keeps its first
            // name until it leaves or Forget runs.
            NameOf[id] = name;
            return name;
        }

        // The game's own label: EnemyParent.enemyName, else its localized
        // name. Placeholder names do not count; a parent without a usable
        // name falls through to the Type / object name.
        private static bool GameName(EnemyParent parent, out string name)
        {
            // Assigned up front so every false return still hands back a non-null string.
            name = string.Empty;
            if (!Placeholder(parent.enemyName))
            {
                name = parent.enemyName.Trim();
                return true;
            }

            LocalizedAsset asset = parent.enemyNameLocalized;
            if (asset == null)
            {
                return false;
            }

            try
            {
                // English text first, the current locale as fallback.
                string text = GameLocale.English(asset) ?? asset.GetLocalizedString(null);
                // Also rejects a null lookup result, since Placeholder treats null as a
                // placeholder.
                if (!Placeholder(text))
                {
                    name = text.Trim();
                    return true;
                }
            }
            catch
            {
                // One odd localized string should not hide the row or break
                // the mod; Type/object name covers the fallback.
            }

            return false;
        }

        private static bool Placeholder(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return true;
            }

            // Matched after trimming and ignoring case, so " enemy " counts as a placeholder too.
            string text = name.Trim();
            return string.Equals(text, "ENM", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "Enemy", StringComparison.OrdinalIgnoreCase);
        }

        // Display order for a monster: the readable name through Canonical,
        // unranked names NoRank (sorted alphabetically at the bottom).
        // Cached per InstanceID/name-source and dropped as monsters leave.
        private static int RankFor(Enemy e)
        {
            int id = e.GetInstanceID();
            int cached;
            if (RankOf.TryGetValue(id, out cached))
            {
                return cached;
            }

            string raw = SortName(e);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return NoRank;
            }

            int rank;
            if (!RankOfRaw.TryGetValue(raw, out rank))
            {
                int value;
                rank = Rank.TryGetValue(Canonical(raw), out value) ? value : NoRank;
                RankOfRaw[raw] = rank;
            }

            // Cached per instance, so later changes to the name source do not re-rank a monster
            // already seen.
            RankOf[id] = rank;
            return rank;
        }

        // The game's own name first, then the enemy's type, then the
        // object name.
        private static string SortName(Enemy e)
        {
            try
            {
                string name;
                if (e.EnemyParent != null && GameName(e.EnemyParent, out name))
                {
                    return name;
                }
            }
            catch
            {
                // Sorting should not break when a field is missing.
            }

            // The enemy's type, which is what Name shows when the parent gives no usable name.
            string type = e.Type.ToString();
            if (!string.IsNullOrWhiteSpace(type))
            {
                return type.Replace("(Clone)", string.Empty).Trim();
            }

            return string.IsNullOrWhiteSpace(e.name) ? string.Empty : e.name.Replace("(Clone)", string.Empty).Trim();
        }

        private static string Canonical(string raw)
        {
            string text = raw.Replace("(Clone)", string.Empty).Trim();
            foreach (string[] pair in Aliases)
            {
                text = SwapAll(text, pair[0], pair[1]);
            }
            return text.Trim();
        }

        private static string SwapAll(string text, string find, string with)
        {
            int at = text.IndexOf(find, StringComparison.OrdinalIgnoreCase);
            while (at >= 0)
            {
                text = text.Remove(at, find.Length).Insert(at, with);
                // The search resumes after the inserted text, so a replacement that contains its
                // own search text cannot loop.
                at = text.IndexOf(find, at + with.Length, StringComparison.OrdinalIgnoreCase);
            }
            return text;
        }

        // Drops name/rank entries for enemies the Registry no longer holds,
        // so long-running sessions stay bounded.
        private static void DropMissing()
        {
            // IDs the registry still holds; anything cached outside this set is dropped.
            HashSet<int> present = new HashSet<int>();
            foreach (Enemy enemy in Registry.Monsters.Items)
            {
                if (enemy != null)
                {
                    present.Add(enemy.GetInstanceID());
                }
            }

            // Keys are copied first because removing from a Dictionary while enumerating it
            // throws.
            foreach (int id in new List<int>(NameOf.Keys))
            {
                if (!present.Contains(id))
                {
                    NameOf.Remove(id);
                }
            }

            foreach (int id in new List<int>(RankOf.Keys))
            {
                if (!present.Contains(id))
                {
                    RankOf.Remove(id);
                }
            }
        }
    }
}
