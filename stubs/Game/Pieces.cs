// Stand-in for the game: built pieces and what stands in the world (wear and damage, fires, beds,
// item stands, pickables, plants, fermenters), their state in ZDOs. Written from the mod's calls,
// not the real thing.
using System;
using System.Collections.Generic;
using UnityEngine;

// Hoverable and Interactable: implemented by the mod's own mast fitting on ships.
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public partial class Piece : MonoBehaviour
{
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;

        /// <summary>What crafting at this quality takes: the base amount at 1, the per-level amount for each level above.</summary>
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    /// <summary>The piece's snap points: its children named "_snappoint".</summary>
    public void GetSnapPoints(List<Transform> points)
    {
        foreach (Transform child in transform)
            if (child.name == "_snappoint") points.Add(child);
    }
}

/// <summary>A piece's health, kept in its ZDO; it breaks when the health runs out.</summary>
public partial class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public bool m_noSupportWear = true;
    public Action m_onDestroyed;
    ZNetView m_nview;

    void Awake() => m_nview = GetComponent<ZNetView>();

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
    public float GetHealthPercentage() => Mathf.Clamp01(GetHealth() / m_health);

    public bool ApplyDamage(float damage)
    {
        if (m_nview == null || !m_nview.IsValid() || damage <= 0f) return false;
        float health = GetHealth() - damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) Remove();
        return true;
    }

    /// <summary>Back to full health; false when it was not damaged.</summary>
    public bool Repair()
    {
        if (m_nview == null || !m_nview.IsValid() || GetHealth() >= m_health) return false;
        m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
        return true;
    }

    /// <summary>Breaks the piece: the destroyed callbacks run, then it leaves the world.</summary>
    public void Remove()
    {
        m_onDestroyed?.Invoke();
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

/// <summary>Burns while it has fuel; fuel is kept in the ZDO and burns down with time.</summary>
public partial class Fireplace : MonoBehaviour
{
    public string m_name = "Fire";
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3000f;
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f)
            m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
    }

    void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float fuel = GetFuel();
        if (fuel > 0f) m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel - Time.deltaTime / m_secPerFuel));
    }

    float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) : 0f;
    public bool IsBurning() => GetFuel() > 0f;

    public string GetHoverText() => $"{m_name} ( {Mathf.CeilToInt(GetFuel())}/{m_maxFuel} )";
}

/// <summary>Claimed by its first user; using it sets the spawn point, and using it again when it is the spawn sleeps.</summary>
public partial class Bed : MonoBehaviour
{
    public string m_name = "Bed";
    ZNetView m_nview;
    Player m_sleeper;

    void Awake() => m_nview = GetComponent<ZNetView>();

    long GetOwner() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_owner) : 0L;
    string GetOwnerName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_ownerName) : "";
    bool IsMine() => Player.m_localPlayer != null && GetOwner() == Player.m_localPlayer.GetPlayerID();
    public Vector3 GetSpawnPoint() => transform.position;

    bool IsCurrent()
    {
        PlayerProfile profile = Game.instance?.GetPlayerProfile();
        return IsMine() && profile != null && profile.HaveCustomSpawnPoint() &&
               Vector3.Distance(profile.GetCustomSpawnPoint(), GetSpawnPoint()) < 1f;
    }

    public string GetHoverText()
    {
        if (GetOwner() == 0L) return m_name + "\n[<color=yellow><b>E</b></color>] Claim";
        if (!IsMine()) return $"{m_name} ({GetOwnerName()})";
        return m_name + (IsCurrent() ? "\n[<color=yellow><b>E</b></color>] Sleep" : "\n[<color=yellow><b>E</b></color>] Set spawn point");
    }

    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        if (repeat || !(human is Player player) || m_nview == null || !m_nview.IsValid()) return false;
        if (GetOwner() == 0L)
        {
            m_nview.ClaimOwnership();
            m_nview.GetZDO().Set(ZDOVars.s_owner, player.GetPlayerID());
            m_nview.GetZDO().Set(ZDOVars.s_ownerName, player.GetPlayerName());
        }
        else if (!IsMine())
        {
            player.Message(MessageHud.MessageType.Center, "This bed belongs to " + GetOwnerName());
            return false;
        }
        if (!IsCurrent())
        {
            Game.instance?.GetPlayerProfile().SetCustomSpawnPoint(GetSpawnPoint());
            player.Message(MessageHud.MessageType.Center, "Spawn point set");
            return true;
        }
        if (!EnvMan.IsNight())
        {
            player.Message(MessageHud.MessageType.Center, "You can only sleep at night");
            return false;
        }
        player.SetSleeping(true);
        m_sleeper = player;
        return true;
    }

    // The sleeper wakes once the night is over.
    void Update()
    {
        if (m_sleeper == null || EnvMan.IsNight()) return;
        m_sleeper.SetSleeping(false);
        m_sleeper = null;
    }
}

/// <summary>Holds one item put on it; the attached item's prefab name is kept in the ZDO.</summary>
public partial class ItemStand : MonoBehaviour
{
    public string m_name = "Item stand";
    ZNetView m_nview;

    void Awake() => m_nview = GetComponent<ZNetView>();

    string AttachedName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_item) : "";
    public bool HaveAttachment() => AttachedName() != "";
    /// <summary>The hash of the attached item's prefab name; 0 when empty.</summary>
    public int GetAttachedItem() => HaveAttachment() ? AttachedName().GetStableHashCode() : 0;

    public string GetHoverText() => HaveAttachment()
        ? m_name + "\n[<color=yellow><b>E</b></color>] Take"
        : m_name + "\n[<color=yellow><b>1-8</b></color>] Attach";

    /// <summary>Gives the attached item back to the user.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !HaveAttachment()) return false;
        if (user.GetInventory().AddItem(AttachedName(), 1, 1, 0, 0L, "") == null) return false;
        m_nview.GetZDO().Set(ZDOVars.s_item, "");
        return true;
    }

    /// <summary>Takes one of the item from the user and puts it on the stand.</summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (HaveAttachment() || item?.m_dropPrefab == null || m_nview == null || !m_nview.IsValid()) return false;
        m_nview.GetZDO().Set(ZDOVars.s_item, item.m_dropPrefab.name);
        user.GetInventory().RemoveOneItem(item);
        return true;
    }
}

/// <summary>Picked once: gives m_amount of its item to whoever picks it.</summary>
public partial class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    ZNetView m_nview;
    bool m_picked;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_picked = m_nview.GetZDO().GetBool(ZDOVars.s_picked);
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_picked || repeat || m_itemPrefab == null) return false;
        m_picked = true;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_picked, true);
        if (character.GetInventory().AddItem(m_itemPrefab.name, m_amount, 1, 0, 0L, "", true) == null)
        {
            ItemDrop drop = m_itemPrefab.GetComponent<ItemDrop>();
            if (drop != null) ItemDrop.DropItem(drop.m_itemData, m_amount, transform.position + Vector3.up, Quaternion.identity);
        }
        return true;
    }
}

/// <summary>Grows into its grown prefab once its grow time has passed since it was planted.</summary>
public partial class Plant : MonoBehaviour
{
    public float m_growTime = 4000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid() && ZNet.instance != null && m_nview.GetZDO().GetLong(ZDOVars.s_plantTime) == 0L)
            m_nview.GetZDO().Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks);
    }

    double TimeSincePlanted() => ZNet.instance == null || m_nview == null || !m_nview.IsValid() ? 0.0
        : (ZNet.instance.GetTime() - new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_plantTime))).TotalSeconds;

    void Update()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && TimeSincePlanted() >= m_growTime) Grow();
    }

    /// <summary>Replaces the plant with its grown prefab, when it has had its time.</summary>
    public void Grow()
    {
        if (TimeSincePlanted() < m_growTime || m_grownPrefabs.Length == 0) return;
        GameObject grown = m_grownPrefabs[UnityEngine.Random.Range(0, m_grownPrefabs.Length)];
        Instantiate(grown, transform.position, transform.rotation);
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

/// <summary>Ferments its content (an item name in the ZDO) for m_fermentationDuration seconds from its start time.</summary>
public partial class Fermenter : MonoBehaviour
{
    public float m_fermentationDuration = 2400f;
    ZNetView m_nview;

    void Awake() => m_nview = GetComponent<ZNetView>();

    public bool IsReady()
    {
        if (ZNet.instance == null || m_nview == null || !m_nview.IsValid() || m_nview.GetZDO().GetString(ZDOVars.s_content) == "")
            return false;
        var start = new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_startTime));
        return (ZNet.instance.GetTime() - start).TotalSeconds >= m_fermentationDuration;
    }
}
