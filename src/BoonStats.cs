/*
 * Turns a BoonState's summed axis totals into character effects. Apply keeps one SE_Stats status
 * effect on the player and rewrites its fields on every call. It also sets static multipliers read
 * by the patches below, scales crouch speed from a captured base, and publishes keystone ownership
 * and offense values to the player's ZDO through KeystoneNet. The patches award kill XP, load and
 * apply state when the local player spawns, and wipe progress when the local player dies. Most
 * totals are percentages and are divided by 100.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EnvReporter;

internal static class BoonStats
{
    private const string SeName = "PilgrimBoons";
    private static readonly int SeHash = SeName.GetStableHashCode();
    private static SE_Stats _template;

    internal static float AtkSpeedMul = 1f;
    internal static float JumpMul = 1f;
    internal static float FoodMul = 1f;
    internal static float RestedMul = 1f;
    internal static float BlockForceMul = 1f;
    internal static int WoodLvl = 0;
    internal static int PickLvl = 0;
    /// <summary>
    /// −1 means not yet captured. The first captured value is kept, so repeated Apply calls scale
    /// from it instead of compounding.
    /// </summary>
    private static float _baseCrouch = -1f; // captured pre-multiply

    internal static void CaptureBase(Player p)
    {
        if (p != null && _baseCrouch < 0f)
            _baseCrouch = p.m_crouchSpeed;
    }

    internal static void OnSpawn(Player p)
    {
        CaptureBase(p);
        Boon_AttackSpeed.ResetFast(); // a load during an attack must not leave the zanim scaled
    }

    private static SE_Stats Template()
    {
        if (_template != null)
            return _template;

        // Built once and reused every time the effect has to be added.
        _template = ScriptableObject.CreateInstance<SE_Stats>();
        _template.name = SeName;
        _template.m_name = SeName;
        _template.m_ttl = 0f;
        _template.m_icon = null;
        _template.m_modifyAttackSkill = Skills.SkillType.All;

        return _template;
    }

    internal static void Apply(Player p, BoonState st)
    {
        if (p == null)
            return;

        KeystoneNet.WriteOwned(p, st); // RPC_Damage consumes this; keep it current on every boon change

        SEMan sem = p.GetSEMan();

        if (sem == null)
            return;

        var se = sem.GetStatusEffect(SeHash) as SE_Stats;

        if (se == null)
        {
            sem.AddStatusEffect(Template());
            // Fetched again by hash so the writes below land on the instance the manager returns.
            se = sem.GetStatusEffect(SeHash) as SE_Stats;
        }

        if (se == null)
            return;

        var t = st.Totals();

        se.m_damageModifier = 1f + t[BoonAxis.Damage] / 100f;
        se.m_speedModifier = t[BoonAxis.MoveSpeed] / 100f;
        se.m_healthRegenMultiplier = 1f + t[BoonAxis.HpRegen] / 100f;
        se.m_staminaRegenMultiplier = 1f + t[BoonAxis.StamRegen] / 100f;
        se.m_addArmor = t[BoonAxis.FlatArmor];
        se.m_modifyAttackSkill = Skills.SkillType.All;

        float cost = t[BoonAxis.StaminaUse];

        // Negated so a positive total lowers usage: AtkStamina 10 plus StaminaUse 5 gives −0.15.
        // StaminaUse feeds every stamina line below.
        se.m_attackStaminaUseModifier = -((t[BoonAxis.AtkStamina] + cost) / 100f);
        se.m_runStaminaUseModifier = -((t[BoonAxis.RunStamina] + cost) / 100f);
        se.m_jumpStaminaUseModifier = -((t[BoonAxis.JumpStamina] + cost) / 100f);
        se.m_blockStaminaUseModifier = -((t[BoonAxis.BlockStamina] + cost) / 100f);
        se.m_dodgeStaminaUseModifier = -((t[BoonAxis.DodgeStamina] + cost) / 100f);
        se.m_swimStaminaUseModifier = -((t[BoonAxis.SwimStamina] + cost) / 100f);
        se.m_sneakStaminaUseModifier = -((t[BoonAxis.SneakStamina] + cost) / 100f);
        se.m_homeItemStaminaUseModifier = -((t[BoonAxis.BuildStamina] + cost) / 100f);

        float def = t[BoonAxis.Defense];

        // Defense is added into stagger, fall damage, armor, parry and block force alike; for
        // stagger and fall damage the sum is negated, so a positive total lowers both.
        se.m_staggerModifier = -((t[BoonAxis.Stagger] + def) / 100f);
        se.m_fallDamageModifier = -((t[BoonAxis.FallDamage] + def) / 100f);
        se.m_armorMultiplier = (t[BoonAxis.ArmorPct] + def) / 100f;
        se.m_timedBlockBonus = (t[BoonAxis.Parry] + def) / 100f;
        BlockForceMul = 1f + (t[BoonAxis.BlockForce] + def) / 100f;
        se.m_eitrRegenMultiplier = 1f + t[BoonAxis.EitrRegen] / 100f;
        se.m_swimSpeedModifier = t[BoonAxis.SwimSpeed] / 100f;
        se.m_stealthModifier = 0f;

        float cap = t[BoonAxis.CarryWeight];
        if (st.HasKeystone(KeystoneId.Regret)) cap += p.m_maxCarryWeight; // doubles the base limit
        se.m_addMaxCarryWeight = cap;

        float stl = t[BoonAxis.Stealth];
        if (st.HasKeystone(KeystoneId.Dread)) stl += 30f;

        // The Sneak skill is modified only when the total is nonzero. Dread adds 30 on top of the
        // Stealth axis.
        se.m_skillLevel = stl != 0f ? Skills.SkillType.Sneak : Skills.SkillType.None;
        se.m_skillLevelModifier = stl;

        float xp = t[BoonAxis.SkillXp];
        se.m_raiseSkill = xp != 0f ? Skills.SkillType.All : Skills.SkillType.None;
        se.m_raiseSkillModifier = xp / 100f;

        var pct = new HitData.DamageTypes();

        foreach (BoonAxis a in Axes.DamageAxes)
        {
            // A total of 25 on a fire axis adds 0.25 to fire, and several axes of the same damage
            // type add together.
            float v = t[a] / 100f;

            if (v == 0f) continue;

            switch (Axes.Def[a].DType)
            {
                case HitData.DamageType.Blunt:
                    pct.m_blunt += v;
                    break;
                case HitData.DamageType.Slash:
                    pct.m_slash += v;
                    break;
                case HitData.DamageType.Pierce:
                    pct.m_pierce += v;
                    break;
                case HitData.DamageType.Fire:
                    pct.m_fire += v;
                    break;
                case HitData.DamageType.Frost:
                    pct.m_frost += v;
                    break;
                case HitData.DamageType.Poison:
                    pct.m_poison += v;
                    break;
                case HitData.DamageType.Lightning:
                    pct.m_lightning += v;
                    break;
                case HitData.DamageType.Spirit:
                    pct.m_spirit += v;
                    break;
            }
        }

        if (st.HasKeystone(KeystoneId.Wrath)) pct.m_slash += 1f; // +100% slash, folded into the single summed percentage modifier
        if (st.HasKeystone(KeystoneId.Temerity)) pct.m_blunt += 1f;
        if (st.HasKeystone(KeystoneId.Contempt)) pct.m_pierce += 1f;

        se.m_percentigeDamageModifiers = pct;

        var rm = new List<HitData.DamageModPair>();

        foreach (BoonAxis a in Axes.ResistAxes)
        {
            // Each resist total maps to a damage modifier category, and Normal results are left
            // out. The list is rebuilt on every call, so a total that drops back removes its
            // entry.
            HitData.DamageModifier m = Axes.Category(t[a]);

            if (m != HitData.DamageModifier.Normal)
                rm.Add(new HitData.DamageModPair { m_type = Axes.Def[a].DType, m_modifier = m });
        }

        se.m_mods = rm;

        // The attack-speed and jump patches below read these statics.
        AtkSpeedMul = 1f + t[BoonAxis.AttackSpeed] / 100f;
        JumpMul = 1f + t[BoonAxis.JumpHeight] / 100f;

        float sv = t[BoonAxis.Survival];
        FoodMul = 1f + (t[BoonAxis.FoodDuration] + sv) / 100f;
        RestedMul = 1f + (t[BoonAxis.RestedDuration] + sv) / 100f;
        WoodLvl = t[BoonAxis.WoodCutting];
        PickLvl = t[BoonAxis.Pickaxes];

        CaptureBase(p);

        // With a base of 2 and CrouchSpeed 25, crouch speed becomes 2.5. This is skipped while no
        // positive base has been captured.
        if (_baseCrouch > 0f) // crouch boon -> effective living crouch speed only; never the base stat
            p.m_crouchSpeed = _baseCrouch * (1f + t[BoonAxis.CrouchSpeed] / 100f);

        KeystoneNet.WriteOffense(p, t[BoonAxis.StaggerDealt], t[BoonAxis.BackstabDealt]); // synced so the hit handler can read it
    }

    internal static SE_Stats Active(SEMan seman) => seman?.GetStatusEffect(SeHash) as SE_Stats;

    internal static void Remove(Player p)
    {
        SEMan sem = p?.GetSEMan();

        if (sem != null && sem.GetStatusEffect(SeHash) != null)
            sem.RemoveStatusEffect(SeHash, false);
    }
}

[HarmonyPatch(typeof(Character), "OnDeath")]
internal static class Boon_KillXp
{
    private static void Postfix(Character __instance)
    {
        if (!BoonCfg.Enabled)
            return;

        if (__instance == null || __instance is Player)
            return;

        Player p = Player.m_localPlayer;

        if (p == null)
            return;

        // Reads the non-public last hit through Traverse; XP is credited only when that hit's
        // attacker is the local player.
        HitData last = Traverse.Create(__instance).Field("m_lastHit").GetValue<HitData>();

        if (last == null || last.GetAttacker() != p)
            return;

        BoonState st = BoonHud.State;

        if (st == null)
            return;

        // XpHealthRef is floored at 1 so the division below cannot be by zero.
        float r = Mathf.Max(1f, BoonCfg.XpHealthRef);
        int lvl = Mathf.Max(1, __instance.GetLevel());

        // With XpPerKill 10, max health 200, XpHealthRef 100 and level 2, the gain is 10 × 2 × 2 =
        // 40, and Sonder triples it to 120. The gain is never below 1.
        int gain = Mathf.Max(1, Mathf.RoundToInt(BoonCfg.XpPerKill * (__instance.GetMaxHealth() / r) * lvl));

        if (BoonHud.Owns(KeystoneId.Sonder)) gain *= 3;

        st.AddXp(gain);
        // Progress is saved after every credited kill.
        st.Save(p);
    }
}

[HarmonyPatch(typeof(Player), "OnSpawned")]
internal static class Boon_OnSpawned
{
    private static void Postfix(Player __instance)
    {
        if (__instance == null || __instance != Player.m_localPlayer)
            return;

        CharSheet.Ensure();

        BoonCfg.EnsureBound();

        // When boons are disabled, any leftover effect is stripped and no state is loaded.
        if (!BoonCfg.Enabled)
        {
            BoonStats.Remove(__instance);

            return;
        }

        // The attack-speed flag is reset and the crouch base captured first; Apply needs State
        // already loaded.
        BoonStats.OnSpawn(__instance);
        BoonHud.State = BoonState.Load(__instance);
        BoonStats.Apply(__instance, BoonHud.State);
        BoonHud.Ensure();
    }
}

[HarmonyPatch(typeof(Player), "OnDeath")]
internal static class Boon_DeathRespec
{
    private static void Postfix(Player __instance)
    {
        if (!BoonCfg.Enabled || __instance == null || __instance != Player.m_localPlayer)
            return;

        if (BoonHud.State == null)
            return;

        // After the wipe, Apply zeroes every derived value and writes an empty keystone mask to
        // the ZDO.
        BoonHud.ForceClose();
        BoonHud.State.Respec();
        BoonHud.State.Save(__instance);
        BoonStats.Apply(__instance, BoonHud.State);
    }
}
