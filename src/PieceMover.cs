using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace NoHammerBuildMenu
{
    /// <summary>
    /// Lets the player relocate an existing placed piece by holding it as the
    /// placement ghost. Hold Ctrl and press "Remove" on a piece to pick it up, aim
    /// where it should go, then use "Attack" (left click) to set it back down.
    /// Right-click, leaving place mode or changing the selection cancels.
    /// </summary>
    internal static class PieceMover
    {
        // Together with Ctrl this key picks a piece up.
        private const string RemoveButton = "Remove";

        // Left mouse button puts the held piece down; right click cancels the move.
        private const string PlaceButton = "Attack";

        /// <summary>
        /// Mixed with the pulse factor in UpdateHighlight, so the glow brightness varies while the
        /// hue stays the same.
        /// </summary>
        private static readonly Color HighlightColor = new Color(0.941f, 0.690f, 0.290f); // #F0B04A
        private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");
        /// <summary>
        /// Scratch list reused on every call to avoid allocating. It is cleared right after use.
        /// </summary>
        private static readonly List<Collider> SourceColliders = new List<Collider>();
        /// <summary>
        /// Holds only colliders this code switched off. Restore therefore never enables a collider
        /// that was already disabled.
        /// </summary>
        private static readonly List<Collider> HiddenColliders = new List<Collider>();
        private static readonly Dictionary<Player.PlacementStatus, string> StatusMessages =
            new Dictionary<Player.PlacementStatus, string>
            {
                { Player.PlacementStatus.NoBuildZone, "$msg_nobuildzone" },
                { Player.PlacementStatus.BlockedbyPlayer, "$msg_blocked" },
                { Player.PlacementStatus.PrivateZone, "$msg_privatezone" },
                { Player.PlacementStatus.MoreSpace, "$msg_needspace" },
                { Player.PlacementStatus.NoTeleportArea, "$msg_noteleportarea" },
                { Player.PlacementStatus.ExtensionMissingStation, "$msg_extensionmissingstation" },
                { Player.PlacementStatus.WrongBiome, "$msg_wrongbiome" },
                { Player.PlacementStatus.NeedCultivated, "$msg_needcultivated" },
                { Player.PlacementStatus.NeedDirt, "$msg_needdirt" },
                { Player.PlacementStatus.NotInDungeon, "$msg_notindungeon" },
                { Player.PlacementStatus.SnowTooDeepToBuild, "$msg_snowtoodeep" },
                { Player.PlacementStatus.InsufficientSnow, "$msg_nosnow" }
            };

        private static ZNetView _source;
        private static string _prefabName;
        private static Piece _previousPiece;
        private static int _previousRotation;
        private static bool _blockRemoveUntilReleased;
        /// <summary>
        /// Starts below any frame number, so RightClickConsumed is not true by accident before the
        /// first right click.
        /// </summary>
        private static int _rightClickFrame = -10;
        private static StationExtension _hiddenExtension;

        /// <summary>
        /// A move is in progress exactly while a source piece is held.
        /// </summary>
        internal static bool Moving => _source != null;

        /// <summary>
        /// True while a move state or move transition owns right-click input, so
        /// camera zoom can stay closed for the whole move flow.
        /// </summary>
        internal static bool RightClickConsumed => Moving || _rightClickFrame == Time.frameCount;

        /// <summary>
        /// Runs inside vanilla Player.UpdatePlacement before it reads input. Returns
        /// whether placement is considered active this frame, so vanilla's own
        /// remove/build/right-click handling is skipped while moving.
        /// </summary>
        internal static bool BeforeUpdatePlacement(Player player, bool takeInput)
        {
            // After a pick-up or a refused remove, vanilla remove stays blocked until the button
            // is released. This stops the same press from also deleting a piece.
            if (_blockRemoveUntilReleased)
            {
                if (ZInput.GetButton(RemoveButton) || ZInput.GetButtonUp(RemoveButton))
                {
                    player.m_blockRemove = true;
                }
                else
                {
                    _blockRemoveUntilReleased = false;
                }
            }

            // Cancel here before vanilla UpdatePlacement reads input and potentially
            // builds a piece that was never moved away.
            // A destroyed source already reads as null to Moving, so the reference itself is tested.
            string abortReason = (object)_source != null ? AbortReason(player) : null;
            if (abortReason != null)
            {
                Stop(player);
                player.Message(MessageHud.MessageType.TopLeft, abortReason);
            }

            // Read after the abort check, so a move that just ended here does not count as active.
            bool wasActive = Moving;
            if (!takeInput || !player.InPlaceMode() || player.IsDead()
                || Hud.IsPieceSelectionVisible() || Hud.InRadial()
                || ZInput.IsGamepadActive() || !NoHammerBuildMenuPlugin.IsHammerEquipped(player))
            {
                // An ongoing move still reports active on frames where input is ignored, so
                // vanilla placement input stays skipped.
                return wasActive;
            }

            // Ctrl+Remove while already moving picks up the newly hovered piece instead.
            if (NoHammerBuildMenuPlugin.CtrlHeld() && ZInput.GetButtonDown(RemoveButton))
            {
                _blockRemoveUntilReleased = true;
                player.m_blockRemove = true;
                PickUp(player);
            }
            else if (Moving && ZInput.GetButtonDown(RemoveButton)
                     && player.GetHoveringPiece() == _source.GetComponent<Piece>())
            {
                _blockRemoveUntilReleased = true;
                player.m_blockRemove = true;
                player.Message(MessageHud.MessageType.Center, "$nhbm_move_cant_remove");
            }
            else if (Moving && Input.GetMouseButtonDown(1))
            {
                // Remembering the frame keeps RightClickConsumed true for this frame even though
                // Moving turns false right after.
                _rightClickFrame = Time.frameCount;
                Stop(player);
                player.Message(MessageHud.MessageType.TopLeft, "$nhbm_move_aborted");
            }
            else if (Moving && ZInput.GetButtonDown(PlaceButton)
                     && Time.time - player.m_lastToolUseTime > player.m_placeDelay)
            {
                PutDown(player);
            }

            // Also true on the frame a move ended, so vanilla does not act on the press that ended
            // it.
            return wasActive || Moving;
        }

        /// <summary>
        /// Clears the recorded place press so vanilla does not also build on the
        /// same press.
        /// </summary>
        internal static void BlockVanillaPlacing(Player player)
        {
            // Moves the recorded press far into the past, so vanilla's check sees no recent press.
            player.m_placePressedTime = -9999f;
        }

        /// <summary>
        /// Unlike Stop, this leaves the player's selection and rotation as they are.
        /// </summary>
        internal static void Reset()
        {
            ClearHighlight();
            _source = null;
            _prefabName = null;
            _previousPiece = null;
            _blockRemoveUntilReleased = false;
        }

        private static void PickUp(Player player)
        {
            Piece hovering = player.GetHoveringPiece();
            // CanMove shows its own message when it refuses.
            if (hovering == null || !CanMove(player, hovering, out ZNetView nview))
            {
                return;
            }

            // Remember the selection from before the move so Stop can restore it.
            if (!Moving)
            {
                _previousPiece = player.GetSelectedPiece();
                _previousRotation = player.m_placeRotation;
            }

            // If the piece cannot be selected, the move does not start and _source is unchanged.
            if (!player.SetSelectedPiece(hovering))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                return;
            }

            // Converts the piece's yaw into a rotation step count. For example, 90 degrees with
            // 22.5-degree steps gives 4. Angles between steps round to the nearest step.
            player.m_placeRotation = Mathf.RoundToInt(
                hovering.transform.rotation.eulerAngles.y / player.m_placeRotationDegrees);
            // Clears the glow on a previously held piece before the reference is replaced.
            ClearHighlight();
            _source = nview;
            _prefabName = Utils.GetPrefabName(hovering.gameObject);
            player.Message(MessageHud.MessageType.TopLeft,
                Localization.instance.Localize("$nhbm_move_started",
                    Localization.instance.Localize(hovering.m_name)));
        }

        private static void PutDown(Player player)
        {
            // Set before any check, so a refused attempt also waits out the place delay.
            player.m_lastToolUseTime = Time.time;

            Piece source = _source.GetComponent<Piece>();
            // Conditions are checked again because they may have changed while the piece was held,
            // such as a ward or a container in use.
            if (source == null || !CanMove(player, source, out ZNetView _))
            {
                return;
            }

            // Stamina, durability and the attack animation use the equipped tool.
            ItemDrop.ItemData rightItem = player.GetRightItem();
            if (!player.HaveStamina(rightItem.m_shared.m_attack.m_attackStamina))
            {
                Hud.instance.StaminaBarEmptyFlash();
                return;
            }

            // Refreshes the ghost and its placement status for this exact frame before it is read.
            player.UpdatePlacementGhost(true);
            GameObject ghost = player.m_placementGhost;
            if (player.m_placementStatus != Player.PlacementStatus.Valid || ghost == null)
            {
                // Statuses missing from the table fall back to the generic invalid-placement
                // message.
                player.Message(MessageHud.MessageType.Center,
                    StatusMessages.TryGetValue(player.m_placementStatus, out var status)
                        ? status : "$msg_invalidplacement");
                return;
            }

            // Snapshot the poses before the original is destroyed.
            Vector3 origin = source.transform.position;
            Vector3 placePosition = ghost.transform.position;
            Quaternion placeRotation = ghost.transform.rotation;

            // The copy is created before the original is destroyed, so a failure leaves the
            // original untouched.
            GameObject clone = Recreate(_source, placePosition, placeRotation);
            if (clone == null)
            {
                player.Message(MessageHud.MessageType.Center, "$nhbm_move_failed");
                return;
            }

            // Has to run while _source still refers to the live object.
            ClearHighlight();
            // Takes ownership first, so this client is the owner when the original is destroyed.
            _source.ClaimOwnership();
            ZNetScene.instance.Destroy(_source.gameObject);

            source.m_placeEffect.Create(
                placePosition, placeRotation, clone.transform, 1f, -1, player.GetZDOID());
            player.m_removeEffects.Create(
                origin, Quaternion.identity, null, 1f, -1, player.GetZDOID());
            player.FaceLookDirection();
            player.m_zanim.SetTrigger(rightItem.m_shared.m_attack.m_attackAnimation);
            // Build stamina is charged only once the piece has actually been recreated.
            player.UseStamina(player.GetBuildStamina());
            if (rightItem.m_shared.m_useDurability)
            {
                // Worked example: a place durability of 1 with a rate of 1 removes 1 point.
                rightItem.m_durability -= player.GetPlaceDurability(rightItem) * Game.m_durabilityRate;
            }

            // Cleared before Stop so that Stop does not reset material values on the destroyed
            // object.
            _source = null;
            Stop(player);
            player.Message(MessageHud.MessageType.TopLeft,
                Localization.instance.Localize("$nhbm_moved",
                    Localization.instance.Localize(source.m_name)));
        }

        internal static void UpdateHighlight()
        {
            if (!Moving || MaterialMan.instance == null)
            {
                return;
            }
            // The sine maps to 0..1 and the lerp to 0.3..0.7. The full cycle lasts about 1.26 s
            // (2π / 5).
            float pulse = Mathf.Lerp(0.3f, 0.7f, (Mathf.Sin(Time.time * 5f) + 1f) * 0.5f);
            MaterialMan.instance.SetValue(
                _source.gameObject, EmissionColor, HighlightColor * pulse, preserveOthers: false);
        }

        private static void ClearHighlight()
        {
            if (_source != null && MaterialMan.instance != null)
            {
                MaterialMan.instance.ResetValue(_source.gameObject, EmissionColor);
            }
        }

        // ------------------------------------------------------------
        // Self-overlap hiding. While the original piece is held in place mode it still
        // exists, so vanilla's placement checks would see it at the new location. Hide
        // its colliders and station extension around the vanilla validity evaluation.
        // ------------------------------------------------------------

        internal static void HideFromPlacementChecks()
        {
            // With no move, nothing is hidden. The paired Restore then only works through empty
            // state.
            if (!Moving)
            {
                return;
            }

            _source.GetComponentsInChildren(SourceColliders);
            foreach (Collider collider in SourceColliders)
            {
                // Colliders that are already disabled are not recorded, so Restore leaves them
                // disabled.
                if (collider.enabled)
                {
                    collider.enabled = false;
                    HiddenColliders.Add(collider);
                }
            }
            SourceColliders.Clear();

            // Only while the evaluation runs, so nothing else sees the gap.
            StationExtension ext = _source.GetComponentInChildren<StationExtension>();
            // Recorded only if it was actually registered, so Restore never adds an extension that
            // was not listed.
            if (ext != null && StationExtension.m_allExtensions.Remove(ext))
            {
                _hiddenExtension = ext;
            }
        }

        /// <summary>
        /// Must follow every Hide call. Colliders destroyed in between are skipped.
        /// </summary>
        internal static void RestoreAfterPlacementChecks()
        {
            foreach (Collider collider in HiddenColliders)
            {
                // A collider may have been destroyed while it was hidden.
                if (collider != null)
                {
                    collider.enabled = true;
                }
            }
            HiddenColliders.Clear();

            if (_hiddenExtension != null)
            {
                StationExtension.m_allExtensions.Add(_hiddenExtension);
                _hiddenExtension = null;
            }
        }

        /// <summary>
        /// Creates a copy of the source piece's ZDO at the new pose and instantiates
        /// the prefab from it. Returns null if that fails.
        /// </summary>
        private static GameObject Recreate(ZNetView source, Vector3 position, Quaternion rotation)
        {
            ZDO original = source.GetZDO();
            int prefabHash = original.GetPrefab();
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabHash);
            if (prefab == null)
            {
                return null;
            }

            // The new ZDO gets its own id. Flags, prefab, rotation and data are copied onto it
            // from the original.
            ZDO clone = ZDOMan.instance.CreateNewZDO(position, prefabHash);
            clone.Persistent = original.Persistent;
            clone.Type = original.Type;
            clone.Distant = original.Distant;
            clone.SetPrefab(prefabHash);
            clone.SetRotation(rotation);
            CopyData(original.m_uid, clone);

            GameObject move = null;
            // The instantiated ZNetView is meant to use the clone instead of creating a ZDO of its
            // own.
            ZNetView.m_useInitZDO = true;
            ZNetView.m_initZDO = clone;
            try
            {
                move = Object.Instantiate(prefab, position, rotation);
            }
            catch (System.Exception ex)
            {
                Debug.LogError("NoHammerBuildMenu: failed to move " + prefab.name + ": " + ex);
            }
            finally
            {
                // If m_initZDO is still set after Instantiate, the attempt counts as failed. Both
                // the object and the clone ZDO are then discarded.
                bool initializationStarted = ZNetView.m_initZDO != null;
                // The static flags are reset on every path, so later spawns do not pick up the
                // clone.
                ZNetView.m_initZDO = null;
                ZNetView.m_useInitZDO = false;
                if (move == null || initializationStarted)
                {
                    if (move != null)
                    {
                        Object.Destroy(move);
                    }
                    ZDOMan.instance.DestroyZDO(clone);
                    move = null;
                }
            }

            return move;
        }

        private static void CopyData(ZDOID from, ZDO to)
        {
            ZDOExtraData.GetData(
                from,
                out List<KeyValuePair<int, float>> floats,
                out List<KeyValuePair<int, Vector3>> vec3s,
                out List<KeyValuePair<int, Quaternion>> quats,
                out List<KeyValuePair<int, int>> ints,
                out List<KeyValuePair<int, long>> longs,
                out List<KeyValuePair<int, string>> strings,
                out List<KeyValuePair<int, byte[]>> byteArrays,
                out ZDOConnection _);
            // Copies every typed value. The connection output is not copied.
            foreach (var pair in floats) to.Set(pair.Key, pair.Value);
            foreach (var pair in vec3s) to.Set(pair.Key, pair.Value);
            foreach (var pair in quats) to.Set(pair.Key, pair.Value);
            foreach (var pair in ints) to.Set(pair.Key, pair.Value, false);
            foreach (var pair in longs) to.Set(pair.Key, pair.Value);
            foreach (var pair in strings) to.Set(pair.Key, pair.Value);
            // Each array is copied, so the two ZDOs never share a buffer.
            foreach (var pair in byteArrays) to.Set(pair.Key, (byte[])pair.Value.Clone());
        }

        private static bool CanMove(Player player, Piece piece, out ZNetView nview)
        {
            nview = piece.GetComponent<ZNetView>();
            // Each refusal shows a message except the vanilla removal check, which handles its
            // own.
            if (nview == null || !nview.IsValid() || !piece.m_canBeRemoved || !IsMovableKind(piece))
            {
                player.Message(MessageHud.MessageType.Center, "$nhbm_move_cant");
                return false;
            }

            Vector3 position = piece.transform.position;
            if (Location.IsInsideNoBuildLocation(position))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_nobuildzone");
                return false;
            }
            // A radius of 0 checks only the piece's position. flash: true highlights the blocking
            // ward.
            if (!PrivateArea.CheckAccess(position, 0f, flash: true))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_privatezone");
                return false;
            }
            // The vanilla removal rules apply, so only pieces the player could remove can be
            // moved.
            if (!player.CheckCanRemovePiece(piece))
            {
                return false;
            }

            // Containers must be accessible and not in use by anyone.
            Container container = piece.GetComponentInChildren<Container>();
            if (container != null)
            {
                // Access is checked against the local player's profile id.
                if (!container.CheckAccess(Game.instance.GetPlayerProfile().GetPlayerID()))
                {
                    player.Message(MessageHud.MessageType.Center, "$msg_cantopen");
                    return false;
                }
                // Checks both the local in-use state and the shared ZDO flag.
                if (container.IsInUse() || nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1)
                {
                    player.Message(MessageHud.MessageType.Center, "$msg_inuse");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Excludes pieces with more than one ZNetView, ships, wagons, characters,
        /// item drops, terrain modifiers and pieces with removal hooks.
        /// </summary>
        private static bool IsMovableKind(Piece piece)
        {
            // Only the root ZDO is recreated, so any piece with a second ZNetView is refused.
            // Inactive children are included in the count.
            return piece.GetComponentsInChildren<ZNetView>(true).Length == 1
                   && piece.GetComponentInChildren<Ship>(true) == null
                   && piece.GetComponentInChildren<Vagon>(true) == null
                   && piece.GetComponentInChildren<Character>(true) == null
                   && piece.GetComponentInChildren<ItemDrop>(true) == null
                   && piece.GetComponentInChildren<TerrainModifier>(true) == null
                   && piece.GetComponentInChildren<IRemoved>(true) == null;
        }

        /// <summary>
        /// Returns the message key explaining why an active move has to end, or null
        /// if it can go on.
        /// </summary>
        private static string AbortReason(Player player)
        {
            // Covers a source that was destroyed or whose ZDO became invalid while it was held.
            if (_source == null || !_source.IsValid())
            {
                return "$nhbm_move_aborted_gone";
            }
            if (!player.InPlaceMode() || !NoHammerBuildMenuPlugin.IsHammerEquipped(player))
            {
                return "$nhbm_move_aborted_unequipped";
            }
            if (!SelectedIsMovedPiece(player))
            {
                return "$nhbm_move_aborted_selection";
            }
            return null;
        }

        private static bool SelectedIsMovedPiece(Player player)
        {
            Piece selected = player.GetSelectedPiece();
            // Compared by prefab name because the selected piece is the table prefab, not the
            // placed instance.
            return selected != null && Utils.GetPrefabName(selected.gameObject) == _prefabName;
        }

        /// <summary>
        /// Ends a move. If the moved piece is still selected in place mode, the
        /// selection and rotation from before the pick-up are restored.
        /// </summary>
        private static void Stop(Player player)
        {
            // Restores the old selection only while the moved piece is still selected. A selection
            // the player changed is kept.
            if (player.InPlaceMode() && SelectedIsMovedPiece(player))
            {
                if (_previousPiece != null)
                {
                    player.SetSelectedPiece(_previousPiece);
                }
                // The rotation is restored even when there was no earlier selected piece.
                player.m_placeRotation = _previousRotation;
            }
            ClearHighlight();
            _source = null;
            _prefabName = null;
            _previousPiece = null;
        }

        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        private static class Player_UpdatePlacement_Patch
        {
            // Runs before the alt zoom snapshot, so the rotation a move sets or gives back is kept.
            [HarmonyPrefix, HarmonyPriority(Priority.High)]
            private static void Prefix(Player __instance, ref bool takeInput)
            {
                // While a move is active the game's own placement input (remove, build, turning and
                // the build menu) is skipped for this frame.
                if (__instance == Player.m_localPlayer && BeforeUpdatePlacement(__instance, takeInput))
                {
                    BlockVanillaPlacing(__instance);
                    takeInput = false;
                }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
        private static class Player_UpdatePlacementGhost_Patch
        {
            [HarmonyPrefix]
            private static void Prefix() => HideFromPlacementChecks();

            [HarmonyFinalizer]
            private static void Finalizer() => RestoreAfterPlacementChecks();
        }
    }
}
