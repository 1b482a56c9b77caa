using HarmonyLib;
using UnityEngine;

namespace NoHammerBuildMenu.Patches;

// While the grid is active the aim point is snapped to the grid in the plane of the
// hit surface, and the result is stored for the plugin.
[HarmonyPatch(typeof(Player), nameof(Player.PieceRayTest))]
internal static class Player_PieceRayTest_Patch
{
    /// <summary>
    /// Takes a normal within about 25.8° (acos 0.9) of the x or z axis as a wall.
    /// </summary>
    private const float AxisAlignedWall = 0.9f;

    private static float SnapTo(float value, float size)
    {
        // size must be non-zero, since 0 gives NaN or infinity. For example, 3.7 with size 0.5
        // gives round(7.4) = 7, so 3.5. Mathf.Round sends .5 to the even number, so 0.75 and 1.25
        // both give 1.0.
        return Mathf.Round(value / size) * size;
    }

    /// <summary>
    /// point is an out value of PieceRayTest, so changing it here changes the position the caller
    /// receives.
    /// </summary>
    [HarmonyPostfix]
    private static void Postfix(Player __instance, bool __result, ref Vector3 point, ref Vector3 normal, ref Piece piece)
    {
        if (!__result || __instance != Player.m_localPlayer || !NoHammerBuildMenuPlugin.GridActive(__instance))
        {
            return;
        }

        float size = NoHammerBuildMenuPlugin._gridSize.Value;

        GridPlane plane = GridPlane.Terrain;
        float sign = 1f;
        // With no piece hit, x/z are snapped and the height of the hit is kept.
        if (piece == null)
        {
            point.x = SnapTo(point.x, size);
            point.z = SnapTo(point.z, size);
        }
        else
        {
            // Horizontal surfaces snap in x/z, axis-aligned walls in their own plane,
            // anything else only in height.
            if (Mathf.Abs(normal.y) > 0.5f)
            {
                point.x = SnapTo(point.x, size);
                point.z = SnapTo(point.z, size);
                plane = normal.y > 0f ? GridPlane.Top : GridPlane.Bottom;
                // The sign records which side of the plane was hit: +1 top, -1 underside.
                sign = Mathf.Sign(normal.y);
            }
            else if (Mathf.Abs(normal.x) > AxisAlignedWall)
            {
                point.y = SnapTo(point.y, size);
                point.z = SnapTo(point.z, size);
                plane = GridPlane.WallX;
                sign = Mathf.Sign(normal.x);
            }
            else if (Mathf.Abs(normal.z) > AxisAlignedWall)
            {
                point.x = SnapTo(point.x, size);
                point.y = SnapTo(point.y, size);
                plane = GridPlane.WallZ;
                sign = Mathf.Sign(normal.z);
            }
            else
            {
                point.y = SnapTo(point.y, size);
                plane = GridPlane.None;
            }
        }

        // Stamped with the frame count, so the age of the stored aim data can be checked.
        NoHammerBuildMenuPlugin._aimFrame = Time.frameCount;
        NoHammerBuildMenuPlugin._aimPoint = point;
        NoHammerBuildMenuPlugin._aimPlane = plane;
        NoHammerBuildMenuPlugin._aimSign = sign;
    }
}

// With Shift or Ctrl held, the vanilla build menu input is skipped for the local
// player while the hammer is equipped.
[HarmonyPatch(typeof(Player), nameof(Player.UpdateBuildGuiInput))]
internal static class Player_UpdateBuildGuiInput_Patch
{
    [HarmonyPrefix]
    private static bool Prefix(Player __instance)
    {
        if (__instance == Player.m_localPlayer && (NoHammerBuildMenuPlugin.ShiftHeld() || NoHammerBuildMenuPlugin.CtrlHeld()))
        {
            // Returning false skips vanilla build menu input, but only while the hammer is
            // equipped.
            return !NoHammerBuildMenuPlugin.IsHammerEquipped(__instance);
        }
        return true;
    }
}
