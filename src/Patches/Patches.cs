using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace NoHammerBuildMenu.Patches
{
    /// <summary>
    /// Hides the phantom hammer while visual equipment is set up, then restores it
    /// and shows it in the right hand.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.SetupVisEquipment))]
    internal static class Humanoid_SetupVisEquipment_Patch
    {
        [HarmonyPrefix]
        private static void Prefix(Humanoid __instance, out ItemDrop.ItemData __state)
        {
            var phantom = NoHammerBuildMenuPlugin._phantomHammer;
            __state = null; // set only when we actually hid the phantom
            // __state stays null unless the phantom is in the right hand, and then the postfix
            // does nothing.
            if (phantom != null && __instance.GetRightItem() == phantom)
            {
                __state = phantom;
                // During vanilla setup the right hand appears empty.
                __instance.m_rightItem = null;
            }
        }

        [HarmonyPostfix]
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData __state)
        {
            if (__state == null) return;
            // The phantom goes back into the slot before its visual is set.
            __instance.m_rightItem = __state;
            if (__instance is Player player)
            {
                // The hand model is chosen by the stable hash of the drop prefab name and the
                // item's quality.
                player.m_visEquipment?.SetRightItem(__state.m_dropPrefab.name.GetStableHashCode(), __state.m_quality);
            }
        }
    }

    /// <summary>
    /// Disables piece rotation while the alt zoom is active.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.CanRotatePiece))]
    internal static class Player_CanRotatePiece_Patch
    {
        [HarmonyPostfix]
        private static void Postfix(Player __instance, ref bool __result)
        {
            // This only turns true into false. It never enables rotation.
            if (__result && NoHammerBuildMenuPlugin.AltZoomActive(__instance))
            {
                __result = false;
            }
        }
    }

    /// <summary>
    /// The phantom hammer is a fake inventory entry, so vanilla's ownership check
    /// for equipping it must report it as present.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.ContainsItem))]
    internal static class Inventory_ContainsItem_Patch
    {
        [HarmonyPrefix]
        private static bool Prefix(ItemDrop.ItemData item, ref bool __result)
        {
            var phantom = NoHammerBuildMenuPlugin._phantomHammer;
            if (phantom != null && item == phantom)
            {
                __result = true;
                // Returning false skips the vanilla check, so the phantom is reported as present.
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// The placement flow enumerates piece tables through Inventory.GetAllPieceTables.
    /// Append the phantom hammer's build pieces so a hammerless player still reaches
    /// the build tabs.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetAllPieceTables))]
    internal static class Inventory_GetAllPieceTables_Patch
    {
        [HarmonyPostfix]
        private static void Postfix(List<PieceTable> tables)
        {
            var phantom = NoHammerBuildMenuPlugin._phantomHammer;
            // A table that is already listed is not added a second time.
            if (phantom?.m_shared?.m_buildPieces != null && !tables.Contains(phantom.m_shared.m_buildPieces))
            {
                tables.Add(phantom.m_shared.m_buildPieces);
            }
        }
    }
}
