using System;
using HarmonyLib;

namespace HudWorld
{
    // Stops the native teammate names while this mod's teammate tags are on, so the two do not
    // show at once. The native updates are patched with prefixes; returning false skips the
    // original update for that frame.
    //
    // The native label is hidden rather than destroyed, and only while the teammate tags are on.
    internal static class NameMute
    {
        private static Harmony _harmony;

        public static void Install()
        {
            try
            {
                // A separate id lets UnpatchSelf remove only these two patches.
                _harmony = new Harmony(HudWorldPlugin.Guid + ".names");
                Skip(typeof(PlayerNameChecker), "Update", "CheckerUpdate");
                Skip(typeof(WorldSpaceUIPlayerName), "Update", "LabelUpdate");
                HudWorldPlugin.Log.LogInfo("Native teammate name display suppression patched.");
            }
            catch (Exception exc)
            {
                // On failure the native names keep showing and the rest of the mod carries on.
                HudWorldPlugin.Log.LogWarning("Failed to patch native name display: " + exc);
            }
        }

        public static void Uninstall()
        {
            _harmony?.UnpatchSelf();
            _harmony = null;
        }

        private static void Skip(Type type, string method, string hook)
        {
            var original = AccessTools.Method(type, method);
            var prefix = AccessTools.Method(typeof(NameMute), hook);
            if (original == null || prefix == null)
            {
                HudWorldPlugin.Log.LogWarning(
                    "Failed to find native name patch target: " + type.Name + "." + method);
                return;
            }

            _harmony.Patch(original, prefix: new HarmonyMethod(prefix));
        }

        // Only while the mod is on, a run is in progress and the teammate tags are enabled.
        private static bool Muted
        {
            get
            {
                var s = HudWorldPlugin.Options;
                return s != null && s.Enabled.Value && Session.SafeInRun
                    && s.MatesOn != null && s.MatesOn.Value;
            }
        }

        private static bool CheckerUpdate()
        {
            // While muted, returning false skips the native checker's Update.
            return !Muted;
        }

        // Keeps the element but makes its text invisible and skips the native update.
        private static bool LabelUpdate(WorldSpaceUIPlayerName __instance)
        {
            if (!Muted)
            {
                return true;
            }

            // Without an avatar the native update runs unchanged.
            if (__instance == null || __instance.playerAvatar == null)
            {
                return true;
            }

            if (__instance.text != null)
            {
                // Fully transparent, no markup, and no time left to show the name.
                var c = __instance.text.color;
                c.a = 0f;
                __instance.text.color = c;
                __instance.text.richText = false;
                __instance.showTimer = 0f;
            }

            return false;
        }
    }
}
