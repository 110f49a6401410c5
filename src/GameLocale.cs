/*
 * Finds the English text for a localized asset's string reference, whatever language the game is
 * set to. English() rejects null or empty references, gets a locale from FindEnglish, and queries
 * the string database using the project's fallback settings. It treats blank text and text
 * beginning "No translation found" as missing. FindEnglish keeps the locale once one is found, but
 * while none is found it rescans at most once every five seconds. Any exception returns null and
 * is logged only the first time.
 */
using System;
using System.Collections.Generic;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

namespace HudWorld
{
    /// <summary>
    /// Looks up the English text behind a game asset's localized string
    /// reference, whatever language the game is currently set to.
    /// </summary>
    internal static class GameLocale
    {
        private static Locale _english;
        /// <summary>
        /// Starting at -100 lets the first call pass the five-second check at once.
        /// </summary>
        private static float _lookedAt = -100f;
        private static bool _failedOnce;

        internal static string English(LocalizedAsset asset)
        {
            if (asset == null)
                return null;

            try
            {
                LocalizedString reference = asset.stringReference;
                if (reference == null || reference.IsEmpty)
                    return null;
                Locale locale = FindEnglish();
                if (locale == null)
                    return null;

                string text = LocalizationSettings.StringDatabase.GetLocalizedString(
                    reference.TableReference, reference.TableEntryReference,
                    locale, FallbackBehavior.UseProjectSettings);
                if (string.IsNullOrWhiteSpace(text) ||
                    text.StartsWith("No translation found", StringComparison.OrdinalIgnoreCase))
                    return null;
                return text.Trim();
            }
            catch (Exception e)
            {
                // Only the first failure is logged, so a lookup that fails on every frame does not
                // flood the log.
                if (!_failedOnce)
                {
                    _failedOnce = true;
                    HudWorldPlugin.Log?.LogDebug("Game translation lookup unavailable: " +
                        e.GetType().Name + ": " + e.Message);
                }
                return null;
            }
        }

        private static Locale FindEnglish()
        {
            // The cached locale is never cleared, so the list is scanned only until a match is
            // found.
            if (_english != null)
                return _english;

            float now = UnityEngine.Time.realtimeSinceStartup;
            // For example, a scan that finds nothing at 10s makes a call at 12s return null. A
            // call at 15s scans again.
            if (now - _lookedAt < 5f)
                return null;
            _lookedAt = now;

            IList<Locale> locales = LocalizationSettings.AvailableLocales?.Locales;
            if (locales == null)
                return null;

            int bestRank = int.MaxValue;
            foreach (Locale locale in locales)
            {
                if (locale == null)
                    continue;
                string code = locale.Identifier.Code ?? string.Empty;
                // The code "en" ranks 0, "en-US" 1 and other "en…" codes such as "en-GB" 2. Any
                // other code is never chosen, and the strict comparison keeps the first locale of
                // a tied rank.
                int rank = string.Equals(code, "en", StringComparison.OrdinalIgnoreCase) ? 0 :
                           string.Equals(code, "en-US", StringComparison.OrdinalIgnoreCase) ? 1 :
                           code.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? 2 : int.MaxValue;
                if (rank < bestRank)
                {
                    bestRank = rank;
                    _english = locale;
                }
            }
            return _english;
        }
    }
}
