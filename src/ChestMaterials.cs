/*
 * Lets the local player's building count, and pay from, materials held in nearby containers and in
 * item drops lying on the ground. Awake postfixes on Container and ItemDrop collect instances into
 * static lists. While Player.HaveRequirements in CanBuild mode or Hud.SetupPieceInfo runs, a depth
 * counter makes CountItems on the player's inventory add matching stock from those sources. While
 * Player.ConsumeResources runs for the selected piece's own resources, a flag makes RemoveItem on
 * the player's inventory remove only what it holds. The shortfall is taken from the ground first,
 * then from the nearest containers. BindConfig must run first, since Active stays false while the
 * config is unbound.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NoHammerBuildMenu
{
    /// <summary>
    /// Lets containers (chests etc.) and items lying on the ground near the player count as
    /// building materials. Whatever the player's own inventory lacks is taken from the ground
    /// first and then from the nearest chests when the structure is built.
    /// </summary>
    internal static class ChestMaterials
    {
        /// <summary>
        /// Switch for taking from containers; it stays null until BindConfig runs, and Active
        /// checks that null to stay off.
        /// </summary>
        private static BepInEx.Configuration.ConfigEntry<bool> _enabled;
        /// <summary>
        /// Container radius in metres, 1 to 128; GetNearby compares squared distances against its
        /// square.
        /// </summary>
        private static BepInEx.Configuration.ConfigEntry<float> _radius;
        /// <summary>
        /// Ground radius, 0 to 64; at 0 GetGroundMatches returns an empty list. Active is still
        /// true if chests are enabled.
        /// </summary>
        private static BepInEx.Configuration.ConfigEntry<float> _groundRange;

        /// <summary>
        /// Each tracked Container appears once; destroyed ones stay listed until GetNearby prunes
        /// them.
        /// </summary>
        private static readonly List<Container> Containers = new List<Container>();
        /// <summary>
        /// The list GetNearby returns, cleared and refilled in place on each rebuild, so a caller
        /// holding it sees the new contents.
        /// </summary>
        private static readonly List<Container> NearbyCache = new List<Container>();
        /// <summary>
        /// Reads Container's private m_nview, used for the validity check and for claiming
        /// ownership before removal.
        /// </summary>
        private static readonly AccessTools.FieldRef<Container, ZNetView> NviewRef =
            AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");

        /// <summary>
        /// Every ItemDrop seen in Awake, pruned of destroyed ones in GetGroundMatches.
        /// </summary>
        private static readonly List<ItemDrop> Drops = new List<ItemDrop>();
        private static readonly AccessTools.FieldRef<ItemDrop, ZNetView> DropNviewRef =
            AccessTools.FieldRefAccess<ItemDrop, ZNetView>("m_nview");

        // Nearby-container cache, rebuilt when the frame changes or the player moves.
        private static int _nearbyFrame = -1;
        /// <summary>
        /// Unity's Vector3 == treats positions within a tiny tolerance as equal, so very small
        /// movement within one frame still reuses the cache.
        /// </summary>
        private static Vector3 _nearbyPos;

        // While a requirement check is in progress, counts on the player's inventory include
        // nearby containers and ground items; while consuming, shortfalls are taken from them.
        private static int _countDepth;
        /// <summary>
        /// True only for the duration of a matching ConsumeResources call; the RemoveItem prefix
        /// acts only while it is set.
        /// </summary>
        private static bool _consuming;

        /// <summary>
        /// Creates the three entries; until this runs, Active returns false and every patch leaves
        /// the game's behaviour unchanged.
        /// </summary>
        public static void BindConfig(BepInEx.Configuration.ConfigFile config)
        {
            _enabled = config.Bind("Chests", "Use Nearby Chests", true,
                "When building, take any materials you are missing from your inventory out of nearby chests.");
            _radius = config.Bind("Chests", "Radius", 30f,
                new BepInEx.Configuration.ConfigDescription(
                    "Distance in metres from the player within which chests are used for building materials.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(1f, 128f)));
            _groundRange = config.Bind("Ground Items", "Radius", 30f,
                new BepInEx.Configuration.ConfigDescription(
                    "Distance in metres from the player within which items lying on the ground are used for building materials. Set to 0 to disable.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0f, 64f)));
        }

        /// <summary>
        /// True only for the local player, after binding, and when chests are enabled or the ground
        /// radius is above 0; other players' inventories are never affected.
        /// </summary>
        private static bool Active(Player player)
        {
            return _enabled != null && player != null && player == Player.m_localPlayer
                && (_enabled.Value || _groundRange.Value > 0f);
        }

        /// <summary>Items lying on the ground within range, nearest first, filtered by the given
        /// criteria. quality = -1 matches any quality.</summary>
        private static List<ItemDrop> GetGroundMatches(Player player, string name, int quality, bool matchWorldLevel)
        {
            // A new list on each call, so TakeFromGround can destroy drops while iterating it
            // without touching the Drops list.
            var found = new List<ItemDrop>();
            if (_groundRange.Value <= 0f)
            {
                return found;
            }
            Vector3 pos = player.transform.position;
            float rangeSq = _groundRange.Value * _groundRange.Value;
            // Destroyed Unity objects compare equal to null, so this drops them before any field
            // access.
            Drops.RemoveAll(d => d == null);
            foreach (ItemDrop drop in Drops)
            {
                ItemDrop.ItemData data = drop.m_itemData;
                ZNetView nview = DropNviewRef(drop);
                // A drop failing any of these checks is neither counted nor consumed.
                if (data == null || nview == null || !nview.IsValid() || drop.IsPiece())
                {
                    continue;
                }
                if (data.m_shared.m_name != name)
                {
                    continue;
                }
                // A quality of -1 skips this test; quality 2 rejects a quality-1 drop.
                if (quality >= 0 && quality != data.m_quality)
                {
                    continue;
                }
                // With matchWorldLevel, a drop whose world level is below the current
                // Game.m_worldLevel is rejected; at world level 3 a level-2 drop is ignored.
                if (matchWorldLevel && data.m_worldLevel < Game.m_worldLevel)
                {
                    continue;
                }
                if ((drop.transform.position - pos).sqrMagnitude > rangeSq)
                {
                    continue;
                }
                found.Add(drop);
            }
            // Nearest first, so TakeFromGround empties the closest drops before farther ones.
            found.Sort((a, b) => (a.transform.position - pos).sqrMagnitude
                .CompareTo((b.transform.position - pos).sqrMagnitude));
            return found;
        }

        /// <summary>Consumes up to amount items from matching ground drops; returns the amount still
        /// needed afterwards.</summary>
        private static int TakeFromGround(Player player, string name, int amount, int quality, bool matchWorldLevel)
        {
            foreach (ItemDrop drop in GetGroundMatches(player, name, quality, matchWorldLevel))
            {
                if (amount <= 0)
                {
                    break;
                }
                ZNetView nview = DropNviewRef(drop);
                // Ownership of the drop's network object is claimed before its stack is changed or
                // it is destroyed.
                if (!nview.IsOwner())
                {
                    nview.ClaimOwnership();
                }
                // For example, needing 7 with drops of 5 then 10: the first is destroyed and
                // amount becomes 2. The second is set to a stack of 8, and the next loop check
                // stops at 0.
                int take = Mathf.Min(drop.m_itemData.m_stack, amount);
                amount -= take;
                if (take >= drop.m_itemData.m_stack)
                {
                    nview.Destroy();
                }
                else
                {
                    drop.SetStack(drop.m_itemData.m_stack - take);
                }
            }
            // Never negative, since take never exceeds amount; 0 means the ground covered
            // everything.
            return amount;
        }

        /// <summary>Containers the player may take build materials from, nearest first.</summary>
        private static List<Container> GetNearby(Player player)
        {
            Vector3 pos = player.transform.position;
            // A cached result is reused only within the same frame and at the same position.
            if (_nearbyFrame == Time.frameCount && _nearbyPos == pos)
            {
                return NearbyCache;
            }
            _nearbyFrame = Time.frameCount;
            _nearbyPos = pos;
            NearbyCache.Clear();

            // With chests off, the frame and position are still stored, so repeat calls this frame
            // return the empty list at once.
            if (!_enabled.Value)
            {
                return NearbyCache;
            }

            float rangeSq = _radius.Value * _radius.Value;
            Containers.RemoveAll(c => c == null);

            foreach (Container container in Containers)
            {
                // The cheap distance test runs before the access checks in CanTakeFrom.
                if ((container.transform.position - pos).sqrMagnitude > rangeSq)
                {
                    continue;
                }
                if (!CanTakeFrom(container))
                {
                    continue;
                }
                NearbyCache.Add(container);
            }

            NearbyCache.Sort((a, b) => (a.transform.position - pos).sqrMagnitude
                .CompareTo((b.transform.position - pos).sqrMagnitude));
            return NearbyCache;
        }

        /// <summary>
        /// Refuses containers with no inventory, open in use, belonging to a wagon, set to
        /// auto-destroy when empty, or with a TombStone. Without a valid network view or a Piece
        /// component they are refused as well.
        /// </summary>
        private static bool CanTakeFrom(Container container)
        {
            if (container.GetInventory() == null
                || container.IsInUse()
                || container.m_wagon != null
                || container.m_autoDestroyEmpty
                || container.GetComponent<TombStone>() != null)
            {
                return false;
            }
            ZNetView nview = NviewRef(container);
            if (nview == null || !nview.IsValid())
            {
                return false;
            }
            var piece = container.GetComponent<Piece>();
            if (piece == null)
            {
                return false;
            }
            switch (container.m_privacy)
            {
                // A private container is usable only by its creator, and then only if any enabled
                // guard stone check passes.
                case Container.PrivacySetting.Private:
                    return piece.GetCreator() == Game.instance.GetPlayerProfile().GetPlayerID()
                        && (!container.m_checkGuardStone
                            || PrivateArea.CheckAccess(container.transform.position, 0f, false, false));
                // A public container needs only the guard stone check, and only when that check is
                // enabled.
                case Container.PrivacySetting.Public:
                    return !container.m_checkGuardStone
                        || PrivateArea.CheckAccess(container.transform.position, 0f, false, false);
                // Any other privacy setting is refused.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Removes up to amount of (name, quality, matchWorldLevel) from items on the ground first
        /// and then from nearby containers, nearest first.
        /// </summary>
        private static void TakeFromChests(Player player, string name, int amount, int quality, bool matchWorldLevel)
        {
            // Ground drops are consumed first; only the remainder is sought in containers.
            amount = TakeFromGround(player, name, amount, quality, matchWorldLevel);
            foreach (Container container in GetNearby(player))
            {
                if (amount <= 0)
                {
                    return;
                }
                Inventory inventory = container.GetInventory();
                // This CountItems runs on a container's inventory, so the counting postfix adds
                // nothing to it.
                int take = Mathf.Min(inventory.CountItems(name, quality, matchWorldLevel), amount);
                if (take <= 0)
                {
                    continue;
                }
                // Ownership is claimed before removing, as with ground drops.
                if (!container.IsOwner())
                {
                    NviewRef(container).ClaimOwnership();
                }
                // If every container runs dry before amount reaches 0, the remainder is not taken
                // from anywhere.
                inventory.RemoveItem(name, take, quality, matchWorldLevel);
                amount -= take;
            }
        }

        // ------------------------------------------------------------------
        // Discovery
        // ------------------------------------------------------------------

        [HarmonyPatch(typeof(ItemDrop), "Awake")]
        private static class ItemDrop_Awake_Patch
        {
            [HarmonyPostfix]
            private static void Postfix(ItemDrop __instance)
            {
                // The Contains check keeps each drop listed once.
                if (!Drops.Contains(__instance))
                {
                    Drops.Add(__instance);
                }
            }
        }

        [HarmonyPatch(typeof(Container), "Awake")]
        private static class Container_Awake_Patch
        {
            [HarmonyPostfix]
            private static void Postfix(Container __instance)
            {
                // Containers whose inventory is still null at Awake are never tracked.
                if (__instance.GetInventory() != null && !Containers.Contains(__instance))
                {
                    Containers.Add(__instance);
                }
            }
        }

        // ------------------------------------------------------------------
        // Counting: include nearby containers' materials so buildable pieces flip from grey to
        // buildable even without anything on hand.
        // ------------------------------------------------------------------

        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements),
            new Type[] { typeof(Piece), typeof(Player.RequirementMode) })]
        private static class Player_HaveRequirements_Patch
        {
            [HarmonyPrefix]
            private static void Prefix(Player __instance, Player.RequirementMode mode, out bool __state)
            {
                // Only CanBuild mode counts extra sources; __state records whether this call
                // raised the depth, so the finalizer lowers it exactly once.
                __state = mode == Player.RequirementMode.CanBuild && Active(__instance);
                if (__state)
                {
                    _countDepth++;
                }
            }

            // A finalizer runs even when the original throws, so the depth is lowered either way.
            [HarmonyFinalizer]
            private static void Finalizer(bool __state)
            {
                if (__state)
                {
                    _countDepth--;
                }
            }
        }

        [HarmonyPatch(typeof(Hud), nameof(Hud.SetupPieceInfo))]
        private static class Hud_SetupPieceInfo_Patch
        {
            [HarmonyPrefix]
            private static void Prefix(out bool __state)
            {
                // The piece info panel counts materials the same way, so its shown amounts include
                // chests and ground drops.
                __state = Active(Player.m_localPlayer);
                if (__state)
                {
                    _countDepth++;
                }
            }

            [HarmonyFinalizer]
            private static void Finalizer(bool __state)
            {
                if (__state)
                {
                    _countDepth--;
                }
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.CountItems))]
        private static class Inventory_CountItems_Patch
        {
            [HarmonyPostfix]
            private static void Postfix(Inventory __instance, string name, int quality,
                bool matchWorldLevel, ref int __result)
            {
                Player player = Player.m_localPlayer;
                // Only counts on the local player's own inventory change, and only while some
                // counting call is open.
                if (_countDepth <= 0 || name == null || !Active(player) || __instance != player.GetInventory())
                {
                    return;
                }
                // For example, 3 in the inventory, 10 in one chest and 4 on the ground give a
                // count of 17.
                foreach (Container container in GetNearby(player))
                {
                    __result += container.GetInventory().CountItems(name, quality, matchWorldLevel);
                }
                foreach (ItemDrop drop in GetGroundMatches(player, name, quality, matchWorldLevel))
                {
                    __result += drop.m_itemData.m_stack;
                }
            }
        }

        // ------------------------------------------------------------------
        // Consumption: only while the selected piece's resources are being consumed.
        // ------------------------------------------------------------------

        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
        private static class Player_ConsumeResources_Patch
        {
            [HarmonyPrefix]
            private static void Prefix(Player __instance, Piece.Requirement[] requirements, out bool __state)
            {
                // Other sources are used only when the requirement array is the selected piece's
                // own array in place mode; other ConsumeResources calls draw on the inventory
                // alone.
                __state = Active(__instance)
                    && __instance.InPlaceMode()
                    && __instance.GetSelectedPiece() != null
                    && __instance.GetSelectedPiece().m_resources == requirements;
                if (__state)
                {
                    _consuming = true;
                }
            }

            [HarmonyFinalizer]
            private static void Finalizer(bool __state)
            {
                if (__state)
                {
                    _consuming = false;
                }
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem),
            new Type[] { typeof(string), typeof(int), typeof(int), typeof(bool) })]
        private static class Inventory_RemoveItem_Patch
        {
            [HarmonyPrefix]
            private static bool Prefix(Inventory __instance, string name, ref int amount,
                int itemQuality, bool worldLevelBased)
            {
                Player player = Player.m_localPlayer;
                // Removal from any other inventory, or outside a matching consume, runs the
                // original untouched.
                if (!_consuming || !Active(player) || __instance != player.GetInventory())
                {
                    return true;
                }
                // The shortfall comes out of the ground and the chests; only what the player
                // really has in their own inventory is removed from it.
                int available = __instance.CountItems(name, itemQuality, worldLevelBased);
                // With enough on hand, the original removes the full amount from the inventory.
                if (available >= amount)
                {
                    return true;
                }
                // For example, needing 10 with 4 on hand: 6 are taken from ground and chests, then
                // amount becomes 4 and the original removes those 4.
                TakeFromChests(player, name, amount - available, itemQuality, worldLevelBased);
                // Returning false skips the original entirely when the inventory holds none of the
                // item.
                if (available <= 0)
                {
                    return false;
                }
                amount = available;
                return true;
            }
        }
    }
}
