using System;
using System.Reflection;
using UnityEngine;

namespace HudWorld
{
    // When Unity's Active Input Handling is set to "Input System Only",
    // UnityEngine.Input throws on every call. A mod that only calls
    // Input.GetKeyDown then loses its hotkey for the whole session.
    // So each key check tries the legacy API first and, the moment it
    // refuses, asks the new Input System directly.
    internal static class InputCompat
    {
        private static bool _legacyBroken;
        private static bool _newInitTried;
        private static bool _newErrorLogged;

        private static PropertyInfo _keyboardCurrent;
        private static PropertyInfo _keyboardIndexer;
        private static Type _keyEnum;

        internal static bool GetKeyDown(KeyCode key)
        {
            // KeyCode.None means no hotkey is bound, so it never counts as pressed.
            return key != KeyCode.None && Check(key, false);
        }

        private static bool Check(KeyCode key, bool held)
        {
            // Once the legacy API throws, it is never called again this session.
            if (!_legacyBroken)
            {
                try
                {
                    return held ? UnityEngine.Input.GetKey(key) : UnityEngine.Input.GetKeyDown(key);
                }
                catch (InvalidOperationException e)
                {
                    _legacyBroken = true;
                    HudWorldPlugin.Log?.LogInfo("Legacy input is off (" + e.Message +
                        "); using the new Input System for the panel key.");
                }
            }
            return NewInput(key, held);
        }

        // Keyboard.current[Key.X].wasPressedThisFrame, by reflection so this
        // file carries no dependency on Unity.InputSystem.dll at all.
        private static bool NewInput(KeyCode key, bool held)
        {
            try
            {
                // The reflection lookup runs once. If the types are missing, the warning appears
                // once and the cached properties stay null, so every later call returns false at
                // the null check below.
                if (!_newInitTried)
                {
                    _newInitTried = true;
                    Type keyboardType = Type.GetType(
                        "UnityEngine.InputSystem.Keyboard, Unity.InputSystem");
                    _keyEnum = Type.GetType(
                        "UnityEngine.InputSystem.Key, Unity.InputSystem");
                    if (keyboardType == null || _keyEnum == null)
                    {
                        HudWorldPlugin.Log?.LogWarning(
                            "New Input System not found: the panel key cannot be read. Use the Mods menu or the .cfg file.");
                        return false;
                    }
                    _keyboardCurrent = keyboardType.GetProperty("current",
                        BindingFlags.Public | BindingFlags.Static);
                    // A C# indexer is exposed through reflection as the property "Item", selected
                    // here by its Key parameter.
                    _keyboardIndexer = keyboardType.GetProperty("Item", new Type[] { _keyEnum });
                }
                if (_keyboardCurrent == null || _keyboardIndexer == null)
                    return false;

                object keyboard = _keyboardCurrent.GetValue(null, null);
                if (keyboard == null)
                    return false; // no keyboard attached

                string name = KeyName(key);
                // Enum.Parse throws on an unknown name, so names the new system lacks are filtered
                // out first.
                if (!Enum.IsDefined(_keyEnum, name))
                    return false; // no Key of this name on the new system
                object keyControl = _keyboardIndexer.GetValue(
                    keyboard, new object[] { Enum.Parse(_keyEnum, name) });
                if (keyControl == null)
                    return false;

                PropertyInfo flag = keyControl.GetType().GetProperty(
                    held ? "isPressed" : "wasPressedThisFrame");
                // When held is true, this reads whether the key is down now. Otherwise it reads
                // only the press that happened this frame, which matches legacy GetKey and
                // GetKeyDown.
                return flag != null && (bool)flag.GetValue(keyControl, null);
            }
            catch (Exception e)
            {
                // Logging only once keeps the log from flooding, since this check can fail on
                // every frame.
                if (!_newErrorLogged)
                {
                    _newErrorLogged = true;
                    HudWorldPlugin.Log?.LogWarning(
                        "New Input System key check failed: " + e.Message);
                }
                return false;
            }
        }

        // UnityEngine.KeyCode and UnityEngine.InputSystem.Key share names for
        // letters and most symbols; these are mapped explicitly.
        private static string KeyName(KeyCode key)
        {
            string name = key.ToString();
            switch (key)
            {
                case KeyCode.Return: return "Enter";
                case KeyCode.KeypadEnter: return "NumpadEnter";
                case KeyCode.LeftControl: return "LeftCtrl";
                case KeyCode.RightControl: return "RightCtrl";
                case KeyCode.BackQuote: return "Backquote";
                default:
                    // For example, Alpha1 becomes Digit1 and Keypad5 becomes Numpad5.
                    if (name.StartsWith("Alpha", StringComparison.Ordinal))
                        return "Digit" + name.Substring(5);
                    if (name.StartsWith("Keypad", StringComparison.Ordinal))
                        return "Numpad" + name.Substring(6);
                    return name;
            }
        }
    }
}
