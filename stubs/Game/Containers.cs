// Stand-in for the game: containers (an inventory kept in the object's ZDO, in-use flag, opening)
// and the tombstone a dead player leaves. Written from the mod's calls, not the real thing.
using UnityEngine;

public partial class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 3;
    public int m_height = 2;
    Inventory m_inventory;
    ZNetView m_nview;
    bool m_loading;

    /// <summary>Makes the inventory and loads it from the ZDO; every later change is saved back.</summary>
    void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        if (m_nview != null && m_nview.IsValid()) Load();
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsOwner() => m_nview != null && m_nview.IsOwner();
    public bool IsInUse() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_inUse);

    public void SetInUse(bool inUse)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse);
    }

    void OnContainerChanged()
    {
        if (!m_loading && IsOwner()) Save();
    }

    void Save()
    {
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
    }

    void Load()
    {
        byte[] data = m_nview.GetZDO().GetByteArray(ZDOVars.s_items);
        if (data == null) return;
        m_loading = true;
        try { m_inventory.Load(new ZPackage(data)); }
        finally { m_loading = false; }
    }
}

/// <summary>Holds a dead player's items where they fell.</summary>
public partial class TombStone : MonoBehaviour
{
    ZNetView m_nview;

    void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>A tombstone at the player, owned by them, holding everything their inventory had.</summary>
    public static TombStone Create(Player player)
    {
        Inventory inv = player.GetInventory();
        var go = new GameObject("Player_tombstone");
        go.SetActive(false);
        go.transform.position = player.transform.position;
        go.AddComponent<ZNetView>();
        Container container = go.AddComponent<Container>();
        container.m_name = player.GetPlayerName();
        container.m_width = inv.GetWidth();
        container.m_height = inv.GetHeight();
        TombStone stone = go.AddComponent<TombStone>();
        go.SetActive(true);
        if (stone.m_nview.IsValid())
        {
            stone.m_nview.GetZDO().Set(ZDOVars.s_owner, player.GetPlayerID());
            stone.m_nview.GetZDO().Set(ZDOVars.s_timeOfDeath, ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L);
        }
        container.GetInventory().MoveAll(inv);
        return stone;
    }

    public long GetOwner() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_owner) : 0L;
    public long GetTimeOfDeath() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_timeOfDeath) : 0L;
}
