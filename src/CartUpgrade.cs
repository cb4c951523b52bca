using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace EnvReporter
{
    /// <summary>
    /// Cart reinforcement. The tier is the "ath_cart_level" value on the cart's ZDO: tier 0 is a
    /// plain cart, and each tier adds container rows, a little size and a darker tint.
    /// </summary>
    internal static class CartUpgrade
    {
        /// <summary>
        /// What reaching the next tier costs, indexed by the current tier; a destroyed cart
        /// refunds every entry below its tier.
        /// </summary>
        internal static readonly (string prefab, int amount)[][] Costs =
        {
            new[] { ("Wood", 20), ("BronzeNails", 10) },
            new[] { ("FineWood", 20), ("IronNails", 20) },
            new[] { ("FineWood", 30), ("IronNails", 40), ("Iron", 10) },
        };

        /// <summary>
        /// Container rows per tier, one entry more than Costs; the last tier is fully reinforced.
        /// Ships use the last tier's rows too.
        /// </summary>
        internal static readonly int[] Heights = { 3, 4, 6, 8 };

        // Tier 0 keeps the cart's own colours; later tiers go from bronze to dark iron.
        private static readonly Color[] Tints =
        {
            Color.white,
            new Color(0.85f, 0.65f, 0.45f),
            new Color(0.7f, 0.7f, 0.75f),
            new Color(0.45f, 0.45f, 0.5f),
        };

        private static int Tier(int level) => Mathf.Clamp(level, 0, Heights.Length - 1);

        /// <summary>
        /// The item's display name from ObjectDB, or the prefab name when it has none.
        /// </summary>
        internal static string DisplayName(string prefab)
        {
            string name = ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
            return string.IsNullOrEmpty(name) ? prefab : name;
        }

        internal static int RemoveByPrefab(Inventory inv, string prefab, int amount) =>
            ItemUtil.RemoveByPrefab(inv, prefab, amount);

        /// <summary>
        /// Raises the cart one tier, paid from the player's inventory; a null view is looked up on
        /// the cart.
        /// </summary>
        internal static bool Upgrade(Player player, Vagon vagon, ZNetView nv)
        {
            nv ??= vagon.GetComponent<ZNetView>();
            if (player == null || nv == null || !nv.IsValid()) return false;
            int level = nv.GetZDO().GetInt("ath_cart_level", 0);
            if (level >= Costs.Length)
            {
                player.Message(MessageHud.MessageType.Center, "The cart is fully reinforced.");
                return false;
            }

            Inventory inv = player.GetInventory();
            var missing = Costs[level]
                .Select(c => (c.prefab, lack: c.amount - ItemUtil.CountByPrefab(inv, c.prefab)))
                .Where(c => c.lack > 0)
                .Select(c => $"{c.lack}x {DisplayName(c.prefab)}")
                .ToList();
            if (missing.Count > 0)
            {
                player.Message(MessageHud.MessageType.Center, "Missing " + string.Join(", ", missing));
                return false;
            }

            foreach (var (prefab, amount) in Costs[level])
                ItemUtil.RemoveByPrefab(inv, prefab, amount);
            nv.ClaimOwnership();
            nv.GetZDO().Set("ath_cart_level", ++level);

            ApplySize(vagon, level);
            ApplyTint(vagon, level);
            Inventory cartInv = vagon.GetComponentInChildren<Container>()?.GetInventory();
            if (cartInv != null)
            {
                ResizeInventory(cartInv, level);
                InventorySavePatch.CartViews[cartInv] = nv;
            }
            player.Message(MessageHud.MessageType.Center, $"Cart reinforced to Tier {level}");
            Plugin.Log.LogInfo($"[Cart] Upgraded to tier {level}");
            return true;
        }

        /// <summary>
        /// Sets the inventory to the tier's row count; the width is kept.
        /// </summary>
        internal static void ResizeInventory(Inventory inv, int level)
        {
            if (inv != null) Traverse.Create(inv).Field("m_height").SetValue(Heights[Tier(level)]);
        }

        // Each tier makes the cart 10% bigger.
        internal static void ApplySize(Vagon vagon, int level) =>
            vagon.transform.localScale = Vector3.one * (1f + 0.1f * Tier(level));

        internal static void ApplyTint(Vagon vagon, int level)
        {
            foreach (var r in vagon.GetComponentsInChildren<Renderer>())
                if (r.material != null) r.material.color = Tints[Tier(level)];
        }
    }
}
