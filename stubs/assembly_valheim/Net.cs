// Stand-in for the game's network objects and input (assembly_valheim): ZDOs holding each net
// object's state in ZDOExtraData, net views that take a prepared ZDO, the scene's prefabs and
// instances, the input buttons read from Unity's Input, and the stable string hash.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public struct ZDOID
{
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }
}

public class ZDOConnection
{
}

public class ZDO
{
    public enum ObjectType
    {
        Default
    }

    public ZDOID m_uid;
    public bool Persistent;
    public bool Distant;
    public ObjectType Type;
    public Vector3 m_position;
    public Quaternion m_rotation = Quaternion.identity;
    public long m_owner;
    public bool m_valid = true;
    private int m_prefab;

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public void SetRotation(Quaternion rotation) => m_rotation = rotation;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long owner) => m_owner = owner;

    public void Set(int hash, float value) => ZDOExtraData.Set(m_uid, hash, value);
    public void Set(int hash, Vector3 value) => ZDOExtraData.Set(m_uid, hash, value);
    public void Set(int hash, Quaternion value) => ZDOExtraData.Set(m_uid, hash, value);
    public void Set(int hash, int value, bool okForNotOwner = false) => ZDOExtraData.Set(m_uid, hash, value);
    public void Set(int hash, long value) => ZDOExtraData.Set(m_uid, hash, value);
    public void Set(int hash, string value) => ZDOExtraData.Set(m_uid, hash, value);
    public void Set(int hash, byte[] value) => ZDOExtraData.Set(m_uid, hash, value);

    public int GetInt(int hash, int defaultValue = 0) => ZDOExtraData.Get(m_uid, hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => ZDOExtraData.Get(m_uid, hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => ZDOExtraData.Get(m_uid, hash, defaultValue);
}

/// <summary>The typed values of every ZDO, by its id.</summary>
public static class ZDOExtraData
{
    private static class Store<T>
    {
        public static readonly Dictionary<ZDOID, Dictionary<int, T>> Data = new Dictionary<ZDOID, Dictionary<int, T>>();
    }

    internal static void Set<T>(ZDOID id, int hash, T value)
    {
        if (!Store<T>.Data.TryGetValue(id, out Dictionary<int, T> values)) Store<T>.Data[id] = values = new Dictionary<int, T>();
        values[hash] = value;
    }

    internal static T Get<T>(ZDOID id, int hash, T defaultValue)
    {
        return Store<T>.Data.TryGetValue(id, out Dictionary<int, T> values) && values.TryGetValue(hash, out T value) ? value : defaultValue;
    }

    private static List<KeyValuePair<int, T>> All<T>(ZDOID id)
    {
        return Store<T>.Data.TryGetValue(id, out Dictionary<int, T> values) ? values.ToList() : new List<KeyValuePair<int, T>>();
    }

    public static void GetData(ZDOID zid, out List<KeyValuePair<int, float>> floats, out List<KeyValuePair<int, Vector3>> vecs,
        out List<KeyValuePair<int, Quaternion>> quats, out List<KeyValuePair<int, int>> ints, out List<KeyValuePair<int, long>> longs,
        out List<KeyValuePair<int, string>> strings, out List<KeyValuePair<int, byte[]>> byteArrays, out ZDOConnection connection)
    {
        floats = All<float>(zid);
        vecs = All<Vector3>(zid);
        quats = All<Quaternion>(zid);
        ints = All<int>(zid);
        longs = All<long>(zid);
        strings = All<string>(zid);
        byteArrays = All<byte[]>(zid);
        connection = null;
    }

    internal static void Release(ZDOID id)
    {
        Store<float>.Data.Remove(id);
        Store<Vector3>.Data.Remove(id);
        Store<Quaternion>.Data.Remove(id);
        Store<int>.Data.Remove(id);
        Store<long>.Data.Remove(id);
        Store<string>.Data.Remove(id);
        Store<byte[]>.Data.Remove(id);
    }
}

public class ZDOMan
{
    public static ZDOMan instance = new ZDOMan();
    private uint m_nextUid = 1;

    /// <summary>
    /// Always 1 in this stub, unlike the game, where it is the running session's own id; every ZDO
    /// made here is therefore owned by the local session.
    /// </summary>
    public static long GetSessionID() => 1L;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(GetSessionID(), m_nextUid++), m_position = position, m_owner = GetSessionID() };
        zdo.SetPrefab(prefabHash);
        return zdo;
    }

    public void DestroyZDO(ZDO zdo)
    {
        zdo.m_valid = false;
        ZDOExtraData.Release(zdo.m_uid);
    }
}

public static class ZDOVars
{
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
}

public class ZNetView : MonoBehaviour
{
    public static bool m_useInitZDO;
    public static ZDO m_initZDO;
    private ZDO m_zdo;

    /// <summary>Takes the prepared ZDO when one is set, else makes one of its own.</summary>
    private void Awake()
    {
        if (m_useInitZDO && m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        }
        ZNetScene.instance.m_instances.Add(this);
    }

    private void OnDestroy() => ZNetScene.instance.m_instances.Remove(this);

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.m_valid;
    public bool IsOwner() => m_zdo.IsOwner();
    public void ClaimOwnership() => m_zdo.SetOwner(ZDOMan.GetSessionID());
    public void Destroy() => ZNetScene.instance.Destroy(gameObject);
}

public class ZNetScene
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<ZNetView> m_instances = new List<ZNetView>();

    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(p => p.name.GetStableHashCode() == hash);

    /// <summary>Destroys the object and its ZDO.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView nview = go.GetComponent<ZNetView>();
        if (nview != null && nview.IsValid()) ZDOMan.instance.DestroyZDO(nview.GetZDO());
        Object.Destroy(go);
    }
}

/// <summary>The game's buttons, read from the keys and mouse buttons of Unity's Input.</summary>
public static class ZInput
{
    /// <summary>
    /// Only these four buttons have keys here, and those keys are fixed; any other name gives
    /// KeyCode.None, so that button never reads as pressed, unlike the game's bindable buttons.
    /// </summary>
    private static KeyCode Key(string name)
    {
        switch (name)
        {
            case "Attack": return KeyCode.Mouse0;
            case "BuildMenu": return KeyCode.Mouse1;
            case "Remove": return KeyCode.Mouse2;
            case "Hide": return KeyCode.R;
            default: return KeyCode.None;
        }
    }

    public static bool GetButton(string name) => Input.GetKey(Key(name));
    public static bool GetButtonDown(string name) => Input.GetKeyDown(Key(name));
    public static bool GetButtonUp(string name) => Input.GetKeyUp(Key(name));
    /// <summary>
    /// Always false in this stub, unlike the game, which reports whether a gamepad is in use.
    /// </summary>
    public static bool IsGamepadActive() => false;
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        int clone = gameObject.name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return clone < 0 ? gameObject.name : gameObject.name.Substring(0, clone);
    }
}

public static class StringExtensionMethods
{
    /// <summary>
    /// A plain multiply-by-33 hash in this stub, not the game's algorithm, so its values differ
    /// from the game's stable hashes and only agree with other hashes made here.
    /// </summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in str) hash = hash * 33 + c;
            return hash;
        }
    }
}
