// Stands in for the game's own assembly (assembly_valheim): the game's input layer, reading the
// engine's input state that the host sets.
using System.Runtime.CompilerServices;
using UnityEngine;

public static class ZInput
{
    /// <summary>Set by the host while a gamepad, not the mouse, drives the game.</summary>
    public static bool s_gamepadActive;

    public static Vector3 pointerPosition => Input.mousePosition;

    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);

    public static bool GetMouseButtonDown(int button) => Input.GetMouseButtonDown(button);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;

    public static bool IsMouseActive() => !s_gamepadActive;

    public static bool IsGamepadActive() => s_gamepadActive;
}
