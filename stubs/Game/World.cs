// Stand-in for the game: the map and its pins, placed locations and ground height, water, effect
// lists, traders and their store window. Written from the mod's calls, not the real thing: the ground
// is flat and water is a box with a flat top.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public enum PinType { Icon0 }

    public partial class PinData
    {
        public string m_name = "";
        public Vector3 m_pos;
        public bool m_save;
    }

    public static Minimap instance;
    public MapMode m_mode = MapMode.Small;
    List<PinData> m_pins = new List<PinData>();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        var pin = new PinData { m_pos = pos, m_name = name ?? "", m_save = save };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);
}

/// <summary>The world's placed locations (altars, dungeons...) and its ground.</summary>
public partial class ZoneSystem : MonoBehaviour
{
    public partial class ZoneLocation
    {
        public string m_prefabName = "";
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
    }

    public static ZoneSystem instance;
    /// <summary>The height of the (flat) ground.</summary>
    public float m_groundLevel;
    readonly List<LocationInstance> m_locationInstances = new List<LocationInstance>();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public void RegisterLocation(ZoneLocation location, Vector3 pos) =>
        m_locationInstances.Add(new LocationInstance { m_location = location, m_position = pos });

    public IEnumerable<LocationInstance> GetLocationList() => m_locationInstances;

    public bool FindClosestLocation(string name, Vector3 point, out LocationInstance closest)
    {
        var found = m_locationInstances.Where(l => l.m_location?.m_prefabName == name)
            .OrderBy(l => Vector3.Distance(l.m_position, point)).ToList();
        closest = found.FirstOrDefault();
        return found.Count > 0;
    }

    public float GetGroundHeight(Vector3 p) => m_groundLevel;
}

/// <summary>A body of water: a box of m_size around the object whose top is the object's height.</summary>
public partial class WaterVolume : MonoBehaviour
{
    public Vector3 m_size = new Vector3(100f, 50f, 100f);

    public bool Covers(Vector3 p)
    {
        Vector3 c = transform.position;
        return Mathf.Abs(p.x - c.x) <= m_size.x / 2f && Mathf.Abs(p.z - c.z) <= m_size.z / 2f;
    }

    public float GetWaterSurface(Vector3 point, float waveFactor = 1f) => transform.position.y;
}

public partial class Floating : MonoBehaviour
{
    /// <summary>The surface of the water at p (the volume found is handed back); -10000 where there is none.</summary>
    public static float GetWaterLevel(Vector3 p, ref WaterVolume previousAndOut)
    {
        if (previousAndOut == null || !previousAndOut.Covers(p))
            previousAndOut = FindObjectsOfType<WaterVolume>().FirstOrDefault(w => w.Covers(p));
        return previousAndOut != null ? previousAndOut.GetWaterSurface(p) : -10000f;
    }
}

/// <summary>Prefabs spawned together for one effect (a sound, particles...).</summary>
public partial class EffectList
{
    public partial class EffectData
    {
        public GameObject m_prefab;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot) =>
        m_effectPrefabs.Where(e => e.m_prefab != null).Select(e => Object.Instantiate(e.m_prefab, basePos, baseRot)).ToArray();
}

public partial class Trader : MonoBehaviour
{
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || StoreGui.instance == null) return false;
        StoreGui.instance.Show(this);
        return true;
    }
}

/// <summary>The trader's store window: open for one trader at a time.</summary>
public partial class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    Trader m_trader;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public void Show(Trader trader) => m_trader = trader;
}

/// <summary>Keeps the mist away within m_range of itself.</summary>
public partial class Demister : MonoBehaviour
{
    public float m_range = 40f;
}
