/*
 * Stand-in of the input system's keyboard. The host presses keys for one frame: Keyboard.current
 * reports them as held and as gone down in this frame, and the frame loop lets go of them at its end.
 */
using System.Collections.Generic;

namespace UnityEngine.InputSystem;

public enum Key
{
    None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash,
    LeftBracket, RightBracket, Minus, Equals,
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
    LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, Escape,
    LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
    Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
}

public class KeyControl
{
    private readonly Keyboard _keyboard;
    private readonly Key[] _keys;
    internal KeyControl(Keyboard keyboard, params Key[] keys) { _keyboard = keyboard; _keys = keys; }
    public bool isPressed => System.Array.Exists(_keys, _keyboard.Down.Contains);
    public bool wasPressedThisFrame => isPressed;
}

public class Keyboard
{
    internal readonly HashSet<Key> Down = new HashSet<Key>();
    public static Keyboard current { get; } = new Keyboard();
    public KeyControl this[Key key] => new KeyControl(this, key);
    public KeyControl altKey => new KeyControl(this, Key.LeftAlt, Key.RightAlt);
    public KeyControl ctrlKey => new KeyControl(this, Key.LeftCtrl, Key.RightCtrl);

    /// <summary>The key goes down in this frame and is held until the frame ends.</summary>
    public void Press(Key key) => Down.Add(key);
    internal void EndFrame() => Down.Clear();
}
