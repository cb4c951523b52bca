using HarmonyLib;
using UnityEngine;

namespace EnvReporter;

[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetBlockPower), new[] { typeof(int), typeof(float) })]
internal static class Boon_BlockForce
{
    private static void Postfix(ref float __result)
    {
        // There is no owner check, so every item's block power is scaled while a local player
        // exists.
        if (!BoonCfg.Enabled || BoonStats.BlockForceMul == 1f || Player.m_localPlayer == null) return;
        __result *= BoonStats.BlockForceMul;
    }
}
