// Stand-in for the game: inventories (a grid of items: stacking, moving, weighing, saving) and grid
// positions. Written from the mod's calls, not the real thing.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y) { this.x = x; this.y = y; }

    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i o && Equals(o);
    public override int GetHashCode() => HashCode.Combine(x, y);
    public override string ToString() => $"({x}, {y})";
}

public partial class Inventory
{
    const int Version = 1;
    public Action m_onChanged;
    List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();
    int m_width;
    int m_height;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_items;
    public bool ContainsItem(ItemDrop.ItemData item) => m_items.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_items.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public int GetEmptySlots() => m_width * m_height - m_items.Count(i => InGrid(i.m_gridPos));
    public float GetTotalWeight() => m_items.Sum(i => i.GetWeight());
    public void Changed() => m_onChanged?.Invoke();

    bool InGrid(Vector2i p) => p.x >= 0 && p.x < m_width && p.y >= 0 && p.y < m_height;

    /// <summary>The first free slot, row by row, left to right.</summary>
    Vector2i? FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return null;
    }

    static bool SameKind(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a != b && a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality;

    int FreeStackSpace(ItemDrop.ItemData item) =>
        m_items.Where(i => SameKind(i, item)).Sum(i => Mathf.Max(0, i.m_shared.m_maxStackSize - i.m_stack));

    bool CanAddItem(ItemDrop.ItemData item) =>
        FreeStackSpace(item) + GetEmptySlots() * Mathf.Max(1, item.m_shared.m_maxStackSize) >= item.m_stack;

    /// <summary>Fills stacks of the same item up to their max first, then takes free slots; all or nothing.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item)) return false;
        foreach (ItemDrop.ItemData stack in m_items.Where(i => SameKind(i, item)).ToList())
        {
            TopUp(stack, item);
            if (item.m_stack == 0) break;
        }
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        while (item.m_stack > max)
        {
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = max;
            item.m_stack -= max;
            part.m_gridPos = FindEmptySlot().Value;
            m_items.Add(part);
        }
        if (item.m_stack > 0)
        {
            item.m_gridPos = FindEmptySlot().Value;
            m_items.Add(item);
        }
        Changed();
        return true;
    }

    /// <summary>
    /// Into one slot: a free one takes the item, one holding the same item takes what fits on its
    /// stack (the rest stays on the item); any other is refused.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (item == null || !InGrid(pos)) return false;
        ItemDrop.ItemData at = GetItemAt(pos.x, pos.y);
        if (at == null)
        {
            item.m_gridPos = pos;
            if (!m_items.Contains(item)) m_items.Add(item);
            Changed();
            return true;
        }
        if (!SameKind(at, item) || TopUp(at, item) == 0) return false;
        Changed();
        return item.m_stack == 0;
    }

    /// <summary>Moves what fits of item onto the stack; gives how much moved.</summary>
    static int TopUp(ItemDrop.ItemData stack, ItemDrop.ItemData item)
    {
        int n = Mathf.Max(0, Mathf.Min(stack.m_shared.m_maxStackSize - stack.m_stack, item.m_stack));
        stack.m_stack += n;
        item.m_stack -= n;
        return n;
    }

    /// <summary>A new item made from the named item prefab; null when the prefab is unknown or it does not fit.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        bool pickedUp = false, bool worldLevelBased = false)
    {
        ItemDrop.ItemData item = NewItem(name, Mathf.Max(1, stack), quality, variant, crafterID, crafterName);
        return item != null && AddItem(item) ? item : null;
    }

    /// <summary>A new item of the named item prefab; null when the object database does not know it.</summary>
    static ItemDrop.ItemData NewItem(string prefab, int stack, int quality, int variant, long crafterID, string crafterName)
    {
        ItemDrop drop = ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = drop.gameObject;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName ?? "";
        return item;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_items.Remove(item)) return false;
        Changed();
        return true;
    }

    /// <summary>Takes amount off the item's stack; the item goes when nothing is left.</summary>
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_items.Contains(item)) return false;
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_items.Remove(item);
        Changed();
        return true;
    }

    public void RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    /// <summary>Removes up to amount of the named item (of that quality when not -1), smallest stacks first.</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        int left = amount;
        foreach (ItemDrop.ItemData item in m_items.Where(i => Matches(i, name, itemQuality)).OrderBy(i => i.m_stack).ToList())
        {
            if (left <= 0) break;
            int n = Mathf.Min(left, item.m_stack);
            item.m_stack -= n;
            left -= n;
            if (item.m_stack <= 0) m_items.Remove(item);
        }
        Changed();
    }

    static bool Matches(ItemDrop.ItemData i, string name, int quality) =>
        i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality);

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_items.Where(i => Matches(i, name, quality)).Sum(i => i.m_stack);

    public bool HaveItem(string name, bool matchWorldLevel = true) => m_items.Any(i => i.m_shared.m_name == name);

    /// <summary>The first ammo of the given ammo type (and prefab, when named).</summary>
    public ItemDrop.ItemData GetAmmoItem(string ammoName, string matchPrefabName = null) =>
        m_items.Where(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && i.m_shared.m_ammoType == ammoName
                           && (matchPrefabName == null || i.m_dropPrefab?.name == matchPrefabName))
            .OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).FirstOrDefault();

    /// <summary>Moves the whole item in: onto stacks of its kind and then a free slot.</summary>
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (fromInventory == null || item == null || !fromInventory.ContainsItem(item)) return false;
        fromInventory.m_items.Remove(item);
        if (AddItem(item)) { fromInventory.Changed(); return true; }
        fromInventory.m_items.Add(item);
        return false;
    }

    /// <summary>Moves amount of the item to slot (x, y): a free slot, a stack of its kind, or a swap for a whole stack.</summary>
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (fromInventory == null || item == null || !fromInventory.ContainsItem(item) || !InGrid(new Vector2i(x, y))) return false;
        amount = Mathf.Clamp(amount, 1, item.m_stack);
        ItemDrop.ItemData at = GetItemAt(x, y);
        if (at == item) return true;
        if (at != null && !SameKind(at, item))
        {
            // A whole stack swaps places with what is there.
            if (amount != item.m_stack) return false;
            Vector2i from = item.m_gridPos;
            fromInventory.m_items.Remove(item);
            m_items.Remove(at);
            at.m_gridPos = from;
            fromInventory.m_items.Add(at);
            item.m_gridPos = new Vector2i(x, y);
            m_items.Add(item);
            fromInventory.Changed();
            Changed();
            return true;
        }
        ItemDrop.ItemData moving = item;
        if (amount < item.m_stack)
        {
            moving = item.Clone();
            moving.m_stack = amount;
        }
        else fromInventory.m_items.Remove(item);
        int before = moving.m_stack;
        bool all = AddItem(moving, new Vector2i(x, y));
        int moved = all ? before : before - moving.m_stack;
        if (moving != item) item.m_stack -= moved;
        else if (!all) fromInventory.m_items.Add(item);
        fromInventory.Changed();
        return moved > 0;
    }

    /// <summary>Moves everything it can out of fromInventory: same slot when free, else stacks and free slots.</summary>
    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToList())
        {
            if (InGrid(item.m_gridPos) && GetItemAt(item.m_gridPos.x, item.m_gridPos.y) == null)
            {
                fromInventory.m_items.Remove(item);
                m_items.Add(item);
            }
            else MoveItemToThis(fromInventory, item);
        }
        fromInventory.Changed();
        Changed();
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(Version);
        pkg.Write(m_items.Count);
        foreach (ItemDrop.ItemData item in m_items)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name);
            pkg.Write(item.m_stack);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName);
            pkg.Write(item.m_customData.Count);
            foreach (var kv in item.m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        }
    }

    /// <summary>Replaces the contents with the saved items, each at its saved slot; unknown prefabs are dropped.</summary>
    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        int count = pkg.ReadInt();
        m_items.Clear();
        for (int n = 0; n < count; n++)
        {
            string prefab = pkg.ReadString();
            int stack = pkg.ReadInt();
            var pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            var custom = new Dictionary<string, string>();
            for (int c = pkg.ReadInt(); c > 0; c--) custom[pkg.ReadString()] = pkg.ReadString();

            ItemDrop.ItemData item = NewItem(prefab, stack, quality, variant, crafterID, crafterName);
            if (item == null) continue;
            item.m_gridPos = pos;
            item.m_customData = custom;
            m_items.Add(item);
        }
        Changed();
    }
}
