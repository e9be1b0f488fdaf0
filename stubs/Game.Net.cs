// Stand-in for the game's world state: one peer that owns everything it makes. ZDOs hold typed values,
// views make them when they wake, the scene keeps the prefabs and spawns and destroys objects.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>FNV-1a of the UTF-16 code units: the same number for the same text on every run.</summary>
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            // The game's own stable hash is a different function, so the numbers made here do not
            // match its prefab and key hashes.
            uint h = 2166136261;
            foreach (char c in s) h = (h ^ c) * 16777619;
            return (int)h;
        }
    }
}

public static class Utils
{
    static readonly System.Random Rng = new System.Random();
    public static long GenerateUID() => Rng.NextInt64(long.MinValue, long.MaxValue);
}

public readonly record struct ZDOID(long UserID, uint ID);

public class ZDO
{
    public ZDOID m_uid;
    internal int m_prefab;
    internal long m_owner;
    Vector3 m_position;
    readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 p) => m_position = p;
    public void SetOwner(long owner) => m_owner = owner;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public void Set(string name, int value) => m_values[name] = value;
    public void Set(string name, long value) => m_values[name] = value;
    public void Set(string name, float value) => m_values[name] = value;
    public void Set(string name, bool value) => m_values[name] = value;
    public void Set(string name, string value) => m_values[name] = value;
    public void Set(string name, Vector3 value) => m_values[name] = value;
    public void Set(string name, byte[] value) => m_values[name] = value;

    T Get<T>(string name, T def) => m_values.TryGetValue(name, out object v) && v is T t ? t : def;
    /// <summary>
    /// An int and a long under one name share one slot here, and GetInt reads a stored long too (a
    /// long outside the int range makes Convert throw OverflowException); the game keeps ints and
    /// longs apart, so a long would give the default there.
    /// </summary>
    public int GetInt(string name, int def = 0) => m_values.TryGetValue(name, out object v) && v is int or long ? Convert.ToInt32(v) : def;
    public long GetLong(string name, long def = 0) => m_values.TryGetValue(name, out object v) && v is int or long ? Convert.ToInt64(v) : def;
    public float GetFloat(string name, float def = 0f) => Get(name, def);
    public bool GetBool(string name, bool def = false) => Get(name, def);
    public string GetString(string name, string def = "") => Get(name, def);
    public Vector3 GetVec3(string name, Vector3 def) => Get(name, def);
    public byte[] GetByteArray(string name, byte[] def = null) => Get(name, def);
}

public class ZDOMan
{
    public static ZDOMan instance;
    static long s_sessionID;
    uint m_nextId;
    readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    internal ZDOMan()
    {
        instance = this;
        s_sessionID = Utils.GenerateUID();
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO z) ? z : null;

    internal ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO { m_uid = new ZDOID(s_sessionID, ++m_nextId), m_prefab = prefab, m_owner = s_sessionID };
        zdo.SetPosition(position);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    internal void DestroyZDO(ZDO zdo) => m_objectsByID.Remove(zdo.m_uid);
}

public class ZPackage
{
    readonly MemoryStream m_stream;
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(int v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v);
    public int ReadInt() => m_reader.ReadInt32();
    public string ReadString() => m_reader.ReadString();
    public byte[] GetArray() => m_stream.ToArray();
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    static readonly DateTime Start = new DateTime(2026, 1, 1);

    void Awake() => instance = this;

    /// <summary>Game time: it runs with the frames.</summary>
    public DateTime GetTime() => Start.AddSeconds(Time.time);
}

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    ZDO m_zdo;
    readonly Dictionary<string, Action<long>> m_functions = new Dictionary<string, Action<long>>();

    internal static string PrefabName(GameObject go) => go.name.Replace("(Clone)", "").Trim();

    void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, PrefabName(gameObject).GetStableHashCode());
    }

    void OnDestroy()
    {
        if (m_zdo != null) ZDOMan.instance?.DestroyZDO(m_zdo);
        m_zdo = null;
    }

    public bool IsValid() => m_zdo != null && ZDOMan.instance.GetZDO(m_zdo.m_uid) == m_zdo;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void Register(string name, Action<long> f) => m_functions[name] = f;

    /// <summary>The only peer is this one, so a call runs in place, sent by this peer.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        // The parameters are dropped: a handler takes only the sender's id, whereas the game's
        // routed calls pass their arguments on to the handler.
        if (m_functions.TryGetValue(method, out Action<long> f)) f(ZDOMan.GetSessionID());
    }

    public void Destroy() => ZNetScene.instance.Destroy(gameObject);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        foreach (GameObject p in m_prefabs) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject p) ? p : null;

    public void Destroy(GameObject go) => UnityEngine.Object.Destroy(go);

    /// <summary>Places a copy of a prefab in the world; null for an unknown name.</summary>
    public GameObject Spawn(string prefab, Vector3 position, Quaternion rotation)
    {
        GameObject p = GetPrefab(prefab);
        return p == null ? null : Instantiate(p, position, rotation);
    }
}
