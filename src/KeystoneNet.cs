/*
 * Stores keystone and offense data on character ZDOs: an ownership bitmask and the offense
 * percentages written by BoonStats.Apply, plus a per-victim Grief damage total. Hooks running on
 * any peer can then read an attacker's state by ZDOID. Grief records damage its holder deals and
 * caps the victim's later healing by that amount, and Betrayal and the offense patch adjust
 * incoming hits in RPC_Damage. Grace, Conviction, Resent, jump height and attack speed act only on
 * the local player, using BoonHud ownership or BoonStats multipliers.
 */
using HarmonyLib;
using UnityEngine;

namespace EnvReporter;

// Keystone ownership and Grief heal-cap bookkeeping ride the characters' ZDOs.
internal static class KeystoneNet
{
    private static readonly int OwnedHash = "pilgrim_keystones".GetStableHashCode(); // ownership bitmask on the player's character ZDO
    private static readonly int GriefDmgHash = "pilgrim_grief_dmg".GetStableHashCode();

    internal static void WriteOwned(Player p, BoonState st)
    {
        if (p == null || st == null || ZDOMan.instance == null)
            return;

        ZDO zdo = ZDOMan.instance.GetZDO(p.GetZDOID());

        if (zdo == null)
            return;

        int mask = 0;

        foreach (Boon b in st.Boons)
            if (b.IsKeystone)
                mask |= 1 << (int)b.Keystone;

        zdo.Set(OwnedHash, mask);
    }

    internal static bool Has(Character c, KeystoneId id)
    {
        if (c == null || ZDOMan.instance == null)
            return false;

        return HasZ(c.GetZDOID(), id);
    }

    internal static bool HasZ(ZDOID id, KeystoneId k)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);

        // A missing ZDO or an unset key reads as not owned.
        return zdo != null && (zdo.GetInt(OwnedHash, 0) & (1 << (int)k)) != 0;
    }

    internal static float GriefDmg(Character c)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(c.GetZDOID());

        if (zdo == null)
            return 0f;

        return zdo.GetFloat(GriefDmgHash);
    }

    internal static void AddGriefDmg(Character c, float amt)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(c.GetZDOID());

        // Adds to the running total kept on the victim's own ZDO.
        if (zdo != null)
            zdo.Set(GriefDmgHash, zdo.GetFloat(GriefDmgHash) + amt);
    }

    private static readonly int StaggerDealtHash = "pilgrim_stagger_dealt".GetStableHashCode();
    private static readonly int BackstabDealtHash = "pilgrim_backstab_dealt".GetStableHashCode();

    // Written on every Apply(); read from the attacker's ZDO wherever the hit is processed.
    internal static void WriteOffense(Player p, int staggerPct, int backstabPct)
    {
        if (p == null || ZDOMan.instance == null) return;
        ZDO zdo = ZDOMan.instance.GetZDO(p.GetZDOID());
        if (zdo == null) return;
        zdo.Set(StaggerDealtHash, staggerPct);
        zdo.Set(BackstabDealtHash, backstabPct);
    }

    private static int OffenseZ(ZDOID id, int hash)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        // A missing ZDO reads as 0, which the offense patch treats as no bonus.
        return zdo == null ? 0 : zdo.GetInt(hash, 0);
    }

    internal static int StaggerDealtZ(ZDOID id) => OffenseZ(id, StaggerDealtHash);
    internal static int BackstabDealtZ(ZDOID id) => OffenseZ(id, BackstabDealtHash);
}

[HarmonyPatch(typeof(Character), "ApplyDamage")]
internal static class Grief_Track
{
    private static void Prefix(Character __instance, out float __state)
    {
        // Health before the damage is passed through __state so Postfix can measure the actual
        // loss.
        __state = __instance != null ? __instance.GetHealth() : 0f;
    }

    private static void Postfix(Character __instance, HitData hit, float __state)
    {
        if (!BoonCfg.Enabled || !BoonCfg.LegendaryEnabled(KeystoneId.Grief)) return;
        if (__instance == null || __instance is Player || hit == null) return;

        var atk = hit.GetAttacker() as Player;
        if (atk == null || !KeystoneNet.Has(atk, KeystoneId.Grief)) return;

        // Measured as the health drop, so going from 100 to 70 records 30; a hit that removes no
        // health records nothing.
        float applied = __state - __instance.GetHealth();
        if (applied > 0f) KeystoneNet.AddGriefDmg(__instance, applied);
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.Heal))]
internal static class Grief_HealCap
{
    private static void Prefix(Character __instance, ref float hp)
    {
        if (!BoonCfg.Enabled || !BoonCfg.LegendaryEnabled(KeystoneId.Grief)) return;
        if (__instance == null || __instance is Player || hp <= 0f) return;

        float dmg = KeystoneNet.GriefDmg(__instance);

        if (dmg <= 0f) return;

        // Healing cannot raise health above max minus recorded Grief damage. With max 100, Grief
        // 30 and health 50 the cap is 20, so a 40 heal becomes 20; at health 75 the cap is −5 and
        // the heal becomes 0.
        float cap = __instance.GetMaxHealth() - dmg - __instance.GetHealth();

        hp = cap <= 0f ? 0f : Mathf.Min(hp, cap);
    }
}

// Grace: when the local player's health drops to zero or below, it is set back to 1,
// at most once per 60s cooldown.
internal static class Grace
{
    internal const float Cooldown = 60f;
    /// <summary>
    /// Starting at −999 keeps the cooldown from blocking the first trigger.
    /// </summary>
    internal static float LastProc = -999f;
}

[HarmonyPatch(typeof(Character), "ApplyDamage")]
internal static class Grace_CheatDeath
{
    private static void Postfix(Character __instance)
    {
        if (!BoonCfg.Enabled || __instance == null || __instance != Player.m_localPlayer)
            return;

        if (!BoonHud.Owns(KeystoneId.Grace))
            return;

        // Inside the cooldown a lethal hit goes through untouched.
        if (Time.time - Grace.LastProc < Grace.Cooldown)
            return;

        if (__instance.GetHealth() > 0f)
            return;

        __instance.SetHealth(1f);
        Grace.LastProc = Time.time;

        Player.m_localPlayer.Message(MessageHud.MessageType.Center, "With your dying breath");
    }
}

[HarmonyPatch(typeof(Character), "AddStaggerDamage")]
internal static class Conviction_NoStagger
{
    // Conviction: no stagger while blocking with a shield.
    private static bool Prefix(Character __instance, ref bool __result)
    {
        if (!BoonCfg.Enabled || __instance == null || __instance != Player.m_localPlayer)
            return true;

        if (!BoonHud.Owns(KeystoneId.Conviction))
            return true;

        // Normal stagger applies unless the local player is blocking.
        if (__instance is not Humanoid h || !__instance.IsBlocking())
            return true;

        // GetCurrentBlocker is reached through Traverse reflection, and only a shield qualifies.
        ItemDrop.ItemData blocker = Traverse.Create(h).Method("GetCurrentBlocker").GetValue<ItemDrop.ItemData>();

        if (blocker == null || blocker.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield)
            return true;

        // Returning false skips the original method, so no stagger damage is added.
        __result = false; // swallow the stagger

        return false;
    }
}

[HarmonyPatch(typeof(Humanoid), "BlockAttack")]
internal static class Resent_Reflect
{
    private static void Prefix(Humanoid __instance, HitData hit, Character attacker, out HitData __state)
    {
        __state = null;
        if (!BoonCfg.Enabled || __instance == null || __instance != Player.m_localPlayer)
            return;

        if (!BoonHud.Owns(KeystoneId.Resent))
            return;

        if (attacker == null || hit == null || attacker == __instance)
            return;

        ItemDrop.ItemData blocker = Traverse.Create(__instance).Method("GetCurrentBlocker").GetValue<ItemDrop.ItemData>();

        if (blocker == null)
            return;

        // With block power 60 against 40 blockable damage, 20 blunt damage is prepared for the
        // attacker.
        float excess = blocker.GetBlockPower(__instance.GetSkillFactor(Skills.SkillType.Blocking)) - hit.GetTotalBlockableDamage();

        if (excess <= 0f)
            return;

        var reflectHit = new HitData();
        reflectHit.m_damage.m_blunt = excess;
        reflectHit.m_point = attacker.transform.position;
        reflectHit.m_dir = (attacker.transform.position - __instance.transform.position).normalized;
        // The player is set as the attacker so the reflected hit is credited to them.
        reflectHit.SetAttacker(__instance);

        __state = reflectHit; // measured before the block takes its share of the hit
    }

    // Only a hit the game did block sends the excess block power back at the attacker.
    private static void Postfix(bool __result, Character attacker, HitData __state)
    {
        // A non-null __state means the prefix already confirmed the attacker and hit.
        if (__result && __state != null) attacker.Damage(__state);
    }
}

[HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class Betrayal_KnifeBackstab
{
    // Betrayal: a knife backstab from an owner gets a 10x backstab bonus.
    private static void Prefix(HitData hit)
    {
        if (!BoonCfg.Enabled || !BoonCfg.LegendaryEnabled(KeystoneId.Betrayal) || hit == null) return;
        // Only knife hits already carrying a backstab bonus above 1 qualify, and the bonus is
        // replaced with 10 rather than multiplied.
        if (hit.m_skill != Skills.SkillType.Knives || hit.m_backstabBonus <= 1f) return;
        if (KeystoneNet.HasZ(hit.m_attacker, KeystoneId.Betrayal)) hit.m_backstabBonus = 10f;
    }
}

[HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class Boon_OffenseDealt
{
    private static void Prefix(HitData hit)
    {
        // Uses the attacker's ZDO values from WriteOffense: StaggerDealt 20 scales stagger by 1.2.
        // Backstab scaling applies only when the hit already has a backstab bonus.
        if (!BoonCfg.Enabled || hit == null || hit.m_attacker == ZDOID.None) return;
        int s = KeystoneNet.StaggerDealtZ(hit.m_attacker);
        if (s != 0) hit.m_staggerMultiplier *= 1f + s / 100f;
        int b = KeystoneNet.BackstabDealtZ(hit.m_attacker);
        if (b != 0 && hit.m_backstabBonus > 1f) hit.m_backstabBonus *= 1f + b / 100f;
    }
}

[HarmonyPatch(typeof(Character), "Jump")]
internal static class Boon_JumpHeight
{
    private static void Prefix(Character __instance, out float __state)
    {
        __state = 0f;

        if (!BoonCfg.Enabled || __instance == null || __instance != Player.m_localPlayer)
            return;

        // A multiplier of 1 leaves __state at 0, so Postfix restores nothing.
        if (BoonStats.JumpMul == 1f)
            return;

        // The original force is restored in Postfix, so the scaling lasts only for this call:
        // force 8 with JumpMul 1.25 becomes 10 during the jump.
        __state = __instance.m_jumpForce;
        __instance.m_jumpForce *= BoonStats.JumpMul;
    }

    private static void Postfix(Character __instance, float __state)
    {
        if (__state > 0f && __instance != null)
            __instance.m_jumpForce = __state;
    }
}

[HarmonyPatch(typeof(Humanoid), "UpdateAttack")]
internal static class Boon_AttackSpeed
{
    private static bool _fast;

    internal static void ResetFast() => _fast = false;

    private static void Postfix(Humanoid __instance)
    {
        if (!BoonCfg.Enabled || __instance == null || __instance != Player.m_localPlayer)
            return;

        bool fast = BoonStats.AtkSpeedMul != 1f && __instance.InAttack();

        // Animation speed is set only when the state changes. With a multiplier of 1.2 it goes to
        // 1.2 when an attack starts and back to 1 when the attack ends.
        if (fast == _fast)
            return;

        var zanim = Traverse.Create(__instance).Field("m_zanim").GetValue<ZSyncAnimation>();

        if (zanim == null)
            return;

        zanim.SetSpeed(fast ? BoonStats.AtkSpeedMul : 1f);
        _fast = fast;
    }
}
