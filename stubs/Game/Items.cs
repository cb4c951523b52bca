// Stand-in for the game: items (the drop in the world, the item data it carries, the data all
// copies share), the object database of item prefabs, recipes and status effects. Written from the
// mod's calls, not the real thing.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    /// <summary>
    /// A copy made from a prefab gets its own item data (the shared data stays shared); an item
    /// without a drop prefab is taken to come from the prefab it was copied from.
    /// </summary>
    public void Awake()
    {
        m_itemData = m_itemData.Clone();
        if (m_itemData.m_dropPrefab == null && name.EndsWith("(Clone)"))
            m_itemData.m_dropPrefab = ObjectDB.instance?.GetItemPrefab(name.Replace("(Clone)", "").Trim());
    }

    /// <summary>Spawns a copy of the item's prefab holding amount of it; null when it has no prefab.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item?.m_dropPrefab == null) return null;
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        if (drop == null) return null;
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        return drop;
    }

    public partial class ItemData
    {
        public enum ItemType
        {
            None, Material, OneHandedWeapon, TwoHandedWeapon, Bow, Shield, Helmet, Chest, Legs,
            Shoulder, Utility, Ammo, Tool, Torch, Misc
        }

        static readonly ItemType[] s_equipable =
        {
            ItemType.OneHandedWeapon, ItemType.TwoHandedWeapon, ItemType.Bow, ItemType.Shield, ItemType.Helmet,
            ItemType.Chest, ItemType.Legs, ItemType.Shoulder, ItemType.Utility, ItemType.Ammo, ItemType.Tool,
            ItemType.Torch,
        };

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;
        public long m_crafterID;
        public string m_crafterName = "";

        /// <summary>A copy with its own custom data; the shared data stays shared.</summary>
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public float GetWeight() => m_shared.m_weight * m_stack;
        public bool IsEquipable() => s_equipable.Contains(m_shared.m_itemType);
        public HitData.DamageTypes GetDamage() => m_shared.m_damages;

        public float GetBlockPower(float skillFactor) => GetBlockPower(m_quality, skillFactor);

        /// <summary>The base power, more for each quality level above 1, raised by up to half with skill.</summary>
        public float GetBlockPower(int quality, float skillFactor) =>
            (m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel) * (1f + 0.5f * skillFactor);
    }

    public partial class SharedData
    {
        public string m_name = "";
        public string m_description = "";
        public ItemData.ItemType m_itemType = ItemData.ItemType.Material;
        public Sprite[] m_icons = new Sprite[0];
        public int m_maxStackSize = 1;
        public int m_maxQuality = 1;
        public float m_weight = 1f;
        public Skills.SkillType m_skillType;
        public string m_ammoType = "";
        public HitData.DamageTypes m_damages;
        public float m_blockPower;
        public float m_blockPowerPerLevel;
        public float m_timedBlockBonus = 1.5f;
        public float m_foodBurnTime;
    }
}

/// <summary>The item prefabs, recipes and status effects the game knows.</summary>
public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    void Awake()
    {
        instance = this;
        SetDropPrefabs();
    }

    void OnDestroy() { if (instance == this) instance = null; }

    // Every item prefab's data points back at the prefab it drops as.
    void SetDropPrefabs()
    {
        foreach (GameObject prefab in m_items)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop != null && drop.m_itemData.m_dropPrefab == null) drop.m_itemData.m_dropPrefab = prefab;
        }
    }

    /// <summary>Takes over another database's items, recipes and status effects (those not yet known).</summary>
    public void CopyOtherDB(ObjectDB other)
    {
        if (other == null) return;
        m_items.AddRange(other.m_items.Where(i => !m_items.Contains(i)));
        m_recipes.AddRange(other.m_recipes.Where(r => !m_recipes.Contains(r)));
        m_StatusEffects.AddRange(other.m_StatusEffects.Where(s => !m_StatusEffects.Contains(s)));
        SetDropPrefabs();
    }

    public GameObject GetItemPrefab(string name) =>
        name == null ? null : m_items.FirstOrDefault(i => i != null && i.name == name);

    public GameObject GetItemPrefab(int hash) =>
        m_items.FirstOrDefault(i => i != null && i.name.GetStableHashCode() == hash);

    public StatusEffect GetStatusEffect(int nameHash) =>
        m_StatusEffects.FirstOrDefault(s => s != null && s.NameHash() == nameHash);
}

public partial class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}
