/*
 * When a container on a ship whose prefab is listed in ShipLevels wakes, sets its inventory to
 * that ship's tier. The tier is also recorded in InventorySavePatch.FixedLevels so later saves and
 * loads keep the size. A coroutine repeats the resize one frame later and reloads the items from
 * the ZDO.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using static EnvReporter.Common;

namespace EnvReporter
{
    // ---------------------------------------------------------------------------
    // Ship storage — increase inventory size for Karve, Longship, Ashlands
    // ---------------------------------------------------------------------------

    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class ShipStoragePatch
    {
        // Prefab name (lowercased, no "(Clone)") → inventory rows
        internal static readonly Dictionary<string, int> ShipLevels = new Dictionary<string, int>
        {
            { "karve",                  3 },
            { "vikingship",             3 },
            { "vikingship_ashlands",    3 },
        };

        private static void Postfix(Container __instance)
        {
            if (!Plugin.Cfg.Ships.Enabled) return;

            Ship ship = __instance.GetComponentInParent<Ship>();
            if (ship == null) return;

            string prefabKey = ship.gameObject.name
                .ToLower().Replace("(clone)", "").Trim();
            // Lookup uses the normalised prefab name; ships not in the table keep their default
            // storage.
            if (!ShipLevels.TryGetValue(prefabKey, out int level)) return;

            Inventory inv = __instance.GetInventory();
            if (inv != null)
            {
                CartUpgrade.ResizeInventory(inv, level);
                InventorySavePatch.FixedLevels[inv] = level;
            }

            // Items may be saved after Awake (first placement) or loaded from ZDO
            // after Awake (zone reload). Retry in a coroutine to cover both cases.
            __instance.StartCoroutine(RestoreAfterLoad(__instance, level));
        }

        private static IEnumerator RestoreAfterLoad(Container container, int level)
        {
            // Yielding null resumes the coroutine on the next frame.
            yield return null;

            var zn = container.GetComponentInParent<ZNetView>();
            // Stops without reloading if the container has no valid network view.
            if (zn == null || !zn.IsValid()) yield break;

            var inv = container.GetInventory();
            if (inv == null) yield break;

            CartUpgrade.ResizeInventory(inv, level);
            InventorySavePatch.FixedLevels[inv] = level;

            byte[] data = zn.GetZDO()?.GetByteArray("items", null);
            // This load passes through InventoryLoadPatch, which resizes again and moves any
            // out-of-bounds item into a free cell.
            if (data != null && data.Length > 0)
                inv.Load(new ZPackage(data));
        }
    }
}
