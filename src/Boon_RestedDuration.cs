/*
 * Scales the local player's rested duration by the rested multiplier, but only while the effect's
 * timer is still zero.
 */
using HarmonyLib;
using UnityEngine;

namespace EnvReporter;

[HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.UpdateTTL))]
internal static class Boon_RestedDuration
{
    private static void Postfix(SE_Rested __instance)
    {
        if (!BoonCfg.Enabled || BoonStats.RestedMul == 1f || __instance == null) return;
        if (!(__instance.m_character is Player p) || p != Player.m_localPlayer) return;
        float time = Traverse.Create(__instance).Field("m_time").GetValue<float>();
        if (time != 0f) return; // only at the start of a sleep
        // The base is rebuilt from comfort, for example 300 + (3 - 1) * 60 = 420.
        float baseTtl = __instance.m_baseTTL + (p.GetComfortLevel() - 1) * __instance.m_TTLPerComfortLevel;
        __instance.m_ttl = baseTtl * BoonStats.RestedMul;
    }
}
