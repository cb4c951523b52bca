// Stand-in for the game: the networked object layer (ids, ZDOs, views, the prefab scene, routed RPCs,
// packages) as one process sees it. Written from the mod's calls, not the real thing: nothing leaves
// the process, and this process is server, owner and only peer.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public static partial class StringExtensionMethods
{
    /// <summary>A hash that stays the same across runs (FNV-1a over the UTF-16 code units).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint h = 2166136261;
            // The game computes its stable hash with a different algorithm, so a key hashed here
            // does not equal the game's hash of the same string, and values keyed by these hashes
            // do not match the game's saved data.
            foreach (char c in str ?? "") h = (h ^ c) * 16777619;
            return (int)h;
        }
    }
}

public partial struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID o && Equals(o);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => $"{UserID}:{ID}";
}

/// <summary>Keys of values the game keeps in ZDOs.</summary>
public static partial class ZDOVars
{
    public static readonly int s_scaleHash = "scale".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_plantTime = "plantTime".GetStableHashCode();
    public static readonly int s_tameTimeLeft = "TameTimeLeft".GetStableHashCode();
    public static readonly int s_content = "Content".GetStableHashCode();
    public static readonly int s_startTime = "StartTime".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_ownerName = "ownerName".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
    public static readonly int s_item = "item".GetStableHashCode();
    public static readonly int s_timeOfDeath = "timeOfDeath".GetStableHashCode();
}

/// <summary>A networked object's data: typed values by key hash, a position and an owner.</summary>
public partial class ZDO
{
    public ZDOID m_uid;
    public int m_prefab;
    long m_owner;
    Vector3 m_position;
    readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    readonly Dictionary<int, byte[]> m_bytes = new Dictionary<int, byte[]>();
    readonly Dictionary<int, ZDOID> m_ids = new Dictionary<int, ZDOID>();

    public ZDO(ZDOID uid, Vector3 position) { m_uid = uid; m_position = position; }

    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => ZNet.instance == null || m_owner == ZNet.instance.GetUID();
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;

    static TV Get<TV>(Dictionary<int, TV> d, int hash, TV defaultValue) => d.TryGetValue(hash, out TV v) ? v : defaultValue;

    public void Set(int hash, int value) => m_ints[hash] = value;
    public void Set(int hash, float value) => m_floats[hash] = value;
    public void Set(int hash, long value) => m_longs[hash] = value;
    public void Set(int hash, string value) => m_strings[hash] = value ?? "";
    public void Set(int hash, bool value) => m_ints[hash] = value ? 1 : 0;
    public void Set(int hash, byte[] value) => m_bytes[hash] = value;
    public void Set(int hash, ZDOID value) => m_ids[hash] = value;
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, ZDOID value) => Set(name.GetStableHashCode(), value);

    public int GetInt(int hash, int defaultValue = 0) => Get(m_ints, hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(m_floats, hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(m_longs, hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(m_strings, hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(m_bytes, hash, defaultValue);
    public ZDOID GetZDOID(int hash) => Get(m_ids, hash, ZDOID.None);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
    public ZDOID GetZDOID(string name) => GetZDOID(name.GetStableHashCode());
}

/// <summary>Every ZDO of the world, by id.</summary>
public partial class ZDOMan
{
    public static ZDOMan instance;
    readonly long m_userID;
    uint m_nextUid = 1;
    readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long userID)
    {
        m_userID = userID;
        instance = this;
    }

    public ZDO CreateNewZDO(Vector3 position)
    {
        var zdo = new ZDO(new ZDOID(m_userID, m_nextUid++), position);
        zdo.SetOwner(m_userID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id != ZDOID.None && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    public void DestroyZDO(ZDO zdo) { if (zdo != null) m_objectsByID.Remove(zdo.m_uid); }
}

/// <summary>The network: this process is the server and its only peer; the world clock runs with the host loop.</summary>
public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    static readonly DateTime s_epoch = new DateTime(2000, 1, 1);
    /// <summary>World time in seconds.</summary>
    public double m_netTime;
    long m_uid;
    ZDOMan m_zdoMan;
    ZRoutedRpc m_routedRpc;

    void Awake()
    {
        instance = this;
        m_uid = Math.Abs((long)Guid.NewGuid().GetHashCode()) + 1L;
        m_zdoMan = new ZDOMan(m_uid);
    }

    // The game starts: from now on RPCs can be registered and routed.
    void Start() => m_routedRpc = new ZRoutedRpc();

    /// <summary>
    /// World time here starts at zero on every run and only counts frames, whereas the game
    /// restores it from the saved world.
    /// </summary>
    void Update() => m_netTime += Time.deltaTime;

    void OnDestroy()
    {
        if (instance == this) instance = null;
        if (ZDOMan.instance == m_zdoMan) ZDOMan.instance = null;
        if (ZRoutedRpc.instance == m_routedRpc) ZRoutedRpc.instance = null;
    }

    public long GetUID() => m_uid;
    public double GetTimeSeconds() => m_netTime;
    public DateTime GetTime() => s_epoch.AddSeconds(m_netTime);
}

/// <summary>RPCs routed by name; delivered at once, in this process, to the handlers registered under it.</summary>
public partial class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;
    readonly Dictionary<int, List<(Type[] types, Delegate handler)>> m_functions =
        new Dictionary<int, List<(Type[], Delegate)>>();

    public ZRoutedRpc() => instance = this;

    static long LocalUID => ZNet.instance != null ? ZNet.instance.GetUID() : 0L;

    void Add(string name, Delegate handler, params Type[] types)
    {
        int hash = name.GetStableHashCode();
        if (!m_functions.TryGetValue(hash, out var list)) m_functions[hash] = list = new List<(Type[], Delegate)>();
        list.Add((types, handler));
    }

    public void Register<T>(string name, Action<long, T> f) => Add(name, f, typeof(T));
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, f, typeof(T), typeof(U));
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, f, typeof(T), typeof(U), typeof(V));
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) =>
        Add(name, f, typeof(T), typeof(U), typeof(V), typeof(B));

    public long GetServerPeerID() => LocalUID;

    public void InvokeRoutedRPC(string methodName, params object[] parameters) =>
        InvokeRoutedRPC(Everybody, methodName, parameters);

    /// <summary>To everybody or to one peer; every peer is this process, so the handlers run here.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID != Everybody && targetPeerID != LocalUID) return;
        Deliver(methodName, LocalUID, parameters ?? Array.Empty<object>());
    }

    void Deliver(string methodName, long sender, object[] parameters)
    {
        if (!m_functions.TryGetValue(methodName.GetStableHashCode(), out var list)) return;
        foreach (var (types, handler) in list.ToArray())
        {
            var args = new object[types.Length + 1];
            args[0] = sender;
            for (int i = 0; i < types.Length; i++)
                args[i + 1] = Convert(i < parameters.Length ? parameters[i] : null, types[i]);
            handler.DynamicInvoke(args);
        }
    }

    // What the wire would do: a package arrives as a fresh copy read from its start.
    static object Convert(object value, Type type)
    {
        if (value is ZPackage pkg) return new ZPackage(pkg.GetArray());
        if (value == null) return type.IsValueType ? Activator.CreateInstance(type) : null;
        if (type.IsInstanceOfType(value)) return value;
        return System.Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
    }
}

/// <summary>A binary buffer written and read in order.</summary>
public partial class ZPackage
{
    readonly MemoryStream m_stream;
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_stream = new MemoryStream();
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public byte[] GetArray() => m_stream.ToArray();

    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public string ReadString() => m_reader.ReadString();
}

/// <summary>Ties a GameObject to its ZDO: made and registered on Awake, released on destroy.</summary>
public partial class ZNetView : MonoBehaviour
{
    /// <summary>Set while ZNetScene.CreateObject makes the object of an existing ZDO.</summary>
    static ZDO s_initZDO;
    ZDO m_zdo;

    void Awake()
    {
        if (s_initZDO != null) { m_zdo = s_initZDO; s_initZDO = null; }
        else if (ZDOMan.instance == null) return;
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position);
            m_zdo.m_prefab = name.Replace("(Clone)", "").Trim().GetStableHashCode();
        }
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    internal static void UseInitZDO(ZDO zdo) => s_initZDO = zdo;

    void OnDestroy()
    {
        if (m_zdo != null) ZNetScene.instance?.RemoveInstance(m_zdo);
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    internal void ResetZDO() => m_zdo = null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ClaimOwnership() { if (m_zdo != null && ZNet.instance != null) m_zdo.SetOwner(ZNet.instance.GetUID()); }
}

/// <summary>The known prefabs and the live networked objects.</summary>
public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        // Views that woke before the scene did are taken in now.
        foreach (ZNetView nv in FindObjectsOfType<ZNetView>())
            if (nv.IsValid()) m_instances[nv.GetZDO()] = nv;
    }

    void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) => name == null ? null : GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject go) && go != null ? go : null;

    internal void AddInstance(ZDO zdo, ZNetView nview) => m_instances[zdo] = nview;
    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView nv) && nv != null ? nv.gameObject : null;
    }

    public bool HaveInstance(ZDO zdo) => m_instances.ContainsKey(zdo);

    /// <summary>Makes the object of a ZDO that has none (as when its area loads again), from its prefab.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        // The game places the object with the rotation stored in its ZDO; this ZDO keeps no
        // rotation, so objects remade here always face Quaternion.identity.
        GameObject prefab = GetPrefab(zdo.m_prefab);
        if (prefab == null || HaveInstance(zdo)) return null;
        ZNetView.UseInitZDO(zdo);
        try { return Instantiate(prefab, zdo.GetPosition(), Quaternion.identity); }
        finally { ZNetView.UseInitZDO(null); }
    }

    public GameObject SpawnObject(Vector3 pos, Quaternion rot, GameObject prefab) => Instantiate(prefab, pos, rot);

    /// <summary>Removes a networked object from the world: its ZDO goes, then the GameObject.</summary>
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView nv = go.GetComponent<ZNetView>();
        if (nv != null && nv.IsValid())
        {
            ZDO zdo = nv.GetZDO();
            nv.ResetZDO();
            m_instances.Remove(zdo);
            // The ZDO is removed here whoever owns it, while the game removes it only when this
            // peer is its owner.
            ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }
}
