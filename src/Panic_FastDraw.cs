using HarmonyLib;
using UnityEngine;

namespace EnvReporter;

// Panic keystone: the local player's attack draw charges 4x faster.
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetAttackDrawPercentage))]
internal static class Panic_FastDraw
{
    /// <summary>
    /// Only the local player's draw is sped up, and only when it owns the Panic keystone.
    /// </summary>
    private static void Postfix(Humanoid __instance, ref float __result)
    {
        if (!BoonCfg.Enabled || __instance == null || __instance != Player.m_localPlayer) return;
        if (__result <= 0f || !BoonHud.Owns(KeystoneId.Panic)) return;
        // For example, 0.2 drawn becomes 0.8, and the clamp keeps it at most fully drawn.
        __result = Mathf.Clamp01(__result * 4f);
    }
}
