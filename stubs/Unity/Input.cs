// Stand-in for UnityEngine (input): key presses and the mouse wheel, fed by the test through
// Input.PressKey and Input.Scroll and seen by the behaviours during the next HostLoop frame only.
using System.Collections.Generic;

namespace UnityEngine;

public static class Input
{
    private static readonly HashSet<KeyCode> Pending = new HashSet<KeyCode>();
    private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
    private static float _pendingScroll;
    private static float _scroll;

    public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

    public static Vector2 mouseScrollDelta => new Vector2(0f, _scroll);

    /// <summary>Stand-in only: the key goes down for the next frame.</summary>
    public static void PressKey(KeyCode key) => Pending.Add(key);

    /// <summary>Stand-in only: the wheel moves by y (positive is up) during the next frame.</summary>
    public static void Scroll(float y) => _pendingScroll += y;

    // Called by HostLoop.Frame: what was fed since the last frame becomes this frame's input.
    internal static void BeginFrame()
    {
        Down.Clear();
        Down.UnionWith(Pending);
        Pending.Clear();
        _scroll = _pendingScroll;
        _pendingScroll = 0f;
    }

    internal static void EndFrame()
    {
        Down.Clear();
        _scroll = 0f;
    }

    internal static void Reset()
    {
        EndFrame();
        Pending.Clear();
        _pendingScroll = 0f;
    }
}

// Unity's numeric values. Config files store a KeyCode by its name.
public enum KeyCode
{
    None = 0,
    Backspace = 8,
    Tab = 9,
    Return = 13,
    Escape = 27,
    Space = 32,
    Alpha0 = 48,
    Alpha1 = 49,
    Alpha2 = 50,
    Alpha3 = 51,
    Alpha4 = 52,
    Alpha5 = 53,
    Alpha6 = 54,
    Alpha7 = 55,
    Alpha8 = 56,
    Alpha9 = 57,
    A = 97,
    B = 98,
    C = 99,
    D = 100,
    E = 101,
    F = 102,
    G = 103,
    H = 104,
    I = 105,
    J = 106,
    K = 107,
    L = 108,
    M = 109,
    N = 110,
    O = 111,
    P = 112,
    Q = 113,
    R = 114,
    S = 115,
    T = 116,
    U = 117,
    V = 118,
    W = 119,
    X = 120,
    Y = 121,
    Z = 122,
    UpArrow = 273,
    DownArrow = 274,
    RightArrow = 275,
    LeftArrow = 276,
    F1 = 282,
    F2 = 283,
    F3 = 284,
    F4 = 285,
    F5 = 286,
    F6 = 287,
    F7 = 288,
    F8 = 289,
    F9 = 290,
    F10 = 291,
    F11 = 292,
    F12 = 293,
    F13 = 294,
    F14 = 295,
    F15 = 296,
    RightShift = 303,
    LeftShift = 304,
    RightControl = 305,
    LeftControl = 306,
    Mouse0 = 323,
    Mouse1 = 324,
    Mouse2 = 325,
    Mouse3 = 326,
    Mouse4 = 327,
    Mouse5 = 328,
    Mouse6 = 329,
}
