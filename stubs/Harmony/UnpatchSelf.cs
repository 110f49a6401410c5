// Stand-in for the one HarmonyX member the plug-in calls that Lib.Harmony lacks: UnpatchSelf, which
// removes only the patches made under the instance's own id. Lib.Harmony does the work.
using System;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>Removes every patch made under this instance's id, leaving other ids' patches.</summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            if (harmony == null) throw new ArgumentNullException(nameof(harmony));
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
