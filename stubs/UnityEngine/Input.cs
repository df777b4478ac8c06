// Stand-in for the Unity engine: keyboard and mouse-button input, fed by the host through Input.HeldKeys.
using System.Collections.Generic;

namespace UnityEngine;

public enum KeyCode
{
    None,
    Backspace, Tab, Return, Escape, Space, Delete,
    Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    UpArrow, DownArrow, RightArrow, LeftArrow,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    Mouse0, Mouse1, Mouse2,
}

public static class Input
{
    static HashSet<KeyCode> s_held = new HashSet<KeyCode>();
    static readonly HashSet<KeyCode> s_previous = new HashSet<KeyCode>();

    /// <summary>Host-fed: the keys held during the current frame (settable, never null).</summary>
    public static HashSet<KeyCode> HeldKeys
    {
        get => s_held;
        set => s_held = value ?? new HashSet<KeyCode>();
    }

    public static bool GetKey(KeyCode key) => s_held.Contains(key);

    /// <summary>Held this frame and not held in the previous frame.</summary>
    public static bool GetKeyDown(KeyCode key) => s_held.Contains(key) && !s_previous.Contains(key);

    internal static void EndFrame()
    {
        s_previous.Clear();
        s_previous.UnionWith(s_held);
    }

    internal static void Clear()
    {
        s_held = new HashSet<KeyCode>();
        s_previous.Clear();
    }
}
