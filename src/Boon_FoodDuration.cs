/*
 * After the local player eats successfully, the matching food's time is scaled by the food
 * multiplier, with an extra 1.2x for the Nostalgia keystone.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace EnvReporter;

[HarmonyPatch(typeof(Player), nameof(Player.EatFood))]
internal static class Boon_FoodDuration
{
    private static void Postfix(Player __instance, ItemDrop.ItemData item, bool __result)
    {
        if (!__result || !BoonCfg.Enabled || __instance == null || __instance != Player.m_localPlayer || item == null) return;
        float m = BoonStats.FoodMul;
        if (BoonHud.Owns(KeystoneId.Nostalgia)) m *= 1.2f;
        if (m == 1f) return;
        var foods = Traverse.Create(__instance).Field("m_foods").GetValue<List<Player.Food>>();
        if (foods == null) return;
        // Only the first entry with the same shared name is reset, to its full burn time times m:
        // 1000 with m 1.2 gives 1200.
        foreach (var f in foods)
            if (f?.m_item != null && f.m_item.m_shared.m_name == item.m_shared.m_name)
            { f.m_time = f.m_item.m_shared.m_foodBurnTime * m; return; }
    }
}
