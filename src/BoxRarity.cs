/*
 * Builds a one-line rich-text summary of prize rarities. Text fills the shared Counts array
 * through Registry.PrizeRarities, then writes one coloured part for each non-zero slot. Colour
 * takes each part's colour from the game's cosmetic UI prefab, or from Fallback when that prefab
 * is missing.
 */
using System.Text;
using UnityEngine;

namespace HudWorld
{
    // The rarity of this level's cosmetic boxes.
    internal static class BoxRarity
    {
        private static readonly string[] Names = { "Common", "Uncommon", "Rare", "Legendary" };
        private static readonly Color[] Fallback =
        {
            new Color(0.85f, 0.85f, 0.85f),
            new Color(0.35f, 0.85f, 0.35f),
            new Color(0.30f, 0.60f, 1f),
            new Color(1f, 0.75f, 0.20f),
        };

        /// <summary>
        /// Five slots: slots 0 to 3 match Names and Fallback by index, and slot 4 is shown as
        /// Other. This array and Out are both static and reused on every call, so Clear must run
        /// before anything is appended.
        /// </summary>
        private static readonly int[] Counts = new int[5];
        private static readonly StringBuilder Out = new StringBuilder(128);

        // "3 Common / 1 Rare", each part in the game's own rarity colour.
        public static string Text()
        {
            Registry.PrizeRarities(Counts);

            Out.Clear();
            // Example: counts {3, 0, 1, 0, 2} give "3 Common / 1 Rare / 2 Other", with each part
            // wrapped in its own color tag. All zeros give an empty string.
            for (int i = 0; i < 4; i++)
            {
                if (Counts[i] <= 0) continue;
                if (Out.Length > 0) Out.Append(" / ");
                Out.Append("<color=#").Append(ColorUtility.ToHtmlStringRGB(Colour(i))).Append('>')
                    .Append(Counts[i]).Append(' ').Append(Names[i]).Append("</color>");
            }

            if (Counts[4] > 0)
            {
                if (Out.Length > 0) Out.Append(" / ");
                Out.Append("<color=#").Append(ColorUtility.ToHtmlStringRGB(Color.white)).Append('>')
                    .Append(Counts[4]).Append(" Other</color>");
            }

            return Out.ToString();
        }

        private static Color Colour(int rarity)
        {
            try
            {
                var ui = CosmeticWorldObjectUI.instance;
                var element = ui != null && ui.elementPrefab != null
                    ? ui.elementPrefab.GetComponent<CosmeticWorldObjectUIElement>() : null;
                if (element != null)
                {
                    // Slot 3 is labelled Legendary but takes the prefab's colorUltraRare. Any
                    // exception, or a missing instance or prefab, falls through to Fallback.
                    Color c = rarity switch
                    {
                        0 => element.colorCommon,
                        1 => element.colorUncommon,
                        2 => element.colorRare,
                        _ => element.colorUltraRare,
                    };
                    c.a = 1f;
                    return c;
                }
            }
            catch { }
            return Fallback[rarity];
        }
    }
}
