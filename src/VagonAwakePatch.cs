/*
 * On each cart's Awake, waits one frame and then applies the size and tint for its stored tier. It
 * also maps the cart's inventory to its network view in InventorySavePatch.CartViews and creates
 * or updates the cart's map pin.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using static EnvReporter.Common;

namespace EnvReporter
{
    // ---------------------------------------------------------------------------
    // Restore size on cart spawn (covers zone-exit/re-entry)
    // ---------------------------------------------------------------------------

    [HarmonyPatch(typeof(Vagon), "Awake")]
    internal class VagonAwakePatch
    {
        private static void Postfix(Vagon __instance)
        {
            __instance.StartCoroutine(RestoreAfterLoad(__instance));
        }

        private static IEnumerator RestoreAfterLoad(Vagon vagon)
        {
            yield return null; // wait for ZDO to load

            ZNetView nv = vagon.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) yield break;
            // Carts without the tier key read 0; that skips the size change but still applies the
            // tint for tier 0.
            int lvl = nv.GetZDO()?.GetInt("ath_cart_level", 0) ?? 0;
            if (lvl > 0)
                CartUpgrade.ApplySize(vagon, lvl);

            CartUpgrade.ApplyTint(vagon, lvl);

            // Register inventory → ZNetView mapping for ownership checks
            const BindingFlags RF = BindingFlags.Instance
                | BindingFlags.NonPublic | BindingFlags.Public;
            // The container is read from a Vagon field by reflection; if it is missing, no mapping
            // is registered, but the pin is still handled.
            var container = typeof(Vagon).GetField("m_container", RF)?.GetValue(vagon) as Container;
            var inv = container?.GetInventory();
            if (inv != null) InventorySavePatch.CartViews[inv] = nv;

            VagonUpdatePatch.EnsurePin(vagon);
        }
    }
}
