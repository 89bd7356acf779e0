// Stand-in for Unity's Input System: the keyboard, whose keys a host program presses for one frame.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem;

public enum Key
{
    None, Space, Enter, Tab, Escape,
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
}

public sealed class KeyControl
{
    internal KeyControl(Keyboard keyboard, Key key) { this.keyboard = keyboard; this.key = key; }
    readonly Keyboard keyboard;
    readonly Key key;
    public bool wasPressedThisFrame => keyboard.pressed.Contains(key);
}

public sealed class Keyboard
{
    internal readonly HashSet<Key> pressed = new();
    readonly HashSet<Key> next = new();

    public static Keyboard current { get; } = new();

    public KeyControl this[Key key] => new(this, key);

    // Down during the next frame only.
    public void Press(Key key) => next.Add(key);

    internal void StartFrame()
    {
        pressed.Clear();
        pressed.UnionWith(next);
        next.Clear();
    }
}
