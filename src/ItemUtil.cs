using System.Linq;
using UnityEngine;

namespace EnvReporter
{
    /// <summary>
    /// Inventory helpers that match items by prefab name rather than by display name.
    /// </summary>
    internal static class ItemUtil
    {
        /// <summary>
        /// The item's prefab name; an item without a drop prefab is matched to the first ObjectDB
        /// item with the same shared name, and falls back to that shared name.
        /// </summary>
        internal static string PrefabName(ItemDrop.ItemData item)
        {
            if (item == null) return "";
            if (item.m_dropPrefab != null) return item.m_dropPrefab.name;
            var found = ObjectDB.instance?.m_items?.Find(go =>
                go.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name == item.m_shared?.m_name);
            return found != null ? found.name : item.m_shared?.m_name ?? "";
        }

        internal static int CountByPrefab(Inventory inv, string prefab) =>
            inv?.GetAllItems().Where(i => PrefabName(i) == prefab).Sum(i => i.m_stack) ?? 0;

        /// <summary>
        /// Removes up to amount of the prefab across its stacks, first stack first; returns how
        /// many were removed.
        /// </summary>
        internal static int RemoveByPrefab(Inventory inv, string prefab, int amount)
        {
            if (inv == null || amount <= 0) return 0;
            int removed = 0;
            foreach (var item in inv.GetAllItems().Where(i => PrefabName(i) == prefab).ToList())
            {
                int take = Mathf.Min(item.m_stack, amount - removed);
                inv.RemoveItem(item, take);
                removed += take;
                if (removed >= amount) break;
            }
            return removed;
        }
    }
}
