using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using static EnvReporter.Common;

namespace EnvReporter
{
    // -----------------------------------------------------------------------
    // Fake crate — prevent InventoryGui.UpdateContainer closing our panel.
    // Runs before the original each frame; keeps the fake GO at the player.
    // -----------------------------------------------------------------------

    [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
    internal static class FakeCratePositionSyncPatch
    {
        /// <summary>
        /// Moving the fake crate to the player each frame keeps it within range of the player, so
        /// the panel stays open.
        /// </summary>
        private static void Prefix()
        {
            if (!Plugin._crateUIOpen || Plugin._fakeCrateGo == null) return;
            var player = Player.m_localPlayer;
            if (player == null) return;
            Plugin._fakeCrateGo.transform.position = player.transform.position;
        }
    }
}
