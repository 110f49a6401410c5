using System.Globalization;
using UnityEngine;

namespace HudWorld;

/// <summary>Money as it reads on screen: whole dollars with US thousands grouping.</summary>
internal static class Money
{
    /// <summary>
    /// Example: 1234.6 reads as "$1,235".
    /// </summary>
    public static string Format(float value) =>
        "$" + Mathf.RoundToInt(value).ToString("N0", Dollars);

    /// <summary>Clears the haul list and the ledger.</summary>
    public static void Reset()
    {
        Registry.InHaul.Clear();
        Ledger.Forget();
    }

    /// <summary>
    /// A fixed culture keeps the grouping the same whatever the player's locale.
    /// </summary>
    private static readonly CultureInfo Dollars = CultureInfo.GetCultureInfo("en-US");
}
