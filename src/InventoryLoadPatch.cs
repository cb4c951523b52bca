/*
 * Wraps Inventory.Load so that a cart or ship inventory is grown to its tier before items are
 * read. Afterwards, every item whose grid position falls outside the current width and height is
 * moved into the first free cell. The prefix takes the tier from InventorySavePatch.GetLevel. The
 * postfix runs for every inventory, reads the private item list, dimensions and grid positions by
 * reflection, and returns early if any of those fields is missing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using static EnvReporter.Common;

namespace EnvReporter
{
    // ---------------------------------------------------------------------------
    // After Load: enforce cart size and clamp out-of-bounds items
    // ---------------------------------------------------------------------------
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.Load), typeof(ZPackage))]
    internal static class InventoryLoadPatch
    {
        private static readonly BindingFlags _rf = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        // Inventory private fields
        private static readonly FieldInfo _itemsField  = typeof(Inventory).GetField("m_items",  BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo _widthField  = typeof(Inventory).GetField("m_width",  BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo _heightField = typeof(Inventory).GetField("m_height", BindingFlags.Instance | BindingFlags.NonPublic);

        // ItemGridPos is read through reflection with fields x and y.
        // Use FieldInfo.GetValue/SetValue (boxes the struct).
        private static readonly FieldInfo _gridPosField = typeof(ItemDrop.ItemData).GetField("m_gridPos", _rf);
        /// <summary>
        /// These are null when m_gridPos cannot be found, and the postfix then does nothing.
        /// </summary>
        private static readonly FieldInfo _gridPosX     = _gridPosField?.FieldType.GetField("x", _rf);
        private static readonly FieldInfo _gridPosY     = _gridPosField?.FieldType.GetField("y", _rf);

        // Enforce size BEFORE loading so item gridPos values are within bounds.
        // InventoryLoadPatch.Prefix — same pattern as InventorySavePatch.
        private static void Prefix(Inventory __instance)
        {
            int level = InventorySavePatch.GetLevel(__instance);
            // Inventories not registered as carts or ships report 0 and keep their size.
            if (level <= 0) return;
            CartUpgrade.ResizeInventory(__instance, level);
        }

        private static void Postfix(Inventory __instance)
        {
            var items = _itemsField?.GetValue(__instance) as List<ItemDrop.ItemData>;
            if (items == null) return;
            if (_widthField == null || _heightField == null ||
                _gridPosField == null || _gridPosX == null || _gridPosY == null) return;

            int w = (int)_widthField.GetValue(__instance);
            int h = (int)_heightField.GetValue(__instance);

            // The first pass records every in-bounds cell, so a relocated item never lands on an
            // item that is already placed.
            var occupied = new HashSet<(int, int)>();
            foreach (var item in items)
            {
                object gp = _gridPosField.GetValue(item);
                int x = (int)_gridPosX.GetValue(gp);
                int y = (int)_gridPosY.GetValue(gp);
                if (x >= 0 && x < w && y >= 0 && y < h)
                    occupied.Add((x, y));
            }

            foreach (var item in items)
            {
                object gp = _gridPosField.GetValue(item);
                int x = (int)_gridPosX.GetValue(gp);
                int y = (int)_gridPosY.GetValue(gp);
                if (x < 0 || x >= w || y < 0 || y >= h)
                {
                    bool relocated = false;
                    // Scans row by row, left to right; in an 8x4 grid with (0,0) and (1,0) taken,
                    // a stray item goes to (2,0).
                    for (int ry = 0; ry < h && !relocated; ry++)
                    for (int rx = 0; rx < w && !relocated; rx++)
                    {
                        if (!occupied.Contains((rx, ry)))
                        {
                            // Marks the cell as taken so two displaced items are not given the
                            // same slot.
                            occupied.Add((rx, ry));
                            _gridPosX.SetValue(gp, rx);
                            _gridPosY.SetValue(gp, ry);
                            // The grid position is a struct held boxed in gp, so the edited copy
                            // must be written back to the item for the change to stick.
                            _gridPosField.SetValue(item, gp);
                            Plugin.Log.LogInfo($"[EnvR] Relocated '{item.m_shared.m_name}' from ({x},{y}) → ({rx},{ry})");
                            relocated = true;
                        }
                    }
                    // When the grid is full, the item keeps its out-of-bounds position and only a
                    // warning is logged.
                    if (!relocated)
                        Plugin.Log.LogWarning($"[EnvR] No empty slot for out-of-bounds item '{item.m_shared.m_name}' ({x},{y}) in {w}x{h} inv");
                }
            }
        }
    }
}
