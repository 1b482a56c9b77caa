/*
 * Keeps Player.UpdatePlacement from changing the scroll amount and place rotation whenever
 * AltZoomActive holds at the start of the call. The prefix reads both private fields by reflection
 * into __state, and Harmony hands that tuple to the postfix, which writes them back after the
 * original method has run.
 */
using System.Reflection;
using HarmonyLib;

namespace NoHammerBuildMenu.Patches
{
    [HarmonyPatch(typeof(Player), "UpdatePlacement")]
    internal static class Player_UpdatePlacement_Patch
    {
        private static readonly FieldInfo ScrollField = AccessTools.Field(typeof(Player), "m_scrollCurrAmount");
        private static readonly FieldInfo RotationField = AccessTools.Field(typeof(Player), "m_placeRotation");

        [HarmonyPrefix]
        static void Prefix(Player __instance, out (float, int)? __state)
        {
            __state = null;
            if (ScrollField != null && RotationField != null && NoHammerBuildMenuPlugin.AltZoomActive(__instance))
                __state = ((float)ScrollField.GetValue(__instance), (int)RotationField.GetValue(__instance));
        }

        [HarmonyPostfix]
        static void Postfix(Player __instance, (float, int)? __state)
        {
            // A null state means the prefix skipped saving, so there is nothing to restore.
            if (!__state.HasValue) return;

            ScrollField.SetValue(__instance, __state.Value.Item1);
            RotationField.SetValue(__instance, __state.Value.Item2);
        }
    }
}
