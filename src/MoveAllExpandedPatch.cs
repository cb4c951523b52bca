/*
 * Around Inventory.MoveAll, moves each item of a registered cart or ship source inventory off the
 * grid by setting its column to -1, after remembering its original cell. Afterwards, every item
 * still in the source is put back at that cell. The saved positions live in one static map, so the
 * prefix and postfix of a single call must pair up.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using static EnvReporter.Common;

namespace EnvReporter
{
    // -----------------------------------------------------------------------
    // MoveAll out of an expanded container — move every item off the grid
    // for the duration of the transfer, then put the positions back.
    // -----------------------------------------------------------------------

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveAll))]
    internal static class MoveAllExpandedPatch
    {
        private static readonly BindingFlags RF = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        private static readonly FieldInfo _gridPosField = typeof(ItemDrop.ItemData).GetField("m_gridPos", RF);
        private static readonly FieldInfo _gridPosX = _gridPosField?.FieldType.GetField("x", RF);
        private static readonly FieldInfo _gridPosY = _gridPosField?.FieldType.GetField("y", RF);

        private static readonly Dictionary<ItemDrop.ItemData, (int x, int y)> _saved =
            new Dictionary<ItemDrop.ItemData, (int x, int y)>();

        private static void Prefix(Inventory fromInventory)
        {
            // Unregistered sources are left alone; _saved then stays empty, so the postfix returns
            // at once.
            if (!InventorySavePatch.Contains(fromInventory)) return;
            if (_gridPosX == null || _gridPosY == null) return;

            _saved.Clear();
            foreach (var item in fromInventory.GetAllItems())
            {
                object gp  = _gridPosField.GetValue(item);
                int    ox  = (int)_gridPosX.GetValue(gp);
                int    oy  = (int)_gridPosY.GetValue(gp);
                _saved[item] = (ox, oy);
                // Place outside inventory bounds so GetFreeGridSpace won't find it
                _gridPosX.SetValue(gp, -1);
                _gridPosField.SetValue(item, gp);
            }
        }

        private static void Postfix(Inventory fromInventory)
        {
            if (_saved.Count == 0) return;
            if (_gridPosX == null || _gridPosY == null) { _saved.Clear(); return; }

            // Items that were moved out are no longer in the source, so only the ones left behind,
            // for example when the target had no room, get their cell back.
            foreach (var item in fromInventory.GetAllItems())
            {
                if (_saved.TryGetValue(item, out var orig))
                {
                    object gp = _gridPosField.GetValue(item);
                    _gridPosX.SetValue(gp, orig.x);
                    _gridPosY.SetValue(gp, orig.y);
                    _gridPosField.SetValue(item, gp);
                }
            }
            // Cleared so the next call starts with no leftover positions.
            _saved.Clear();
        }
    }
}
