// Stand-in for Unity's Input System: the current keyboard and its keys, read from the keys the host
// holds and presses (Host.Hold / Host.Press), whether or not legacy input is on.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// This stub lists only some keys, so the values from Escape on differ from those of the Input
    /// System's Key enum.
    /// </summary>
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Escape, Backspace, Delete, Minus, Equals, Comma, Period, Slash,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit0, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9, NumpadEnter,
        UpArrow, DownArrow, LeftArrow, RightArrow, Insert, Home, End, PageUp, PageDown,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftCtrl, RightCtrl, LeftAlt, RightAlt,
    }

    public sealed class KeyControl
    {
        private readonly KeyCode _code;
        internal KeyControl(KeyCode code) { _code = code; }
        public bool isPressed => Host.Held.Contains(_code) || Host.PressedNow.Contains(_code);
        public bool wasPressedThisFrame => Host.PressedNow.Contains(_code);
    }

    public sealed class Keyboard
    {
        /// <summary>
        /// Keyboard.current is always this one instance in this stub, unlike the Input System,
        /// where it is null while no keyboard is attached.
        /// </summary>
        private static readonly Keyboard Only = new Keyboard();
        private readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();

        public static Keyboard current => Only;

        public KeyControl this[Key key]
        {
            get
            {
                if (!_keys.TryGetValue(key, out KeyControl control))
                    _keys[key] = control = new KeyControl(Code(key));
                return control;
            }
        }

        // The legacy key that is the same physical key.
        private static KeyCode Code(Key key)
        {
            string name = key.ToString();
            switch (key)
            {
                case Key.Enter: return KeyCode.Return;
                case Key.NumpadEnter: return KeyCode.KeypadEnter;
                case Key.LeftCtrl: return KeyCode.LeftControl;
                case Key.RightCtrl: return KeyCode.RightControl;
                case Key.Backquote: return KeyCode.BackQuote;
            }
            if (name.StartsWith("Digit", StringComparison.Ordinal)) name = "Alpha" + name.Substring(5);
            else if (name.StartsWith("Numpad", StringComparison.Ordinal)) name = "Keypad" + name.Substring(6);
            return Enum.TryParse(name, out KeyCode code) ? code : KeyCode.None;
        }
    }
}
