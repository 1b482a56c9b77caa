// Stand-in for the game's items, pieces and places (assembly_valheim): item drops and their data,
// inventories, containers that keep their contents in their ZDO, pieces and piece tables, the
// item database, wards and no-build locations, kept as plainly as the plug-in needs them.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class SharedData
    {
        public string m_name;
        public PieceTable m_buildPieces;
        public Attack m_attack = new Attack();
        public bool m_useDurability;
        public float m_durabilityDrain = 1f;
    }

    public class ItemData
    {
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_worldLevel;
        public float m_durability = 100f;
        public bool m_equipped;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    public ItemData m_itemData = new ItemData();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // Each drop has data of its own, not the prefab's.
        m_itemData = m_itemData.Clone();
    }

    public bool IsPiece() => GetComponent<Piece>() != null;

    public void SetStack(int stack) => m_itemData.m_stack = stack;
}

public class Attack
{
    public float m_attackStamina;
    public string m_attackAnimation;
}

public class Inventory
{
    public readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    /// <summary>
    /// Appends the item as its own entry with no stacking and no room check, unlike the game, which
    /// merges it into matching stacks, takes a free slot and can fail when the inventory is full.
    /// </summary>
    public void AddItem(ItemDrop.ItemData item)
    {
        m_inventory.Add(item);
        m_onChanged?.Invoke();
    }

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    /// <summary>Adds the piece table of every item that has one and is not listed yet.</summary>
    public void GetAllPieceTables(List<PieceTable> tables)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_buildPieces != null && !tables.Contains(item.m_shared.m_buildPieces))
            {
                tables.Add(item.m_shared.m_buildPieces);
            }
        }
    }

    private static bool Matches(ItemDrop.ItemData item, string name, int quality, bool matchWorldLevel)
    {
        return item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)
            && (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel);
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        return m_inventory.Where(i => Matches(i, name, quality, matchWorldLevel)).Sum(i => i.m_stack);
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => Matches(i, name, itemQuality, worldLevelBased)).ToList())
        {
            int take = Math.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack == 0) m_inventory.Remove(item);
        }
        m_onChanged?.Invoke();
    }
}

public class Container : MonoBehaviour
{
    public enum PrivacySetting
    {
        Private,
        Group,
        Public
    }

    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public bool m_autoDestroyEmpty;
    public Vagon m_wagon;
    public bool m_inUse;
    private ZNetView m_nview;
    private Inventory m_inventory;

    /// <summary>Loads the contents that the ZDO keeps, as "prefab:stack" entries.</summary>
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory();
        foreach (string entry in m_nview.GetZDO().GetString(ZDOVars.s_items).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = entry.Split(':');
            ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(parts[0]).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = int.Parse(parts[1]);
            m_inventory.m_inventory.Add(item);
        }
        m_inventory.m_onChanged = Save;
    }

    private void Save()
    {
        m_nview.GetZDO().Set(ZDOVars.s_items, string.Join(";", m_inventory.m_inventory.Select(i => i.m_dropPrefab.name + ":" + i.m_stack)));
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsInUse() => m_inUse;

    public bool IsOwner() => m_nview.IsOwner();

    public bool CheckAccess(long playerID)
    {
        return m_privacy == PrivacySetting.Public
            || m_privacy == PrivacySetting.Private && GetComponent<Piece>().GetCreator() == playerID;
    }
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }

    public static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name;
    public Requirement[] m_resources = new Requirement[0];
    public bool m_canBeRemoved = true;
    public bool m_repairPiece;
    public EffectList m_placeEffect = new EffectList();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allPieces.Add(this);
    }

    private void OnDestroy() => s_allPieces.Remove(this);

    public long GetCreator() => m_nview.GetZDO().GetLong(ZDOVars.s_creator);

    public void SetCreator(long uid) => m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
}

public class PieceTable
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class ObjectDB
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);

    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(i => i.name.GetStableHashCode() == hash);
}

public class EffectList
{
    /// <summary>
    /// Creates nothing and returns an empty array in this stub, unlike the game, which instantiates
    /// each effect of the list at the given place.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent, float scale, int variant, ZDOID ownerID)
    {
        return new GameObject[0];
    }
}

/// <summary>A ward: inside its radius only the permitted players have access.</summary>
public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 10f;
    public List<long> m_permitted = new List<long>();

    private void Awake() => m_allAreas.Add(this);

    private void OnDestroy() => m_allAreas.Remove(this);

    /// <summary>
    /// The flash and wardCheck arguments are ignored here, so no ward is ever flashed, unlike the
    /// game, which flashes a ward that refuses access when flash is set.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long player = Game.instance.GetPlayerProfile().GetPlayerID();
        return !m_allAreas.Any(a => Vector3.Distance(a.transform.position, point) < a.m_radius + radius
            && !a.m_permitted.Contains(player));
    }
}

public class Location : MonoBehaviour
{
    public static readonly List<Location> s_allLocations = new List<Location>();
    public bool m_noBuild = true;
    public float m_exteriorRadius = 20f;

    private void Awake() => s_allLocations.Add(this);

    private void OnDestroy() => s_allLocations.Remove(this);

    public static bool IsInsideNoBuildLocation(Vector3 point)
    {
        return s_allLocations.Any(l => l.m_noBuild && Vector3.Distance(l.transform.position, point) < l.m_exteriorRadius);
    }
}

public class StationExtension : MonoBehaviour
{
    public static List<StationExtension> m_allExtensions = new List<StationExtension>();
}

public class TombStone : MonoBehaviour
{
}

public class Vagon : MonoBehaviour
{
}

public class Ship : MonoBehaviour
{
}

public class TerrainModifier : MonoBehaviour
{
}

public interface IRemoved
{
}
