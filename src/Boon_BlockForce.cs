using HarmonyLib;
using UnityEngine;

namespace EnvReporter;

[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetBlockPower), new[] { typeof(int), typeof(float) })]
internal static class Boon_BlockForce
{
    private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
    {
        // Only items the local player carries are scaled, like the other boons.
        if (!BoonCfg.Enabled || BoonStats.BlockForceMul == 1f || Player.m_localPlayer == null
            || !Player.m_localPlayer.GetInventory().ContainsItem(__instance)) return;
        __result *= BoonStats.BlockForceMul;
    }
}
