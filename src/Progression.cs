using System.Collections.Generic;
using UnityEngine;

namespace HudWorld;

/// <summary>How much of the level's value has been hauled and how much is still left.</summary>
internal static class Progression
{
    /// <summary>The current value of the priced valuables, each haul counted once, that are
    /// neither handed in nor in a cart.</summary>
    public static float Uncollected(List<ValuableObject> live)
    {
        float left = 0f;
        if (live == null) return 0f;

        // The first valuable seen with a haul key decides for all of them. Later ones with that
        // key are skipped even when the first was handed in or is in a cart.
        HashSet<int> counted = new HashSet<int>();
        foreach (ValuableObject v in live)
        {
            if (v == null || !Ledger.Priced(v)) continue;
            if (!counted.Add(Registry.HaulKey(v))) continue;
            if (Haul.HandedIn(v) || Haul.InCart(v)) continue;
            left += Ledger.Now(v);
        }
        return left;
    }

    /// <summary>The share of the start value that no longer lies untouched, in whole percent.
    /// The map value stands in when no valuable is priced.</summary>
    public static int Percent(List<ValuableObject> live, float mapValue, float startValue,
        out float untouched, out bool measured)
    {
        untouched = 0f;
        measured = false;
        // A start value of zero or below gives 0 and avoids dividing by it.
        if (startValue <= 0f) return 0;

        if (live != null)
        {
            foreach (ValuableObject v in live)
            {
                if (!Ledger.Priced(v)) continue;
                measured = true;
                if (Haul.Listed(v) || Haul.InCart(v)) continue;
                untouched += Ledger.Now(v);
            }
        }

        // Example: 3000 untouched of a 4000 start is 75, so the result is 25. The clamp covers
        // untouched above start.
        float pct = Mathf.Clamp((measured ? untouched : mapValue) / startValue * 100f, 0f, 100f);
        return Mathf.Clamp(Mathf.FloorToInt(100f - pct), 0, 100);
    }
}
