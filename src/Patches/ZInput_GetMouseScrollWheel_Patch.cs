/*
 * Makes ZInput.GetMouseScrollWheel return zero for the local player while CtrlHeld and GridActive
 * are both true, so every caller reads no scroll.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace NoHammerBuildMenu.Patches
{
    [HarmonyPatch]
    internal static class ZInput_GetMouseScrollWheel_Patch
    {
        static MethodInfo TargetMethod()
        {
            return AccessTools.Method(typeof(ZInput), "GetMouseScrollWheel");
        }

        /// <summary>
        /// Returning false makes Harmony skip this patch when the method is not found.
        /// </summary>
        static bool Prepare()
        {
            return TargetMethod() != null;
        }

        [HarmonyPostfix]
        static void Postfix(ref float __result)
        {
            Player player = Player.m_localPlayer;
            if (player != null && NoHammerBuildMenuPlugin.CtrlHeld() && NoHammerBuildMenuPlugin.GridActive(player))
                __result = 0f;
        }
    }
}
