/*
 * After each container UI update, enlarges the container panel when the open container is a cart,
 * a ship listed in ShipStoragePatch.ShipLevels, or a crate tagged with PilgrimCrateMarker, and
 * restores it for any other container. Layout work runs only when the row count changes, which is
 * tracked in _lastRows. The first resize takes a snapshot of the panel height and of the positions
 * and sizes of the listed children. Later resizes offset from that snapshot, and RestorePanel and
 * Reset write it back. Private fields are read by reflection, and exceptions are logged, not
 * rethrown.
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
    // Cart container — resize InventoryGui window to fit cart row count
    // InventoryGui.UpdateContainer runs every UI frame when a container is open.
    // Postfix: expand panel to fit up to 8 visible rows, centre the grid.
    // -----------------------------------------------------------------------

    [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
    internal static class ContainerWindowResizePatch
    {
        private static readonly BindingFlags RF = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// Row count the panel was last sized for; -1 means the panel is at its default size, so
        /// the next qualifying container forces a resize.
        /// </summary>
        private static int   _lastRows  = -1;
        /// <summary>
        /// Panel height captured before the first resize; 0 means no snapshot exists yet, and
        /// RestorePanel then does nothing.
        /// </summary>
        private static float _defaultH;

        /// <summary>
        /// Only these children are snapshotted, so only they are moved or resized; every other
        /// child keeps its place.
        /// </summary>
        private static readonly string[] _topCenterChildren =
            { "TakeAll", "StackAll", "createGroupBtn", "sunken", "ContainerScroll" };

        private static readonly Dictionary<string, Vector2> _origPos  = new Dictionary<string, Vector2>();
        private static readonly Dictionary<string, Vector2> _origSize = new Dictionary<string, Vector2>();

        private static void Postfix(InventoryGui __instance)
        {
            try
            {
                var container = typeof(InventoryGui).GetField("m_currentContainer", RF)
                    ?.GetValue(__instance) as Container;
                if (container == null) return;

                bool isCart = container.GetComponentInParent<Vagon>() != null;

                bool isShip = false;
                if (!isCart)
                {
                    var ship = container.GetComponentInParent<Ship>();
                    if (ship != null)
                    {
                        // Lowercases the name and strips the clone suffix so it matches the
                        // ShipLevels keys, e.g. "VikingShip(Clone)" becomes "vikingship".
                        string key = ship.gameObject.name.ToLower().Replace("(clone)", "").Trim();
                        isShip = ShipStoragePatch.ShipLevels.ContainsKey(key);
                    }
                }

                bool isCrate = container.GetComponent<PilgrimCrateMarker>() != null;

                if (!isCart && !isShip && !isCrate) { RestorePanel(__instance); return; }

                // A container without an inventory is treated as having 3 rows.
                int rows = container.GetInventory()?.GetHeight() ?? 3;
                // Skips the layout work on every frame where the row count is unchanged since the
                // last resize.
                if (rows == _lastRows) return;
                _lastRows = rows;

                var grid      = typeof(InventoryGui).GetField("m_containerGrid", RF)?.GetValue(__instance) as InventoryGrid;
                // 64 is the fallback row spacing when the grid or its m_elementSpace field cannot
                // be read.
                float elemH   = 64f;
                var elemObj   = typeof(InventoryGrid).GetField("m_elementSpace", RF)?.GetValue(grid);
                if (elemObj is Vector2 space) elemH = space.y;

                RectTransform panel = null;
                var containerObj = typeof(InventoryGui).GetField("m_container", RF)?.GetValue(__instance);
                if (containerObj is RectTransform rect) panel = rect;
                else if (containerObj is GameObject go) panel = go.GetComponent<RectTransform>();
                if (panel == null) return;

                // The snapshot is taken once, before anything is changed, so it records the
                // unmodified layout.
                if (_defaultH == 0f)
                {
                    _defaultH = panel.sizeDelta.y;
                    for (int i = 0; i < panel.childCount; i++)
                        if (panel.GetChild(i) is RectTransform r && r != null && Array.IndexOf(_topCenterChildren, r.name) >= 0)
                        {
                            _origPos[r.name]  = r.anchoredPosition;
                            _origSize[r.name] = r.sizeDelta;
                        }
                }

                // With 64-pixel rows, 5 rows give 5*64+110 = 430, while 12 rows would give 878 but
                // are capped at 8*64+110 = 622, so the height stops growing past eight rows.
                float idealH = rows * elemH + 110f;
                float maxH   = 8f * elemH + 110f;
                float newH   = Mathf.Min(idealH, maxH);

                panel.sizeDelta = new Vector2(panel.sizeDelta.x, newH);

                // Expand equally above and below so the grid stays centred within the panel.
                float delta = (newH - _defaultH) / 2f;
                for (int i = 0; i < panel.childCount; i++)
                {
                    if (panel.GetChild(i) is not RectTransform child || child == null) continue;
                    // The scroll area grows by the full height change while the other snapshotted
                    // children shift by half of it, e.g. going from a default of 430 to 622 gives
                    // a delta of 96, so the buttons' y rises by 96 and the scroll area gains 192.
                    if (child.name == "ContainerScroll")
                    {
                        if (_origSize.TryGetValue(child.name, out var s))
                            child.sizeDelta = new Vector2(s.x, s.y + delta * 2f);
                    }
                    else
                    {
                        if (_origPos.TryGetValue(child.name, out var p))
                            child.anchoredPosition = new Vector2(p.x, p.y + delta);
                    }
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[Resize] " + ex.Message); }
        }

        /// <summary>
        /// Writes the snapshotted height, positions and sizes back, then marks the panel as default
        /// by setting _lastRows to -1.
        /// </summary>
        private static void RestorePanel(InventoryGui gui)
        {
            // There is nothing to undo when no snapshot was taken or the panel has not been
            // resized since the last restore.
            if (_defaultH == 0f || _lastRows == -1) return;
            var containerObj = typeof(InventoryGui).GetField("m_container", RF)?.GetValue(gui);
            RectTransform panel = null;
            if (containerObj is RectTransform rect) panel = rect;
            else if (containerObj is GameObject go) panel = go.GetComponent<RectTransform>();
            if (panel == null) return;

            panel.sizeDelta = new Vector2(panel.sizeDelta.x, _defaultH);
            for (int i = 0; i < panel.childCount; i++)
            {
                var child = panel.GetChild(i) as RectTransform;
                if (child == null) continue;
                if (_origPos.TryGetValue(child.name, out var p))  child.anchoredPosition = p;
                if (_origSize.TryGetValue(child.name, out var s)) child.sizeDelta        = s;
            }
            _lastRows = -1;
        }

        /// <summary>
        /// Called from the InventoryGui.Hide postfix; when there is no GUI instance, only the row
        /// counter is cleared so the next open resizes again.
        /// </summary>
        internal static void Reset()
        {
            // Restore the panel before wiping state so the panel never stays resized.
            if (InventoryGui.instance != null)
                RestorePanel(InventoryGui.instance);
            else
                _lastRows = -1;
        }
    }
}
