/*
 * Holds the registry that maps inventories to an upgrade tier, and resizes each registered
 * inventory to that tier just before Inventory.Save writes it. Cart inventories read their tier
 * live from the cart's ZDO; ship inventories use a fixed tier recorded when their container woke.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using static EnvReporter.Common;

namespace EnvReporter
{
    // ---------------------------------------------------------------------------
    // Enforce cart size before every Inventory.Save()
    // ---------------------------------------------------------------------------
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.Save))]
    internal static class InventorySavePatch
    {
        internal static readonly Dictionary<Inventory, ZNetView> CartViews   = new Dictionary<Inventory, ZNetView>();
        internal static readonly Dictionary<Inventory, int>      FixedLevels = new Dictionary<Inventory, int>();

        internal static int GetLevel(Inventory inv)
        {
            // A cart entry is checked before a fixed entry, and a missing ZDO or key yields 0,
            // which callers treat as "leave the size alone".
            if (CartViews.TryGetValue(inv, out ZNetView view))
                return view.GetZDO()?.GetInt("ath_cart_level", 0) ?? 0;
            if (FixedLevels.TryGetValue(inv, out int fixedLvl))
                return fixedLvl;
            return 0;
        }

        internal static bool Contains(Inventory inv) =>
            CartViews.ContainsKey(inv) || FixedLevels.ContainsKey(inv);

        private static void Prefix(Inventory __instance)
        {
            int level = GetLevel(__instance);
            if (level <= 0) return;
            CartUpgrade.ResizeInventory(__instance, level);
        }
    }
}
