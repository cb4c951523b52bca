// Stand-in for the game: status effects, the manager that holds and ticks them on a character, and
// the stat effect whose values the character reads back. Written from the mod's calls, not the real thing.
using System.Collections.Generic;
using UnityEngine;

public partial class SEMan
{
    protected readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    readonly Character m_character;

    /// <summary>
    /// The ZNetView argument is ignored, so effects live only in this list; the game's SEMan keeps
    /// the view for its network calls.
    /// </summary>
    public SEMan(Character character, ZNetView nview) => m_character = character;

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false)
    {
        StatusEffect se = ObjectDB.instance?.GetStatusEffect(nameHash);
        return se != null ? AddStatusEffect(se, resetTime) : null;
    }

    // The character gets its own copy; one already running is kept (its time restarted on resetTime).
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false)
    {
        StatusEffect have = GetStatusEffect(statusEffect.NameHash());
        if (have != null)
        {
            if (resetTime) have.ResetTime();
            return have;
        }
        StatusEffect se = statusEffect.Clone();
        m_statusEffects.Add(se);
        se.Setup(m_character);
        return se;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        return se != null && RemoveStatusEffect(se, quiet);
    }

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false)
    {
        if (!m_statusEffects.Remove(se)) return false;
        if (quiet) se.m_stopMessage = "";
        se.Stop();
        return true;
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(s => s.NameHash() == nameHash);

    // Ticked from the character's update; an effect whose time has run out stops and goes.
    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) RemoveStatusEffect(se);
        }
    }

    public void ModifyHealthRegen(ref float regenMultiplier) { foreach (var se in m_statusEffects) se.ModifyHealthRegen(ref regenMultiplier); }
    public void ModifyStaminaRegen(ref float staminaMultiplier) { foreach (var se in m_statusEffects) se.ModifyStaminaRegen(ref staminaMultiplier); }
    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { foreach (var se in m_statusEffects) se.ModifyAttack(skill, ref hitData); }
    public void ModifyTimedBlockBonus(ref float timedBlockBonus) { foreach (var se in m_statusEffects) se.ModifyTimedBlockBonus(ref timedBlockBonus); }
    public void ModifyMaxCarryWeight(float baseLimit, ref float limit) { foreach (var se in m_statusEffects) se.ModifyMaxCarryWeight(baseLimit, ref limit); }
    public void ModifySkillLevel(Skills.SkillType skill, ref float level) { foreach (var se in m_statusEffects) se.ModifySkillLevel(skill, ref level); }
    public void ModifyRaiseSkill(Skills.SkillType skill, ref float value) { foreach (var se in m_statusEffects) se.ModifyRaiseSkill(skill, ref value); }
    public void ModifyArmor(ref float armor) { foreach (var se in m_statusEffects) se.ModifyArmor(ref armor); }
    public void ApplyDamageMods(HitData hit) { foreach (var se in m_statusEffects) se.ApplyDamageMods(hit); }
}

public partial class StatusEffect : ScriptableObject
{
    public string m_name = "", m_tooltip = "", m_startMessage = "", m_stopMessage = "";
    public Sprite m_icon;
    public float m_ttl;                       // 0 lasts until removed
    public EffectList m_startEffects = new EffectList();
    public float m_time;
    public Character m_character;

    public int NameHash() => name.GetStableHashCode();
    public StatusEffect Clone()
    {
        StatusEffect se = Instantiate(this);
        se.name = name;
        return se;
    }

    public virtual void Setup(Character character)
    {
        m_character = character;
        if (!string.IsNullOrEmpty(m_startMessage)) character.Message(MessageHud.MessageType.TopLeft, m_startMessage);
    }

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual bool IsDone() => m_ttl > 0f && m_time >= m_ttl;
    public virtual void ResetTime() => m_time = 0f;

    public virtual void Stop()
    {
        if (!string.IsNullOrEmpty(m_stopMessage)) m_character?.Message(MessageHud.MessageType.TopLeft, m_stopMessage);
    }

    public virtual string GetIconText() => m_ttl > 0f ? Mathf.CeilToInt(m_ttl - m_time) + "s" : "";

    // What an effect does to its character's stats; SEMan asks every effect in turn.
    public virtual void ModifyHealthRegen(ref float regenMultiplier) { }
    public virtual void ModifyStaminaRegen(ref float staminaMultiplier) { }
    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
    public virtual void ModifyTimedBlockBonus(ref float timedBlockBonus) { }
    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit) { }
    public virtual void ModifySkillLevel(Skills.SkillType skill, ref float level) { }
    public virtual void ModifyRaiseSkill(Skills.SkillType skill, ref float value) { }
    public virtual void ModifyArmor(ref float armor) { }
    public virtual void ApplyDamageMods(HitData hit) { }
}

public partial class SE_Stats : StatusEffect
{
    public float m_healthRegenMultiplier = 1f, m_staminaRegenMultiplier = 1f, m_eitrRegenMultiplier = 1f;
    public float m_speedModifier, m_swimSpeedModifier, m_stealthModifier;
    public Skills.SkillType m_modifyAttackSkill = Skills.SkillType.None;
    public float m_damageModifier = 1f;
    public HitData.DamageTypes m_percentigeDamageModifiers;
    public float m_attackStaminaUseModifier, m_runStaminaUseModifier, m_jumpStaminaUseModifier, m_blockStaminaUseModifier;
    public float m_dodgeStaminaUseModifier, m_swimStaminaUseModifier, m_sneakStaminaUseModifier, m_homeItemStaminaUseModifier;
    public float m_staggerModifier, m_fallDamageModifier, m_timedBlockBonus;
    public float m_addArmor, m_armorMultiplier;
    public float m_addMaxCarryWeight;
    public Skills.SkillType m_skillLevel = Skills.SkillType.None, m_raiseSkill = Skills.SkillType.None;
    public float m_skillLevelModifier, m_raiseSkillModifier;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();

    static bool Hits(Skills.SkillType target, Skills.SkillType skill) =>
        target != Skills.SkillType.None && (target == Skills.SkillType.All || target == skill);

    public override void ModifyHealthRegen(ref float regenMultiplier) => regenMultiplier *= m_healthRegenMultiplier;
    public override void ModifyStaminaRegen(ref float staminaMultiplier) => staminaMultiplier *= m_staminaRegenMultiplier;
    public override void ModifyTimedBlockBonus(ref float timedBlockBonus) => timedBlockBonus *= 1f + m_timedBlockBonus;
    public override void ModifyMaxCarryWeight(float baseLimit, ref float limit) => limit += m_addMaxCarryWeight;
    public override void ModifyArmor(ref float armor) => armor = (armor + m_addArmor) * (1f + m_armorMultiplier);

    public override void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        if (Hits(m_skillLevel, skill)) level += m_skillLevelModifier;
    }

    public override void ModifyRaiseSkill(Skills.SkillType skill, ref float value)
    {
        if (Hits(m_raiseSkill, skill)) value += m_raiseSkillModifier;
    }

    // The overall multiplier, then each damage type by its own percentage.
    public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        if (!Hits(m_modifyAttackSkill, skill)) return;
        hitData.m_damage.Modify(m_damageModifier);
        HitData.DamageTypes p = m_percentigeDamageModifiers;
        ref HitData.DamageTypes d = ref hitData.m_damage;
        d.m_blunt *= 1f + p.m_blunt; d.m_slash *= 1f + p.m_slash; d.m_pierce *= 1f + p.m_pierce;
        d.m_fire *= 1f + p.m_fire; d.m_frost *= 1f + p.m_frost; d.m_poison *= 1f + p.m_poison;
        d.m_lightning *= 1f + p.m_lightning; d.m_spirit *= 1f + p.m_spirit;
    }

    public override void ApplyDamageMods(HitData hit)
    {
        foreach (HitData.DamageModPair m in m_mods) hit.m_damage.Apply(m.m_type, m.m_modifier);
    }
}

// Rested lasts a base time plus a step for each comfort level above the first.
public partial class SE_Rested : SE_Stats
{
    public float m_baseTTL = 300f;
    public float m_TTLPerComfortLevel = 60f;

    public override void Setup(Character character)
    {
        base.Setup(character);
        UpdateTTL();
    }

    public override void ResetTime()
    {
        base.ResetTime();
        UpdateTTL();
    }

    public void UpdateTTL()
    {
        int comfort = m_character is Player p ? p.GetComfortLevel() : 1;
        m_ttl = m_baseTTL + (comfort - 1) * m_TTLPerComfortLevel;
    }
}

// The shield effect. Nothing here raises it from an item, so the time an item level adds is only held.
public partial class SE_Shield : StatusEffect
{
    public float m_ttlPerItemLevel = 30f;
}
