/*
 * Adds the configured woodcutting and pickaxe level bonuses to the skill level reported for the
 * local player.
 */
using HarmonyLib;
using UnityEngine;

namespace EnvReporter;

// Personal skill watchers: local player only (like every other boon effect).
[HarmonyPatch(typeof(Skills), nameof(Skills.GetSkillLevel))]
internal static class Boon_GatherSkills
{
    private static void Postfix(Skills __instance, Skills.SkillType skillType, ref float __result)
    {
        if (!BoonCfg.Enabled) return;
        // The owner is read from m_player so that other characters' skills stay unchanged.
        var p = Traverse.Create(__instance).Field("m_player").GetValue<Player>();
        if (p == null || p != Player.m_localPlayer) return;
        int add = skillType == Skills.SkillType.WoodCutting ? BoonStats.WoodLvl
                 : skillType == Skills.SkillType.Pickaxes ? BoonStats.PickLvl : 0;
        // A negative bonus floors at zero: level 5 with add -8 gives 0.
        if (add != 0) __result = Mathf.Max(0f, __result + add);
    }
}
