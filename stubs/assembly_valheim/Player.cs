// Stand-in for the game's characters (assembly_valheim): the player with his hands, inventory,
// stamina and the build mode's input, hover, ray test, ghost, build, remove and requirements,
// kept as plainly as the plug-in's patches and calls need them.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Character : MonoBehaviour
{
    /// <summary>
    /// Always false in this stub, unlike the game, which reports whether the character's health has
    /// run out.
    /// </summary>
    public bool IsDead() => false;

    /// <summary>
    /// Gives a default id in this stub, unlike the game, which returns the id of the character's
    /// own ZDO.
    /// </summary>
    public ZDOID GetZDOID() => default;
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem;
    public VisEquipment m_visEquipment;
    public Inventory m_inventory = new Inventory();

    public ItemDrop.ItemData GetRightItem() => m_rightItem;

    public Inventory GetInventory() => m_inventory;

    /// <summary>Takes an item that the inventory holds into the right hand.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (!m_inventory.ContainsItem(item)) return false;
        UnequipItem(m_rightItem, false);
        m_rightItem = item;
        item.m_equipped = true;
        SetupVisEquipment(m_visEquipment, false);
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        item.m_equipped = false;
        SetupVisEquipment(m_visEquipment, false);
    }

    public void HideHandItems() => UnequipItem(m_rightItem);

    /// <summary>Shows the right hand's item, by the stable hash of its drop prefab's name.</summary>
    public void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        visEq?.SetRightItem(m_rightItem == null ? 0 : m_rightItem.m_dropPrefab.name.GetStableHashCode(), m_rightItem?.m_quality ?? 0);
    }
}

public class VisEquipment : MonoBehaviour
{
    public int m_rightItem;
    public int m_rightItemQuality;

    public void SetRightItem(int hash, int quality)
    {
        m_rightItem = hash;
        m_rightItemQuality = quality;
    }
}

public class ZSyncAnimation
{
    /// <summary>
    /// Does nothing in this stub, unlike the game, which sets the animator trigger and passes it on
    /// to other clients.
    /// </summary>
    public void SetTrigger(string name)
    {
    }
}

public class Player : Humanoid
{
    public enum PlacementStatus
    {
        Valid,
        Invalid,
        BlockedbyPlayer,
        NoBuildZone,
        PrivateZone,
        MoreSpace,
        NoTeleportArea,
        ExtensionMissingStation,
        WrongBiome,
        NeedCultivated,
        NeedDirt,
        NotInDungeon,
        SnowTooDeepToBuild,
        InsufficientSnow
    }

    public enum RequirementMode
    {
        CanBuild,
        IsKnown,
        CanAlmostBuild
    }

    private const float HitRange = 1f;
    private const float MoreSpaceRange = 0.25f;

    public static Player m_localPlayer;

    /// <summary>Where the crosshair ray hits and the hit surface's normal, set by the host.</summary>
    public Vector3 m_aimPoint;
    public Vector3 m_aimNormal = Vector3.up;

    public float m_stamina = 100f;
    public float m_placeDelay = 0.25f;
    public float m_placeRotationDegrees = 22.5f;
    public int m_placeRotation;
    public float m_scrollCurrAmount;
    public bool m_blockRemove;
    public float m_placePressedTime = -1000f;
    public float m_lastToolUseTime;
    public GameObject m_placementGhost;
    public PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    public Piece m_hoveringPiece;
    public Piece m_selectedPiece;
    public EffectList m_removeEffects = new EffectList();
    public ZSyncAnimation m_zanim = new ZSyncAnimation();

    private void Update()
    {
        if (this != m_localPlayer) return;
        if (ZInput.GetButtonDown("Hide")) HideHandItems();
        m_hoveringPiece = PieceAt(m_aimPoint, HitRange);
        UpdatePlacement(true, 0.1f);
    }

    public void Message(MessageHud.MessageType type, string msg) => MessageHud.instance?.ShowMessage(type, msg);

    public bool InPlaceMode() => m_rightItem?.m_shared.m_buildPieces != null;

    public bool InRepairMode() => GetSelectedPiece()?.m_repairPiece ?? false;

    public bool CanRotatePiece() => InPlaceMode();

    public Piece GetHoveringPiece() => m_hoveringPiece;

    public Piece GetSelectedPiece() => InPlaceMode() ? m_selectedPiece : null;

    /// <summary>The piece tables the player builds from.</summary>
    public List<PieceTable> GetBuildTables()
    {
        var tables = new List<PieceTable>();
        m_inventory.GetAllPieceTables(tables);
        return tables;
    }

    /// <summary>Selects the table piece of the same prefab, if a build table holds one.</summary>
    public bool SetSelectedPiece(Piece p)
    {
        string prefab = Utils.GetPrefabName(p.gameObject);
        GameObject found = GetBuildTables().SelectMany(t => t.m_pieces).FirstOrDefault(g => g.name == prefab);
        if (found == null) return false;
        m_selectedPiece = found.GetComponent<Piece>();
        return true;
    }

    public bool HaveStamina(float amount) => m_stamina >= amount;

    public void UseStamina(float amount) => m_stamina -= amount;

    public float GetBuildStamina() => m_rightItem?.m_shared.m_attack.m_attackStamina ?? 0f;

    public float GetPlaceDurability(ItemDrop.ItemData item) => item.m_shared.m_durabilityDrain;

    /// <summary>
    /// Does nothing in this stub, unlike the game, which turns the character toward where it looks.
    /// </summary>
    public void FaceLookDirection()
    {
    }

    /// <summary>A piece inside a ward the player has no access to is not removed.</summary>
    public bool CheckCanRemovePiece(Piece piece)
    {
        if (PrivateArea.CheckAccess(piece.transform.position)) return true;
        Message(MessageHud.MessageType.Center, "$msg_privatezone");
        return false;
    }

    /// <summary>
    /// The mode is ignored and only item counts are compared, unlike the game, which also checks
    /// crafting stations and known recipes according to the mode.
    /// </summary>
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        return piece.m_resources.All(r => m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount);
    }

    public void ConsumeResources(Piece.Requirement[] requirements)
    {
        foreach (Piece.Requirement requirement in requirements)
        {
            m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.m_amount);
        }
    }

    public void UpdateBuildGuiInput()
    {
        if (ZInput.GetButtonDown("BuildMenu")) Hud.instance.m_buildMenuOpen = !Hud.instance.m_buildMenuOpen;
    }

    public void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode())
        {
            Hud.instance.m_buildMenuOpen = false;
            Hud.instance.SetupPieceInfo(null);
            Destroy(m_placementGhost);
            return;
        }
        if (takeInput)
        {
            UpdateBuildGuiInput();
            if (!Hud.IsPieceSelectionVisible())
            {
                if (CanRotatePiece())
                {
                    m_scrollCurrAmount += ZInput.GetMouseScrollWheel();
                    if (Mathf.Abs(m_scrollCurrAmount) >= 0.5f)
                    {
                        m_placeRotation += (int)Mathf.Sign(m_scrollCurrAmount);
                        m_scrollCurrAmount = 0f;
                    }
                }
                if (ZInput.GetButtonDown("Attack")) m_placePressedTime = Time.time;
                if (Time.time - m_placePressedTime < 0.2f && Time.time - m_lastToolUseTime > m_placeDelay)
                {
                    m_placePressedTime = -1000f;
                    PlacePiece();
                }
                if (ZInput.GetButtonDown("Remove") && !m_blockRemove) RemovePiece();
            }
        }
        if (!ZInput.GetButton("Remove")) m_blockRemove = false;
        UpdatePlacementGhost(false);
        Hud.instance.SetupPieceInfo(GetSelectedPiece());
    }

    private void PlacePiece()
    {
        Piece piece = GetSelectedPiece();
        if (piece == null || piece.m_repairPiece || m_placementGhost == null) return;
        if (m_placementStatus != PlacementStatus.Valid)
        {
            Message(MessageHud.MessageType.Center, "$msg_invalidplacement");
            return;
        }
        if (!HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        m_lastToolUseTime = Time.time;
        Transform ghost = m_placementGhost.transform;
        Instantiate(piece.gameObject, ghost.position, ghost.rotation).GetComponent<Piece>()
            .SetCreator(Game.instance.GetPlayerProfile().GetPlayerID());
        ConsumeResources(piece.m_resources);
        UseStamina(GetBuildStamina());
    }

    /// <summary>
    /// Destroys the piece without giving back its resources or playing the remove effects, unlike
    /// the game's removal.
    /// </summary>
    private void RemovePiece()
    {
        Piece piece = m_hoveringPiece;
        if (piece != null && piece.m_canBeRemoved && CheckCanRemovePiece(piece))
        {
            ZNetScene.instance.Destroy(piece.gameObject);
        }
    }

    /// <summary>Stands the ghost of the selected piece where the ray hits, and tells if it may go there.</summary>
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        Piece piece = GetSelectedPiece();
        if (piece == null || piece.m_repairPiece)
        {
            Destroy(m_placementGhost);
            m_placementStatus = PlacementStatus.Invalid;
            return;
        }
        if (m_placementGhost == null || m_placementGhost.name != piece.gameObject.name)
        {
            Destroy(m_placementGhost);
            m_placementGhost = new GameObject(piece.gameObject.name);
        }
        PieceRayTest(out Vector3 point, out _, out _);
        m_placementGhost.transform.position = point;
        m_placementGhost.transform.rotation = Quaternion.Euler(0f, m_placeRotationDegrees * m_placeRotation, 0f);
        // Only the ward and the crowding checks are made here; the game also tests no-build
        // locations, biome, stations and the other statuses, which this stub never sets.
        m_placementStatus = !PrivateArea.CheckAccess(point, 0f, flashGuardStone) ? PlacementStatus.PrivateZone
            : PieceAt(point, MoreSpaceRange) != null ? PlacementStatus.MoreSpace
            : PlacementStatus.Valid;
    }

    /// <summary>The ray hits the aim point, on the piece whose collider is nearest within range.</summary>
    public bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece)
    {
        // Always returns true, unlike the game, which casts a physics ray and returns false when
        // nothing is hit within range.
        point = m_aimPoint;
        normal = m_aimNormal;
        piece = PieceAt(m_aimPoint, HitRange);
        return true;
    }

    /// <summary>The piece whose enabled collider is nearest the point within range, or null.</summary>
    private static Piece PieceAt(Vector3 point, float range)
    {
        Piece nearest = null;
        foreach (Piece piece in Piece.s_allPieces)
        {
            foreach (Collider collider in piece.GetComponentsInChildren<Collider>())
            {
                float distance = Vector3.Distance(collider.transform.position, point);
                if (collider.enabled && distance <= range)
                {
                    range = distance;
                    nearest = piece;
                }
            }
        }
        return nearest;
    }
}
