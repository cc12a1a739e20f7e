// Stand-in for the Input System's keyboard (Unity.InputSystem): key state set by the host with Press/Release, read per frame.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, AltGr = RightAlt, LeftCtrl, RightCtrl,
        LeftMeta, RightMeta, LeftWindows = LeftMeta, RightWindows = RightMeta, LeftApple = LeftMeta, RightApple = RightMeta,
        LeftCommand = LeftMeta, RightCommand = RightMeta,
        ContextMenu, Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, OEM1, OEM2, OEM3, OEM4, OEM5, IMESelected,
    }

    public class InputDevice { }

    public class Keyboard : InputDevice
    {
        /// <summary>
        /// Never null in this stub; in the Input System it is null when no keyboard is connected.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();

        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        public KeyControl this[Key key] => keys.TryGetValue(key, out var k) ? k : keys[key] = new KeyControl();

        public KeyControl f6Key => this[Key.F6];
        public KeyControl f7Key => this[Key.F7];
        public KeyControl f8Key => this[Key.F8];
        public KeyControl f9Key => this[Key.F9];
        public KeyControl f10Key => this[Key.F10];

        // Host side (not Input System API): the key goes down (or up) from the next Step on.
        public void Press(Key key) => this[key].Set(true);
        public void Release(Key key) => this[key].Set(false);
    }
}

namespace UnityEngine.InputSystem.Controls
{
    /// <summary>
    /// Unlike the Input System's ButtonControl, this stub has no wasReleasedThisFrame.
    /// </summary>
    public class ButtonControl
    {
        internal bool down;
        internal int pressedFrame = -1;

        public bool isPressed => down;
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;

        internal void Set(bool value)
        {
            if (down == value) return;
            down = value;
            if (value) pressedFrame = Time.frameCount;
        }
    }

    public class KeyControl : ButtonControl { }
}
