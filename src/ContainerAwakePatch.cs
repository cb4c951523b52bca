/*
 * After a cart's container wakes, grows its inventory to the tier stored in the cart's ZDO and
 * reads the saved item package into the enlarged grid. Disabled carts, non-cart containers, tier
 * zero, or a missing or invalid network view leave the inventory as it is. The inventory is then
 * mapped to its network view so InventorySavePatch and InventoryLoadPatch can look up the tier
 * later.
 */
using HarmonyLib;
using UnityEngine;
using static EnvReporter.Common;

namespace EnvReporter
{
    // ---------------------------------------------------------------------------
    // Cart container Awake — resize to the cart's tier and reload its items
    // ---------------------------------------------------------------------------
    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class ContainerAwakePatch
    {
        private static void Postfix(Container __instance)
        {
            if (!Plugin.Cfg.Carts.Enabled) return;
            if (__instance.GetComponentInParent<Vagon>() == null) return;

            ZNetView nv = __instance.GetComponentInParent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            ZDO zdo = nv.GetZDO();
            if (zdo == null) return;

            int level = zdo.GetInt("ath_cart_level", 0);
            // The default of 0 applies when the key is absent, so carts that were never upgraded
            // stop here.
            if (level <= 0) return;

            Inventory inv = __instance.GetInventory();
            if (inv == null) return;

            CartUpgrade.ResizeInventory(inv, level);

            // Re-load items from ZDO now so they fit within the expanded grid.
            byte[] data = zdo.GetByteArray("items", null);
            if (data != null && data.Length > 0)
            {
                ZPackage pkg = new ZPackage(data);
                inv.Load(pkg);
                Plugin.Log.LogWarning($"[Cart] ContainerAwake: reloaded items at tier {level}");
            }

            InventorySavePatch.CartViews[inv] = nv;
        }
    }
}
