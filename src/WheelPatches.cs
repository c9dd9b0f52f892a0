/*
 * Harmony patches on the game's InputManager, applied in Plugin.Awake. While SavedWheel is open the
 * mouse belongs to the wheel: the camera look methods give zero without running the game's body,
 * and the game's expression wheel controls count as reserved. While it is closed, the game's own
 * results pass through unchanged.
 */
using UnityEngine;

namespace ExpressionSaver;

internal static class WheelPatches
{
    // Prefix of GetMouseX and GetMouseY; returning false skips the game's method.
    public static bool NoLookFloat(ref float __result)
    {
        if (!SavedWheel.Open) return true;
        __result = 0;
        return false;
    }

    // Prefix of GetRawMouseDelta.
    public static bool NoLookVector(ref Vector2 __result)
    {
        if (!SavedWheel.Open) return true;
        __result = new Vector2(0, 0);
        return false;
    }

    // Postfix of ExpressionWheelControlReserved.
    public static void ControlReservedPostfix(ref bool __result)
    {
        if (SavedWheel.Open) __result = true;
    }
}
